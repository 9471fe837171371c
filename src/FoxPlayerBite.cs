/*
 * Harmony postfixes on two melee hit callbacks let a fox player's unarmed punch act as a bite.
 * Both postfixes first ask FoxFist whether the hit came from one of the attacker's default melee
 * hands with no weapon and a Punch flag. BiteDamage then scales the cutting hit's base damage
 * during OnWeaponHit. After OnDamageDealt, HeavyBleed may roll and apply the game's bleeding
 * status effect to the receiver. Exceptions in either callback are caught and passed to Warn,
 * which shares static state with a counter that caps the info traces.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;

namespace AskaWolfPrototype;

// Weaponless punches of a player fox act as a bite: the cutting hit is scaled
// and may apply the native bleeding effect.
internal static class FoxPlayerBite
{
    /// <summary>
    /// Status effect id looked up in the receiver's effect database; HeavyBleed also requires the
    /// table found under it to be named Effect_Bleeding with Reset stacking, and throws otherwise.
    /// </summary>
    internal const int BleedId = 47;

    /// <summary>
    /// Set by the first Warn call and never cleared, so later callback failures stay silent.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// Counts heavy-bite hits so that only the first 12 are logged; the post-increment compares the
    /// old value, so hits 0 through 11 log.
    /// </summary>
    private static int _tracedHits;

    /// <summary>
    /// FoxFist does not treat a hit carrying any of these flag bits as a fox bite.
    /// </summary>
    private const DamageFlags Excluded = (DamageFlags)0x3C000;

    /// <summary>
    /// A hit counts only when all of these hold: the feature toggle is on, the hand is not a shield
    /// and holds no weapon, and the hit carries Punch but none of Excluded. The dealer must also
    /// cast to a MeleeManager whose object has a living, non-ghost fox PlayerCharacter.
    /// </summary>
    private static bool FoxFist(MeleeObject hand, DamageData data)
    {
        if (!Plugin.PlayerBiteEnabled.Value || hand == null || data == null ||
            data.damageDealer == null ||
            hand.isShield || hand.WeaponObject != null || data.weapon != null ||
            (data.damageFlags & DamageFlags.Punch) == 0 || (data.damageFlags & Excluded) != 0)
        {
            return false;
        }

        MeleeManager manager = data.damageDealer.TryCast<MeleeManager>();
        if (manager == null) return false;
        PlayerCharacter actor = manager.gameObject.GetComponent<PlayerCharacter>();
        // A missing movement component makes the ?? fall back to true, so the hit is rejected as
        // if the fox were a raven.
        if (actor == null || !WolfSelection.IsFox(actor) || actor.IsDead ||
            actor.IsGhost || (actor.GetCharacterMovement()?.IsRaven ?? true))
        {
            return false;
        }

        Il2CppReferenceArray<MeleeManager.MeleeWeapon> weapons = manager.defaultWeapons;
        if (weapons == null) return false;
        // Only a hand registered among the manager's default weapons counts; null entries are
        // skipped, and no match or an empty array rejects.
        foreach (MeleeManager.MeleeWeapon weapon in weapons)
        {
            if (weapon != null && weapon.meleeObject == hand) return true;
        }

        return false;
    }

    /// <summary>
    /// Both postfixes call this from their catch blocks, so a failing callback does not propagate
    /// into the game's hit handling, and at most one warning is written.
    /// </summary>
    private static void Warn(Exception ex)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Logger.LogWarning(
            $"Player fox bite feature could not finish a hit callback: {ex.Message}");
    }

    [HarmonyPatch(typeof(MeleeObject), nameof(MeleeObject.OnWeaponHit))]
    private static class BiteDamage
    {
        /// <summary>
        /// Runs after OnWeaponHit with the hit's DamageData as the first argument and rewrites its
        /// baseDamage in place; it needs the Cut flag in addition to FoxFist.
        /// </summary>
        private static void Postfix(MeleeObject __instance, DamageData __0)
        {
            try
            {
                if (!FoxFist(__instance, __0) || (__0.damageFlags & DamageFlags.Cut) == 0)
                {
                    return;
                }

                float baseDamage = __0.baseDamage;
                float scale = Plugin.PlayerBiteDamageScale.Value;
                if (!float.IsFinite(baseDamage) || baseDamage <= 0f ||
                    !float.IsFinite(scale))
                {
                    return;
                }

                // The scale is clamped to 0.01..1, so the bite can only lower damage: base 20 with
                // scale 0.4 becomes 8, and a scale of 3 leaves it at 20.
                __0.baseDamage = baseDamage * Math.Clamp(scale, 0.01f, 1f);
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }
    }

    [HarmonyPatch(typeof(MeleeObject), nameof(MeleeObject.OnDamageDealt))]
    private static class HeavyBleed
    {
        /// <summary>
        /// Runs after OnDamageDealt. Besides a fox cut, it needs none of the 0xC00 bits, a finite
        /// non-negative result, a finite positive base damage and a receiver.
        /// </summary>
        private static void Postfix(MeleeObject __instance, DamageData __0)
        {
            try
            {
                if (!FoxFist(__instance, __0) || (__0.damageFlags & DamageFlags.Cut) == 0 ||
                    (__0.damageFlags & (DamageFlags)0xC00) != 0 ||
                    !float.IsFinite(__0.result) || __0.result < 0f ||
                    !float.IsFinite(__0.baseDamage) || __0.baseDamage <= 0f ||
                    __0.damageReceiver == null)
                {
                    return;
                }

                StatusEffectManager manager = __0.damageReceiver.GetStatusEffectManager();
                // The bleed is applied only when networkEffects is null or this manager has
                // authority.
                if (manager == null ||
                    (manager.networkEffects != null && !manager.hasAuthority))
                {
                    return;
                }

                StatusEffectModifierTable bleed = default!;
                // Throwing instead of returning sends a missing or changed table to Warn, so the
                // mismatch is reported once rather than skipped without notice.
                if (manager._effectDatabase == null ||
                    !manager._effectDatabase.TryGetStatusEffect(BleedId, ref bleed) ||
                    bleed == null || bleed.name != "Effect_Bleeding" ||
                    bleed.id != BleedId ||
                    bleed.stackingBehavior != StatusEffectModifierTable.StackingBehaviour.Reset)
                {
                    throw new InvalidOperationException("Native wolf bleed table unavailable or changed");
                }

                // A hand that already carries its own bleed chance is left alone.
                if (__instance.effects != null)
                {
                    // Entries whose effect or table is null are ignored.
                    foreach (MeleeObject.EffectChance configured in __instance.effects)
                    {
                        if (configured.effect?.table != null &&
                            configured.effect.table.id == BleedId)
                        {
                            return;
                        }
                    }
                }

                float chance = Plugin.PlayerHeavyBiteBleedChance.Value;
                float duration = Plugin.PlayerHeavyBiteBleedDuration.Value;
                if (!float.IsFinite(chance) || chance <= 0f ||
                    !float.IsFinite(duration) || duration <= 0f)
                {
                    return;
                }

                // A chance of 1 or more passes without drawing a random value; otherwise
                // Random.value is compared, so a chance of 0.3 passes when the draw is below 0.3.
                bool rolled = chance >= 1f || UnityEngine.Random.value < Math.Clamp(chance, 0f, 1f);
                if (_tracedHits++ < 12)
                {
                    Plugin.Logger.LogInfo(
                        $"Fox heavy bite: base={__0.baseDamage:F3}, damage={__0.result:F3}, " +
                        $"flags={__0.damageFlags}, bleedRoll={(rolled ? "pass" : "miss")}; " +
                        "native effect immunity still applies.");
                }

                if (!rolled) return;

                // Duration is clamped to 1..60, so a configured 0.5 becomes 1 and 90 becomes 60;
                // the receiver's own effect immunity can still block the effect.
                manager.Apply(new StatusEffect
                {
                    table = bleed,
                    duration = Math.Clamp(duration, 1f, 60f),
                    persistent = false,
                });
            }
            catch (Exception ex)
            {
                Warn(ex);
            }
        }
    }
}
