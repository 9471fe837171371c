/*
 * Widens the resource-finder pulse for animal characters to a 65-unit radius. Before
 * ActivateResourceFinder runs, Ensure finds the scale tween that targets the agent's enlarging
 * sphere, clones it with an end scale of twice the radius, and rebuilds the animator's tween array
 * with the clone in that slot, keeping every other tween and its timing. Clones are tracked by
 * agent instance ID so an agent is patched once, and an agent's clone is destroyed after its
 * OnDestroy runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SandSailorStudio.UI;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class WolfPerception
{
    internal const float Radius = 65f;
    /// <summary>
    /// The sphere's scale is its diameter, so a radius of 65 becomes an end scale of 130 on each
    /// axis.
    /// </summary>
    private const float SphereDiameter = Radius * 2f;
    private static readonly Dictionary<int, OwnedPulse> Pulses = new();

    private sealed class OwnedPulse
    {
        internal PlayerInteractionAgent Agent;
        internal TweenScale Animation;
    }

    private static void Ensure(PlayerInteractionAgent agent)
    {
        if (!WolfSelection.IsAnimal(agent.GetCharacter()))
        {
            return;
        }

        var id = agent.GetInstanceID();
        // An entry counts only if it belongs to this same agent and its clone still exists;
        // otherwise the tween is rebuilt.
        if (Pulses.TryGetValue(id, out var owned))
        {
            if (owned.Agent == agent && owned.Animation != null)
            {
                return;
            }
        }

        var source = agent.enlargingSphere;
        var animator = source?.transform.parent?.GetComponent<TweenAnimator>();
        if (animator == null || animator.tweens == null)
        {
            throw new InvalidOperationException("Wolf resource-finder tween is missing.");
        }

        var original = animator.tweens;
        var scaleIndex = -1;
        TweenScale specimen = null;
        // The first tween that targets the sphere and whose animation casts to TweenScale is the
        // one replaced.
        for (var i = 0; i < original.Length; i++)
        {
            var tween = original[i];
            if (tween?.target == null || tween.target != source.transform)
            {
                continue;
            }
            if (tween.animation?.TryCast<TweenScale>() is { } caught)
            {
                scaleIndex = i;
                specimen = caught;
                break;
            }
        }
        if (specimen == null)
        {
            throw new InvalidOperationException("Wolf resource-finder scale animation is missing.");
        }

        var pulse = UnityEngine.Object.Instantiate(specimen);
        pulse.name = "AskaWolfPrototype_Pulse65";
        pulse.endScale = Vector3.one * SphereDiameter;
        pulse.context = null;

        try
        {
            // New Tween entries in a new array are built instead of editing the stock entries, so
            // the stock ones stay unchanged and the catch can reassign the original array.
            var replacement = new Il2CppReferenceArray<TweenAnimator.Tween>(original.Length);
            for (var i = 0; i < replacement.Length; i++)
            {
                var stock = original[i];
                replacement[i] = new TweenAnimator.Tween
                {
                    target = stock.target,
                    animation = i == scaleIndex ? pulse : stock.animation,
                    referenceTarget = stock.referenceTarget,
                };
            }

            animator.tweens = replacement;
            animator.SetupTweenContexts();
            Pulses[id] = new OwnedPulse { Agent = agent, Animation = pulse };
            Plugin.Logger.LogInfo($"Wolf resource-finder radius set to {Radius}; native pulse timing retained.");
        }
        catch
        {
            // On failure the original array is reassigned, the clone destroyed and the contexts
            // set up again before rethrowing.
            animator.tweens = original;
            UnityEngine.Object.Destroy(pulse);
            animator.SetupTweenContexts();
            throw;
        }
    }

    [HarmonyPatch(typeof(PlayerInteractionAgent), nameof(PlayerInteractionAgent.ActivateResourceFinder))]
    private static class ConfigurePulse
    {
        /// <summary>
        /// A prefix runs before the native activation, so the first pulse already uses the widened
        /// tween.
        /// </summary>
        private static void Prefix(PlayerInteractionAgent __instance)
        {
            WolfSelection.Guard("pulse configuration", () => Ensure(__instance));
        }
    }

    [HarmonyPatch(typeof(PlayerInteractionAgent), "OnDestroy")]
    private static class CleanupPulse
    {
        private static void Postfix(PlayerInteractionAgent __instance)
        {
            WolfSelection.Guard("pulse cleanup", () =>
            {
                var id = __instance.GetInstanceID();
                // Only an entry belonging to this exact agent instance is removed and its clone
                // destroyed.
                if (!Pulses.TryGetValue(id, out var owned) || owned.Agent != __instance)
                {
                    return;
                }
                Pulses.Remove(id);
                if (owned.Animation != null)
                {
                    UnityEngine.Object.Destroy(owned.Animation);
                }
            });
        }
    }
}
