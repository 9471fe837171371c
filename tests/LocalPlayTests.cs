/*
 * Plays a spawned fox through keys, movement and the human's own animator, and checks the clip the
 * local fox visual chooses. Tests press F10 and F8 through EngineHost, move the player each frame
 * with Walk, set layer states and weights on the human animator, and raise damage through Hit.
 * They then read Clip, LocalVisual and Logged after a number of 30 fps steps. Several tests rest
 * on one source outranking another: a flinch over emotes, a native roll over the gait, a weighted
 * upper layer over the base layer, and any hit or action over the preview.
 */
using System.Collections.Generic;
using System.Linq;
using AskaWolfPrototype.Example;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AskaWolfPrototype.Tests;

/// <summary>The local fox in play: F10, F8, movement, the human's own actions, hits and the name tag.</summary>
public class LocalPlayTests : WorldTest
{
    private PlayerCharacter _player;

    /// <summary>
    /// Spawns a fox and keeps it in _player, which Walk, Hit and Human all use.
    /// </summary>
    private PlayerCharacter Fox() => _player = SpawnFox();

    private Animator Human => _player.GetCharacterMovement().GetAnimator();

    /// <summary>
    /// Builds a state from its full-path hash, by default at normalized time 0.3 and not looping.
    /// </summary>
    private static AnimatorStateInfo State(string path, float time = 0.3f, bool loop = false) =>
        new() { fullPathHash = Animator.StringToHash(path), normalizedTime = time, loop = loop };

    /// <summary>Moves the player by the given step every frame (1/30 s each).</summary>
    private void Walk(Vector3 step, int frames)
    {
        // A step of 0.1 per frame at 30 frames per second is 3 units per second, the speed the
        // gait log reports as 3.00.
        for (int i = 0; i < frames; i++) { _player.transform.position += step; GameWorld.Step(); }
    }

    /// <summary>
    /// Raises OnTakeDamage with the given result; a result of 0 is a hit that deals no damage.
    /// </summary>
    private void Hit(float result) => _player.OnTakeDamage?.Invoke(new DamageData { result = result, damageReceiver = _player });

    [Fact]
    public void ToggleKeyTurnsTheFoxOffAndOnForThisPlayerOnly()
    {
        var player = Fox();
        EngineHost.Press(KeyCode.F10);
        // F10 removes the fox and shows the human without changing Plugin.Enabled, and the fox
        // stays gone after 40 more frames.
        GameWorld.Step(2);
        Assert.Null(GameWorld.FoxVisual(player));
        Assert.False(GameWorld.HumanHidden(player));
        Assert.Contains("Fox appearance disabled.", Logged);
        Assert.True(Plugin.Enabled.Value);
        GameWorld.Step(40);
        Assert.Null(GameWorld.FoxVisual(player));

        EngineHost.Press(KeyCode.F10);
        GameWorld.Step(2);
        Assert.True(GameWorld.FoxVisual(player).activeInHierarchy);
        Assert.Contains("Fox appearance enabled.", Logged);

        // Off again, then the game replaces the player: the new instance starts from the settings.
        EngineHost.Press(KeyCode.F10);
        GameWorld.Step(2);
        Object.Destroy(player.gameObject);
        // The replacement gets its own id; after 40 frames it has a fox, so the toggle did not
        // carry over to it.
        var next = World.Spawn(World.Definition(GameWorld.FoxDefinitionName), objectId: 101);
        GameWorld.Step(40);
        Assert.True(GameWorld.FoxVisual(next).activeInHierarchy);
        Assert.True(GameWorld.HumanHidden(next));
    }

    [Fact]
    public void PreviewKeyCyclesTheClipsThenOffAndMovingCancelsIt()
    {
        Fox();
        var shown = new List<string>();
        // Each F8 press advances the preview one clip and logs it; the loop stops at the off line,
        // and the 300 bound only ends a cycle that never reaches off.
        for (int i = 0; i < 300; i++)
        {
            EngineHost.Press(KeyCode.F8);
            GameWorld.Step();
            var line = Logged.Last(l => l.StartsWith("Fox visual preview: "));
            if (line == "Fox visual preview: off. Move or attack to cancel.") break;
            Assert.Equal($"Fox visual preview: {Clip}. Move or attack to cancel.", line);
            shown.Add(Clip);
        }
        // The first five clips are fixed, no clip repeats, and fire comes directly before swim.
        Assert.Equal(new[] { "wolf_idle", "wolf_walk", "wolf_trot", "wolf_sprint", "fox_dig" }, shown.Take(5));
        Assert.Equal(shown.Count, shown.Distinct().Count());
        Assert.Contains("fox_strike_bite", shown);
        Assert.Equal("fox_light_fire", shown[shown.IndexOf("fox_swim") - 1]);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);

        // Five presses land on fox_dig, which holds through 30 frames until walking cancels it
        // into the trot.
        Preview(5);
        GameWorld.Step(30);
        Assert.Equal("fox_dig", Clip);
        Walk(new Vector3(0f, 0f, 0.1f), 10);
        Assert.Equal("wolf_trot", Clip);
    }

    [Fact]
    public void GaitFollowsSpeedCrouchAndSprintAndTheFoxTurnsTowardItsTravel()
    {
        // With gait logging off, 20 frames of trotting log nothing; moving along +x turns the root
        // to yaw 90.
        Set(Plugin.LogGaitChanges, false);
        Fox();
        var movement = _player.GetCharacterMovement();
        Walk(new Vector3(0.1f, 0f, 0f), 20);
        Assert.Equal("wolf_trot", Clip);
        Assert.DoesNotContain(Logged, l => l.StartsWith("Fox gait: "));
        Assert.Equal(90f, LocalVisual.Root.transform.rotation.eulerAngles.y, 1);

        Set(Plugin.LogGaitChanges, true);
        // A sprint multiplier of 10/6 logs as 1.667, while the logged speed is still the 3.00 of
        // the walk step.
        movement.currentSprint = 10f / 6f;
        Walk(new Vector3(0.1f, 0f, 0f), 2);
        Assert.Equal("wolf_sprint", Clip);
        Assert.StartsWith("Fox gait: wolf_sprint; speed=3.00, crouched=False, canSprint=True, sprintMultiplier=1.667.", Logged.Last(l => l.StartsWith("Fox gait: ")));
        // Out of stamina the native sprint is refused, so the fox trots.
        movement.canSprint = false;
        Walk(new Vector3(0.1f, 0f, 0f), 2);
        Assert.Equal("wolf_trot", Clip);
        // Crouched at 0.03 per frame (0.9 per second) gives the walk; 15 still frames give idle,
        // with the root left facing +z from the last move.
        movement.IsCrouched = true;
        Walk(new Vector3(0f, 0f, 0.03f), 4);
        Assert.Equal("wolf_walk", Clip);
        GameWorld.Step(15);
        Assert.Equal("wolf_idle", Clip);
        Assert.Equal(0f, LocalVisual.Root.transform.rotation.eulerAngles.y, 1);
    }

    [Fact]
    public void JumpShowsTakeoffAirFallAndLandingFromTheGroundedFlagAndVerticalSpeed()
    {
        Fox();
        var movement = _player.GetCharacterMovement();
        // Airborne with upward speed plays the takeoff, which turns into the air clip within four
        // frames; negative speed switches to the fall.
        movement.isGrounded = false; movement.velocityY = 4f;
        GameWorld.Step();
        Assert.Equal("fox_jump_takeoff", Clip);
        GameWorld.Step(4);
        Assert.Equal("fox_jump_air", Clip);
        movement.velocityY = -3f;
        GameWorld.Step();
        Assert.Equal("fox_jump_fall", Clip);
        // Grounded again after a long enough fall plays the landing, then idle; l[22..] strips the
        // 22-character log prefix.
        movement.isGrounded = true; movement.velocityY = 0f;
        GameWorld.Step(10);
        Assert.Equal("fox_jump_land", Clip);
        GameWorld.Step(4);
        Assert.Equal("wolf_idle", Clip);
        Assert.Equal(new[] { "fox_jump_takeoff", "fox_jump_air", "fox_jump_fall", "fox_jump_land", "finished" },
            Logged.Where(l => l.StartsWith("Fox traversal visual: ")).Select(l => l[22..]));

        // A bump shorter than 0.08 s in the air plays no landing.
        movement.isGrounded = false;
        // One frame airborne, about 0.033 s, is under that threshold.
        GameWorld.Step();
        movement.isGrounded = true;
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void NativeRollOrDodgeBecomesTheScurryWhileTheStateLasts()
    {
        Fox();
        var roll = State("Base Layer.OneHandedLocomotion.Roll_OneHandedLocomotion", 0.4f);
        // Entering the roll through a transition already counts; leaving it still shows the roll.
        Human.SetLayerState(0, State("Base Layer.Idle"), roll);
        // The roll and its log line both carry phase 0.400, taken from the state's normalized
        // time.
        GameWorld.Step();
        Assert.Equal("fox_scurry", Clip);
        Assert.Contains("Fox dodge: accepted native roll -> low scurry.", Logged);
        Assert.Contains($"Fox native dodge state: {roll.fullPathHash}; phase=0.400.", Logged);
        // The scurry holds while the transition leaves the roll and for 30 more frames; only a
        // plain idle state ends it.
        Human.SetLayerState(0, roll, State("Base Layer.Idle"));
        GameWorld.Step(30);
        Assert.Equal("fox_scurry", Clip);
        Human.SetLayerState(0, State("Base Layer.Idle"));
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);

        // A roll in the water is not the fox's.
        _player.GetCharacterMovement().IsSwimming = true;
        Human.SetLayerState(0, State("Base Layer.Bow.Roll_Bow"));
        GameWorld.Step();
        Assert.NotEqual("fox_scurry", Clip);
    }

    [Fact]
    public void HumanAnimatorStatesShowTheirFoxClipsByPriorityAndDeathShowsDeath()
    {
        Fox();
        // States ranked below 250 are a fallback under the gait.
        Human.SetLayerState(0, State("Base Layer.Swimming", loop: true));
        _player.GetCharacterMovement().IsSwimming = true;
        Walk(new Vector3(0f, 0f, 0.05f), 2);
        Assert.Equal("fox_swim", Clip);
        _player.GetCharacterMovement().IsSwimming = false;
        Human.SetLayerState(0, State("Base Layer.Shield", loop: true));
        // A stagger on layer 1 at full weight ranks above the shield on the base layer.
        Human.SetLayerState(1, State("HitReactions.Stagger"));
        Human.SetLayerWeight(1, 1f);
        GameWorld.Step();
        Assert.Equal("fox_stagger", Clip);
        // A layer without weight is not read.
        Human.SetLayerWeight(1, 0f);
        GameWorld.Step();
        Assert.Equal("fox_guard", Clip);
        // Moving under the shield state switches the guard to its walking version.
        Walk(new Vector3(0f, 0f, 0.05f), 2);
        Assert.Equal("fox_guard_walk", Clip);

        // A climb state as the transition target plays the left ladder step.
        Human.SetLayerState(0, State("Base Layer.Idle"), State("Actions.Stairs.ClimbLeftUp"));
        GameWorld.Step();
        Assert.Equal("fox_ladder_step_left", Clip);

        // The camera lets go of a dead fox, so its visual is kept from before.
        var visual = LocalVisual;
        _player.IsDead = true;
        GameWorld.Step();
        Assert.Equal("wolf_death", visual.ClipName);
    }

    [Fact]
    public void EmotesAndSittingShowTheirClipsAndTheChairLiftsTheFox()
    {
        Fox();
        // An emote on weighted layer 2 plays and is logged; the weight is cleared again so it
        // cannot affect the sitting check.
        Human.SetLayerState(2, State("Actions.Emotes.Wave"));
        Human.SetLayerWeight(2, 1f);
        GameWorld.Step();
        Assert.Equal("fox_emote_wave", Clip);
        Assert.Contains("Fox native emote: fox_emote_wave", Logged);
        Human.SetLayerWeight(2, 0f);

        // A looping chair state at time 2.3 still maps to the sit; the root rises gradually,
        // partway after one frame and to 0.55 after eight more.
        Human.SetLayerState(0, State("Base Layer.SitAtTable.SitAtTable", 2.3f, true));
        GameWorld.Step();
        Assert.Equal("fox_chair_sit", Clip);
        Assert.True(LocalVisual.Root.transform.position.y is > 0f and < 0.55f);
        GameWorld.Step(8);
        Assert.Equal(0.55f, LocalVisual.Root.transform.position.y, 3);
    }

    [Fact]
    public void HitPlaysTheFlinchForSevenTenthsAndIgnoresRepeatsWithinFifteenHundredths()
    {
        Fox();
        Human.SetLayerState(2, State("Actions.Emotes.Cheer"));
        Human.SetLayerWeight(2, 1f);
        GameWorld.Step();
        Assert.Equal("fox_emote_cheer", Clip);
        // The flinch overlays the current clip; emotes wait until it is over.
        Hit(10f);
        // The second hit comes 3 frames (0.1 s) later, inside the 0.15 s window, and is ignored;
        // at 21 frames (0.7 s) the flinch still holds back the emote, and by 24 the cheer is back.
        GameWorld.Step(3);
        Hit(10f);
        GameWorld.Step(18);
        Assert.Equal("wolf_idle", Clip);
        GameWorld.Step(3);
        Assert.Equal("fox_emote_cheer", Clip);
    }

    [Fact]
    public void LaterHitsRestartTheFlinchHitsWithoutDamageDoNotAndAHitOrAnActionEndsThePreview()
    {
        Fox();
        Human.SetLayerState(2, State("Actions.Emotes.Cheer"));
        Human.SetLayerWeight(2, 1f);
        Hit(10f);
        // Here the second hit comes 6 frames (0.2 s) later, past the window, and restarts the
        // flinch: 18 frames after it the emote is still held, and 24 after it it returns.
        GameWorld.Step(6);
        Hit(10f);
        GameWorld.Step(18);
        Assert.Equal("wolf_idle", Clip);
        GameWorld.Step(6);
        Assert.Equal("fox_emote_cheer", Clip);
        // A zero-damage hit does not flinch.
        Hit(0f);
        GameWorld.Step();
        Assert.Equal("fox_emote_cheer", Clip);
        Human.SetLayerWeight(2, 0f);

        // A hit ends the preview; so does a melee swing, which plays the attack and is over within
        // 60 frames.
        Preview(5);
        Hit(10f);
        GameWorld.Step();
        Assert.Equal("wolf_idle", Clip);
        Preview(5);
        var melee = _player.GetComponent<MeleeManager>();
        melee.OnBeginDamageSwing?.Invoke(new MeleeManager.MeleeWeapon());
        GameWorld.Step();
        Assert.Equal("wolf_attack1", Clip);
        GameWorld.Step(60);
        Assert.Equal("wolf_idle", Clip);
    }

    [Fact]
    public void NameTagRidesAboveTheMouthWhileTheFoxIsShown()
    {
        var player = Fox();
        var tag = player.nameTag.transform;
        // The mouth socket is looked up by name; after moving, the tag sits 0.35 above it, and F10
        // returns the tag to its own zero local position.
        var mouth = GameWorld.FoxVisual(player).GetComponentsInChildren<Transform>(true).Single(t => t.name == "FoxMouthItemSocket");
        Walk(new Vector3(0.1f, 0f, 0.1f), 5);
        Assert.Equal(0f, (mouth.position + Vector3.up * 0.35f - tag.position).magnitude, 4);
        Assert.NotEqual(Vector3.zero, tag.localPosition);

        EngineHost.Press(KeyCode.F10);
        GameWorld.Step();
        Assert.Equal(Vector3.zero, tag.localPosition);
    }

    private void Preview(int presses)
    {
        // Presses F8 once per frame, so each press advances the preview by one clip.
        for (int i = 0; i < presses; i++) { EngineHost.Press(KeyCode.F8); GameWorld.Step(); }
    }
}
