/*
 * Drives a spawned fox player through the game's work interactions and checks which clip the local
 * fox visual plays and, where timing matters, the phase within that clip. Each test does one of
 * three things: it fakes a session and hands it to the player's interaction agent through Rent, it
 * sets animator layer states through State, or it calls a game hook directly. It then advances the
 * world a number of 30 fps frames and reads Clip, Phase and Logged from the WorldTest base. Frame
 * counts are picked to land just inside or just past a clip or hold time, so changing a clip
 * length or timeout moves these thresholds.
 */
using System.Linq;
using AskaWolfPrototype.Example;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Water;
using UnityEngine;
using Xunit;
using static SSSGame.PlayerCraftInteractionConfig;
using static SSSGame.PlayerGatherInteractionConfig;
using static SSSGame.PlayerHarvestInteractionConfig;
using static SSSGame.PlayerHealInteractionConfig;
using static SSSGame.PlayerRestInteractionConfig;
using static SSSGame.PlayerStudyInteractionConfig;

namespace AskaWolfPrototype.Tests;

/// <summary>
/// The local fox at work: the clip (and, where the code times it, the phase) that the game's sessions,
/// hooks and animator states make it play.
/// </summary>
public class FoxWorkTests : WorldTest
{
    /// <summary>
    /// Assigned once in the constructor; xUnit builds a new test-class instance for every test, so
    /// each test starts with its own freshly spawned fox.
    /// </summary>
    private PlayerCharacter _player;
    private PlayerInteractionAgent Agent => _player.GetComponentInChildren<PlayerInteractionAgent>();
    private Animator HumanAnimator => _player.GetCharacterMovement().GetAnimator();
    /// <summary>
    /// Playback time as a fraction of the current clip's length; 0.3 s into a 1 s clip reads 0.30,
    /// which is how the contact phases below are compared.
    /// </summary>
    private static float Phase => LocalVisual.PlaybackTime / LocalVisual.Length(Clip);

    public FoxWorkTests()
    {
        _player = SpawnFox();
    }

    private T Station<T>(string name) where T : Component
    {
        // Creates a bare named object carrying one component and adds it to World.Objects so the
        // world tracks it; the component type is what the hooks read.
        var obj = new GameObject(name);
        World.Objects.Add(obj);
        return obj.AddComponent<T>();
    }

    /// <summary>The game hands the agent its session and reads it back through GetInteractionSession.</summary>
    private T Rent<T>(T session) where T : InteractionSession
    {
        session.Agent = Agent;
        // The session is written straight into the agent's field, and the getter is called once
        // afterwards so code watching GetInteractionSession picks it up; a session never passed
        // through Rent, like the first skinning swing below, has not been seen that way.
        Agent._interactionSession = session;
        Agent.GetInteractionSession();
        return session;
    }

    /// <summary>
    /// Puts a state on an animator layer by its full-path hash with the given normalized time; the
    /// layer defaults to the base layer 0.
    /// </summary>
    private void State(string state, float time, int layer = 0) =>
        HumanAnimator.SetLayerState(layer, new AnimatorStateInfo { fullPathHash = Animator.StringToHash(state), normalizedTime = time });

    /// <summary>
    /// Steps one clip length plus two frames at 30 per second: a 1.2 s clip gives 36 + 2 = 38
    /// steps, so the clip has surely ended.
    /// </summary>
    private static void StepPast(string clip) => GameWorld.Step((int)(LocalVisual.Length(clip) * 30f) + 2);

    [Fact]
    public void RunningGatherSessionShowsTheGatherClipOfItsItem()
    {
        var bush = Station<GatherInteraction>("Bush");
        var session = Rent(new PlayerGatherInteractionSession { SessionState = InteractionSessionState.Active, GatherInteraction = bush, Interaction = bush });
        bush.gatherableItem = new ItemInfo { name = "Item_Food_Berries" };
        // An active session alone shows nothing until _actionStarted is set.
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);

        // Once an action has started, the clip follows the gatherable item's name and is reread
        // every frame as the item changes.
        session._actionStarted = "GatherMiddle";
        foreach (var (item, clip) in new[] { ("Item_Food_Egg", "fox_gather_low"), ("Item_Wood_Sticks", "fox_gather_tug"),
            ("Item_Food_Berries", "fox_gather_raised"), ("Item_Food_Honeycomb", "fox_gather_high"), ("Item_Elements_Water", "fox_gather_care") })
        {
            bush.gatherableItem = new ItemInfo { name = item };
            GameWorld.Step(5);
            Assert.Equal(clip, Clip);
        }
        // An unlisted item has no gather clip; the started action still shows the plain dig.
        bush.gatherableItem = new ItemInfo { name = "Item_Stone_Flint" };
        GameWorld.Step(5);
        Assert.Equal("fox_dig", Clip);

        // Clearing the session returns the fox to idle and logs the finish.
        Agent.ClearInteractionSession(session);
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);
        Assert.Contains("Fox work animation: finished", Logged);
    }

    [Fact]
    public void GatherActionBeginningGivesAShortDig()
    {
        // BeginAction on a session the agent does not hold still plays the dig at once, before any
        // frame is stepped.
        new PlayerGatherInteractionSession { PlayerAgent = Agent }.BeginAction();
        Assert.Equal("fox_dig", Clip);
        Assert.Contains("Fox work animation: direct gather/harvest signal.", Logged);
        // Still digging at 30 frames (1 s) and idle by 36 (1.2 s), which pins how long the short
        // dig holds.
        GameWorld.Step(30);
        Assert.Equal("fox_dig", Clip);
        GameWorld.Step(6);
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void ImpactHarvestSwingBitesOnlyInTheOngoingState()
    {
        var tree = Station<HarvestInteraction>("Tree");
        var harvest = Rent(new PlayerHarvestInteractionSession { SessionState = InteractionSessionState.Started, PlayerAgent = Agent, HarvestInteraction = tree, Interaction = tree });
        // In the Started state the damage swing plays nothing; only the Ongoing state turns it
        // into the attack clip.
        harvest._OnBeginDamageSwing(null);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);

        harvest.SessionState = InteractionSessionState.Ongoing;
        harvest._OnBeginDamageSwing(null);
        GameWorld.Step();
        Assert.Equal("wolf_attack1", Clip);
        StepPast("wolf_attack1");
        // The chop itself comes from the animator state, so the held harvest shows no dig.
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void SkinningSwingDigsUnlessItsSessionLeavesTheClipToTheSkinningState()
    {
        var carcass = Station<HarvestInteraction>("Carcass");
        carcass.attackMoveset = new Moveset { name = "Moveset_HarvestSkinning" };
        var skinning = new PlayerHarvestInteractionSession { SessionState = InteractionSessionState.Ongoing, PlayerAgent = Agent, HarvestInteraction = carcass, Interaction = carcass };
        // This session was never handed to the agent, so the swing plays the dig at once, with no
        // step.
        skinning._OnBeginDamageSwing(null);
        Assert.Equal("fox_dig", Clip);

        // Lets the dig run out over 36 frames before the same session is rented; once tracked, its
        // swing leaves the clip to the animator state.
        GameWorld.Step(36);
        Rent(skinning);
        skinning._OnBeginDamageSwing(null);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);
        // A tracked skinning harvest borrows the chop state as a skin pull, its contact at 0.15.
        State("Attack1H.Harvest.VerticalTargetAxe", 0.348380715f);
        GameWorld.Step();
        Assert.Equal("fox_skin_pull", Clip);
        Assert.Equal(0.15f, Phase, 3);
    }

    [Fact]
    public void ToolStatesOfTheAnimatorShowTheirClipsWithTheContactOnTheFoxContact()
    {
        var tree = Station<HarvestInteraction>("Tree");
        Rent(new PlayerHarvestInteractionSession { SessionState = InteractionSessionState.Active, HarvestInteraction = tree, Interaction = tree });
        // Each row pairs the human's normalized time at its contact with the fox phase it must map
        // to, so the human's contact lands on the fox clip's contact; the rented Active harvest
        // session is what lets these states through.
        foreach (var (state, contact, clip, phase) in new[]
        {
            ("Attack1H.Harvest.VerticalTargetAxe", 0.348380715f, "fox_chop_side", 0.30f),
            ("Actions.Chop.Chop Ground 2H", 0.257731885f, "fox_chop_down", 0.30f),
            ("Actions.Till.Hoe Attack", 0.35517812f, "fox_soil_rake", 0.30f),
            ("Actions.Build", 0.17844622f, "fox_build_strike", 0.22f),
            ("Actions.Skinning", 0.15119007f, "fox_skin_pull", 0.15f),
        })
        {
            State(state, contact);
            GameWorld.Step();
            Assert.Equal(clip, Clip);
            Assert.Equal(phase, Phase, 3);
        }
    }

    [Fact]
    public void ChopStateWithoutAnImpactHarvestSessionIsNotShown()
    {
        // No harvest session is rented here, so the same chop state is ignored.
        State("Attack1H.Harvest.VerticalTargetAxe", 0.2f);
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void ActiveCraftSessionWithItsMenuClosedShowsTheCraftWork()
    {
        var bench = Station<CraftInteraction>("Workbench");
        // While the session still wants the craft menu open the fox stays idle; closing the menu
        // starts the craft work.
        var craft = Rent(new PlayerCraftInteractionSession { SessionState = InteractionSessionState.Active, Interaction = bench, _menuShouldBeOpened = true, _volumeTarget = 1f });
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);
        craft._menuShouldBeOpened = false;
        GameWorld.Step(5);
        Assert.Equal("fox_craft_work", Clip);
    }

    [Fact]
    public void AnvilAndBellowsStatesShowTheSmithClipsWithTheirContacts()
    {
        // Anvil and bellows need no session; the state alone picks the clip, and both bellows
        // halves share the contact phase 0.55.
        foreach (var (state, contact, clip, phase) in new[]
        {
            ("Actions.Anvil", 0.305414f, "fox_anvil_tap", 0.30f),
            ("Actions.Bellows.Bellows Push Down", 0.5509408f, "fox_bellows_push", 0.55f),
            ("Actions.Bellows.Bellows Pull Up", 0.48663473f, "fox_bellows_return", 0.55f),
        })
        {
            State(state, contact);
            GameWorld.Step();
            Assert.Equal(clip, Clip);
            Assert.Equal(phase, Phase, 3);
        }
    }

    [Fact]
    public void SmithStateOnAWeightedUpperLayerWinsOverTheBaseLayer()
    {
        // The base layer holds bellows and layer 1 holds anvil; at zero weight layer 1 is not
        // read, so the fox holds bellows-up at the state's own time 0.4.
        State("Actions.Bellows.Bellows Idle Up", 0.4f);
        State("Actions.Anvil", 0.1f, 1);
        HumanAnimator.SetLayerWeight(1, 0f);
        GameWorld.Step();
        Assert.Equal("fox_bellows_up", Clip);
        Assert.Equal(0.4f, Phase, 3);
        // At full weight the upper layer's anvil state wins.
        HumanAnimator.SetLayerWeight(1, 1f);
        GameWorld.Step();
        Assert.Equal("fox_anvil_tap", Clip);
    }

    [Fact]
    public void RitualFireAndResearchStatesShowTheirClips()
    {
        State("Actions.Religion.Shaman Cast", 0.2f);
        GameWorld.Step();
        Assert.Equal("fox_ritual_boon", Clip);
        // The boon clip is logged as played from its start.
        Assert.Contains(Logged, line => line.StartsWith("Fox player boon playback from start"));

        State("Actions.Religion.Shaman Praying", 0.2f);
        GameWorld.Step();
        Assert.Equal("fox_ritual_channel", Clip);
        // Praying while a confirmed study of an item has started is research.
        Rent(new PlayerStudyInteractionSession { SessionState = InteractionSessionState.Started, _confirmed = true, _studiedItem = new ItemInfo { name = "Item_Relic" } });
        GameWorld.Step();
        Assert.Equal("fox_research", Clip);

        State("Actions.StartFire", 0.2f);
        GameWorld.Step();
        Assert.Equal("fox_light_fire", Clip);
    }

    [Fact]
    public void PickupSessionAndMatchedCreaturePickupPlayThePickupClip()
    {
        // _WaitForAction starts the pickup at once, logged as unconfirmed; it lasts past 30 frames
        // and is over by 33 (1.1 s).
        new PickupInteractionSession { Agent = Agent }._WaitForAction();
        Assert.Equal("fox_pickup", Clip);
        Assert.Contains("Fox pickup animation started; confirmed transfer=False", Logged);
        GameWorld.Step(30);
        Assert.Equal("fox_pickup", Clip);
        GameWorld.Step(3);
        Assert.Equal("wolf_idle", Clip);

        var creature = new PickupCreatureInteractionSession { Agent = Agent };
        // A failed target match plays nothing; a successful match plays the pickup.
        creature._OnTargetMatched(false);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);
        creature._OnTargetMatched(true);
        GameWorld.Step();
        Assert.Equal("fox_pickup", Clip);
    }

    [Fact]
    public void ShiftGatherAndTakenItemsPlayTheQuickPickup()
    {
        var bush = Station<GatherInteraction>("Bush");
        // Without Shift a gather charge plays nothing, and neither does taking zero items.
        bush.GatherItemsCharge(Agent, 2);
        _player.Inventory.character = _player;
        _player.Inventory.TakeItems(null, 0);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);

        EngineHost.Hold(KeyCode.LeftShift, true);
        // Shift is released in finally so the key is let go even if the charge throws.
        try { bush.GatherItemsCharge(Agent, 2); } finally { EngineHost.Hold(KeyCode.LeftShift, false); }
        Assert.Equal("fox_pickup", Clip);
        // After the first pickup has run out, taking three items starts a second one; both log as
        // confirmed transfers.
        GameWorld.Step(40);
        _player.Inventory.TakeItems(null, 3);
        Assert.Equal("fox_pickup", Clip);
        Assert.Equal(2, Logged.Count(line => line == "Fox pickup animation started; confirmed transfer=True"));
    }

    [Fact]
    public void MovingCutsAnOrdinaryPickupButNotAQuickOne()
    {
        new PickupInteractionSession { Agent = Agent }._WaitForAction();
        // Three frames of walking at 0.1 per frame cut an ordinary pickup.
        Walk(3);
        Assert.NotEqual("fox_pickup", Clip);
        GameWorld.Step(40);

        _player.Inventory.character = _player;
        // A pickup started by taking items survives the same walk.
        _player.Inventory.TakeItems(null, 1);
        Walk(3);
        Assert.Equal("fox_pickup", Clip);
    }

    private void Walk(int frames)
    {
        for (int i = 0; i < frames; i++) { _player.transform.position += new Vector3(0.1f, 0f, 0f); GameWorld.Step(); }
    }

    /// <summary>
    /// Builds a consumable whose moveset carries the name, attack action and display duration that
    /// the consume animation reads.
    /// </summary>
    private static Consumable Food(string moveset, string action, float seconds) =>
        new() { ConsumableInfo = new ConsumableInfo { moveSet = new Moveset { name = moveset, attackActionName = action, displayDuration = seconds } } };

    [Fact]
    public void StartedConsumeAnimationEatsForTheItemsDisplayTime()
    {
        var meal = Food("Moveset_Consume", "Eat", 3f);
        // With no target object nothing plays and the call returns false.
        Assert.False(meal._TryPlayConsumeAnimation(null));
        Assert.True(meal._TryPlayConsumeAnimation(_player.gameObject));
        // A 3 s display time is 90 frames: still eating after 1 + 85 = 86 frames, idle by 91.
        GameWorld.Step();
        Assert.Equal("fox_eat", Clip);
        GameWorld.Step(85);
        Assert.Equal("fox_eat", Clip);
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void DrinkIsFoundByItsMovesetAndItsTimeDefaultsOrIsClamped()
    {
        // A drink is found by its moveset name with no action name; a zero time falls back to a
        // default that the asserts pin between 73 and 78 frames.
        Food("Moveset_DrinkWater", null, 0f)._TryPlayConsumeAnimation(_player.gameObject);
        GameWorld.Step(73);
        Assert.Equal("fox_drink", Clip);
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);

        // A 60 s time is cut down: still drinking at 148 frames and idle by 153, about five
        // seconds.
        Food("Moveset_DrinkWater", null, 60f)._TryPlayConsumeAnimation(_player.gameObject);
        GameWorld.Step(148);
        Assert.Equal("fox_drink", Clip);
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);

        // A moveset that is neither eat nor drink plays nothing, even with an action name.
        Food("Moveset_Throw", "Throw", 3f)._TryPlayConsumeAnimation(_player.gameObject);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void TriggeredActionsAndEquippingPlayTheirMappedClips()
    {
        var geometry = _player.GetCharacterMovement().characterGeometry.GetComponent<CharacterGeometry>();
        // Wave and Build have no fox clip, so nothing plays.
        geometry.TriggerAction("Wave");
        geometry.TriggerAction("Build");
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);

        geometry.TriggerAction("_Chop_Ground");
        Assert.Equal("fox_chop_down", Clip);
        // Still playing two frames before its length runs out, and over once StepPast has gone
        // beyond it.
        GameWorld.Step((int)(LocalVisual.Length("fox_chop_down") * 30f) - 2);
        Assert.Equal("fox_chop_down", Clip);
        StepPast("fox_chop_down");
        Assert.Equal("wolf_idle", Clip);

        // Equipping null plays nothing; any real item plays the equip clip at once.
        _player.GetComponent<EquipmentManager>()._OnItemEquipped(null);
        Assert.Equal("wolf_idle", Clip);
        _player.GetComponent<EquipmentManager>()._OnItemEquipped(new EquipmentItem());
        Assert.Equal("fox_equip", Clip);
    }

    [Fact]
    public void HealPatientLiesDownSleepsAndWakes()
    {
        var bed = Station<HealInteraction>("Bed");
        bed.healOutlet = Station<HealOutlet>("Infirmary");
        // The bed links to a heal outlet, and the session is occupied with its target matched
        // before Start; the patient pose is logged as it begins.
        var heal = new HealInteractionSession { Agent = Agent, Interaction = bed, SessionState = InteractionSessionState.Occupied, _targetMatched = true };
        heal.Start();
        GameWorld.Step(5);
        Assert.Equal("fox_lie_down", Clip);
        Assert.Contains(Logged, line => line.StartsWith("Fox treatment patient pose: "));
        // Lying down hands over to sleep once the lie-down clip has run.
        StepPast("fox_lie_down");
        Assert.Equal("fox_sleep", Clip);

        // Ending the session plays the wake clip, then idle.
        heal.End();
        GameWorld.Step(5);
        Assert.Equal("fox_wake", Clip);
        StepPast("fox_wake");
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void SittingRestSitsDownSitsAndStands()
    {
        var seat = Station<RestInteraction>("Bench");
        // The started action Sit_Rest picks the sitting path: sit down, then the sit loop.
        var rest = Rent(new RestInteractionSession { SessionState = InteractionSessionState.Active, Interaction = seat, _startedAction = "Sit_Rest" });
        GameWorld.Step(5);
        Assert.Equal("fox_sit_down", Clip);
        StepPast("fox_sit_down");
        Assert.Equal("fox_sit", Clip);

        // Clearing the session stands the fox up before idle.
        Agent.ClearInteractionSession(rest);
        GameWorld.Step(5);
        Assert.Equal("fox_sit_up", Clip);
        StepPast("fox_sit_up");
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void RestPoseWaitsForAnActionOrSleepAndSleepWinsOverSitting()
    {
        var bed = Station<RestInteraction>("Bed");
        // With no started action and no sleep, the rest session shows nothing.
        var rest = Rent(new RestInteractionSession { SessionState = InteractionSessionState.Active, Interaction = bed });
        GameWorld.Step(5);
        Assert.Equal("wolf_idle", Clip);
        // With both a sit action and applied sleeping effects the fox lies down, so sleep is
        // checked first.
        rest._startedAction = "Sit_Rest";
        rest._sleepingEffectsApplied = true;
        GameWorld.Step(5);
        Assert.Equal("fox_lie_down", Clip);
    }
}
