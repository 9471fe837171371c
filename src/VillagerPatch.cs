/*
 * Tracks heal sessions for players and villagers so other code can ask whether a character is
 * currently resting as a patient, and maps villager work to clip names. Harmony postfixes on the
 * game's Start record sessions in FoxTreatmentContext, and prefixes on End remove them; Resting
 * and PlayerResting read that shared state. FoxVillagerAnimationSignals turns animator state
 * hashes into clip names and reports each new occurrence once per layer. FoxVillagerMarkers lifts
 * a villager's marker transforms each tick and restores them on Dispose. FoxVillagerMovement
 * scales the movement speed of registered villagers.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.AI;
using static SSSGame.VillagerActionConfig;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AskaWolfPrototype;

/// <summary>
/// Holds per-actor session records keyed by Unity instance ID, shared by the Start and End patches
/// below. Every exception is caught and passed to Warn.
/// </summary>
internal static class FoxTreatmentContext
{
    /// <summary>
    /// Villager patients keyed by the actor transform's instance ID. Each entry keeps the session,
    /// the station it began on, the geometry whose started actions are checked, and the rest action
    /// name that Resting looks for.
    /// </summary>
    private static readonly Dictionary<int, (Transform Actor, InteractionSession Session, HealInteraction Station, CharacterGeometry Geometry, string Action)> Patients = new();
    private static readonly Dictionary<int, (PlayerCharacter Player, PlayerHealInteractionConfig.HealInteractionSession Session)> PlayerSessions = new();
    /// <summary>
    /// _warned limits warnings to one. _startTraces and _playerTraces cap their logs at eight each,
    /// and _tracedPlayerSession holds the native pointer of the last session logged by TracePlayer.
    /// </summary>
    private static bool _warned;
    private static int _playerTraces;
    private static int _startTraces;
    private static IntPtr _tracedPlayerSession;

    internal static void Start(InteractionSession session, HealInteraction station, string action, CharacterGeometry geometry)
    {
        try
        {
            // Sessions are recorded only when the station is the one its outlet names as
            // healInteraction_Wounded and the action name is not blank.
            if (station == null || station.healOutlet == null || station.healOutlet.healInteraction_Wounded != station || string.IsNullOrWhiteSpace(action)) return;
            var actor = session?.Agent?.GetTransform();
            if (actor == null) return;
            // Past 256 entries the whole table is dropped rather than evicted one by one, so
            // entries whose End never ran cannot grow it without bound; live sessions come back
            // only on their next Start.
            if (Patients.Count > 256) Patients.Clear();
            // A later Start for the same actor overwrites its entry. Missing geometry falls back
            // to a child search that includes inactive objects.
            Patients[actor.GetInstanceID()] = (actor, session, station, geometry ??
                actor.GetComponentInChildren<CharacterGeometry>(true), action);
        }
        catch (Exception exception) { Warn(exception); }
    }

    internal static void StartPlayer(PlayerHealInteractionConfig.HealInteractionSession session)
    {
        try
        {
            var actor = session?.Agent?.GetCharacter();
            if (actor == null) return;
            if (PlayerSessions.Count > 32) PlayerSessions.Clear();
            PlayerSessions[actor.GetInstanceID()] = (actor, session);
            // The counter is post-incremented, so only the first eight starts are logged; it keeps
            // counting afterwards.
            if (_startTraces++ < 8)
                Plugin.Logger.LogInfo($"Fox treatment player session: actor={actor.name}, " +
                    $"state={session.SessionState}, targetMatched={session._targetMatched}, " +
                    $"interaction={session.Interaction?.name ?? "none"}, " +
                    $"healerMoveset={session.Interaction?.healerMoveset?.name ?? "none (patient)"}.");
        }
        catch (Exception exception) { Warn(exception); }
    }

    /// <summary>
    /// The fast path uses the remembered session, which must belong to this same player and still
    /// pass PlayerPatient. Otherwise every occupied session listed for the player is checked.
    /// </summary>
    internal static bool PlayerResting(PlayerCharacter player)
    {
        if (player == null) return false;
        if (PlayerSessions.TryGetValue(player.GetInstanceID(), out var remembered) &&
            remembered.Player == player && PlayerPatient(remembered.Session))
        {
            TracePlayer(player, remembered.Session);
            return true;
        }
        foreach (var item in FoxInteractionTracking.For(player))
        {
            if (item == null || item.SessionState != InteractionSessionState.Occupied) continue;
            // TryCast yields null for sessions of other types, which are skipped.
            var treatment = item.TryCast<PlayerHealInteractionConfig.HealInteractionSession>();
            if (treatment != null && PlayerPatient(treatment))
            {
                TracePlayer(player, treatment);
                return true;
            }
        }
        return false;
    }

    private static void TracePlayer(PlayerCharacter player, PlayerHealInteractionConfig.HealInteractionSession treatment)
    {
        // A session already logged is skipped without using up the count, so at most eight
        // distinct sessions are traced.
        if (_tracedPlayerSession == treatment.Pointer || _playerTraces++ >= 8) return;
        _tracedPlayerSession = treatment.Pointer;
        Plugin.Logger.LogInfo($"Fox treatment patient pose: {player.name}; native bed target matched; " +
            "lie-down/rest sequence selected.");
    }

    /// <summary>
    /// The patient side is the one whose station has no healer moveset. The session must also be
    /// occupied with its target matched.
    /// </summary>
    internal static bool PlayerPatient(PlayerHealInteractionConfig.HealInteractionSession session)
    {
        var station = session?.Interaction;
        return session != null && session.SessionState == InteractionSessionState.Occupied &&
            session._targetMatched && station != null && station.healOutlet != null && station.healerMoveset == null;
    }

    /// <summary>
    /// Called from both End prefixes with either session type. For a villager session the player
    /// cast is null and only the villager table is checked. Entries are removed only when they hold
    /// this exact session, so an older session ending cannot erase a newer one for the same actor.
    /// </summary>
    internal static void End(InteractionSession session)
    {
        try
        {
            var treatment = session?.TryCast<PlayerHealInteractionConfig.HealInteractionSession>();
            var player = treatment?.Agent?.GetCharacter();
            if (player != null && PlayerSessions.TryGetValue(player.GetInstanceID(), out var remembered) &&
                remembered.Session == treatment) PlayerSessions.Remove(player.GetInstanceID());
            var actor = session?.Agent?.GetTransform();
            if (actor != null && Patients.TryGetValue(actor.GetInstanceID(), out var entry) &&
                entry.Session == session) Patients.Remove(actor.GetInstanceID());
        }
        catch (Exception exception) { Warn(exception); }
    }

    internal static bool Resting(Transform actor)
    {
        // The stored transform must equal the queried one, and the session must still be occupied
        // at the station it started on.
        if (actor == null || !Patients.TryGetValue(actor.GetInstanceID(), out var entry) ||
            entry.Actor != actor || entry.Session == null ||
            entry.Session.SessionState != InteractionSessionState.Occupied ||
            entry.Session.Interaction != entry.Station || entry.Geometry?._startedActions == null) return false;
        // Resting is true only while the geometry's started actions contain the exact action name,
        // compared with ordinal string equality.
        using var enumerator = entry.Geometry._startedActions.GetEnumerator();
        while (enumerator.MoveNext()) if (enumerator.Current == entry.Action) return true;
        return false;
    }

    private static void Warn(Exception exception)
    {
        // Only the first exception is logged for the life of the process; later ones stay silent.
        if (_warned) return;
        _warned = true;
        Plugin.Logger.LogWarning("Fox treatment context skipped: " + exception.Message);
    }
}

[HarmonyPatch(typeof(PlayerHealInteractionConfig.HealInteractionSession), nameof(PlayerHealInteractionConfig.HealInteractionSession.Start))]
internal static class FoxPlayerTreatmentStart
{
    /// <summary>
    /// As a postfix this runs after the game's Start has completed, so it sees the state that Start
    /// set.
    /// </summary>
    private static void Postfix(PlayerHealInteractionConfig.HealInteractionSession __instance) =>
        FoxTreatmentContext.StartPlayer(__instance);
}

[HarmonyPatch(typeof(VillagerHealInteractionConfig.VillagerHealInteractionSession), nameof(VillagerHealInteractionConfig.VillagerHealInteractionSession.Start))]
internal static class FoxVillagerTreatmentStart
{
    private static void Postfix(VillagerHealInteractionConfig.VillagerHealInteractionSession __instance) =>
        FoxTreatmentContext.Start(__instance, __instance.Interaction, __instance.Config?.restActionName,
            __instance._villager?.Geometry);
}

[HarmonyPatch(typeof(PlayerHealInteractionConfig.HealInteractionSession), nameof(PlayerHealInteractionConfig.HealInteractionSession.End))]
internal static class FoxPlayerTreatmentEnd
{
    /// <summary>
    /// As a prefix this runs before the game's End, so the entry is removed before End does any of
    /// its own work.
    /// </summary>
    private static void Prefix(PlayerHealInteractionConfig.HealInteractionSession __instance) =>
        FoxTreatmentContext.End(__instance);
}

[HarmonyPatch(typeof(VillagerHealInteractionConfig.VillagerHealInteractionSession), nameof(VillagerHealInteractionConfig.VillagerHealInteractionSession.End))]
internal static class FoxVillagerTreatmentEnd
{
    private static void Prefix(VillagerHealInteractionConfig.VillagerHealInteractionSession __instance) =>
        FoxTreatmentContext.End(__instance);
}

[HarmonyPatch(typeof(VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession), nameof(VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession._DealSimulatedDamage))]
internal static class FoxVillagerHarvestHook
{
    /// <summary>
    /// Before each simulated damage tick of an occupied harvest session, registers the session with
    /// FoxVillagers and then requests a clip. Skinning movesets register but request no clip here.
    /// </summary>
    private static void Prefix(VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession __instance)
    {
        try
        {
            if (__instance.SessionState != InteractionSessionState.Occupied) return;
            FoxVillagers.HarvestSession(__instance._villager, __instance, false);
            if (FoxSkinAnimation.IsSkinningMoveset(__instance._moveset?.name)) return;
            var strike = FoxActionMapping.ImpactHarvest(__instance._moveset?.name);
            // Striking movesets map their attack action name. For those, a result that is not a
            // harvest clip falls back to wolf_attack1. Non-striking movesets always end with
            // fox_dig, because "fox_dig" is chosen on both branches.
            var action = strike ? FoxActionMapping.Action(__instance._moveset?.attackActionName) : "fox_dig";
            FoxVillagers.Action(__instance._villager,
                FoxHarvestAnimation.IsHarvest(action) ? action : strike ? "wolf_attack1" : "fox_dig");
        }
        catch (Exception exception) { Plugin.Logger.LogWarning("Fox villager harvest skipped: " + exception.Message); }
    }
}

internal static class FoxVillagerActionMapping
{
    /// <summary>
    /// Nothing active, or a fox_hit request, always begins. Otherwise the request must differ from
    /// the current clip, must not be fox_pickup over a harvest, soil, build or skin clip, and must
    /// not have lower priority. For example, fox_chop_side to wolf_attack1 (1 to 2) passes, but
    /// wolf_attack1 to fox_pickup (2 to 1) fails.
    /// </summary>
    internal static bool CanBegin(string current, bool active, string requested)
    {
        return !active || requested == "fox_hit" || current != requested && !((
            FoxHarvestAnimation.IsHarvest(current) || FoxSoilAnimation.IsSoil(current) ||
            FoxBuildAnimation.IsBuild(current) || FoxSkinAnimation.IsSkin(current)) &&
            requested == "fox_pickup") && Priority(requested) >= Priority(current);
    }

    /// <summary>
    /// Unlisted clips rank 0, so any clip may replace them, but they cannot interrupt a listed
    /// clip.
    /// </summary>
    private static int Priority(string clip) => clip switch
    {
        "fox_hit" => 3, "wolf_attack1" => 2,
        "fox_chop_side" or "fox_chop_down" or "fox_soil_rake" or "fox_skin_pull" or "fox_build_strike" => 1,
        "fox_pickup" => 1, _ => 0
    };

    /// <summary>
    /// Melee and Slaughter, matched case-insensitively, become wolf_attack1 before the general
    /// mapping is used.
    /// </summary>
    internal static string Action(string action) =>
        string.Equals(action, "Melee", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(action, "Slaughter", StringComparison.OrdinalIgnoreCase) ? "wolf_attack1" :
        FoxActionMapping.Action(action);
}

internal sealed class FoxVillagerAnimationSignals
{
    /// <summary>
    /// Pairs animator state path names with clip names; the constructor hashes the path names into
    /// _clips.
    /// </summary>
    internal static readonly (string State, string Clip)[] States =
    {
        ("Actions.Melee 1H_1", "wolf_attack1"), ("Actions.Melee 1H_2", "wolf_attack1"),
        ("Actions.Melee 2H_1", "wolf_attack1"), ("Actions.Melee 2H_2", "wolf_attack1"),
        ("Actions.Melee Unarmed Heavy", "wolf_attack1"), ("Actions.Melee 1H Heavy", "wolf_attack1"),
        ("Actions.Melee 2H Heavy", "wolf_attack1"), ("Actions.Slaughter", "wolf_attack1"),
        ("Actions.Chop.Chop Ground 1H", "fox_chop_down"), ("Actions.Chop.Chop Ground 2H", "fox_chop_down"),
        ("Actions.Chop.Chop Side 1H", "fox_chop_side"), ("Actions.Chop.Chop Side 2H", "fox_chop_side"),
        ("Actions.PickupLog", "fox_pickup"), ("Actions.PickupLow", "fox_pickup"),
        ("Actions.PickupFront", "fox_pickup"), ("Actions.PickupShoulder", "fox_pickup"),
        ("Actions.PickupLow Front", "fox_pickup"), ("Actions.PickupLow Shoulder", "fox_pickup"),
        ("Actions.Crafting.Craft", "fox_craft_work"), ("Actions.Build", "fox_build_strike"),
        ("Actions.Till.Hoe Attack", "fox_soil_rake"), ("Actions.Shovel", "fox_soil_rake"),
        ("Actions.Rest.Sleep Idle", "fox_sleep"), ("Actions.Rest.Sleep Sit", "fox_sleep"),
        ("Actions.Rest.Sit sleep", "fox_sleep"), ("Actions.Rest.sit_Rest", "fox_sit"),
        ("Actions.Sleep.Sleep Start", "fox_sleep"), ("Actions.Sleep.Sleep Idle", "fox_sleep"),
        ("Base Layer.SitAtTable", "fox_sit"), ("Actions.Sit.Sit Start", "fox_sit"),
        ("Actions.Sit.Sit Idle_Sit", "fox_sit"), ("Actions.Sit.Sit Tired", "fox_sit"),
        ("Actions.Anvil", "fox_anvil_tap"), ("Actions.Skinning", "fox_skin_pull"),
        ("Actions.Carpentry.Carpentry Draw", "fox_dig"), ("Actions.Carpentry.Carpentry Rotate", "fox_dig"),
        ("Actions.Gather.Gather Mid", "fox_dig"), ("Actions.Gather.Gather Low Loop", "fox_dig")
    };
    private readonly Dictionary<int, string> _clips = new();
    private readonly Dictionary<int, (int State, float Time)> _layers = new();

    internal FoxVillagerAnimationSignals(Func<string, int> hash)
    {
        // Dictionary.Add throws on a repeated key, so every state name must hash to a distinct
        // value.
        foreach (var item in States) _clips.Add(hash(item.State), item.Clip);
    }

    internal void Reset() => _layers.Clear();

    internal string? Classify(int state) => _clips.TryGetValue(state, out var clip) ? clip : null;

    /// <summary>
    /// Returns a clip only when a new occurrence starts on the layer: a state change, time moving
    /// back by more than 0.05, or a looping state crossing a whole-number time. For example,
    /// looping with time going from 0.9 to 1.1 reports again, while a non-looping state doing the
    /// same returns null.
    /// </summary>
    internal string? Observe(int layer, int state, float time, bool loop)
    {
        var clip = Classify(state);
        // Unknown states and non-finite or negative times forget the layer, so the next known
        // state reports as new.
        if (clip == null || !float.IsFinite(time) || time < 0)
        {
            _layers.Remove(layer);
            return null;
        }
        var had = _layers.TryGetValue(layer, out var previous);
        _layers[layer] = (state, time);
        return had && state == previous.State && time + 0.05f >= previous.Time &&
            !(loop && MathF.Floor(time) > MathF.Floor(previous.Time)) ? null : clip;
    }
}

internal sealed class FoxVillagerMarkers : IDisposable
{
    /// <summary>
    /// Each anchor stores the marker, its parent at capture, its local position then, and a height
    /// offset above the shared level.
    /// </summary>
    private readonly List<(Transform Child, Transform? Parent, Vector3 LocalPosition, float Height)> _anchors = new();
    private float _nextScan;
    private bool _logged;

    private void Add(Transform? target, Villager villager)
    {
        // The villager root and the geometry root are never taken as anchors, and a marker already
        // held is not added twice.
        if (target == null || target == villager.transform || target == villager.Geometry?.transform) return;
        foreach (var item in _anchors) if (item.Child == target) return;
        // Example: a marker 2.6 above the villager gives 0.4, while one 4.0 above gives 1.8,
        // clamped to 0.8.
        var height = Mathf.Clamp(target.position.y - villager.transform.position.y - 2.2f, -0.3f, 0.8f);
        _anchors.Add((target, target.parent, target.localPosition, height));
    }

    private void Collect(Villager villager)
    {
        Add(villager.workstationMarker?.transform, villager);
        Add(villager.partyMarker?.transform, villager);
        Add(villager.combatMarker?.transform, villager);
        Add(villager.notificationMarker?.transform, villager);
        Add(villager.blessedMarker?.transform, villager);
        Add(villager.dialogueMarker?.transform, villager);
        Add(villager.OverheadWidgetPosition, villager);
    }

    internal bool Contains(Transform child, Villager? villager)
    {
        if (child == null || villager == null) return false;
        // Anchors are collected lazily on the first query if none exist yet.
        if (_anchors.Count == 0) Collect(villager);
        foreach (var anchor in _anchors)
            if (anchor.Child != null && (child == anchor.Child || child.IsChildOf(anchor.Child))) return true;
        return false;
    }

    internal void Tick(Villager villager, Transform? mouth)
    {
        if (villager == null || mouth == null) return;
        // Rescans at most every 0.5 seconds of unscaled time to pick up markers that appear later;
        // anchors already held keep their first captured values.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            Collect(villager);
        }
        foreach (var anchor in _anchors)
            if (anchor.Child != null && anchor.Child.parent == anchor.Parent) anchor.Child.localPosition = anchor.LocalPosition;
        // Level is the higher of mouth plus 0.65 and villager plus 1.25. For example, with the
        // villager at 0 and the mouth at 1.0 the level is 1.65, and an anchor with height 0.4 sits
        // at 2.05.
        var level = Mathf.Max(mouth.position.y + 0.65f, villager.transform.position.y + 1.25f);
        // An anchor parented under another anchor inherits its lift. Independent
        // anchors are placed in world space so their different authored offsets survive.
        foreach (var anchor in _anchors)
        {
            if (anchor.Child == null || anchor.Child.parent != anchor.Parent) continue;
            var nested = false;
            foreach (var other in _anchors)
                if (other.Child != null && other.Child != anchor.Child && anchor.Child.IsChildOf(other.Child))
                {
                    nested = true;
                    break;
                }
            if (!nested)
            {
                var position = anchor.Child.position;
                position.y = level + anchor.Height;
                anchor.Child.position = position;
            }
        }
        // Logs once per instance, until Dispose clears the flag.
        if (!_logged && _anchors.Count > 0)
        {
            _logged = true;
            Plugin.Logger.LogInfo($"Fox villager markers: {villager.GetName()}, anchors={_anchors.Count}, " +
                $"base height={level - villager.transform.position.y:F2}m, native show={villager._showMarker}.");
        }
    }

    public void Dispose()
    {
        // Puts markers that are still under their captured parent back at their captured local
        // positions, then resets all state so the instance can be reused.
        foreach (var anchor in _anchors)
            if (anchor.Child != null && anchor.Child.parent == anchor.Parent) anchor.Child.localPosition = anchor.LocalPosition;
        _anchors.Clear();
        _nextScan = 0;
        _logged = false;
    }
}

[HarmonyPatch(typeof(CreatureController), nameof(CreatureController._GetMovementSpeed))]
internal static class FoxVillagerMovement
{
    internal const float Multiplier = 1.15f;

    internal static void Postfix(CreatureController __instance, ref float __result)
    {
        // Leaves the speed unchanged for non-positive or non-finite results, when the plugin is
        // disabled, when no villagers are registered, or when the object is invalid or lacks state
        // authority.
        if (__result <= 0 || !float.IsFinite(__result) || Plugin.Enabled?.Value != true ||
            FoxVillagers.Foxes.Count == 0 || __instance.Object == null || !__instance.Object.IsValid ||
            !__instance.Object.HasStateAuthority) return;
        var villager = __instance.GetComponentInParent<Villager>();
        if (villager == null || villager.IsDead || !villager.gameObject.activeInHierarchy ||
            !FoxVillagers.Foxes.TryGetValue(villager.GetInstanceID(), out var entry) ||
            entry.Villager != villager || entry.Failed) return;
        // Only the villager's own controller is scaled; other CreatureControllers under the same
        // villager keep the original speed.
        if (villager.Controller?.TryCast<CreatureController>() != __instance) return;
        __result *= Multiplier;
    }
}
