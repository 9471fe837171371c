/*
 * Harmony postfixes that tell the plugin's behaviour component when a consumable is used or shown.
 * Two hooks on Consumable pass through Notify: one after the consume animation starts successfully
 * and one after the effect is applied. Notify classifies the moveset and forwards owner, clip and
 * display duration to Consume, so a single use can notify twice. Two hooks on ConsumableDisplayer
 * forward the displayer to ConsumptionDisplay. Each path catches exceptions and logs a warning
 * instead of letting them reach the game's methods.
 */
using System;
using Fusion;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype
{
    internal static class FoxConsumeHooks
    {
        private static void Notify(Consumable item, GameObject owner)
        {
            try
            {
                if (item == null || owner == null) return;
                var moveset = item.ConsumableInfo?.moveSet;
                // Items without a moveset, or whose moveset classifies as neither eat nor drink,
                // cause no call.
                if (moveset == null) return;
                string clip = FoxConsumeAnimation.Classify(moveset.attackActionName, moveset.name);
                if (clip != null)
                    Plugin.Behaviour?.Consume(owner, clip, moveset.displayDuration);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Fox consume visual skipped: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(Consumable), "_TryPlayConsumeAnimation")]
        private static class ConsumeStarted
        {
            private static void Postfix(Consumable __instance, GameObject owner, bool __result)
            {
                // __result is the patched method's return value; when it is false the native
                // animation did not start, so nothing is sent.
                if (__result) Notify(__instance, owner);
            }
        }

        [HarmonyPatch(typeof(Consumable), "_ApplyEffect")]
        private static class ConsumeApplied
        {
            private static void Postfix(Consumable __instance, StatusEffectManager sem)
            {
                // The owner here is taken from the status effect manager's game object.
                if (sem != null) Notify(__instance, sem.gameObject);
            }
        }

        [HarmonyPatch(typeof(ConsumableDisplayer), "ShowConsumableItem")]
        private static class ConsumableShown
        {
            private static void Postfix(ConsumableDisplayer __instance)
            {
                try { Plugin.Behaviour?.ConsumptionDisplay(__instance); }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning("Animal food display skipped: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(ConsumableDisplayer), "_RefreshShowingConsumable")]
        private static class ConsumableRefreshed
        {
            private static void Postfix(ConsumableDisplayer __instance)
            {
                try { Plugin.Behaviour?.ConsumptionDisplay(__instance); }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning("Animal food display refresh skipped: " + ex.Message);
                }
            }
        }
    }
}
