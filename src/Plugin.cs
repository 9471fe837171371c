/*
 * Entry point for the BepInEx IL2CPP loader. Load binds all config entries into static fields,
 * lets the customization code bind its own entries, adds the behaviour component, then applies
 * every Harmony patch in the assembly and installs the first-person hooks. The behaviour is set
 * before patching, and the consume hooks reach it through Plugin.Behaviour. Unload does nothing
 * and returns false.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using SSSGame;
using UnityEngine;
using UnityEngine.Rendering;

namespace AskaWolfPrototype;

[BepInPlugin(Id, "ASKA Fox", Version)]
[BepInDependency("com.community.askafirstperson", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    public const string Id="com.aska.wolfprototype",Version="0.6.49";
    /// <summary>
    /// Set first in Load so that static helpers in other classes can log.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Logger;
    internal static ConfigEntry<bool> Enabled,PlayerBiteEnabled,FirstPersonCompatibility;
    internal static ConfigEntry<float> PlayerBiteDamageScale,PlayerHeavyBiteBleedChance,PlayerHeavyBiteBleedDuration;
    internal static ConfigEntry<KeyCode> ToggleKey,FoxPreviewKey;
    internal static ConfigEntry<float> Scale,HeightOffset,TurnOffset,CameraHeightOffset;
    internal static ConfigEntry<bool> HideEquipment,UseCharacterSelection,LogGaitChanges;
    private Harmony _harmony;
    /// <summary>
    /// The shared instance that hooks reach through Plugin.Behaviour; it is null until Load adds
    /// it, which the hooks cope with by using ?.
    /// </summary>
    internal static WolfBehaviour Behaviour;
    public override void Load()
    {
        Logger=Log;
        // Each Bind reads or creates a section and key in the plugin's config file and uses the
        // given default when the key is missing.
        Enabled=Config.Bind("General","Enabled",true,"Automatically apply fox visuals for the chosen character. The character picker and saved identity remain available.");
        UseCharacterSelection=Config.Bind("General","UseCharacterSelection",true,"Use the Fox entry in the character picker. False restores the old automatic fox appearance for every local character.");
        LogGaitChanges=Config.Bind("Diagnostics","LogGaitChanges",true,"Log changes between walk, trot and sprint, including the native sprint multiplier.");
        ToggleKey=Config.Bind("General","ToggleKey",KeyCode.F10,"Toggle fox/human appearance in gameplay. The toggle is session-only.");
        FoxPreviewKey=Config.Bind("Diagnostics","FoxAnimationPreviewKey",KeyCode.F8,
            "While a Fox stands still, cycle visual-only idle/walk/trot/run/paw/bite/eat/jump/death/lie down/sleep/wake/sit down/sit/stand/flinch/drink/pickup/jump takeoff/air/fall/land/scurry/wave/cheer/seated wave/seated cheer/off. Movement, combat and work cancel it; this never changes gameplay state.");
        HideEquipment=Config.Bind("Visuals","HideEquipment",true,"Hide equipment renderers with the human body. Equipment still works normally.");
        // The acceptable range clamps out-of-range values, so a Scale of 3 in the file becomes 2.
        Scale=Config.Bind("Visuals","Scale",1.0f,new ConfigDescription("Fox visual scale; does not change player collision or reach.",new AcceptableValueRange<float>(.30f,2f)));
        HeightOffset=Config.Bind("Visuals","HeightOffset",0f,new ConfigDescription("Vertical visual adjustment in metres.",new AcceptableValueRange<float>(-2f,2f)));
        // No range is set, so any number of degrees is accepted.
        TurnOffset=Config.Bind("Visuals","YawOffset",0f,"Additional fox visual rotation in degrees.");
        // The range of -2 to 0 means this can only lower the camera; the default is 1 m down.
        CameraHeightOffset=Config.Bind("Camera","ThirdPersonHeightOffset",-1f,
            new ConfigDescription("Fox-only vertical shoulder offset in metres, relative to the native camera. Zero disables the adjustment.",
                new AcceptableValueRange<float>(-2f,0f)));
        FirstPersonCompatibility=Config.Bind("Camera","FirstPersonCompatibility",true,
            "When Aska First Person Camera is installed, use the fox head for its first-person view. Its own toggle and camera settings remain in control.");
        PlayerBiteEnabled=Config.Bind("Player combat","PlayerBites",true,
            "Light player fox bites retain native fist damage; weak heavy fist hits add wolf bleed. Human characters, NPC foxes and equipped weapons are unaffected. F10 remains an appearance toggle.");
        // The range of 0.01 to 1 means this multiplier can only reduce base damage.
        PlayerBiteDamageScale=Config.Bind("Player combat","BiteBaseDamageMultiplier",.1f,
            new ConfigDescription("Multiply player fox heavy fist base damage only. Light attacks retain native fist damage. Native heavy/attribute modifiers, stamina costs and proficiency awards remain in control.",new AcceptableValueRange<float>(.01f,1f)));
        PlayerHeavyBiteBleedChance=Config.Bind("Player combat","HeavyBiteBleedChance",1f,
            new ConfigDescription("Chance per valid, unblocked native heavy fist contact (including zero direct damage after armor) to add one native wolf bleed stack. Light attacks cannot trigger it.",new AcceptableValueRange<float>(0f,1f)));
        PlayerHeavyBiteBleedDuration=Config.Bind("Player combat","HeavyBiteBleedDuration",60f,
            new ConfigDescription("Bleed seconds per proc. Uses the native wolf effect and Concurrent stacking, including its stack cap, cures and immunity checks. A proc refreshes existing stacks, even those inflicted by wolves.",new AcceptableValueRange<float>(1f,60f)));
        // Runs on the same config file before the behaviour component is added.
        FoxCustomization.Configure(Config);
        Behaviour=AddComponent<WolfBehaviour>();
        // PatchAll applies every HarmonyPatch class in this assembly, including the carpentry and
        // consume hooks; the first-person hooks are installed separately afterwards.
        _harmony=new Harmony(Id);_harmony.PatchAll(typeof(Plugin).Assembly);FoxFirstPersonCompatibility.Install();
        Logger.LogInfo($"ASKA Fox {Version} loaded. Fox character, colors and co-op synchronization enabled; native gameplay retained except configured player bite damage/bleed. F10 toggles appearance; F8 previews Fox animations.");
    }
    public override bool Unload()=>false;
}
