/*
 * Keeps the set of villagers shown as foxes, keyed by Unity instance id, and drives a
 * FoxVillagerVisual for each one every frame. A recruit becomes a fox through a pending Summon.
 * Intent records it for an outlet, the Rpc_SetUpcomingVillagerData postfix commits it, the
 * SpawnVillager prefix exposes it in _spawning during the spawn, and the TryAddVillager postfix
 * registers the new villager and drops the summon. Save and load patches write a flag and palette
 * into villager, lost-villager and outlet data, and rebuild entries and committed summons from
 * that data. A visual that throws is disposed and marked Failed, and it stays skipped while its
 * entry lasts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using SandSailorStudio.Storage;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class FoxVillagers
{
    /// <summary>
    /// Bool element marking saved data as a fox; Write adds it and IsFox reads it.
    /// </summary>
    internal const string Key = "com.aska.fox.villager.v1";
    /// <summary>
    /// Outlet data element holding a committed summon's fingerprint as 16 hex digits.
    /// </summary>
    internal const string CandidateKey = "com.aska.fox.summon.v1";
    /// <summary>
    /// Summon in effect during the current SpawnVillager call. SpawnScope restores the previous
    /// value afterwards, even when the spawn throws.
    /// </summary>
    private static Summon _spawning;
    /// <summary>
    /// Unscaled time at which the next scene rescan is due; 0 forces a rescan on the next Tick.
    /// </summary>
    private static float _scan;

    internal sealed class Entry
    {
        internal Villager Villager;
        internal FoxPalette Colors;
        internal FoxVillagerVisual Visual;
        /// <summary>
        /// Set once the visual throws. Tick, Each, LateUpdate, Action and HarvestSession then skip
        /// this entry.
        /// </summary>
        internal bool Failed;
        internal FoxNpcPacket Remote;
        internal float Received;
        internal bool HasRemote;
        internal VillagerStudyInteractionConfig.VillagerStudyInteractionSession StudySession;
    }
    /// <summary>
    /// Pending fox recruit for one outlet. Expires only matters until Chosen sets Committed.
    /// </summary>
    internal sealed class Summon
    {
        internal VillagerOutlet Outlet;
        internal ulong Candidate;
        internal bool Fox;
        internal bool Committed;
        internal FoxPalette Colors;
        internal float Expires;
    }
    /// <summary>
    /// Most lookups also compare the stored Villager with the given one, so an entry only applies
    /// to the object it was made for.
    /// </summary>
    internal static readonly Dictionary<int, Entry> Foxes = new Dictionary<int, Entry>();
    internal static readonly Dictionary<int, Summon> Summons = new Dictionary<int, Summon>();
    /// <summary>
    /// Both maps are keyed by network id. They are rebuilt on every scan, and Track adds to them in
    /// between.
    /// </summary>
    internal static readonly Dictionary<uint, Villager> Live = new Dictionary<uint, Villager>();
    internal static readonly Dictionary<uint, VillagerOutlet> Outlets = new Dictionary<uint, VillagerOutlet>();
    /// <summary>
    /// Scratch list reused by Tick, so the dictionaries are never modified while they are being
    /// enumerated.
    /// </summary>
    private static readonly List<int> Remove = new List<int>();
    /// <summary>
    /// Folds the recruit's identifying fields into one ulong. The float colours go in as their bit
    /// patterns, for example 0.5f as 0x3F000000, so only bit-identical data gives the same
    /// fingerprint.
    /// </summary>
    internal static ulong Fingerprint(Villager.DescriptionData d)
    {
        return FoxVillagerProtocol.Fingerprint(new[]
        {
            d.definitionID,
            d.nameID,
            d.portraitCameraIndex,
            d.appearance.hairId,
            d.appearance.facialFeatureId,
            BitConverter.SingleToInt32Bits(d.appearance.hairColorValue),
            BitConverter.SingleToInt32Bits(d.appearance.skinColorValue),
            BitConverter.SingleToInt32Bits(d.appearance.tattooColorValue),
            d.appearance.irisId,
            d.appearance.tattooId,
            d.perks.perk_0,
            d.perks.perk_1,
            d.perks.perk_2,
            d.perks.perk_3,
            d.perks.perk_4
        });
    }
    internal static bool IsFox(DataObject data)
    {
        // A missing element, a null element or one that is not a DataElementBool all count as not
        // a fox.
        return data != null && data.TryGetElement(Key, out var e) && e != null && (e.TryCast<DataElementBool>()?.value ?? false);
    }
    internal static void Write(DataObject data, bool fox, FoxPalette colors)
    {
        if (data == null) return;
        data.AddElement(Key, fox);
        // Only foxes get a palette; a non-fox write stores just the false flag.
        if (fox) FoxCustomization.Write(data, colors);
    }
    internal static void Register(Villager v, FoxPalette colors)
    {
        if (v == null) return;
        int id = v.GetInstanceID();
        // Re-registering the same villager only updates the colours and keeps its visual and
        // Failed flag. Otherwise the old visual is disposed and a fresh entry replaces it, and
        // Tick builds the new visual lazily.
        if (Foxes.TryGetValue(id, out var e) && e.Villager == v) e.Colors = colors;
        else
        {
            e?.Visual?.Dispose();
            Foxes[id] = new Entry { Villager = v, Colors = colors };
            Plugin.Logger.LogInfo($"Fox villager registered: {v.GetName()}, coat={colors.Coat}, eyes={colors.Eye}; native recruit stats/perks retained.");
        }
    }
    internal static void Forget(Villager v)
    {
        if (v != null && Foxes.Remove(v.GetInstanceID(), out var e)) e.Visual?.Dispose();
    }
    internal static void Track(Villager v)
    {
        // Only valid network objects are tracked; a later object with the same id overwrites the
        // earlier one.
        if (v?.NetworkObject != null && v.NetworkObject.IsValid) Live[v.NetworkObject.Id.Raw] = v;
    }
    internal static void Track(VillagerOutlet o)
    {
        if (o?.Object != null && o.Object.IsValid) Outlets[o.Object.Id.Raw] = o;
    }
    internal static void Tick()
    {
        FoxVillagerNetwork.Tick();
        if (Time.unscaledTime >= _scan)
        {
            // Uses unscaled time, so the three-second rescan continues while timeScale is zero.
            _scan = Time.unscaledTime + 3f;
            // Clearing first drops objects destroyed since the last scan.
            Live.Clear();
            Outlets.Clear();
            FoxMarkerDiagnostics.Begin();
            foreach (var v in UnityEngine.Object.FindObjectsOfType<Villager>())
            {
                Track(v);
                FoxMarkerDiagnostics.Observe(v);
            }
            FoxMarkerDiagnostics.End();
            foreach (var o in UnityEngine.Object.FindObjectsOfType<VillagerOutlet>()) Track(o);
        }
        Remove.Clear();
        foreach (var p in Foxes)
        {
            Entry e = p.Value;
            // A destroyed villager compares equal to null in Unity. Its visual is disposed and its
            // key is removed after the loop.
            if (e.Villager == null) { e.Visual?.Dispose(); Remove.Add(p.Key); continue; }
            if (e.Failed) continue;
            try
            {
                // The entry is kept and only the visual is dropped, so a new visual is built once
                // the villager is enabled and active again.
                if (!Plugin.Enabled.Value || !e.Villager.gameObject.activeInHierarchy) { e.Visual?.Dispose(); e.Visual = null; continue; }
                // Waits for the villager's geometry before creating a visual.
                if (e.Villager.Geometry == null) continue;
                (e.Visual ?? (e.Visual = new FoxVillagerVisual(e))).Tick();
            }
            catch (Exception ex)
            {
                e.Failed = true; e.Visual?.Dispose(); e.Visual = null;
                Plugin.Logger.LogError("Fox villager visual failed; native appearance restored: " + ex);
            }
        }
        foreach (int id in Remove) Foxes.Remove(id);
        Remove.Clear();
        foreach (var p in Summons)
        {
            var s = p.Value;
            // Committed summons survive past Expires until a spawn consumes them or their outlet
            // is destroyed.
            if (s.Outlet == null || (!s.Committed && Time.unscaledTime > s.Expires)) Remove.Add(p.Key);
        }
        foreach (int id in Remove) Summons.Remove(id);
    }
    internal static void Action(Villager villager, string clip)
    {
        // Runs only when the mod is enabled and this peer has state authority over the villager.
        if (Plugin.Enabled?.Value != true || villager == null || villager.NetworkObject?.HasStateAuthority != true) return;
        if (Foxes.TryGetValue(villager.GetInstanceID(), out var e) && e.Villager == villager && !e.Failed)
            e.Visual?.NativeAction(villager.gameObject, clip);
    }
    internal static void HarvestSession(Villager villager, InteractionSession session, bool release = false)
    {
        // Forwards the session to both the harvest and the gather handling of the visual.
        if (villager != null && Foxes.TryGetValue(villager.GetInstanceID(), out var entry) && entry.Villager == villager && !entry.Failed)
        {
            entry.Visual?.HarvestSession(session, release);
            entry.Visual?.GatherSession(session, release);
            // On acquire, stores the session when it is a study session and stores null otherwise.
            // On release, clears it only when the released session wraps the same native pointer.
            if (!release) entry.StudySession = session?.TryCast<VillagerStudyInteractionConfig.VillagerStudyInteractionSession>();
            else if (entry.StudySession != null && session != null && entry.StudySession.Pointer == session.Pointer) entry.StudySession = null;
        }
    }

    /// <summary>
    /// Runs an action on every live visual; an action that throws fails only its own entry.
    /// </summary>
    internal static void Each(Action<FoxVillagerVisual> action)
    {
        foreach (var p in Foxes)
        {
            var e = p.Value; if (e.Failed || e.Visual == null) continue;
            try { action(e.Visual); }
            catch (Exception ex) { e.Failed = true; e.Visual.Dispose(); e.Visual = null; Plugin.Logger.LogError("Fox villager action failed; native appearance restored: " + ex); }
        }
    }
    internal static void LateUpdate()
    {
        foreach (var p in Foxes)
        {
            var e = p.Value; if (e.Failed || e.Visual == null) continue;
            try { e.Visual.LateUpdate(); }
            catch (Exception ex) { e.Failed = true; e.Visual.Dispose(); e.Visual = null; Plugin.Logger.LogError("Fox villager display failed: " + ex); }
        }
        // States are sent after every display has been updated for the frame.
        FoxVillagerNetwork.SendStates();
    }
    internal static void Reset()
    {
        // Disposes every visual and empties all state, including the spawn scope and the rescan
        // timer.
        FoxMarkerDiagnostics.Reset();
        foreach (var e in Foxes.Values) e.Visual?.Dispose();
        Foxes.Clear(); Summons.Clear(); Live.Clear(); Outlets.Clear(); _spawning = null;
        _scan = 0; FoxSummonPanel.Close();
    }

    [HarmonyPatch(typeof(VillagerOutlet), nameof(VillagerOutlet.Rpc_SetUpcomingVillagerData))]
    private static class Chosen
    {
        private static void Postfix(VillagerOutlet __instance, Villager.DescriptionData __0)
        {
            WolfSelection.Guard("fox recruit confirmation", () =>
            {
                // Only the peer with state authority over the outlet decides whether a summon is
                // committed.
                if (__instance.Object == null || !__instance.Object.HasStateAuthority) return;
                int id = __instance.GetInstanceID();
                // When the chosen data's fingerprint is rejected, the summon is dropped so that a
                // different recruit does not come out as a fox.
                if (Summons.TryGetValue(id, out var s) && FoxVillagerProtocol.CanCommit(s.Candidate, Fingerprint(__0), s.Committed, s.Expires, Time.unscaledTime)) s.Committed = true;
                else Summons.Remove(id);
            });
        }
    }
    /// <summary>
    /// Replaces any earlier summon for the outlet. It expires after 15 s unscaled; sent at 100 s,
    /// it is pruned after 115 s unless committed first.
    /// </summary>
    internal static void Intent(VillagerOutlet o, FoxNpcPacket p)
    {
        Track(o);
        Summons[o.GetInstanceID()] = new Summon { Outlet = o, Candidate = p.Candidate, Fox = p.Fox, Colors = new FoxPalette(p.Coat, p.Eye), Expires = Time.unscaledTime + 15f };
    }
    [HarmonyPatch(typeof(VillagerOutlet), nameof(VillagerOutlet.SpawnVillager))]
    private static class SpawnScope
    {
        private static void Prefix(VillagerOutlet __instance, out Summon __state)
        {
            // Saves the outer value for the finalizer and clears the field, so a spawn that does
            // not match never reuses a stale summon.
            __state = _spawning; _spawning = null;
            if (Summons.TryGetValue(__instance.GetInstanceID(), out var s)
                && FoxVillagerProtocol.CanSpawn(s.Candidate, Fingerprint(__instance.upcomingVillagerData), s.Committed, s.Fox))
                _spawning = s;
        }
        private static Exception Finalizer(Exception __exception, Summon __state)
        {
            // Harmony runs this whether or not the spawn threw. Returning __exception rethrows it
            // unchanged.
            _spawning = __state; return __exception;
        }
    }
    [HarmonyPatch(typeof(PopulationManager), nameof(PopulationManager.TryAddVillager), typeof(Vector3), typeof(float), typeof(Villager.DescriptionData), typeof(bool))]
    private static class Created
    {
        private static void Postfix(Villager __result)
        {
            WolfSelection.Guard("fox recruit arrival", () =>
            {
                // _spawning is set only inside a matching SpawnVillager, so other callers of
                // TryAddVillager register nothing.
                if (__result == null || _spawning == null) return;
                Register(__result, _spawning.Colors); Track(__result);
                // The summon is consumed once its villager exists.
                Summons.Remove(_spawning.Outlet.GetInstanceID());
            });
        }
    }
    [HarmonyPatch(typeof(Villager), nameof(Villager.Serialize))]
    private static class Save
    {
        /// <summary>
        /// Only registered foxes get the flag; other villagers' data is left untouched.
        /// </summary>
        private static void Postfix(Villager __instance, DataObject __result)
        {
            WolfSelection.Guard("fox villager save", () =>
            { if (Foxes.TryGetValue(__instance.GetInstanceID(), out var e) && e.Villager == __instance) Write(__result, true, e.Colors); });
        }
    }
    [HarmonyPatch(typeof(Villager), nameof(Villager.Deserialize))]
    private static class Load
    {
        private static void Postfix(Villager __instance, DataObject __0, bool __result)
        {
            WolfSelection.Guard("fox villager load", () =>
            { if (__result) { if (IsFox(__0)) Register(__instance, FoxCustomization.Read(__0)); else Forget(__instance); Track(__instance); } });
        }
    }
    [HarmonyPatch(typeof(Villager), nameof(Villager.SerializeAsLostVillager))]
    private static class SaveLost
    {
        private static void Postfix(Villager __instance, VillagerOutlet.LostVillager __result)
        {
            WolfSelection.Guard("lost fox save", () =>
            { if (__result != null && Foxes.TryGetValue(__instance.GetInstanceID(), out var e)) Write(__result.attributes, true, e.Colors); });
        }
    }
    [HarmonyPatch(typeof(Villager), nameof(Villager.DeserializeFromLostVillager))]
    private static class LoadLost
    {
        /// <summary>
        /// The ref parameter is copied to a local because a lambda cannot capture a ref parameter.
        /// </summary>
        private static void Postfix(Villager __instance, ref VillagerOutlet.LostVillager __0)
        {
            var lost = __0;
            WolfSelection.Guard("lost fox recall", () =>
            { if (lost != null && IsFox(lost.attributes)) Register(__instance, FoxCustomization.Read(lost.attributes)); });
        }
    }
    [HarmonyPatch(typeof(VillagerOutlet), nameof(VillagerOutlet.Serialize))]
    private static class SavePending
    {
        private static void Postfix(VillagerOutlet __instance, DataObject __result)
        {
            WolfSelection.Guard("fox pending summon save", () =>
            {
                // Only committed summons are saved; pending ones are lost on save.
                if (__result == null || !Summons.TryGetValue(__instance.GetInstanceID(), out var s) || !s.Committed) return;
                // X16 pads to 16 hex digits, so a fingerprint of 255 is saved as 00000000000000FF.
                Write(__result, s.Fox, s.Colors); __result.AddElement(CandidateKey, s.Candidate.ToString("X16"));
            });
        }
    }
    [HarmonyPatch(typeof(VillagerOutlet), nameof(VillagerOutlet.Deserialize))]
    private static class LoadPending
    {
        private static void Postfix(VillagerOutlet __instance, DataObject __0, bool __result)
        {
            WolfSelection.Guard("fox pending summon load", () =>
            {
                // Removes any earlier summon first, so a failed or non-fox load leaves the outlet
                // without one.
                Summons.Remove(__instance.GetInstanceID());
                if (!__result || !IsFox(__0) || !__0.TryGetElement(CandidateKey, out var e)) return;
                // A missing value or one that is not hex leaves no summon.
                if (!ulong.TryParse(e?.TryCast<DataElementString>()?.value, NumberStyles.HexNumber, null, out ulong c)) return;
                // Restored as committed with Expires 0, so Tick keeps it until the spawn consumes
                // it.
                Summons[__instance.GetInstanceID()] = new Summon { Outlet = __instance, Candidate = c, Fox = true, Colors = FoxCustomization.Read(__0), Committed = true };
            });
        }
    }
}
