using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

public class PluginLoadTests
{
    [Fact]
    public void LoadBindsSettingsAddsBehaviourAndAppliesEveryPatch()
    {
        Host.Load();
        Assert.Equal(("General", "ToggleKey", KeyCode.F10), (Plugin.ToggleKey.Definition.Section, Plugin.ToggleKey.Definition.Key, Plugin.ToggleKey.DefaultValue));
        Assert.Equal(("Diagnostics", "FoxAnimationPreviewKey", KeyCode.F8), (Plugin.FoxPreviewKey.Definition.Section, Plugin.FoxPreviewKey.Definition.Key, Plugin.FoxPreviewKey.Value));
        Assert.Equal(("Camera", "ThirdPersonHeightOffset", -1f), (Plugin.CameraHeightOffset.Definition.Section, Plugin.CameraHeightOffset.Definition.Key, Plugin.CameraHeightOffset.Value));
        Assert.Equal(("Visuals", "Scale", 1f), (Plugin.Scale.Definition.Section, Plugin.Scale.Definition.Key, Plugin.Scale.Value));
        Assert.True(Plugin.Enabled.Value && Plugin.UseCharacterSelection.Value && Plugin.HideEquipment.Value && Plugin.PlayerBiteEnabled.Value);
        // The file held 100 seconds; the range ends at 60.
        Assert.Equal(60f, Plugin.PlayerHeavyBiteBleedDuration.Value);
        Assert.Contains("HeavyBiteBleedDuration = 60", File.ReadAllText(Host.ConfigFile));
        Assert.Contains("NewFoxCoat", File.ReadAllText(Host.ConfigFile));

        Assert.NotNull(Plugin.Behaviour);
        Assert.Same(Plugin.Behaviour, Object.FindObjectsOfType<WolfBehaviour>().Single());

        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(patch => patch.owner == Plugin.Id).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var patchClasses = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        Assert.True(patchClasses.Count > 60);
        Assert.Empty(patchClasses.Where(type => !applied.Contains(type)).Select(type => type.FullName));
        var firstPerson = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(AskaFirstPerson.FirstPersonBehaviour), "LateUpdate"));
        Assert.Contains(firstPerson.Prefixes, patch => patch.PatchMethod.DeclaringType == typeof(FoxFirstPersonCompatibility));

        Assert.Contains(Host.Log, line => line.Message.StartsWith("ASKA Fox 0.6.49 loaded."));
    }
}
