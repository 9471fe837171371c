/*
 * Turns integer animation-state ids into named replacement clips, each with a priority and a
 * playback phase, and sorts clip names into groups. Each instance hashes the dotted state paths in
 * States once, using a function the caller supplies. Read looks up an id and turns a time value
 * into a phase. TryChoose builds on Read: it adds a priority contest and swaps clips by speed, so
 * a caller can pass the same ref slots across several states and keep the highest-ranked clip. The
 * static sets are filled in the static constructor and back the IsClip, IsCoverageClip and
 * FollowsNativePhase checks, while IsCombat and IsReaction test names directly.
 */
using System;
using System.Collections.Generic;

namespace AskaWolfPrototype
{
    /// <summary>
    /// Each instance holds only its hashed lookup; every set and table below is static and shared
    /// by all instances.
    /// </summary>
    internal sealed class FoxCoverageAnimation
    {
        /// <summary>
        /// Each row holds a state path, its replacement clip, a priority and a one-shot flag. Many
        /// states share one clip, for example all nine dodge directions map to fox_scurry at 520.
        /// Priorities run from 100 for crouch and swim up to 600 for hit reactions, so a reaction
        /// outranks a strike at 500. Paths are hashed exactly as written, spaces and capitals
        /// included, so a row matches only if the caller hashes the identical string.
        /// </summary>
        internal static readonly (string State, string Clip, int Priority, bool OneShot)[] States =
        {
            ("Base Layer.Shield", "fox_guard", 460, false),
            ("Base Layer.Crouch", "fox_crouch_idle", 100, false),
            ("Base Layer.Swimming", "fox_swim", 100, false),
            ("Base Layer.RowIdleBase", "fox_row_idle", 350, false),
            ("HitReactions.Block", "fox_block_hit", 600, true),
            ("HitReactions.Stagger", "fox_stagger", 600, true),
            ("HitReactions.Knockdown_belly", "fox_knockdown_belly", 600, true),
            ("HitReactions.Knockdown_back ", "fox_knockdown_back", 600, true),
            ("HitReactions.RecoverFromBack", "fox_recover_back", 600, true),
            ("HitReactions.RecoverFromBelly", "fox_recover_belly", 600, true),
            ("HitReactions.Knockback", "fox_stagger", 600, true),
            ("HitReactions.Parried", "fox_stagger", 600, true),
            ("LowerBody.Skal", "fox_toast", 300, true),
            ("LowerBody.Wave Feast", "fox_emote_wave_seated", 300, true),
            ("LowerBody.Cheer Feast", "fox_emote_cheer_seated", 300, true),
            ("LowerBody.Skal Feast", "fox_toast_seated", 300, true),
            ("LowerBody.Equips.equip_hip_right", "fox_equip", 250, true),
            ("LowerBody.Equips.equip_back_right_alt", "fox_equip", 250, true),
            ("LowerBody.Equips.equip_back_right", "fox_equip", 250, true),
            ("LowerBody.Equips.equip_back_left", "fox_equip", 250, true),
            ("LowerBody.Equips.equip_shield", "fox_equip", 250, true),
            ("LowerBody.Stows.stow_hip_right", "fox_stow", 250, true),
            ("LowerBody.Stows.stow_back_left", "fox_stow", 250, true),
            ("LowerBody.Stows.stow_back_right", "fox_stow", 250, true),
            ("LowerBody.Stows.stow_back_left_alt", "fox_stow", 250, true),
            ("LowerBody.Stows.stow_shield", "fox_stow", 250, true),
            ("LowerBody.Bow Handling.Bow Idle", "fox_bow_idle", 150, false),
            ("LowerBody.Bow Handling.Bow Reload", "fox_bow_reload", 480, true),
            ("LowerBody.Bow Handling.Bow Shoot", "fox_bow_shoot", 480, true),
            ("LowerBody.Bow Handling.Bow Aim", "fox_bow_aim", 480, false),
            ("LowerBody.Bow Handling.Bow Draw", "fox_bow_draw", 480, true),
            ("Actions.Taunt", "fox_taunt", 400, true),
            ("Actions.DropShoulder", "fox_drop_low", 300, true),
            ("Actions.DropLow", "fox_drop_low", 300, true),
            ("Actions.DropFront", "fox_drop_front", 300, true),
            ("Actions.Shield Bash", "fox_shield_bash", 510, true),
            ("Actions.Melee 1H_1", "fox_strike_side1", 500, true),
            ("Actions.Melee 2H_1", "fox_strike_side1", 500, true),
            ("Actions.Wave_Actions", "fox_greet", 300, true),
            ("Actions.DropLow Shoulder", "fox_drop_low", 300, true),
            ("Actions.DropLow Front", "fox_drop_front", 300, true),
            ("Actions.Fire", "fox_warm_fire", 350, false),
            ("Actions.DoorOpen", "fox_door_open", 300, true),
            ("Actions.Melee Unarmed Heavy", "fox_strike_bite", 500, true),
            ("Actions.Melee 1H Heavy", "fox_strike_heavy", 500, true),
            ("Actions.Melee 2H Heavy", "fox_strike_heavy", 500, true),
            ("Actions.Melee 1H_2", "fox_strike_side2", 500, true),
            ("Actions.Melee 2H_2", "fox_strike_side2", 500, true),
            ("Actions.Heal", "fox_heal", 350, false),
            ("Actions.Toot", "fox_horn_call", 350, true),
            ("Actions.Slaughter", "fox_strike_side1", 500, true),
            ("Actions.Stunned", "fox_stunned", 600, false),
            ("Actions.Painting", "fox_paint_work", 350, false),
            ("Actions.Pet", "fox_pet", 350, true),
            ("Actions.Push", "fox_push", 300, false),
            ("Actions.Fishing.Trow_Fishing", "fox_fish_cast", 350, true),
            ("Actions.Fishing.Idle_Fishing", "fox_fish_wait", 350, false),
            ("Actions.Fishing.Pull_Fishing", "fox_fish_pull", 350, true),
            ("Actions.Crafting.Dye", "fox_dye_work", 350, false),
            ("Actions.Stairs.StairEnterDown", "fox_ladder_enter", 350, true),
            ("Actions.Stairs.IdleRight", "fox_ladder_idle", 350, false),
            ("Actions.Stairs.ClimbRightUp", "fox_ladder_step_right", 350, true),
            ("Actions.Stairs.ClimbLeftUp", "fox_ladder_step_left", 350, true),
            ("Actions.Stairs.IdleLeft", "fox_ladder_idle", 350, false),
            ("Actions.Stairs.ExitDownRight", "fox_ladder_exit", 350, true),
            ("Actions.Stairs.ExitUpRight", "fox_ladder_exit", 350, true),
            ("Actions.Stairs.ExitDownLeft", "fox_ladder_exit", 350, true),
            ("Actions.Stairs.ExitUpLeft", "fox_ladder_exit", 350, true),
            ("Actions.Stairs.ClimbRightDown", "fox_ladder_step_right", 350, true),
            ("Actions.Stairs.ClimbLeftDown", "fox_ladder_step_left", 350, true),
            ("Actions.Stairs.StairEnterUp", "fox_ladder_enter", 350, true),
            ("Actions.Stairs.StairEnter", "fox_ladder_enter", 350, true),
            ("Actions.Stairs.Slide", "fox_ladder_slide", 350, false),
            ("Actions.Stairs.ClimbRightUpSprint", "fox_ladder_step_right", 350, true),
            ("Actions.Stairs.ClimbLeftUpSprint", "fox_ladder_step_left", 350, true),
            ("Actions.Rowing.AnchorPulling", "fox_anchor_pull", 350, false),
            ("Actions.Rowing.OarsOn", "fox_oars_on", 350, true),
            ("Actions.Rowing.OarsOff", "fox_oars_off", 350, true),
            ("Actions.Rowing.Horizontal for left", "fox_row", 350, false),
            ("Actions.Rowing.Vertical for right", "fox_row", 350, false),
            ("Actions.Rowing.Blend Tree", "fox_row", 350, false),
            ("Actions.Rowing.Fishing.Trow", "fox_fish_cast_seated", 350, true),
            ("Actions.Rowing.Fishing.Idle", "fox_fish_wait_seated", 350, false),
            ("Actions.Rowing.Fishing.Pull", "fox_fish_pull_seated", 350, true),
            ("Actions.Carpentry.Carpentry Idle", "fox_carpentry_idle", 350, false),
            ("Actions.Carpentry.Carpentry Rotate", "fox_carpentry_rotate", 350, true),
            ("Actions.Carpentry.Carpentry Draw", "fox_carpentry_draw", 350, false),
            ("Actions.Dodge.DodgeDefault", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeFwd", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeBack", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeLeft", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeRight", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeLeftFwd", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeRightFwd", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeBackLeft", "fox_scurry", 520, true),
            ("Actions.Dodge.DodgeBackRight", "fox_scurry", 520, true),
            ("Actions.VaultWithGrab.VaultWithGrabExit", "fox_vault_exit", 350, true),
            ("Actions.VaultWithGrab.VaultWithGrab", "fox_vault", 350, true),
            ("Actions.Holdfasts.HoldfastFallback", "fox_holdfast", 350, false),
            ("Actions.Holdfasts.HoldfastLeftDown", "fox_holdfast", 350, false),
            ("Actions.Holdfasts.HoldfastLeftUp", "fox_holdfast", 350, false),
            ("Actions.Holdfasts.HoldfastRightUp", "fox_holdfast", 350, false),
            ("Actions.Holdfasts.HoldfastRightDown", "fox_holdfast", 350, false),
            ("Base Layer.RowingIdleMovement", "fox_row_idle", 350, false),
            ("Base Layer.OneHandedLocomotion.CrouchLocomotion_OneHandedLocomotion", "fox_crouch_idle", 100, false),
            ("Base Layer.OneHandedLocomotion.DefensiveStance_OneHandedLocomotion", "fox_guard", 460, false),
            ("Base Layer.OneHandedLocomotion.SlideLoop_OHL", "fox_slide", 130, false),
            ("Base Layer.OneHandedLocomotion.SlidEnd_OHL", "fox_slide_end", 130, true),
            ("Base Layer.OneHandedLocomotion.StopMovement_OneHandedLocomotion", "fox_stop_move", 110, true),
            ("Base Layer.OneHandedLocomotion.SlideLoop_OneHandedLocomotion 0", "fox_slide", 130, false),
            ("Base Layer.OneHandedLocomotion.SlideEnd_OneHandedLocomotion 0", "fox_slide_end", 130, true),
            ("Base Layer.OneHandedLocomotion.SlideBackLoop_OHL", "fox_slide", 130, false),
            ("Base Layer.OneHandedLocomotion.SlideBackEnd_OHL", "fox_slide_end", 130, true),
            ("Base Layer.TwoHandedLocomotion.StopMovement_TwoHandedLocomotion", "fox_stop_move", 110, true),
            ("Base Layer.TwoHandedLocomotion.CrouchLocomotion_TwoHandedLocomotion", "fox_crouch_idle", 100, false),
            ("Base Layer.TwoHandedLocomotion.DefensiveStance_TwoHandedLocomotion", "fox_guard", 460, false),
            ("Base Layer.TwoHandedLocomotion.SlideLoop_TwoHandedLocomotion", "fox_slide", 130, false),
            ("Base Layer.TwoHandedLocomotion.SlideEnd_TwoHandedLocomotion", "fox_slide_end", 130, true),
            ("Base Layer.TwoHandedLocomotion.SlideLoop_TwoHandedLocomotion 0", "fox_slide", 130, false),
            ("Base Layer.TwoHandedLocomotion.SlideEnd_TwoHandedLocomotion 0", "fox_slide_end", 130, true),
            ("Base Layer.TwoHandedLocomotion.SlideBackLoop_THL", "fox_slide", 130, false),
            ("Base Layer.TwoHandedLocomotion.SlideBackEnd_THL", "fox_slide_end", 130, true),
            ("Base Layer.Bow.CrouchLocomotion_Bow", "fox_crouch_idle", 100, false),
            ("Base Layer.Swim.Blend Tree", "fox_swim", 100, false),
            ("Base Layer.CarryStone.StopMovement_Stone", "fox_stop_move", 110, true),
            ("Base Layer.CarryLog.StopMovement_Log", "fox_stop_move", 110, true),
            ("Movesets.FIshing Rod.Fishing Idle", "fox_fish_wait", 350, false),
            ("Movesets.FIshing Rod.Fishing Idle Active", "fox_fish_wait", 350, false),
            ("AttackUnarmed.U_Attack_1", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Attack_2", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_AirAttack", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Heavy", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Attack_Sprint", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Heavy_Sprint", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Slow", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Slow2", "fox_strike_bite", 500, true),
            ("AttackUnarmed.U_Shield", "fox_shield_bash", 510, true),
            ("Attack1H.1H_Attack_1", "fox_strike_side1", 500, true),
            ("Attack1H.1H_AirAttack", "fox_strike_air", 500, true),
            ("Attack1H.1H_Attack_2", "fox_strike_side2", 500, true),
            ("Attack1H.1H_Heavy", "fox_strike_heavy", 500, true),
            ("Attack1H.1H_Shield", "fox_shield_bash", 510, true),
            ("Attack1H.1H_Attack_Sprint", "fox_strike_lunge", 500, true),
            ("Attack1H.1H_Heavy_Sprint", "fox_strike_lunge", 500, true),
            ("Attack1H.1H_Attack_Slow_1", "fox_strike_side1", 500, true),
            ("Attack1H.1H_Attack_Slow_2", "fox_strike_side2", 500, true),
            ("Attack1H.Harvest.HornToot", "fox_horn_call", 350, true),
            ("Attack1H.Harvest.HornTootHeavy", "fox_horn_call", 350, true),
            ("Attack1H.Harvest.ShovelFail", "fox_soil_fail", 350, true),
            ("Attack1H.Harvest.Fishing.Fishing Throw", "fox_fish_cast", 350, true),
            ("Attack1H.Harvest.Fishing.FIshing Pull", "fox_fish_pull", 350, true),
            ("Attack2H.2H_Attack_2", "fox_strike_side2", 500, true),
            ("Attack2H.2H_Attack_1", "fox_strike_side1", 500, true),
            ("Attack2H.2H_AirAttack", "fox_strike_air", 500, true),
            ("Attack2H.2H_Attack_Sprint", "fox_strike_lunge", 500, true),
            ("Attack2H.2H_Heavy_Sprint", "fox_strike_lunge", 500, true),
            ("Attack2H.2H_Attack_Slow", "fox_strike_side1", 500, true),
            ("Attack2H.2H_Attack_Slow2", "fox_strike_side2", 500, true),
            ("Attack2H.2H_Heavy_State.2H_Heavy", "fox_strike_heavy", 500, true),
            ("Attack2H.2H_Heavy_State.2H_Heavy_Axe", "fox_strike_heavy", 500, true),
            ("Attack2H.2H_Heavy_State.2H_Heavy_Hammer", "fox_strike_heavy", 500, true),
            ("AttackBowUpper.Aim", "fox_bow_aim", 480, false),
            ("AttackBowUpper.Idle", "fox_bow_idle", 150, false),
            ("AttackBowUpper.Reload", "fox_bow_reload", 480, true),
            ("AttackBowUpper.Draw", "fox_bow_draw", 480, true),
            ("AttackBowUpper.Shoot", "fox_bow_shoot", 480, true),
            ("UpperBody.Block", "fox_guard", 460, false),
            ("UpperBody.Skal", "fox_toast", 300, true),
            ("UpperBody.Skal Feast", "fox_toast_seated", 300, true),
            ("UpperBody.Stow.StowHipRight", "fox_stow", 250, true),
            ("UpperBody.Stow.StowBow", "fox_stow", 250, true),
            ("UpperBody.Stow.StowBackRight", "fox_stow", 250, true),
            ("UpperBody.Stow.StowBackLeft", "fox_stow", 250, true),
            ("UpperBody.Equip.EquipHipRight", "fox_equip", 250, true),
            ("UpperBody.Equip.EquipBow", "fox_equip", 250, true),
            ("UpperBody.Equip.EquipBackRight", "fox_equip", 250, true),
            ("UpperBody.Equip.EquipBackLeft", "fox_equip", 250, true),
            ("HitReactions.Shieldbreak", "fox_stagger", 600, true),
            ("HitReactions.Recover 1", "fox_recover_belly", 600, true),
            ("HitReactions.BlockKnockback", "fox_block_hit", 600, true),
            ("HitReactions.KnockbackBack", "fox_knockdown_back", 600, true),
            ("HitReactions.KnockbackBelly", "fox_knockdown_belly", 600, true),
            ("Actions.DropLog", "fox_drop_low", 300, true),
            ("Actions.DropAnchor", "fox_anchor_drop", 350, true),
            ("Actions.Death", "fox_play_dead", 550, true),
            ("Actions.StandUpFromDead", "fox_revive", 550, true),
            ("Actions.HarvestSoul", "fox_soul_gather", 350, false),
            ("Actions.TootHeavyAction", "fox_horn_call", 350, true),
            ("Actions.HoldFast", "fox_holdfast", 350, false),
            ("Actions.HoldFastCommand", "fox_holdfast", 350, false),
            ("Actions.Stairs.JumpLeft", "fox_ladder_step_left", 350, true),
            ("Actions.Stairs.JumpRight", "fox_ladder_step_right", 350, true),
            ("Actions.Steer.SteerIdle", "fox_steer_idle", 350, false),
            ("Actions.Steer.ClimbExit", "fox_steer_exit", 350, true),
            ("Actions.Steer.SteerPushEnter", "fox_steer_push_enter", 350, true),
            ("Actions.Steer.SteerPullEnter", "fox_steer_pull_enter", 350, true),
            ("Actions.Steer.SteerPushIdle", "fox_steer_push", 350, false),
            ("Actions.Steer.SteerPushReturn", "fox_steer_push_return", 350, true),
            ("Actions.Steer.SteerPullIdle", "fox_steer_pull", 350, false),
            ("Actions.Steer.AnchorPulling_Steer", "fox_anchor_pull", 350, false),
            ("Actions.Steer.SteerEntry", "fox_steer_enter", 350, true),
            ("Actions.DragRopeHorizontal.DragRopeHorizontal", "fox_rope_pull", 350, false),
            ("Actions.DragRopeHorizontal.DragRopeHorizontalLoop", "fox_rope_pull", 350, false),
            ("Actions.Emotes.FakeDeath", "fox_play_dead", 550, true),
            ("Actions.Emotes.StandUp_Emotes", "fox_revive", 550, true),
            ("Actions.Rowing.AnchorPulling_Rowing", "fox_anchor_pull", 350, false),
            ("Actions.Push.Push Idle", "fox_push_idle", 300, false),
            ("Actions.Push.Push", "fox_push", 300, false),
            ("Hands.cart", "fox_push", 300, false)
        };

        /// <summary>
        /// Holds the same names in the same order as CoverageClips. The two are separate literals,
        /// so a name added to one does not appear in the other.
        /// </summary>
        internal static readonly string[] AdditionalClips =
        {
            "fox_swim", "fox_crouch_idle", "fox_crouch_walk",
            "fox_slide", "fox_slide_end", "fox_ladder_idle",
            "fox_ladder_step_left", "fox_ladder_step_right", "fox_ladder_enter",
            "fox_ladder_exit", "fox_ladder_slide", "fox_holdfast", "fox_vault",
            "fox_vault_exit", "fox_carpentry_idle", "fox_carpentry_draw",
            "fox_carpentry_rotate", "fox_paint_work", "fox_dye_work", "fox_heal",
            "fox_pet", "fox_horn_call", "fox_soul_gather", "fox_warm_fire",
            "fox_stop_move", "fox_door_open", "fox_equip", "fox_stow",
            "fox_drop_low", "fox_drop_front", "fox_push_idle", "fox_push",
            "fox_rope_pull", "fox_fish_cast", "fox_fish_wait", "fox_fish_pull",
            "fox_row_idle", "fox_row", "fox_oars_on", "fox_oars_off",
            "fox_anchor_pull", "fox_anchor_drop", "fox_steer_idle", "fox_steer_push",
            "fox_steer_pull", "fox_steer_push_enter", "fox_steer_push_return",
            "fox_steer_pull_enter", "fox_steer_enter", "fox_steer_exit",
            "fox_bow_idle", "fox_bow_draw", "fox_bow_aim", "fox_bow_shoot",
            "fox_bow_reload", "fox_guard", "fox_shield_bash", "fox_strike_side1",
            "fox_strike_side2", "fox_strike_heavy", "fox_strike_lunge",
            "fox_strike_air", "fox_stagger", "fox_block_hit", "fox_knockdown_belly",
            "fox_knockdown_back", "fox_recover_belly", "fox_recover_back",
            "fox_stunned", "fox_play_dead", "fox_revive", "fox_taunt", "fox_greet",
            "fox_toast", "fox_toast_seated", "fox_soil_fail", "fox_fish_cast_seated",
            "fox_fish_wait_seated", "fox_fish_pull_seated",
            "fox_bow_aim_walk", "fox_guard_walk", "fox_dig", "fox_strike_bite"
        };

        /// <summary>
        /// Union of CoverageClips and every clip named in States. IsClip uses it to tell replacement
        /// clips apart from anything else.
        /// </summary>
        private static readonly HashSet<string> Clips = new HashSet<string>();
        /// <summary>
        /// Filled by the static constructor with every clip that at least one one-shot row names.
        /// The flag is kept per clip, not per state, so one one-shot row is enough to lock a clip.
        /// </summary>
        private static readonly HashSet<string> PhaseLocked = new HashSet<string>();
        /// <summary>
        /// Contains fox_dig, which no States row names. It lacks fox_scurry and the two seated
        /// emote clips, which States does use. For those three clips IsClip returns true but
        /// IsCoverageClip returns false.
        /// </summary>
        private static readonly HashSet<string> CoverageClips = new HashSet<string>
        {
            "fox_swim", "fox_crouch_idle", "fox_crouch_walk", "fox_slide", "fox_slide_end",
            "fox_ladder_idle", "fox_ladder_step_left", "fox_ladder_step_right", "fox_ladder_enter",
            "fox_ladder_exit", "fox_ladder_slide", "fox_holdfast", "fox_vault", "fox_vault_exit",
            "fox_carpentry_idle", "fox_carpentry_draw", "fox_carpentry_rotate", "fox_paint_work", "fox_dye_work",
            "fox_heal", "fox_pet", "fox_horn_call", "fox_soul_gather", "fox_warm_fire", "fox_stop_move",
            "fox_door_open", "fox_equip", "fox_stow", "fox_drop_low", "fox_drop_front", "fox_push_idle", "fox_push",
            "fox_rope_pull", "fox_fish_cast", "fox_fish_wait", "fox_fish_pull", "fox_row_idle", "fox_row",
            "fox_oars_on", "fox_oars_off", "fox_anchor_pull", "fox_anchor_drop", "fox_steer_idle", "fox_steer_push",
            "fox_steer_pull", "fox_steer_push_enter", "fox_steer_push_return", "fox_steer_pull_enter",
            "fox_steer_enter", "fox_steer_exit", "fox_bow_idle", "fox_bow_draw", "fox_bow_aim", "fox_bow_shoot",
            "fox_bow_reload", "fox_guard", "fox_shield_bash", "fox_strike_side1", "fox_strike_side2",
            "fox_strike_heavy", "fox_strike_lunge", "fox_strike_air", "fox_stagger", "fox_block_hit",
            "fox_knockdown_belly", "fox_knockdown_back", "fox_recover_belly", "fox_recover_back", "fox_stunned",
            "fox_play_dead", "fox_revive", "fox_taunt", "fox_greet", "fox_toast", "fox_toast_seated", "fox_soil_fail",
            "fox_fish_cast_seated", "fox_fish_wait_seated", "fox_fish_pull_seated", "fox_bow_aim_walk",
            "fox_guard_walk", "fox_dig", "fox_strike_bite"
        };
        /// <summary>
        /// Keyed by the hashed state path. The path string itself is not kept, so a lookup can only
        /// be done with an id made by the same hash function.
        /// </summary>
        private readonly Dictionary<int, (string Clip, int Priority, bool OneShot)> _states = new Dictionary<int, (string, int, bool)>();

        /// <summary>
        /// CoverageClips goes in first because the walking variants (fox_crouch_walk, fox_guard_walk,
        /// fox_bow_aim_walk) only appear as outputs of Resolve, not in States. Without this step
        /// IsClip would reject them.
        /// </summary>
        static FoxCoverageAnimation()
        {
            // Static field initializers run before the static constructor body, so CoverageClips
            // is already filled here even though it is declared after Clips.
            foreach (string clip in CoverageClips)
                Clips.Add(clip);
            // HashSet.Add ignores repeats, so a clip shared by many rows, such as fox_stop_move,
            // is stored once in each set.
            foreach ((_, string clip, _, bool oneShot) in States)
            {
                Clips.Add(clip);
                // A looping-only clip such as fox_row never enters PhaseLocked, because none of
                // its rows is one-shot.
                if (oneShot) PhaseLocked.Add(clip);
            }
        }

        /// <summary>
        /// hash must be the same function the caller later uses to make the state ids it passes to
        /// Read and TryChoose; otherwise no lookup will match.
        /// </summary>
        internal FoxCoverageAnimation(Func<string, int> hash)
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so hash must give a
            // distinct int for every path in States or construction fails. Several rows sharing a
            // clip is fine, because only the keys must be distinct.
            foreach ((string state, string clip, int priority, bool oneShot) in States)
                _states.Add(hash(state), (clip, priority, oneShot));
        }

        /// <summary>
        /// Null returns false here, which keeps HashSet.Contains from ever receiving a null.
        /// </summary>
        internal static bool IsCoverageClip(string? clip) => clip != null && CoverageClips.Contains(clip);
        /// <summary>
        /// Clips includes CoverageClips, so this returns true for every name IsCoverageClip
        /// accepts, and also for States-only clips like fox_scurry.
        /// </summary>
        internal static bool IsClip(string? clip) => clip != null && Clips.Contains(clip);
        /// <summary>
        /// Returns true for null and for any name outside Clips, because the short-circuit stops
        /// before PhaseLocked is read. For a known clip it returns true only if the clip is
        /// phase-locked. Example: fox_stop_move returns true, while fox_crouch_walk and fox_row
        /// return false.
        /// </summary>
        internal static bool FollowsNativePhase(string? clip) => !IsClip(clip) || PhaseLocked.Contains(clip!);
        /// <summary>
        /// The fox_strike_ prefix covers side1, side2, heavy, lunge, air and bite. Bow and guard
        /// clips are listed one by one, so fox_bow_idle does not count as combat but fox_bow_reload
        /// does.
        /// </summary>
        internal static bool IsCombat(string? clip) => clip != null && (clip.StartsWith("fox_strike_", StringComparison.Ordinal) ||
            clip is "fox_guard" or "fox_guard_walk" or "fox_shield_bash" or "fox_bow_aim" or "fox_bow_draw" or "fox_bow_shoot" or "fox_bow_reload" or "fox_bow_aim_walk");
        /// <summary>
        /// A type pattern on a nullable string yields false for null, so no separate null check is
        /// needed.
        /// </summary>
        internal static bool IsReaction(string? clip) => clip is "fox_stagger" or "fox_block_hit" or "fox_knockdown_belly" or
            "fox_knockdown_back" or "fox_recover_belly" or "fox_recover_back" or "fox_stunned";


        /// <summary>
        /// Maps a base clip to a moving variant when speed passes a threshold. It can return null,
        /// which means the state should not be used at all. Comparisons are strict: speed 0.12
        /// keeps fox_guard, and 0.13 gives fox_guard_walk. NaN fails every comparison, so it
        /// returns the clip unchanged; TryChoose filters NaN out before calling.
        /// </summary>
        internal static string? Resolve(string clip, float speed)
        {
            if (clip == "fox_crouch_idle") return speed > 0.12f ? "fox_crouch_walk" : clip;
            if (clip == "fox_guard") return speed > 0.12f ? "fox_guard_walk" : clip;
            // Above 0.2, bow idle returns null instead of a walking clip, which makes TryChoose
            // decline this state.
            if (clip == "fox_bow_idle") return speed > 0.2f ? null : clip;
            // Unlike the crouch and guard cases, fox_bow_aim at low speed falls through to the
            // final return unchanged.
            if (clip == "fox_bow_aim" && speed > 0.12f) return "fox_bow_aim_walk";
            return clip;
        }

        /// <summary>
        /// clip, phase and priority are in-out slots shared across calls. They are written only
        /// when this call returns true, so a caller can seed priority (Read's failure value is -1)
        /// and then test several states. Example: with priority 500 from a strike, a 600 stagger
        /// state replaces it, but another 500 state does not, because equal ranks keep the earlier
        /// choice.
        /// </summary>
        internal bool TryChoose(int state, float time, bool loop, float speed,
            ref string? clip, ref float phase, ref int priority)
        {
            // Speed is checked before the lookup. Infinite, NaN or negative speed rejects the
            // state outright, before Resolve could pick a variant from it.
            if (!float.IsFinite(speed) || speed < 0f ||
                !Read(state, time, loop, out string? resolved, out float choice, out int rank) || rank <= priority)
                return false;
            // Read only returns true with a clip set, so resolved is non-null at this point.
            resolved = Resolve(resolved!, speed);
            // When Resolve refuses the state, the ref slots stay untouched, so a lower-ranked
            // state offered later can still win.
            if (resolved == null) return false;
            // The stored clip may be a walking variant absent from States, but priority and phase
            // still come from the base row.
            clip = resolved;
            phase = choice;
            priority = rank;
            return true;
        }

        /// <summary>
        /// On false, the outputs hold null, 0 and -1 rather than leftovers from an earlier lookup.
        /// </summary>
        internal bool Read(int state, float time, bool loop, out string? clip, out float phase, out int priority)
        {
            // The outputs are reset before validation so every early return leaves the same
            // failure values.
            clip = null;
            phase = 0f;
            priority = -1;
            // Rejects NaN, infinite or negative time, and ids that hash to no row in States.
            if (!float.IsFinite(time) || time < 0f || !_states.TryGetValue(state, out var entry)) return false;
            clip = entry.Clip;
            priority = entry.Priority;
            // A looping state wraps time to its fractional part: 2.75 gives 0.75, and exactly 3.0
            // gives 0. A non-looping state is clamped instead: 1.4 gives 1 and 0.3 stays 0.3.
            // Negative time never reaches this line, so the clamp only limits the top of the
            // range.
            phase = loop ? time - MathF.Floor(time) : Math.Clamp(time, 0f, 1f);
            return true;
        }
    }
}
