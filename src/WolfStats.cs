/*
 * Builds a single fox copy of a character data sheet and writes its stat values onto player
 * attributes, tracking each player by instance ID. ApplyPlayer stores its arguments in Pending
 * while the player may not simulate or has no attributes. EnsureSimulationProfile later replays
 * that stored call, or falls back to a restore. Harmony postfixes tie this to saving: loading
 * reads two boolean markers from the record to choose the restore mode, and saving writes both
 * markers only for a player whose profile was already applied. Ensure must run before Apply,
 * because both read FoxSheet.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Attributes;
using SandSailorStudio.Storage;
using SSSGame;
using UnityEngine;
using Attribute = SandSailorStudio.Attributes.Attribute;

namespace AskaWolfPrototype;

internal static class WolfStatValues
{
    internal const float CoreMaximum = 100f, ProficiencyMaximum = 100f, IntelligenceBase = 0f;
    internal const float VitalityMaximum = 1000f, StaminaMaximum = 1000f;
    /// <summary>
    /// Intelligence and the four core stats match by exact name; proficiencies and experience
    /// multipliers match by ordinal prefix. For example, any name starting with ExpMultiplier_
    /// yields 2 and true, while an unmatched name yields 0 and false.
    /// </summary>
    internal static bool TryValue(string name, out float value)
    {
        value = 0f;
        if (name == "Attribute_Intelligence") { value = IntelligenceBase; return true; }
        if (name is "Attribute_Strength" or "Attribute_Dexterity" or "Attribute_Armor" or "Attribute_ColdResistance") { value = CoreMaximum; return true; }
        if (name.StartsWith("Proficiency_", StringComparison.Ordinal)) { value = ProficiencyMaximum; return true; }
        if (name.StartsWith("ExpMultiplier_", StringComparison.Ordinal)) { value = 2f; return true; }
        return false;
    }
}

internal static class WolfStats
{
    /// <summary>
    /// Sheet and FoxSheet are always set together to the same clone. A non-null FoxSheet is what
    /// marks Ensure as done.
    /// </summary>
    internal static CharacterDataSheet Sheet;
    internal static CharacterDataSheet FoxSheet;
    internal const string FoxNormalStatsKey = "com.aska.wolfprototype.fox.normalstats.v1";
    internal const string FoxProfileKey = "com.aska.fox.profile.v1";

    /// <summary>
    /// Runs once. After the first success, every later call returns at once and ignores its
    /// argument, so a null source throws only while no fox sheet exists yet.
    /// </summary>
    internal static void Ensure(CharacterDataSheet source)
    {
        if (FoxSheet != null) return;
        if (source == null) throw new InvalidOperationException("Fox stat template missing.");
        CharacterDataSheet fox = UnityEngine.Object.Instantiate(source);
        try
        {
            // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from unloading the clone,
            // since no scene object owns it.
            fox.name = "AskaFox_WoodlandShamanStats"; fox.hideFlags = HideFlags.DontUnloadUnusedAsset;
            fox.vitality = FoxProfile.Vitality; fox.stamina = FoxProfile.Stamina; fox.staminaRegen = FoxProfile.StaminaRegen;
            // A fresh array is built rather than editing entries in place. Each entry takes the
            // FoxProfile value when TryValue matches the stat name, otherwise it keeps the source
            // value.
            Il2CppReferenceArray<CharacterDataSheet.BaseStats> stats = new(source.baseStats.Length);
            for (int i = 0; i < stats.Length; i++) { CharacterDataSheet.BaseStats entry = source.baseStats[i]; stats[i] = new CharacterDataSheet.BaseStats { baseStat = entry.baseStat, value = FoxProfile.TryValue(entry.baseStat.name, out float value) ? value : entry.value, customizationSelector = entry.customizationSelector }; }
            fox.baseStats = stats; Sheet = FoxSheet = fox;
        }
        catch { UnityEngine.Object.Destroy(fox); throw; }
    }

    /// <summary>
    /// Entries keep the player reference so lookups can confirm the ID still belongs to the same
    /// object.
    /// </summary>
    private static readonly Dictionary<int, PlayerCharacter> Applied = [];
    /// <summary>
    /// Holds deferred ApplyPlayer arguments; a later deferral for the same ID overwrites the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<int, (PlayerCharacter Player, bool Fresh, bool Migrate, bool Saved)> Pending = [];

    /// <summary>
    /// When originals is given, only the first base value seen per attribute ID is recorded, so
    /// repeated calls keep the earliest original.
    /// </summary>
    internal static void Apply(AttributeManager manager, Dictionary<int, float> originals = null, bool fox = false)
    {
        Set(manager, CharacterConstants.c_Vitality_Attr, FoxProfile.Vitality, originals);
        Set(manager, CharacterConstants.c_Stamina_Attr, FoxProfile.Stamina, originals);
        foreach (CharacterDataSheet.BaseStats entry in FoxSheet.baseStats) if (FoxProfile.TryValue(entry.baseStat.name, out _)) Set(manager, entry.baseStat.GetID(), entry.value, originals);
    }

    private static void Set(AttributeManager manager, int id, float value, Dictionary<int, float> originals = null)
    {
        Attribute attribute = manager?.GetAttribute(id);
        // A null manager also reaches this throw, because the null-conditional call yields null.
        if (attribute == null) throw new InvalidOperationException($"Fox target attribute missing: {id}");
        if (originals != null && !originals.ContainsKey(id)) originals[id] = attribute.baseValue;
        attribute.SetValue(value);
    }

    internal static void ApplyPlayer(PlayerCharacter player, bool freshSpawn, bool migrateFox = false, bool profileSaved = false)
    {
        if (!WolfSelection.IsFox(player)) return;
        // Deferred rather than applied; EnsureSimulationProfile replays these exact arguments
        // later.
        if (!FoxCoop.MaySimulate(player) || player.Attributes == null) { Pending[player.GetInstanceID()] = (player, freshSpawn, migrateFox, profileSaved); return; }
        Pending.Remove(player.GetInstanceID()); Applied.Remove(player.GetInstanceID());
        // The template comes from the player's current sheet only on the first call; after that
        // the cached clone is reused.
        Ensure(player.dataSheet); player.dataSheet = FoxSheet;
        AttributeManager attributes = player.Attributes;
        Set(attributes, CharacterConstants.c_Vitality_Attr, FoxProfile.Vitality);
        Set(attributes, CharacterConstants.c_Stamina_Attr, FoxProfile.Stamina);
        Set(attributes, CharacterConstants.c_StaminaRegen_Attr, FoxProfile.StaminaRegen);
        foreach (CharacterDataSheet.BaseStats entry in FoxSheet.baseStats)
        {
            string name = entry.baseStat.name;
            if (!FoxProfile.TryValue(name, out float profile)) continue;
            int id = entry.baseStat.GetID();
            Attribute attribute = attributes.GetAttribute(id);
            if (attribute == null) throw new InvalidOperationException($"Fox profile attribute missing: {name}");
            // A fresh spawn takes the sheet value directly. Otherwise FoxProfile.RestoredValue
            // combines the saved base with the sheet value according to the two flags.
            float value = freshSpawn ? entry.value : FoxProfile.RestoredValue(name, attribute.baseValue, entry.value, profileSaved, migrateFox);
            attribute.SetValue(value);
        }
        // Pools are updated after the base stats are written, so fill and clamp use the max
        // produced by the new values.
        RefreshPool(attributes, CharacterConstants.c_Health_VAttr, freshSpawn);
        RefreshPool(attributes, CharacterConstants.c_Energy_VAttr, freshSpawn);
        Applied[player.GetInstanceID()] = player;
        Plugin.Logger.LogInfo($"Fox woodland profile applied: HP base=150, stamina base=160, STR/DEX/INT=2/6/3; Shamanism start=10, XP=1.5x. Fresh={freshSpawn}, previous profile={profileSaved}, legacy maxed reset={migrateFox}.");
    }

    /// <summary>
    /// A missing pool is skipped silently, unlike Set, which throws. When fill is false, the
    /// current value is only lowered: 180 with a max of 160 becomes 160, while 120 stays 120.
    /// </summary>
    private static void RefreshPool(AttributeManager attributes, int id, bool fill)
    {
        VariableAttribute pool = attributes.GetVariableAttribute(ref id);
        if (pool == null) return;
        pool.ForceRefresh();
        if (fill) pool.SetValue(pool.max);
        else if (pool.GetValue() > pool.max) pool.SetValue(pool.max);
    }

    internal static void Forget(PlayerCharacter player) { Applied.Remove(player.GetInstanceID()); Pending.Remove(player.GetInstanceID()); }

    /// <summary>
    /// A missing Applied entry with no Pending entry is treated as a restore from a saved profile
    /// (saved true, migrate false).
    /// </summary>
    internal static void EnsureSimulationProfile(PlayerCharacter player)
    {
        if (Applied.TryGetValue(player.GetInstanceID(), out PlayerCharacter applied) && applied == player) return;
        if (player.Attributes == null) return;
        if (Pending.TryGetValue(player.GetInstanceID(), out var pending) && pending.Player == player) ApplyPlayer(player, pending.Fresh, pending.Migrate, pending.Saved);
        else ApplyPlayer(player, false, profileSaved: true);
    }

    [HarmonyPatch(typeof(PlayerCharacter), nameof(PlayerCharacter.Deserialize))]
    private static class RestoreStats
    {
        private static void Postfix(PlayerCharacter __instance, DataObject source, bool __result)
        {
            if (!__result || !WolfSelection.IsFox(__instance)) return;
            // Markers map to flags as follows: neither marker gives migrate true and saved false;
            // only the normal-stats marker gives both false; the profile marker gives saved true.
            WolfSelection.Guard("restoring Fox profile", () => ApplyPlayer(__instance, false, !Marker(source, FoxNormalStatsKey) && !Marker(source, FoxProfileKey), Marker(source, FoxProfileKey)));
        }
    }

    [HarmonyPatch(typeof(PlayerCharacter), nameof(PlayerCharacter.Serialize))]
    private static class SaveNormalFoxStats
    {
        private static void Postfix(PlayerCharacter __instance, DataObject __result)
        {
            // A save taken while the profile is still pending writes no markers, so loading that
            // record later takes the migrate path.
            if (__result == null || !WolfSelection.IsFox(__instance) || !Applied.TryGetValue(__instance.GetInstanceID(), out PlayerCharacter applied) || applied != __instance) return;
            WolfSelection.Guard("saving Fox profile", () => { __result.AddElement(FoxNormalStatsKey, true); __result.AddElement(FoxProfileKey, true); });
        }
    }

    /// <summary>
    /// True only when the element exists, casts to DataElementBool and holds true; any other type
    /// or a false value counts as absent.
    /// </summary>
    private static bool Marker(DataObject record, string key) => record != null && record.TryGetElement(key, out DataElement element) && element?.TryCast<DataElementBool>()?.value == true;
}
