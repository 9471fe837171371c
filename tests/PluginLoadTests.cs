/*
 * Loads the plugin once against a test host, then checks the state that load leaves behind: each
 * config entry's section, key, default and current value, the rewritten config file, a single
 * `WolfBehaviour`, and Harmony patches. The patch check links two reflection passes. Every type
 * carrying a `HarmonyPatch` attribute must appear among the patch methods Harmony records under
 * `Plugin.Id`.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

public class PluginLoadTests
{
    [Fact]
    public void LoadBindsSettingsAddsBehaviourAndAppliesEveryPatch()
    {
        // Every assertion below reads state left by this single load, so it has to run first.
        Host.Load();
        Bound(Plugin.Enabled, "General", "Enabled", true);
        Bound(Plugin.UseCharacterSelection, "General", "UseCharacterSelection", true);
        Bound(Plugin.ToggleKey, "General", "ToggleKey", KeyCode.F10);
        Bound(Plugin.LogGaitChanges, "Diagnostics", "LogGaitChanges", true);
        Bound(Plugin.FoxPreviewKey, "Diagnostics", "FoxAnimationPreviewKey", KeyCode.F8);
        Bound(Plugin.HideEquipment, "Visuals", "HideEquipment", true);
        Bound(Plugin.Scale, "Visuals", "Scale", 1f);
        Bound(Plugin.HeightOffset, "Visuals", "HeightOffset", 0f);
        Bound(Plugin.TurnOffset, "Visuals", "YawOffset", 0f);
        Bound(Plugin.CameraHeightOffset, "Camera", "ThirdPersonHeightOffset", -1f);
        Bound(Plugin.FirstPersonCompatibility, "Camera", "FirstPersonCompatibility", true);
        Bound(Plugin.PlayerBiteEnabled, "Player combat", "PlayerBites", true);
        Bound(Plugin.PlayerBiteDamageScale, "Player combat", "BiteBaseDamageMultiplier", .1f);
        Bound(Plugin.PlayerHeavyBiteBleedChance, "Player combat", "HeavyBiteBleedChance", 1f);
        // Both the default and the loaded value must be 60, although the file held 100.
        Bound(Plugin.PlayerHeavyBiteBleedDuration, "Player combat", "HeavyBiteBleedDuration", 60f);
        // The file held 100 seconds for the bleed; the range ends at 60, which is written back.
        Assert.Contains("HeavyBiteBleedDuration = 60", File.ReadAllText(Host.ConfigFile));
        Assert.Contains("[Customization]", File.ReadAllText(Host.ConfigFile));
        Assert.Contains("NewFoxEyes = 0", File.ReadAllText(Host.ConfigFile));

        Assert.NotNull(Plugin.Behaviour);
        // `Single()` throws on zero or several matches, so this proves exactly one `WolfBehaviour`
        // exists and it is the stored one.
        Assert.Same(Plugin.Behaviour, Object.FindObjectsOfType<WolfBehaviour>().Single());

        // Gathers the declaring types of every prefix, postfix and finalizer owned by `Plugin.Id`,
        // across all patched methods.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.Id).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        // Without this floor, an attribute scan that found nothing would let the next assertion
        // pass on an empty list.
        Assert.True(patchClasses.Count > 60);
        // Reports the full names of the unapplied patch classes, so a failure shows which ones are
        // missing.
        Assert.Empty(patchClasses.Where(type => !applied.Contains(type)).Select(type => type.FullName));
        var firstPerson = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(AskaFirstPerson.FirstPersonBehaviour), "LateUpdate"));
        Assert.Contains(firstPerson.Prefixes, patch => patch.PatchMethod.DeclaringType == typeof(FoxFirstPersonCompatibility));

        Assert.Contains(Host.Log, line => line.Message.StartsWith("ASKA Fox 0.6.49 loaded."));
    }

    /// <summary>
    /// One tuple comparison, so a failure prints section, key, default and current value together.
    /// </summary>
    private static void Bound<T>(ConfigEntry<T> entry, string section, string key, T value) =>
        Assert.Equal((section, key, value, value), (entry.Definition.Section, entry.Definition.Key, entry.DefaultValue, entry.Value));
}
