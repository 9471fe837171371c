/*
 * Adds a Fox player character by cloning a male human definition and tracking which spawned
 * players are foxes, using instance IDs. Harmony patches on managers, characters and the selection
 * page keep that identity in step. EnsureDefinition must succeed before fox spawning or menu setup
 * can work, because it fills HumanDefinition and FoxDefinition, which the other methods share.
 * Save patches write a fox boolean and fox colors next to the game's own data. Load patches read
 * them back, set the spawner to the fox definition and re-register the player. Menu patches attach
 * one WolfMenuPreview per selection page and drive it through refresh, visibility, save-preview
 * and selection calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SandSailorStudio.Storage;
using UnityEngine;
using SSSGame;
using SSSGame.UI;

namespace AskaWolfPrototype;

internal static class WolfSelection
{
    /// <summary>
    /// Always written as false by SaveCharacter; nothing in this class reads it back.
    /// </summary>
    internal const string SaveKey = "com.aska.wolfprototype.character";
    internal const string FoxSaveKey = "com.aska.wolfprototype.fox";
    private const string DefinitionName = "AskaWolfPrototype_Wolf";
    /// <summary>
    /// Maps a Unity instance ID to the player registered as a fox under it. Membership in this map
    /// is the only thing IsFox checks, so the fox identity does not depend on player.definition.
    /// </summary>
    private static readonly Dictionary<int, PlayerCharacter> Foxes = new();
    /// <summary>
    /// One menu preview per CharacterSelectionTabPage, keyed by the page's instance ID.
    /// TickPreviews removes an entry once its page has been destroyed.
    /// </summary>
    private static readonly Dictionary<int, WolfMenuPreview> Previews = new();
    /// <summary>
    /// Cached once from the first matching definition in any list and reused after that. Fox
    /// players are switched back to it after spawning.
    /// </summary>
    internal static PlayerCharacterDefinition HumanDefinition;
    internal static PlayerCharacterDefinition FoxDefinition;

    internal static bool IsFox(PlayerCharacter player)
    {
        // Besides finding the key, the stored object must be non-null under Unity's comparison and
        // the same object as the argument, so an entry left by a destroyed player does not count.
        return player != null
            && Foxes.TryGetValue(player.GetInstanceID(), out var animal)
            && animal != null
            && animal == player;
    }

    internal static void SetIdentity(
        PlayerCharacter player,
        bool fox,
        FoxPalette palette
    )
    {
        if (player == null)
        {
            return;
        }

        // A fox registration also gives FoxCustomization the palette. Clearing removes both the
        // map entry and the stored customization, so the two stay in sync.
        if (fox)
        {
            Foxes[player.GetInstanceID()] = player;
            FoxCustomization.Register(player, palette);
            return;
        }

        Foxes.Remove(player.GetInstanceID());
        FoxCustomization.Forget(player);
    }

    internal static bool IsAnimal(PlayerCharacter player)
    {
        return IsFox(player);
    }

    internal static bool HasFoxMarker(DataObject record)
    {
        // True only when the element exists, casts to DataElementBool and holds true. A record
        // with no key or a false value both give false.
        return record is not null
            && record.TryGetElement(FoxSaveKey, out var fox)
            && fox?.TryCast<DataElementBool>()?.value == true;
    }

    /// <summary>
    /// Swallows and logs every exception from the action, so a failure in these patches never
    /// propagates into the patched game method. Callers that throw InvalidOperationException on
    /// purpose end up as a log line.
    /// </summary>
    internal static void Guard(string operation, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"Fox {operation}: {exception}");
        }
    }

    internal static void EnsureDefinition(CharacterDefinitionList list)
    {
        // A null or empty list is left unchanged, and no human or fox definition is resolved from
        // it.
        if (list?.definitions is null || list.definitions.Count == 0)
        {
            return;
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        // Every entry with the wolf definition name is removed.
        for (var i = list.definitions.Count - 1; i >= 0; i--)
        {
            if (list.definitions[i]?.name == DefinitionName)
            {
                list.definitions.RemoveAt(i);
            }
        }

        // The search runs only while nothing is cached, so the first qualifying definition found
        // in any list wins for the rest of the session. Excluding the fox name stops the clone
        // from being picked as its own template.
        if (HumanDefinition == null)
        {
            foreach (var definition in list.definitions)
            {
                var player = definition?.TryCast<PlayerCharacterDefinition>();
                if (
                    player != null
                    && !player.female
                    && player.name != "AskaWolfPrototype_Fox"
                )
                {
                    HumanDefinition = player;
                    break;
                }
            }
        }

        if (HumanDefinition == null)
        {
            // Guard turns this into a logged error, and the fox is not added to this list.
            throw new InvalidOperationException(
                "Fox gameplay template missing."
            );
        }

        EnsureFox(list);
    }

    private static void EnsureFox(CharacterDefinitionList list)
    {
        // If the list already holds a fox definition, that object becomes the cached FoxDefinition
        // and nothing is added, so repeated calls on the same list never duplicate it.
        foreach (var definition in list.definitions)
        {
            if (definition != null && definition.name == "AskaWolfPrototype_Fox")
            {
                FoxDefinition = definition.Cast<PlayerCharacterDefinition>();
                return;
            }
        }

        // The clone is made only once and the same instance is then added to every later list that
        // lacks it. DontUnloadUnusedAsset keeps Unity's unused-asset unloading from freeing it.
        if (FoxDefinition == null)
        {
            FoxDefinition = UnityEngine.Object.Instantiate(HumanDefinition);
            FoxDefinition.name = "AskaWolfPrototype_Fox";
            FoxDefinition.characterName = "Fox";
            FoxDefinition.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        list.definitions.Add(FoxDefinition);
    }

    /// <summary>
    /// Safe to call more than once per page: a second call returns once it finds a setup already
    /// pointing at FoxDefinition.
    /// </summary>
    internal static void PrepareMenu(CharacterSelectionTabPage page)
    {
        EnsureDefinition(page.playableCharacterDefinitions);
        if (FoxDefinition == null || page.characterSetups is null)
        {
            return;
        }

        foreach (var setup in page.characterSetups)
        {
            if (setup.characterDefinition == FoxDefinition)
            {
                return;
            }
        }

        // The fox entry borrows the first human setup that has a display, so it shares that
        // display object and that setup's color references and options.
        CharacterSelectionTabPage.CharacterDisplaySetup source = null;
        foreach (var setup in page.characterSetups)
        {
            if (
                setup.characterDefinition == HumanDefinition
                && setup.characterDisplay != null
            )
            {
                source = setup;
                break;
            }
        }

        if (source is null)
        {
            throw new InvalidOperationException(
                "Character picker has no human display to share with the wolf preview."
            );
        }

        // The preview is built around the shared display, and it is stored only after the new
        // setup has been added to the page.
        var preview = new WolfMenuPreview(page, source.characterDisplay);
        var animal = new CharacterSelectionTabPage.CharacterDisplaySetup
        {
            characterDefinition = FoxDefinition,
            characterDisplay = source.characterDisplay,
            hairColorReference = source.hairColorReference,
            tattooColorReference = source.tattooColorReference,
            skinColorReference = source.skinColorReference,
            hairColorOptions = source.hairColorOptions,
            irisColorOptions = source.irisColorOptions,
            tattooColorOptions = source.tattooColorOptions,
            skinColorOptions = source.skinColorOptions,
            characterStatsInfo = WolfMenuCards.Create(
                source.characterStatsInfo,
                true
            ),
        };
        page.characterSetups.Add(animal);
        Previews[page.GetInstanceID()] = preview;
        Plugin.Logger.LogInfo(
            "Fox character picker entry prepared."
        );
    }

    /// <summary>
    /// Does nothing for pages that PrepareMenu never finished preparing.
    /// </summary>
    internal static void RefreshMenu(CharacterSelectionTabPage page)
    {
        if (Previews.TryGetValue(page.GetInstanceID(), out var preview))
        {
            preview.Refresh();
        }
    }

    internal static void PrepareMenuStats(CharacterSelectionTabPage page)
    {
        if (Previews.TryGetValue(page.GetInstanceID(), out var preview))
        {
            preview.PrepareStats();
        }
    }

    /// <summary>
    /// Intended to be called regularly. It ticks live previews and disposes of any preview whose
    /// page Unity has destroyed.
    /// </summary>
    internal static void TickPreviews()
    {
        List<int> stale = null;
        foreach (var pair in Previews)
        {
            var preview = pair.Value;
            // Page == null uses Unity's destroyed-object comparison. Disposal runs inside Guard so
            // that one failing preview does not stop cleanup of the others.
            if (preview.Page == null)
            {
                Guard("preview cleanup", preview.Dispose);
                (stale ??= new List<int>()).Add(pair.Key);
                continue;
            }

            preview.Tick();
        }

        // Keys are removed after the loop because changing a Dictionary while enumerating it
        // throws.
        if (stale is not null)
        {
            foreach (var id in stale)
            {
                Previews.Remove(id);
            }
        }
    }

    [HarmonyPatch(
        typeof(PlayerSessionConfigurationManager),
        nameof(PlayerSessionConfigurationManager.Awake)
    )]
    private static class ConfigurationAwake
    {
        /// <summary>
        /// Prefix, so the fox definition is in playableCharacters before the manager's own Awake
        /// runs. Clearing Loaded drops any palette left over from an earlier load.
        /// </summary>
        private static void Prefix(PlayerSessionConfigurationManager __instance)
        {
            Guard(
                "configuration registration",
                () =>
                {
                    FoxCustomization.Loaded = null;
                    EnsureDefinition(__instance.playableCharacters);
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerManager),
        nameof(PlayerManager.Awake)
    )]
    private static class ManagerAwake
    {
        private static void Prefix(PlayerManager __instance)
        {
            Guard(
                "player registration",
                () =>
                {
                    // Records which manager is current. ManagerDestroyed compares against this
                    // before resetting anything.
                    FoxCoop.Manager = __instance;
                    EnsureDefinition(__instance.playableCharacters);
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerManager),
        nameof(PlayerManager.OnDestroy)
    )]
    private static class ManagerDestroyed
    {
        private static void Prefix(PlayerManager __instance)
        {
            Guard(
                "co-op cleanup",
                () =>
                {
                    // Destroying any other PlayerManager instance leaves the co-op state
                    // untouched.
                    if (FoxCoop.Manager != __instance)
                    {
                        return;
                    }

                    // Players and the co-op and villager-network state are cleared before the
                    // manager reference is dropped.
                    Plugin.Behaviour?.ClearPlayers();
                    FoxCoop.Reset();
                    FoxVillagerNetwork.Reset();
                    FoxCoop.Manager = null;
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerCharacter),
        nameof(PlayerCharacter.Serialize)
    )]
    private static class SavePerPlayerIdentity
    {
        private static void Postfix(
            PlayerCharacter __instance,
            DataObject __result
        )
        {
            Guard(
                "per-player save identity",
                () =>
                {
                    if (__result is null)
                    {
                        return;
                    }

                    // The marker is written for every player, with false for non-foxes, so a later
                    // load can tell a human apart from a record that has no marker. Colors are
                    // written only for foxes.
                    __result.AddElement(FoxSaveKey, IsFox(__instance));
                    if (IsFox(__instance))
                    {
                        FoxCustomization.Write(
                            __result,
                            FoxCustomization.For(__instance)
                        );
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerCharacter),
        nameof(PlayerCharacter.Deserialize)
    )]
    private static class LoadPerPlayerIdentity
    {
        /// <summary>
        /// Prefix, so the identity is set before Deserialize runs.
        /// </summary>
        private static void Prefix(
            PlayerCharacter __instance,
            DataObject source
        )
        {
            Guard(
                "per-player load identity",
                () =>
                {
                    // Acts only when a boolean marker is present. Records without it keep whatever
                    // identity the player already had, while a marker of false removes the fox
                    // registration.
                    if (
                        source is not null
                        && source.TryGetElement(FoxSaveKey, out var fox)
                        && fox?.TryCast<DataElementBool>() is not null
                    )
                    {
                        SetIdentity(
                            __instance,
                            HasFoxMarker(source),
                            FoxCustomization.Read(source)
                        );
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerCharacter),
        nameof(PlayerCharacter.OnDestroy)
    )]
    private static class ForgetPlayer
    {
        private static void Prefix(PlayerCharacter __instance)
        {
            Guard(
                "identity cleanup",
                () =>
                {
                    // Clears the map entry and the customization, then the per-player stats and
                    // interaction tracking, so nothing outlives the destroyed player.
                    SetIdentity(__instance, fox: false, default);
                    WolfStats.Forget(__instance);
                    FoxInteractionTracking.Forget(__instance);
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(CharacterSelectionTabPage),
        nameof(CharacterSelectionTabPage.Init)
    )]
    private static class MenuInit
    {
        /// <summary>
        /// Prefix, so the fox setup is already in characterSetups when Init builds the picker from
        /// it.
        /// </summary>
        private static void Prefix(CharacterSelectionTabPage __instance)
        {
            Guard("menu registration", () => PrepareMenu(__instance));
        }
    }

    [HarmonyPatch(
        typeof(CharacterSelectionTabPage),
        nameof(CharacterSelectionTabPage.RefreshSelection)
    )]
    private static class MenuRefresh
    {
        /// <summary>
        /// Stats are prepared before RefreshSelection runs and the preview is refreshed after it,
        /// so the refresh sees the game's updated selection.
        /// </summary>
        private static void Prefix(CharacterSelectionTabPage __instance)
        {
            Guard("menu stats", () => PrepareMenuStats(__instance));
        }

        private static void Postfix(CharacterSelectionTabPage __instance)
        {
            Guard("menu refresh", () => RefreshMenu(__instance));
        }
    }

    [HarmonyPatch(
        typeof(CharacterDisplay),
        nameof(CharacterDisplay.SetGeometryRenderersActiveState)
    )]
    private static class DisplayVisibility
    {
        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument, the requested active
        /// state. It is forwarded to every preview, and each preview is passed the display so it
        /// can tell whether the call concerns it.
        /// </summary>
        private static void Postfix(CharacterDisplay __instance, bool __0)
        {
            Guard(
                "display visibility",
                () =>
                {
                    foreach (var preview in Previews.Values)
                    {
                        preview.SetDisplayVisibility(__instance, __0);
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(CharacterSelectionTabPage),
        nameof(CharacterSelectionTabPage.TryLoadCharacterFromSaveFile)
    )]
    private static class SavePreview
    {
        /// <summary>
        /// Runs before the page loads a character from the save with this session id, so the
        /// preview can start showing that save.
        /// </summary>
        private static void Prefix(CharacterSelectionTabPage __instance, string sessionId)
        {
            Guard(
                "save preview",
                () =>
                {
                    if (
                        Previews.TryGetValue(
                            __instance.GetInstanceID(),
                            out var preview
                        )
                    )
                    {
                        preview.BeginSavePreview(sessionId);
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(CharacterSelectionTabPage),
        nameof(CharacterSelectionTabPage.SelectCharacter)
    )]
    private static class SelectMenuCharacter
    {
        private static void Prefix(
            CharacterSelectionTabPage __instance,
            bool isOverride
        )
        {
            Guard(
                "preview selection",
                () =>
                {
                    // Only non-override selections, such as the player picking directly, drop the
                    // palette loaded from a save and end the save preview. Override selections
                    // keep both.
                    if (!isOverride)
                    {
                        FoxCustomization.Loaded = null;
                        if (
                            Previews.TryGetValue(
                                __instance.GetInstanceID(),
                                out var preview
                            )
                        )
                        {
                            preview.ClearSavePreview();
                        }
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerCharacterDefinition),
        nameof(PlayerCharacterDefinition.Spawn)
    )]
    private static class CharacterSpawn
    {
        private static void Postfix(
            PlayerCharacterDefinition __instance,
            GameObject __result
        )
        {
            Guard(
                "spawn identity",
                () =>
                {
                    if (__result == null)
                    {
                        return;
                    }

                    var player = __result.GetComponent<PlayerCharacter>();
                    if (player == null)
                    {
                        return;
                    }

                    // Any earlier entry under this ID is cleared first, so a player spawned from
                    // another definition is never left marked as a fox.
                    Foxes.Remove(player.GetInstanceID());
                    if (__instance == FoxDefinition)
                    {
                        // The spawned fox carries the human definition, so the game's own save
                        // data names the human character. The fox identity lives only in the Foxes
                        // map and the saved marker.
                        player.definition = HumanDefinition;
                        Foxes[player.GetInstanceID()] = player;
                        // This Register overload is given no palette, unlike SetIdentity, which
                        // passes the palette read from a save.
                        FoxCustomization.Register(player);
                        WolfStats.ApplyPlayer(player, true, false, false);
                        Plugin.Logger.LogInfo(
                            "Fox spawned; vanilla save identity retained with its existing Fox marker."
                        );
                    }
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerManager),
        nameof(PlayerManager.Serialize)
    )]
    private static class SaveCharacter
    {
        private static void Postfix(PlayerManager __instance, DataElement __result)
        {
            Guard(
                "save identity",
                () =>
                {
                    var root = __result?.TryCast<DataObject>();
                    if (root is null)
                    {
                        return;
                    }

                    // The wolf marker is always false, and the log line reports that same value.
                    var wolf = false;
                    root.AddElement(SaveKey, wolf);
                    // Only the local player's identity goes into the manager record. A missing
                    // LocalPlayer or playerCharacter gives IsFox(null), which writes false.
                    root.AddElement(
                        FoxSaveKey,
                        IsFox(__instance.LocalPlayer?.playerCharacter)
                    );
                    if (IsFox(__instance.LocalPlayer?.playerCharacter))
                    {
                        FoxCustomization.Write(
                            root,
                            FoxCustomization.For(
                                __instance.LocalPlayer.playerCharacter
                            )
                        );
                    }
                    Plugin.Logger.LogDebug(
                        $"Saved animal markers: Wolf={wolf}, Fox={IsFox(__instance.LocalPlayer?.playerCharacter)}."
                    );
                }
            );
        }
    }

    [HarmonyPatch(
        typeof(PlayerManager),
        nameof(PlayerManager.Deserialize)
    )]
    private static class LoadCharacter
    {
        private static void Postfix(PlayerManager __instance, DataElement data)
        {
            Guard(
                "load identity",
                () =>
                {
                    var root = data?.TryCast<DataObject>();
                    // Loaded is set on every load: the saved fox palette when the marker is true,
                    // otherwise null, so a human save clears colors left by an earlier fox load.
                    FoxCustomization.Loaded = HasFoxMarker(root)
                        ? FoxCustomization.Read(root)
                        : null;
                    if (!HasFoxMarker(root))
                    {
                        return;
                    }

                    // Makes sure FoxDefinition exists for this manager's list before the spawner
                    // is pointed at it.
                    EnsureDefinition(__instance.playableCharacters);
                    if (FoxDefinition == null || __instance.spawner == null)
                    {
                        throw new InvalidOperationException(
                            "Cannot restore the saved Fox character: definition/spawner missing."
                        );
                    }

                    // Setting the spawner's character to FoxDefinition is what lets CharacterSpawn
                    // recognise the spawn as a fox and register it.
                    __instance.spawner.character = FoxDefinition;
                    Plugin.Logger.LogInfo(
                        "Restored Fox character choice and colors from save data."
                    );
                }
            );
        }
    }
}
