/*
 * Builds a character picker page, save records and spawned players inside the test world to check
 * how the fox is offered, previewed, coloured, saved and given its own stats. Each test starts
 * from the private helpers at the bottom. Picker lays out a picker page with one human setup and
 * calls Init. Choose selects an entry and steps a frame. Player and Session give a simulated
 * player. Record, Saved, Bool and Int write and read the three save keys. Colour settings live in
 * the host's config file, so tests set them before building a page and read them back as text
 * through Settings. GameWorld.Step runs frames so per-frame work lands before each assertion.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaWolfPrototype.Example;
using BepInEx.Configuration;
using Fusion;
using SandSailorStudio;
using SandSailorStudio.Attributes;
using SandSailorStudio.Parameters;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace AskaWolfPrototype.Tests;

/// <summary>Choosing the fox: the picker entry and preview, its colours, the saved identity and the fox's stats.</summary>
public class FoxChoiceTests : WorldTest
{
    /// <summary>
    /// The fox marker, coat index and eye index keys that every save record here carries; Record
    /// writes all three and Saved reads them back as one tuple.
    /// </summary>
    private const string FoxKey = "com.aska.wolfprototype.fox", CoatKey = "com.aska.fox.coat.v1", EyeKey = "com.aska.fox.eyes.v1";
    /// <summary>
    /// A stat's position in this array is its attribute id minus 10, through Id, so
    /// Attribute_Strength is 10 and ExpMultiplier_Crafting is 16; Sheet, Attributes and Values all
    /// rely on that mapping.
    /// </summary>
    private static readonly string[] Stats =
        { "Attribute_Strength", "Attribute_Dexterity", "Attribute_Perception", "Proficiency_Shamanism", "Proficiency_Carpentry", "ExpMultiplier_Shamanism", "ExpMultiplier_Crafting" };
    // The game's one human data sheet: every stat at 5, pools of 100.
    private static readonly CharacterDataSheet Sheet = new()
    {
        name = "HumanStats", vitality = 100f, stamina = 100f, staminaRegen = 20f,
        baseStats = Stats.Select((s, i) => new CharacterDataSheet.BaseStats { baseStat = new AttributeDefinition { name = s, id = 10 + i }, value = 5f }).ToArray(),
    };

    /// <summary>
    /// Init must append the fox as entry 1 beside the human. Its setup reuses the human's display
    /// object instead of a second display. Its description card is an inactive clone placed right
    /// after the human card.
    /// </summary>
    [Fact]
    public void PickerInitAddsAFoxClonedFromTheHumanWithItsDisplayAndCards()
    {
        var page = Picker();
        var fox = page.playableCharacterDefinitions.definitions[1].Cast<PlayerCharacterDefinition>();
        Assert.Equal(("AskaWolfPrototype_Fox", "Fox", false), (fox.name, fox.characterName, fox.female));
        var setup = page.characterSetups[1];
        Assert.Same(fox, setup.characterDefinition);
        Assert.Same(page.characterSetups[0].characterDisplay, setup.characterDisplay);
        var card = setup.characterStatsInfo[0];
        // Sibling index 1 puts the clone directly after the human card, which Picker makes the
        // only child of Cards.
        Assert.Equal(("Fox_Card", false, 1), (card.name, card.activeSelf, card.transform.GetSiblingIndex()));
        Assert.StartsWith("Wise in the ways of the wild", card.transform.Find("Lore").GetComponent<TMP_Text>().text);
        Assert.Equal("The Fox", card.transform.Find("LoreName").GetComponent<TMP_Text>().text);
        // The human card built by Picker has a LocalizedText on both lore texts; the clone has
        // none, so its fox lore stays in place of the localisation keys.
        Assert.Empty(card.GetComponentsInChildren<LocalizedText>(true));
        var portrait = card.transform.Find("Ragnar_Icon").GetComponent<Image>();
        // The portrait is a sprite the plug-in creates; the test only checks its name and that its
        // texture is 2 pixels wide.
        Assert.Equal(("AskaWolfPrototype_FoxPortrait", 2), (portrait.sprite.name, portrait.sprite.texture.width));
        // Picker fills every human bar to 0.3, so 0.75 and 0.5 show the clone's own values; Luck
        // keeps 0.3.
        Assert.Equal((0.75f, 0.5f, 0.3f), (Fill(card, "Vitality"), Fill(card, "Strength"), Fill(card, "Luck")));
        Assert.Contains("Installed Nordic Fox portrait in 1 character card slot(s).", Logged);

        // A second Init must not add a second fox: both lists stay at two entries.
        page.Init();
        Assert.Equal((2, 2), (page.characterSetups.Count, page.playableCharacterDefinitions.definitions.Count));
    }

    /// <summary>
    /// Picking the fox swaps the shared display to a fox preview with the fox sheet; picking the
    /// human removes the preview and restores the exact objects and values the human had.
    /// </summary>
    [Fact]
    public void ChoosingFoxShowsAFoxWithItsStatsAndAnotherCharacterRestoresTheHuman()
    {
        var page = Picker();
        var display = page.characterSetups[0].characterDisplay;
        // The only renderer under the display is the Body mesh that Picker adds; the fox hides it
        // through forceRenderingOff rather than deactivating it.
        var body = display.Geometry.GetComponentInChildren<Renderer>(true);
        Choose(page, 1);
        Assert.True(Preview(page).activeInHierarchy);
        Assert.True(body.forceRenderingOff);
        Assert.All(Controls(page), control => Assert.False(control.activeSelf));
        // Vitality 150 comes from the fox sheet, not the human's 100.
        Assert.Equal(("AskaFox_WoodlandShamanStats", 150f), (display.dataSheet.name, display.dataSheet.vitality));
        // Attributes start at 100 for ids 1 and 2 and at 5 for every stat, so 150, 160, 2 and 10
        // are fox values and Perception's 5 is unchanged.
        Assert.Equal(new[] { 150f, 160f, 2f, 10f, 5f }, Values(display.Attributes, 1, 2, "Attribute_Strength", "Proficiency_Shamanism", "Attribute_Perception"));

        Choose(page, 0);
        // Preview returns null once the AskaFox_Visual child is gone, so the preview object is
        // removed, not just hidden.
        Assert.Null(Preview(page));
        Assert.False(body.forceRenderingOff);
        Assert.All(Controls(page), control => Assert.True(control.activeSelf));
        // Same instance, not an equal copy: the human's own sheet object is put back.
        Assert.Same(Sheet, display.dataSheet);
        Assert.Equal(new[] { 100f, 5f, 5f }, Values(display.Attributes, 1, "Attribute_Strength", "Proficiency_Shamanism"));
    }

    [Fact]
    public void ColourArrowsCycleBothWaysIntoTheSettingsAndThePreviewAndResetClearsThemForTheFoxOnly()
    {
        // Both colour settings start at index 0 before the page is built, so the preview opens
        // with the red coat and the green eyes.
        Set(Colour("NewFoxCoat"), 0); Set(Colour("NewFoxEyes"), 0);
        var page = Picker();
        Choose(page, 1);
        var fox = Preview(page);
        // The coat texture at index 0 is kept to compare identity later.
        var red = Coat(fox);
        var root = page.faceAndHairDropdown.transform.parent.Find("FoxColorCustomization");
        var coat = root.Find("FoxCoatColor").GetComponent<IncreaseDecreasePanel>();
        var eyes = root.Find("FoxEyeColor").GetComponent<IncreaseDecreasePanel>();
        // Decreasing the coat from 0 wraps to the last index, which the config shows as 5 and the
        // label as Black; increasing the eyes moves 0 to 1, Amber.
        coat.DecreaseButton.onClick.Invoke();
        eyes.IncreaseButton.onClick.Invoke();
        // The labels and the preview materials only update on the next frame.
        GameWorld.Step();
        Assert.Equal(("COAT: Black", "EYES: Amber"), (coat.ValueText.text, eyes.ValueText.text));
        Assert.Contains("NewFoxCoat = 5", Settings); Assert.Contains("NewFoxEyes = 1", Settings);
        // A different coat texture object shows the coat material was swapped.
        Assert.NotSame(red, Coat(fox));
        Assert.Equal(new Color(0.940f, 0.570f, 0.120f), Eye(fox));
        // Increasing from 5 wraps back to 0 and brings back the very same red texture object, so
        // each coat index maps to one reused texture.
        coat.IncreaseButton.onClick.Invoke();
        GameWorld.Step();
        Assert.Equal("COAT: Red", coat.ValueText.text);
        Assert.Same(red, Coat(fox));

        // Resetting the preset while the human is chosen must leave the fox colour settings alone:
        // eyes stay at 1.
        Choose(page, 0);
        page.ResetSelectedPreset();
        Assert.Equal(1, Colour("NewFoxEyes").Value);
        // With the fox chosen, reset puts the eyes back to index 0 in the label, the config file
        // and the preview's eye texture.
        Choose(page, 1);
        page.ResetSelectedPreset();
        GameWorld.Step();
        Assert.Equal("EYES: Green", eyes.ValueText.text);
        Assert.Contains("NewFoxEyes = 0", Settings);
        Assert.Equal(new Color(0.120f, 0.780f, 0.250f), Eye(Preview(page)));
    }

    /// <summary>
    /// The fox identity and both colour indices are written into both the player-manager record and
    /// the player's own record, and loading them brings the fox back with the saved colours.
    /// </summary>
    [Fact]
    public void TheSaveKeepsTheFoxAndItsColoursAndALoadSpawnsThatFoxAgain()
    {
        // The fox's save data is written after the session configuration manager has woken for a
        // new session.
        NewSession();
        Set(Colour("NewFoxCoat"), 4); Set(Colour("NewFoxEyes"), 2);
        var player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        var record = player.Serialize();
        var root = World.Manager.Serialize().Cast<DataObject>();
        // Coat 4 and eyes 2 appear in both records, taken from the settings set just above.
        Assert.Equal(((true, 4, 2), (true, 4, 2)), (Saved(root), Saved(record)));
        // The manager record also carries a separate character bool, and for this fox it is false.
        Assert.False(Bool(root, "com.aska.wolfprototype.character"));

        player.OnDestroy(); Object.Destroy(player.gameObject);
        // The settings are changed to 1 and 1 before loading, so colours after the load can only
        // come from the save.
        Colour("NewFoxCoat").Value = 1; Colour("NewFoxEyes").Value = 1;
        // The spawner starts on the human definition; only the manager's Deserialize can turn it
        // into the fox that is spawned next.
        World.Manager.spawner = new PlayerManager.CharacterSpawner { character = World.Definition(GameWorld.HumanDefinitionName) };
        World.Manager.Deserialize(root);
        var loaded = World.Spawn(World.Manager.spawner.character);
        loaded.Deserialize(record);
        // Forty frames give the fox visual time to be built and coloured after the load.
        GameWorld.Step(40);
        // This eye colour belongs to the saved index 2, not to the setting 1 written above.
        Assert.Equal(new Color(0.270f, 0.640f, 0.900f), Eye(GameWorld.FoxVisual(loaded)));
        Assert.Equal((true, 4, 2), Saved(loaded.Serialize()));
        Assert.Contains("Restored Fox character choice and colors from save data.", Logged);
    }

    /// <summary>
    /// Previewing a save slot in the picker shows whatever identity that slot holds, regardless of
    /// which entry is chosen.
    /// </summary>
    [Fact]
    public void ASaveSlotPreviewShowsTheIdentitySavedInIt()
    {
        // Slots are looked up by session id among the storage manager's sessions; each slot's
        // playerData is one record.
        var storage = Keep(new GameObject("Storage")).AddComponent<StorageManager>();
        // The fox slot uses coat 3 and eye 4, so the eye colour checked below comes from the slot,
        // not from the settings.
        storage.AllSessions.Add(Slot("fox-slot", Record(true, coat: 3, eye: 4)));
        storage.AllSessions.Add(Slot("human-slot", Record(false)));
        var intMarker = new DataObject();
        intMarker.AddElement(FoxKey, 1); // a marker that is not a bool reads as human
        storage.AllSessions.Add(Slot("int-slot", intMarker));
        var page = Picker();
        // The human is chosen first, so any fox preview that appears comes from the slot alone.
        Choose(page, 0);
        var display = page.characterSetups[0].characterDisplay;
        var body = display.Geometry.GetComponentInChildren<Renderer>(true);

        page.TryLoadCharacterFromSaveFile("fox-slot");
        GameWorld.Step();
        Assert.True(Preview(page).activeInHierarchy);
        Assert.True(body.forceRenderingOff);
        Assert.Equal(new Color(0.650f, 0.710f, 0.750f), Eye(Preview(page)));
        Assert.Contains("Save preview identity: Fox for fox-slot.", Logged);

        page.TryLoadCharacterFromSaveFile("human-slot");
        GameWorld.Step();
        Assert.Null(Preview(page));
        Assert.False(body.forceRenderingOff);
        Assert.Contains("Save preview identity: human for human-slot.", Logged);

        // An int marker, unlike a bool false, must not break the preview: it reads as human and
        // leaves WolfVisual.SessionFailed false.
        page.TryLoadCharacterFromSaveFile("int-slot");
        GameWorld.Step();
        Assert.Null(Preview(page));
        Assert.Contains("Save preview identity: human for int-slot.", Logged);
        Assert.False(WolfVisual.SessionFailed);

        // A human slot shown while the Fox is chosen hides the display; choosing the human shows its body again.
        Choose(page, 1);
        // With the fox chosen, previewing the human slot hides the shared display; choosing the
        // human afterwards must still bring the body back.
        page.TryLoadCharacterFromSaveFile("human-slot");
        GameWorld.Step();
        Choose(page, 0);
        Assert.False(body.forceRenderingOff);
    }

    /// <summary>
    /// A locally simulated fox is given the fox sheet, the fox stats, full pools and its own
    /// movement profile. A human record loaded later restores everything the player had before.
    /// </summary>
    [Fact]
    public void AFoxSimulatedHereGetsTheFoxSheetFullPoolsAndMovementUntilItStopsBeingAFox()
    {
        // Session supplies the running single-player runner, which the local fox setup is tested
        // under here.
        Session();
        var player = Player(World.Definition(GameWorld.FoxDefinitionName));
        var movement = player.GetCharacterMovement();
        // The human movement parameters are kept to prove later that the same object is restored,
        // not rebuilt.
        var native = movement.parameters;
        GameWorld.Step(10);
        Assert.Equal("AskaFox_WoodlandShamanStats", player.dataSheet.name);
        // Ids 1, 2 and 3 start at 100, 100 and 20 and every stat at 5. The profile sets them to
        // 150, 160 and 30, Strength 2, Dexterity 6, Shamanism 10, Carpentry 0 and the two
        // multipliers to 1.5 and 0.25; Perception stays 5.
        Assert.Equal(new[] { 150f, 160f, 30f, 2f, 6f, 5f, 10f, 0f, 1.5f, 0.25f }, Values(player.Attributes, 1, 2, 3, "Attribute_Strength", "Attribute_Dexterity",
            "Attribute_Perception", "Proficiency_Shamanism", "Proficiency_Carpentry", "ExpMultiplier_Shamanism", "ExpMultiplier_Crafting"));
        // Pools 101 and 102 start at 40 of 100, so 100 shows a fresh fox is filled up.
        Assert.Equal((100f, 100f), (Pool(player, 101), Pool(player, 102)));
        // Speed 6 with sprint speed 10 means a multiplier of about 1.67, and sprint drain becomes
        // 16 per second in place of the native 20.
        Assert.Equal(("AskaFox_MovementProfile", 6f, 10f, 16f), (movement.parameters.name, movement.parameters.speed,
            movement.parameters.speed * movement.parameters.sprintMultiplier, movement.parameters.sprintStaminaUsage.Value));
        // The native drain still reads 20, so the profile is a separate MovementStats and the
        // human object is not changed.
        Assert.Equal(20f, native.sprintStaminaUsage.Value);
        Assert.Contains(Logged, line => line.StartsWith("Fox woodland profile applied") && line.Contains("Fresh=True"));

        // A record with a false marker turns the player back into a human on the following frames.
        player.Deserialize(Record(false));
        GameWorld.Step(10);
        Assert.Same(native, movement.parameters);
        Assert.False(Bool(player.Serialize(), FoxKey));
    }

    /// <summary>
    /// A record carrying the profile key is treated as a fox that already had the profile: progress
    /// and damage it carries survive the load.
    /// </summary>
    [Fact]
    public void ALoadedFoxKeepsItsSavedProgressAndDamage()
    {
        Session();
        var record = Record(true, coat: 2, eye: 3);
        // The profile key marks a record whose fox already had the woodland profile applied once.
        record.AddElement("com.aska.fox.profile.v1", true);
        var player = Player(World.Definition(GameWorld.FoxDefinitionName));
        // Shamanism 7 and Strength 9 stand in for earned progress before the load.
        player.Attributes.GetAttribute(Id("Proficiency_Shamanism")).baseValue = 7f;
        player.Attributes.GetAttribute(Id("Attribute_Strength")).baseValue = 9f;
        player.Deserialize(record);
        GameWorld.Step(10);
        // Shamanism keeps its earned 7, while Strength is still set to the fox's 2.
        Assert.Equal(new[] { 7f, 2f }, Values(player.Attributes, "Proficiency_Shamanism", "Attribute_Strength"));
        // Pool 101 stays at its 40 instead of being filled to 100 as for a fresh fox.
        Assert.Equal(40f, Pool(player, 101));
        Assert.Contains(Logged, line => line.StartsWith("Fox woodland profile applied") && line.Contains("Fresh=False, previous profile=True"));
        Assert.True(Bool(player.Serialize(), "com.aska.fox.profile.v1"));
    }

    /// <summary>
    /// A fox record without the profile key has a maxed proficiency brought back to the fox value,
    /// while a marker that is not a bool leaves the identity as it was.
    /// </summary>
    [Fact]
    public void OlderFoxRecordsResetMaxedProficienciesAndRecordsWithoutABoolMarkerChangeNothing()
    {
        Session();
        var player = Player(World.Definition(GameWorld.FoxDefinitionName));
        // A Shamanism of 90 counts as maxed; the load takes it back to the fox's 10 and logs the
        // reset.
        player.Attributes.GetAttribute(Id("Proficiency_Shamanism")).baseValue = 90f;
        player.Deserialize(Record(true));
        Assert.Equal(10f, Stat(player.Attributes, "Proficiency_Shamanism"));
        Assert.Contains(Logged, line => line.Contains("legacy maxed reset=True"));

        var unmarked = new DataObject();
        // A string marker is neither true nor false, so the player stays a fox and still saves
        // true.
        unmarked.AddElement(FoxKey, "no");
        player.Deserialize(unmarked);
        Assert.True(Bool(player.Serialize(), FoxKey));
    }

    /// <summary>
    /// A fox spawned without local input authority keeps the human sheet, movement and stats; they
    /// switch only once this peer gains input authority.
    /// </summary>
    [Fact]
    public void AFoxThisPeerDoesNotSimulateKeepsItsNativeStatsAndMovementUntilItDoes()
    {
        Session();
        // Player spawns a remote player with reference 2 and object id 101.
        var remote = Player(World.Definition(GameWorld.FoxDefinitionName), local: false);
        var native = remote.GetCharacterMovement().parameters;
        remote.Deserialize(Record(true));
        GameWorld.Step(10);
        Assert.Same(Sheet, remote.dataSheet);
        Assert.Same(native, remote.GetCharacterMovement().parameters);
        Assert.Equal(5f, Stat(remote.Attributes, "Attribute_Strength"));

        // Granting input authority is enough: after ten frames the fox movement and Strength 2
        // apply.
        remote.NetworkObject.HasInputAuthority = true;
        GameWorld.Step(10);
        Assert.Equal("AskaFox_MovementProfile", remote.GetCharacterMovement().parameters.name);
        Assert.Equal(2f, Stat(remote.Attributes, "Attribute_Strength"));
    }

    /// <summary>
    /// A human record leaves the spawner on the human and builds no fox visual. A fox that is
    /// destroyed stops writing fox data.
    /// </summary>
    [Fact]
    public void AHumanSaveStaysHumanAndADestroyedFoxIsForgotten()
    {
        World.Manager.spawner = new PlayerManager.CharacterSpawner { character = World.Definition(GameWorld.HumanDefinitionName) };
        World.Manager.Deserialize(Record(false));
        Assert.Equal(GameWorld.HumanDefinitionName, World.Manager.spawner.character.name);
        var human = World.Spawn(World.Manager.spawner.character);
        human.Deserialize(Record(false));
        GameWorld.Step(40);
        Assert.Null(GameWorld.FoxVisual(human));
        // Saved reports -1 for each colour key that is absent, so a human record carries no
        // colours and a false marker.
        Assert.Equal((false, -1, -1), Saved(World.Manager.Serialize().Cast<DataObject>()));

        // This fox is spawned as a remote player with reference 2 and object id 101.
        var fox = World.Spawn(World.Definition(GameWorld.FoxDefinitionName), local: false, reference: 2, objectId: 101);
        Assert.True(Bool(fox.Serialize(), FoxKey));
        // After OnDestroy the same player writes the human result, with no colour keys.
        fox.OnDestroy();
        Assert.Equal((false, -1, -1), Saved(fox.Serialize()));
    }

    /// <summary>
    /// A load with no spawner, or a picker with no human display, only logs and changes nothing.
    /// </summary>
    [Fact]
    public void AMissingSpawnerOrHumanDisplayIsLoggedAndLeavesTheGameAlone()
    {
        // The manager has no spawner set in this test, so the fox record cannot be applied and is
        // logged.
        World.Manager.Deserialize(Record(true));
        Assert.Contains(Logged, line => line.StartsWith("Fox load identity:") && line.Contains("definition/spawner missing"));

        // With no human display the fox is not registered: the picker keeps its single setup.
        var page = Picker(display: false);
        Assert.Single(page.characterSetups);
        Assert.Contains(Logged, line => line.StartsWith("Fox menu registration:") && line.Contains("no human display"));
    }

    // The character picker page as the game lays it out: a human setup sharing one display, its colour and
    // preset controls, and a description card with lore texts, a portrait slot and stat bars; then Init.
    private CharacterSelectionTabPage Picker(bool display = true)
    {
        // Keep adds the object to World.Objects.
        var obj = Keep(new GameObject("CharacterSelection"));
        var page = obj.AddComponent<CharacterSelectionTabPage>();
        // One display is shared by every setup; the fox preview is added under it as a child.
        var shown = Child(obj, "Display").AddComponent<CharacterDisplay>();
        var geometry = Child(shown.gameObject, "Geometry");
        shown.Geometry = geometry.AddComponent<CharacterGeometry>();
        // This Body mesh is the renderer the tests check for forceRenderingOff.
        Child(geometry, "Body").AddComponent<SkinnedMeshRenderer>();
        shown.dataSheet = Sheet;
        shown.Attributes = Attributes(shown.gameObject);
        var controls = Child(obj, "Controls");
        page.faceAndHairDropdown = Child(controls, "FaceAndHair").AddComponent<Selectable>();
        page.bodyDropdown = Child(controls, "Body").AddComponent<Selectable>();
        page.hairStylePanel = Row(controls, "HairStyle");
        page.selectedPresetPanel = Row(controls, "Preset");
        page.saveButton = Child(controls, "Save").AddComponent<Button>();
        var card = Child(Child(obj, "Cards"), "Card");
        // Each lore text starts out holding its localisation key, with a LocalizedText bound to
        // the same key, as the human card does.
        foreach (var (name, key) in new[] { ("Lore", "misc.ragnar_lore"), ("LoreName", "misc.ragnar_lore_name") })
        {
            var text = Child(card, name);
            text.AddComponent<TextMeshProUGUI>().text = key;
            text.AddComponent<LocalizedText>().key = key;
        }
        Child(card, "Ragnar_Icon").AddComponent<Image>();
        foreach (var stat in new[] { "Vitality", "Strength", "Luck" })
            Child(Child(Child(card, stat), "Bar"), "Fill").AddComponent<Image>().fillAmount = 0.3f;
        page.playableCharacterDefinitions = new CharacterDefinitionList();
        // The human definition is the only entry, so the fox is always index 1.
        page.playableCharacterDefinitions.definitions.Add(WolfSelection.HumanDefinition);
        page.characterSetups.Add(new CharacterSelectionTabPage.CharacterDisplaySetup
        {
            characterDefinition = WolfSelection.HumanDefinition, characterDisplay = display ? shown : null, characterStatsInfo = new[] { card },
        });
        // Init is the entry point where the fox is registered.
        page.Init();
        return page;
    }

    /// <summary>
    /// Builds an increase/decrease row with its two buttons and value text, as used for the
    /// hair-style and preset panels.
    /// </summary>
    private static IncreaseDecreasePanel Row(GameObject parent, string name)
    {
        var obj = Child(parent, name);
        obj.AddComponent<RectTransform>();
        var row = obj.AddComponent<IncreaseDecreasePanel>();
        row.IncreaseButton = Child(obj, "Increase").AddComponent<Button>();
        row.DecreaseButton = Child(obj, "Decrease").AddComponent<Button>();
        row.ValueText = Child(obj, "Value").AddComponent<TextMeshProUGUI>();
        return row;
    }

    /// <summary>
    /// Selecting alone is not enough: RefreshSelection and one frame let the preview, controls and
    /// stats update.
    /// </summary>
    private static void Choose(CharacterSelectionTabPage page, int index)
    {
        page.SelectCharacter(index, false);
        page.RefreshSelection();
        GameWorld.Step();
    }

    /// <summary>
    /// The fox preview is a child named AskaFox_Visual under the human setup's display; null means
    /// no preview exists.
    /// </summary>
    private static GameObject Preview(CharacterSelectionTabPage page) =>
        page.characterSetups[0].characterDisplay.transform.Find("AskaFox_Visual")?.gameObject;

    /// <summary>
    /// The four human customisation controls that the fox hides and the human shows again.
    /// </summary>
    private static GameObject[] Controls(CharacterSelectionTabPage page) =>
        new[] { page.faceAndHairDropdown.gameObject, page.bodyDropdown.gameObject, page.selectedPresetPanel.gameObject, page.saveButton.gameObject };

    // A spawned player with the human sheet, its attributes and movement stats (sprint drain 20/s).
    private PlayerCharacter Player(PlayerCharacterDefinition definition, bool local = true)
    {
        // A local player gets reference 1 and object id 100, a remote one reference 2 and object
        // id 101.
        var player = World.Spawn(definition, local, local ? 1 : 2, local ? 100u : 101u);
        player.dataSheet = Sheet;
        player.Attributes = Attributes(player.gameObject);
        // The native movement has speed 4, multiplier 1.5 and drain 20, which the tests compare
        // against the fox profile.
        player.GetCharacterMovement().parameters = new MovementStats
        {
            name = "PlayerMovement", speed = 4f, sprintMultiplier = 1.5f,
            sprintStaminaUsage = new FloatParameterReference { parameter = new FloatParameterNode { name = "SprintDrain", value = 20f } },
        };
        return player;
    }

    private static AttributeManager Attributes(GameObject owner)
    {
        var manager = owner.AddComponent<AttributeManager>();
        // Ids 1 and 2 start at 100, id 3 at 20, and each stat id from 10 to 16 at 5.
        foreach (var (id, value) in new[] { (1, 100f), (2, 100f), (3, 20f) }.Concat(Stats.Select(s => (Id(s), 5f))))
            manager.attributes[id] = new Attribute { baseValue = value };
        // Both pools start at 40 of a maximum of 100, so a refill to 100, or a kept 40, shows up.
        foreach (var id in new[] { 101, 102 }) manager.variableAttributes[id] = new VariableAttribute { max = 100f, value = 40f };
        return manager;
    }

    // A running single-player session, as the game always has one.
    private void Session()
    {
        var runner = Keep(new GameObject("Runner")).AddComponent<NetworkRunner>();
        // The runner is both running and single-player.
        runner.IsRunning = runner.IsSinglePlayer = true;
        World.Manager._session = new PlayerManager.NetworkSession { runner = runner };
    }

    // A new game session starts: its configuration manager wakes.
    private void NewSession() => Keep(new GameObject("SessionConfiguration")).AddComponent<PlayerSessionConfigurationManager>().Awake();

    /// <summary>
    /// The whole config file as text; assertions look for lines of the form key = value.
    /// </summary>
    private static string Settings => File.ReadAllText(Host.ConfigFile);
    /// <summary>
    /// Binding the same section and key returns the entry the plug-in uses, defaulting to 0 if
    /// absent.
    /// </summary>
    private static ConfigEntry<int> Colour(string key) => Host.Load().Config.Bind("Customization", key, 0, "");

    /// <summary>
    /// A record always holds all three keys, with coat and eye defaulting to 0.
    /// </summary>
    private static DataObject Record(bool fox, int coat = 0, int eye = 0)
    {
        var record = new DataObject();
        record.AddElement(FoxKey, fox);
        record.AddElement(CoatKey, coat);
        record.AddElement(EyeKey, eye);
        return record;
    }

    private static StorageManager.SessionData Slot(string id, DataObject data) =>
        new() { metadata = new StorageManager.SessionMetadata { sessionId = id }, playerData = data };

    private static (bool, int, int) Saved(DataObject record) => (Bool(record, FoxKey), Int(record, CoatKey), Int(record, EyeKey));
    /// <summary>
    /// A missing key throws rather than returning false, so a test that reads a marker also proves
    /// it was written.
    /// </summary>
    private static bool Bool(DataObject record, string key) => record.TryGetElement(key, out var e) ? e.Cast<DataElementBool>().value : throw new KeyNotFoundException(key);
    /// <summary>
    /// A missing int key gives -1, which is how Saved reports absent colours.
    /// </summary>
    private static int Int(DataObject record, string key) => record.TryGetElement(key, out var e) ? e.Cast<DataElementInt>().value : -1;
    /// <summary>
    /// An unknown name gives IndexOf -1, so id 9.
    /// </summary>
    private static int Id(string stat) => 10 + System.Array.IndexOf(Stats, stat);
    private static float Stat(AttributeManager manager, string stat) => Values(manager, stat)[0];
    /// <summary>
    /// Int arguments are used as raw ids; any other argument is cast to a stat name and mapped
    /// through Id.
    /// </summary>
    private static float[] Values(AttributeManager manager, params object[] stats) =>
        stats.Select(stat => manager.GetAttribute(stat as int? ?? Id((string)stat)).baseValue).ToArray();
    private static float Pool(PlayerCharacter player, int id) => player.Attributes.GetVariableAttribute(ref id).value;
    private static float Fill(GameObject card, string stat) => card.transform.Find(stat + "/Bar/Fill").GetComponent<Image>().fillAmount;
    /// <summary>
    /// The coat is the base map of the fox renderer's first material.
    /// </summary>
    private static Texture Coat(GameObject fox) => fox.GetComponent<SkinnedMeshRenderer>().sharedMaterials[0].GetTexture("_BaseMap");
    /// <summary>
    /// The eye colour is read from pixel (0, 0) of the second material's base map.
    /// </summary>
    private static Color Eye(GameObject fox) => ((Texture2D)fox.GetComponent<SkinnedMeshRenderer>().sharedMaterials[1].GetTexture("_BaseMap")).GetPixel(0, 0);

    /// <summary>
    /// Adds the object to World.Objects and returns it, so builders can chain on it.
    /// </summary>
    private GameObject Keep(GameObject obj) { World.Objects.Add(obj); return obj; }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        // False keeps local values, so the child sits at the parent's origin.
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
