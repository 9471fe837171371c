/*
 * Checks how the plugin changes the local fox's body in the game world. Each test spawns a fox,
 * adjusts plugin options with Set, steps the world and inspects a game component the plugin
 * patches or reshapes. Most tests then take the fox away through Enabled false, IsRaven true or a
 * human player, and check that the original values, and often the original instances, come back.
 * Helpers add the scene parts a spawn lacks: camera rigs on an InputManager, a fist weapon, a boar
 * target with an optional bleed table, a damage record and a resource-finder tween. Several checks
 * match the plugin's log lines, so their wording is part of what is tested.
 */
using System.Linq;
using AskaFirstPerson;
using AskaWolfPrototype.Example;
using Cinemachine;
using SSSGame;
using SSSGame.Combat;
using SandSailorStudio.UI;
using SandSailorStudio.Utils;
using UnityEngine;
using Xunit;

namespace AskaWolfPrototype.Tests;

/// <summary>The local fox's body in the world: hitbox, camera, first person, footsteps, voice, bites, finder.</summary>
public class FoxBodyTests : WorldTest
{
    /// <summary>
    /// The movement's character geometry, the object that carries foot planting, animator sounds
    /// and head bones.
    /// </summary>
    private static Transform Geometry(PlayerCharacter player) => player.GetCharacterMovement().characterGeometry.transform;

    [Fact]
    public void HitboxFitsTheUprightCapsuleToTheFoxAndAimsAtItsTorso()
    {
        Set(Plugin.HeightOffset, 0.2f);
        var player = SpawnFox();
        var capsule = player.GetComponent<CapsuleCollider>();
        // The human capsule's 1.80 height, which the log reports, becomes 1.10 to fit the fox.
        Assert.Equal(1.10f, capsule.height, 4);
        // Its bottom sits on the fox root, which the height offset lifts by 0.2.
        Assert.Equal(0.2f + 0.55f, capsule.center.y, 4);
        // The focus point, the attack point and the combat interface's attack point all resolve to
        // the fox's torso.
        var torso = LocalVisual.CombatFocus.position;
        Assert.Equal(torso, player.GetFocusPoint());
        Assert.Equal(torso, player.GetAttackPoint());
        Assert.Equal(torso, player.SSSGame_Combat_IAttackTarget_GetAttackPoint());
        Assert.Contains(Logged, line => line.StartsWith("Fox hitbox: ") && line.Contains("original height=1.80"));

        Set(Plugin.Enabled, false);
        GameWorld.Step(40);
        // Once disabled, the original 1.8 capsule returns with its centre at half its height, and
        // the focus falls back to the root.
        Assert.Equal((1.8f, new Vector3(0f, 0.9f, 0f)), (capsule.height, capsule.center));
        Assert.Equal(player.transform.position, player.GetFocusPoint());
    }

    [Fact]
    public void HitboxSkipsShortCapsulesAndLetsGoWhileTheFoxIsSuspended()
    {
        var player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        var crouch = player.gameObject.AddComponent<CapsuleCollider>();
        crouch.center = new Vector3(0f, 0.5f, 0f); crouch.height = 1f;
        // A 1-unit crouching capsule is registered so the fitting can be seen to pass over it.
        player.GetCharacterMovement().crouchingCollider = crouch;
        GameWorld.Step(40);
        var capsule = player.GetComponent<CapsuleCollider>();
        // The short crouch capsule keeps its height and centre while the upright capsule is
        // fitted.
        Assert.Equal((1f, 0.5f), (crouch.height, crouch.center.y));
        Assert.Equal(1.10f, capsule.height, 4);

        // IsRaven suspends the fox: the capsule returns to 1.8 and the attack point to the root,
        // and clearing it fits the capsule again.
        player.GetCharacterMovement().IsRaven = true;
        GameWorld.Step();
        Assert.Equal(1.8f, capsule.height);
        Assert.Equal(player.transform.position, player.GetAttackPoint());
        player.GetCharacterMovement().IsRaven = false;
        GameWorld.Step();
        Assert.Equal(1.10f, capsule.height, 4);
        Assert.Equal(LocalVisual.CombatFocus.position, player.GetAttackPoint());
    }

    /// <summary>
    /// Two third-person rigs with different shoulder offsets, so each rig's shift can be traced
    /// separately.
    /// </summary>
    private (InputManager Input, Cinemachine3rdPersonFollow Normal, Cinemachine3rdPersonFollow Aim) Cameras()
    {
        var obj = new GameObject("InputManager");
        World.Objects.Add(obj);
        var input = obj.AddComponent<InputManager>();
        var normal = obj.AddComponent<Cinemachine3rdPersonFollow>();
        var aim = obj.AddComponent<Cinemachine3rdPersonFollow>();
        normal.ShoulderOffset = new Vector3(0.5f, 0.2f, 0f);
        aim.ShoulderOffset = new Vector3(0.8f, 0.4f, 0f);
        input.normalCamera = new InputManager.CameraObject { baseComp = normal };
        input.aimCamera = new InputManager.CameraObject { baseComp = aim };
        return (input, normal, aim);
    }

    [Fact]
    public void CameraRigsAreLoweredWhileTheLocalFoxIsLive()
    {
        var player = SpawnFox();
        var (input, normal, aim) = Cameras();
        input.UpdateCamera();
        // A second update must not lower the rigs again: 0.2 becomes -0.8 and 0.4 becomes -0.6, a
        // single drop of 1.0 each.
        input.UpdateCamera();
        Assert.Equal(new Vector3(0.5f, -0.8f, 0f), normal.ShoulderOffset);
        Assert.Equal(new Vector3(0.8f, -0.6f, 0f), aim.ShoulderOffset);

        // While the fox is suspended, the next camera update restores both original offsets.
        player.GetCharacterMovement().IsRaven = true;
        GameWorld.Step();
        input.UpdateCamera();
        Assert.Equal(new Vector3(0.5f, 0.2f, 0f), normal.ShoulderOffset);
        Assert.Equal(new Vector3(0.8f, 0.4f, 0f), aim.ShoulderOffset);
    }

    [Fact]
    public void CameraPutsRigsBackForANewInputManagerAndForAZeroOffset()
    {
        SpawnFox();
        var (first, normal, _) = Cameras();
        first.UpdateCamera();
        var (second, other, _) = Cameras();
        second.UpdateCamera();
        // When a new input manager updates, the first manager's rig is put back to 0.2 and only
        // the new one is lowered.
        Assert.Equal((0.2f, -0.8f), (normal.ShoulderOffset.y, other.ShoulderOffset.y));

        // With a zero height offset, the already lowered rig is put back to 0.2.
        Set(Plugin.CameraHeightOffset, 0f);
        second.UpdateCamera();
        Assert.Equal(0.2f, other.ShoulderOffset.y);
    }

    [Fact]
    public void FirstPersonCameraUsesTheFoxHeadOnlyDuringItsLateUpdate()
    {
        var player = SpawnFox();
        var head = new GameObject("Head").transform;
        head.SetParent(Geometry(player), false);
        // The human head bone, 1.7 up inside the geometry, which the fox head must displace.
        head.localPosition = new Vector3(0f, 1.7f, 0f);
        var cameraObject = new GameObject("FirstPersonCamera");
        World.Objects.Add(cameraObject);
        var camera = cameraObject.AddComponent<FirstPersonBehaviour>();
        camera._headBone = head;
        // A nonzero smoothing velocity makes its reset visible once the anchor changes.
        camera._smoothVelocity = Vector3.one;
        FirstPersonBehaviour.IsFirstPerson = true;
        try
        {
            GameWorld.Step();
            var foxHead = LocalVisual.CameraHead.position;
            // The camera follows the fox head, yet _headBone still holds the human head
            // afterwards, so the swap lasts only during the camera's late update.
            Assert.NotEqual(head.position, foxHead);
            Assert.Equal(foxHead, cameraObject.transform.position);
            Assert.Same(head, camera._headBone);
            // The anchor changed to the fox head, so the smoothing starts again from rest.
            Assert.Equal(Vector3.zero, camera._smoothVelocity);

            // With first-person compatibility off, the camera follows the human head again.
            Set(Plugin.FirstPersonCompatibility, false);
            GameWorld.Step();
            Assert.Equal(head.position, cameraObject.transform.position);
        }
        finally { FirstPersonBehaviour.IsFirstPerson = false; }
    }

    [Fact]
    public void FootstepsPlayTheWolfPawsExceptUnderwater()
    {
        var player = SpawnFox();
        var feet = Geometry(player).GetComponent<FootPlantingPlayer>();
        var source = feet.footstepAudioSource;
        var human = new AudioSurface { name = "defaultSurfaceHuman", audioMixerGroup = new UnityEngine.Audio.AudioMixerGroup() };
        human.audioClips.Add(new AudioClip { name = "HumanStep" });
        // A human surface playing on the fox's footstep source gives the wolf paw clip at the same
        // 0.8 volume, routed through the human surface's mixer group.
        human.PlayRandomClip(new FisherYatesRandom(), source, 0.8f);
        Assert.Equal(("WolfStep", 0.8f), (source.PlayedOneShots.Single().Clip.name, source.PlayedOneShots.Single().VolumeScale));
        Assert.Same(human.audioMixerGroup, source.outputAudioMixerGroup);
        Assert.Contains(Logged, line => line.StartsWith("Fox footsteps: 1 native wolf paw clips on 1 player footstep source(s)"));

        // Underwater, the human clip plays unchanged.
        feet.IsUnderwater = true;
        human.PlayRandomClip(new FisherYatesRandom(), source, 0.8f);
        Assert.Equal("HumanStep", source.PlayedOneShots[1].Clip.name);

        feet.IsUnderwater = false;
        // Disabling the plugin brings back the human clip too.
        Set(Plugin.Enabled, false);
        GameWorld.Step(40);
        human.PlayRandomClip(new FisherYatesRandom(), source, 0.8f);
        Assert.Equal("HumanStep", source.PlayedOneShots[2].Clip.name);
    }

    [Fact]
    public void VoicePlaysTheWolfBanksAtTheMappedVolumesUntilTheFoxGoes()
    {
        var player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        var sounds = Geometry(player).GetComponent<AnimatorEventPlaySounds>();
        var original = sounds.events;
        GameWorld.Step(40);
        // Four human vocal events map to wolf sound lists with scaled volumes; for example, the
        // attack bark plays at 0.7.
        Assert.Equal(new[] { ("AttackShort", "WolfBark", 0.7f), ("TakeDamage", "WolfDeath", 0.65f), ("Death", "WolfDeath", 1f), ("Skal", "WolfHowl", 0.5f) },
            sounds.events.Select(e => (e.animatorEvent, e.soundsList.name, e.volmeScale)));
        // The replacement events keep the original audio source.
        Assert.All(sounds.events, e => Assert.Same(original[0].audioSource, e.audioSource));
        Assert.Contains(Logged, line => line == "Fox voice: replaced 4 human vocal events on Geometry with native wolf sounds.");

        Set(Plugin.Enabled, false);
        GameWorld.Step(40);
        // Disabling restores the very array that was there before, not a copy.
        Assert.Same(original, sounds.events);
    }

    [Fact]
    public void VoiceTakesUpANewEventArrayAndLeavesOtherSoundsAlone()
    {
        var player = SpawnFox();
        var sounds = Geometry(player).GetComponent<AnimatorEventPlaySounds>();
        var swing = new SoundsList { name = "SwordSwing" };
        var attack = new SoundsList { name = "AskaAttackLong" };
        swing.clips.Add(new AudioClip()); attack.clips.Add(new AudioClip());
        var renewed = new[]
        {
            new AnimatorEventPlaySounds.SoundEvent { animatorEvent = "AttackShort", soundsList = swing },
            new AnimatorEventPlaySounds.SoundEvent { animatorEvent = "AttackLong", soundsList = attack, volmeScale = 0.5f }
        };
        // The game swaps in a new event array; within 31 steps the plugin takes it up.
        sounds.events = renewed;
        GameWorld.Step(31);
        Assert.Same(renewed[0], sounds.events[0]);
        // SwordSwing is not a human vocal list and stays as it was, while the attack list becomes
        // WolfBark at 0.5 × 0.7 = 0.35.
        Assert.Equal(("WolfBark", 0.35f), (sounds.events[1].soundsList.name, sounds.events[1].volmeScale));

        player.GetCharacterMovement().IsRaven = true;
        GameWorld.Step();
        // Suspension restores the exact event instance from the game's new array.
        Assert.Same(renewed[1], sounds.events[1]);
    }

    private static MeleeObject Fist(PlayerCharacter player)
    {
        var hand = new GameObject("Fist");
        hand.transform.SetParent(player.transform, false);
        var fist = hand.AddComponent<MeleeObject>();
        // The fist becomes the melee manager's only default weapon, so hits through it count as
        // unarmed.
        player.GetComponent<MeleeManager>().defaultWeapons = new[] { new MeleeManager.MeleeWeapon { meleeObject = fist } };
        return fist;
    }

    private StatusEffectManager Target(StatusEffectModifierTable bleed)
    {
        var obj = new GameObject("Boar");
        World.Objects.Add(obj);
        obj.AddComponent<Character>();
        var effects = obj.AddComponent<StatusEffectManager>();
        // With a null table the target has no effect database at all, the missing-table case.
        if (bleed != null) { effects._effectDatabase = new StatusEffectDatabase(); effects._effectDatabase.tables.Add(bleed); }
        return effects;
    }

    /// <summary>
    /// A stacking behaviour other than Reset makes the table count as changed.
    /// </summary>
    private static StatusEffectModifierTable Bleeding(StatusEffectModifierTable.StackingBehaviour stacking = StatusEffectModifierTable.StackingBehaviour.Reset) =>
        new() { name = "Effect_Bleeding", id = 47, stackingBehavior = stacking };

    /// <summary>
    /// Base damage 40 and result 4; scaling acts on baseDamage.
    /// </summary>
    private static DamageData Hit(PlayerCharacter player, DamageFlags flags, StatusEffectManager target) => new()
    {
        damageDealer = player.GetComponent<MeleeManager>(), damageFlags = flags, baseDamage = 40f, result = 4f,
        damageReceiver = target.GetComponent<Character>()
    };

    [Fact]
    public void HeavyFoxBiteIsScaledAndMakesTheTargetBleed()
    {
        // A bleed chance of 1 makes every heavy bite bleed, so the outcome does not depend on a
        // random roll.
        Set(Plugin.PlayerBiteDamageScale, 0.25f); Set(Plugin.PlayerHeavyBiteBleedChance, 1f); Set(Plugin.PlayerHeavyBiteBleedDuration, 12f);
        var player = SpawnFox();
        var fist = Fist(player);
        var bleed = Bleeding();
        var target = Target(bleed);
        // Punch together with Cut is what counts as a heavy bite.
        var heavy = Hit(player, DamageFlags.Punch | DamageFlags.Cut, target);
        fist.OnWeaponHit(heavy);
        // 40 × 0.25 = 10.
        Assert.Equal(10f, heavy.baseDamage, 4);
        fist.OnDamageDealt(heavy);
        var effect = Assert.Single(target.effects);
        // The bleed uses the matched table for the configured 12 s and is not persistent.
        Assert.Equal((bleed, 12f, false), (effect.table, effect.duration, effect.persistent));
    }

    [Fact]
    public void LightHitsWeaponsAndHumansAreNotBites()
    {
        var fox = SpawnFox();
        var human = World.Spawn(World.Definition(GameWorld.HumanDefinitionName), local: false, reference: 2, objectId: 101);
        GameWorld.Step();
        var target = Target(Bleeding());
        var (fist, humanFist) = (Fist(fox), Fist(human));
        var weapon = Hit(fox, DamageFlags.Punch | DamageFlags.Cut, target);
        weapon.weapon = new Il2CppSystem.Object();
        // A light punch, a fox hit carrying a weapon and a human's heavy hit all keep their 40
        // damage and cause no bleed.
        foreach (var (hand, hit) in new[] { (fist, Hit(fox, DamageFlags.Punch, target)), (fist, weapon),
            (humanFist, Hit(human, DamageFlags.Punch | DamageFlags.Cut, target)) })
        {
            hand.OnWeaponHit(hit);
            hand.OnDamageDealt(hit);
            Assert.Equal(40f, hit.baseDamage);
        }
        Assert.Empty(target.effects);
    }

    [Fact]
    public void MissingOrChangedBleedTableIsWarnedOnceAndAppliesNothing()
    {
        var player = SpawnFox();
        var fist = Fist(player);
        var missing = Target(null);
        var changed = Target(Bleeding(StatusEffectModifierTable.StackingBehaviour.None));
        fist.OnDamageDealt(Hit(player, DamageFlags.Punch | DamageFlags.Cut, missing));
        fist.OnDamageDealt(Hit(player, DamageFlags.Punch | DamageFlags.Cut, changed));
        Assert.Empty(missing.effects);
        Assert.Empty(changed.effects);
        // Both the missing and the changed table produce this one warning, and neither applies an
        // effect.
        Assert.Equal(new[] { "Player fox bite feature could not finish a hit callback: Native wolf bleed table unavailable or changed" },
            Logged.Where(line => line.StartsWith("Player fox bite")));
    }

    private static (TweenAnimator Animator, TweenScale Stock) Finder(PlayerInteractionAgent agent)
    {
        var finder = new GameObject("ResourceFinder");
        finder.transform.SetParent(agent.transform, false);
        agent.enlargingSphere = new GameObject("Sphere");
        agent.enlargingSphere.transform.SetParent(finder.transform, false);
        // The stock pulse scales the enlarging sphere to 40.
        var stock = new TweenScale { name = "Pulse", endScale = Vector3.one * 40f };
        var animator = finder.AddComponent<TweenAnimator>();
        animator.tweens = new[] { new TweenAnimator.Tween { target = agent.enlargingSphere.transform, animation = stock } };
        return (animator, stock);
    }

    [Fact]
    public void ResourceFinderPulseOfAFoxReachesFurtherAndGoesWithTheAgent()
    {
        var player = SpawnFox();
        var agent = player.GetComponentInChildren<PlayerInteractionAgent>();
        var (animator, stock) = Finder(agent);
        // Activation swaps in a copy scaled to 130 and leaves the stock tween at 40, so human
        // players sharing it are unaffected.
        agent.ActivateResourceFinder();
        var pulse = (TweenScale)animator.tweens[0].animation;
        Assert.NotSame(stock, pulse);
        Assert.Equal((Vector3.one * 130f, Vector3.one * 40f), (pulse.endScale, stock.endScale));
        Assert.Same(agent.enlargingSphere.transform, animator.tweens[0].target);
        // A second activation reuses the same copy.
        agent.ActivateResourceFinder();
        Assert.Same(pulse, animator.tweens[0].animation);

        agent.OnDestroy();
        // After OnDestroy the copy compares equal to null, as a destroyed Unity object does, while
        // the stock tween survives.
        Assert.True(pulse == null);
        Assert.False(stock == null);
    }

    [Fact]
    public void ResourceFinderOfAHumanIsLeftAndAMissingTweenIsLogged()
    {
        var human = World.Spawn(World.Definition(GameWorld.HumanDefinitionName));
        var (animator, stock) = Finder(human.GetComponentInChildren<PlayerInteractionAgent>());
        human.GetComponentInChildren<PlayerInteractionAgent>().ActivateResourceFinder();
        // A human's finder keeps the stock tween.
        Assert.Same(stock, animator.tweens[0].animation);

        var fox = World.Spawn(World.Definition(GameWorld.FoxDefinitionName), local: false, reference: 2, objectId: 101);
        // This remote fox's agent was given no finder tween, so activation logs the missing-tween
        // exception.
        fox.GetComponentInChildren<PlayerInteractionAgent>().ActivateResourceFinder();
        Assert.Contains(Logged, line => line.StartsWith("Fox pulse configuration: System.InvalidOperationException: Wolf resource-finder tween is missing."));
    }
}
