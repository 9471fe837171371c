/*
 * Checks how the fox visual is attached to a local player and kept in step with the plugin
 * settings: which players get it, what stays hidden while it shows, and when the human comes back.
 * Each test spawns a player, changes Plugin entries through Set, steps the world and inspects the
 * fox object and the human's visibility through the GameWorld helpers.
 */
using System.Linq;
using AskaWolfPrototype.Example;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

public class LocalFoxTests : WorldTest
{
    [Fact]
    public void FoxChosenInThePickerIsShownAsFoxAndFollowsTheVisualSettings()
    {
        var player = SpawnFox();
        var fox = GameWorld.FoxVisual(player);
        Assert.True(fox.activeInHierarchy);
        var skin = fox.GetComponent<SkinnedMeshRenderer>();
        // The fox is two materials, coat and eyes, on two submeshes over ten bones; the hidden
        // human's animator is set to AlwaysAnimate so it keeps animating while not rendered.
        Assert.Equal(new[] { "AskaFox_Coat", "AskaFox_Eyes" }, skin.sharedMaterials.Select(m => m.name));
        Assert.Equal(2, skin.sharedMesh.subMeshCount);
        Assert.Equal(10, skin.bones.Length);
        Assert.True(GameWorld.HumanHidden(player));
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, player.GetCharacterMovement().GetAnimator().cullingMode);
        Assert.Contains(Logged, line => line.StartsWith("Fox attached to local player"));

        // The settings apply on the next step: 1.5 scales every axis, 0.2 raises the local y and
        // 90 turns the local yaw.
        Set(Plugin.Scale, 1.5f); Set(Plugin.HeightOffset, 0.2f); Set(Plugin.TurnOffset, 90f);
        GameWorld.Step();
        Assert.Equal(Vector3.one * 1.5f, fox.transform.localScale);
        Assert.Equal(0.2f, fox.transform.localPosition.y, 4);
        Assert.Equal(90f, fox.transform.localRotation.eulerAngles.y, 3);
    }

    [Fact]
    public void HumanChoiceStaysHumanUnlessTheSelectionIsIgnored()
    {
        var player = World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        // Forty frames give the attach logic time to run; a human pick stays human until
        // UseCharacterSelection is turned off.
        GameWorld.Step(40);
        Assert.Null(GameWorld.FoxVisual(player));
        Assert.False(GameWorld.HumanHidden(player));

        Set(Plugin.UseCharacterSelection, false);
        GameWorld.Step(40);
        Assert.True(GameWorld.FoxVisual(player).activeInHierarchy);
        Assert.True(GameWorld.HumanHidden(player));
    }

    [Fact]
    public void RavenModeAndDisablingShowTheHumanAgain()
    {
        var player = SpawnFox();
        var movement = player.GetCharacterMovement();
        // Raven mode deactivates the fox and shows the human; leaving it hides the human again.
        movement.IsRaven = true;
        GameWorld.Step();
        Assert.False(GameWorld.FoxVisual(player).activeInHierarchy);
        Assert.False(GameWorld.HumanHidden(player));
        movement.IsRaven = false;
        GameWorld.Step();
        Assert.True(GameWorld.HumanHidden(player));

        // Disabling the plugin removes the fox object entirely within 40 frames.
        Set(Plugin.Enabled, false);
        GameWorld.Step(40);
        Assert.Null(GameWorld.FoxVisual(player));
        Assert.False(GameWorld.HumanHidden(player));
    }

    [Fact]
    public void MeshEquipmentStaysVisibleWhenEquipmentIsNotHidden()
    {
        Set(Plugin.HideEquipment, false);
        var player = SpawnFox();
        var geometry = player.GetCharacterMovement().characterGeometry;
        // With HideEquipment off, the skinned human mesh is still forced off while plain mesh
        // renderers keep rendering.
        Assert.True(geometry.GetComponentInChildren<SkinnedMeshRenderer>().forceRenderingOff);
        Assert.False(geometry.GetComponentInChildren<MeshRenderer>().forceRenderingOff);
    }
}
