/*
 * Triggers the fox quick-pickup reaction when items are actually obtained. A gather charge that
 * yields items while either Shift key is held notifies the behaviour for the gathering player. Any
 * TakeItems call with a positive result notifies it for a player owner and asks FoxVillagers to
 * play fox_pickup for a villager owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

[HarmonyPatch(typeof(GatherInteraction), nameof(GatherInteraction.GatherItemsCharge))]
internal static class FoxQuickGatherHook
{
    private static void Postfix(IInteractionAgent interactionAgent, int __result)
    {
        try
        {
            // There is no reaction when nothing was gathered or no Shift key is held.
            if (__result <= 0 || (!Input.GetKey(KeyCode.LeftShift) &&
                                  !Input.GetKey(KeyCode.RightShift)))
                return;
            // Only player agents resolve to a character; other agents give null and are ignored.
            PlayerCharacter character = interactionAgent
                ?.TryCast<PlayerInteractionAgent>()?.GetCharacter();
            if (character != null)
                Plugin.Behaviour?.QuickPickup(character.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Fox quick gather skipped: " + e.Message);
        }
    }
}

[HarmonyPatch]
internal static class FoxTakeItemsHook
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Every declared TakeItems overload gets the same postfix.
        return AccessTools.GetDeclaredMethods(typeof(CharacterInventory))
            .Where(m => m.Name == nameof(CharacterInventory.TakeItems));
    }

    private static void Postfix(CharacterInventory __instance, int __result)
    {
        try
        {
            if (__result <= 0) return;
            PlayerCharacter player = __instance.character
                ?.TryCast<PlayerCharacter>();
            if (player != null) Plugin.Behaviour?.QuickPickup(player.gameObject);
            // The cast gives null when the inventory's owner is not a Villager.
            FoxVillagers.Action(
                __instance.character?.TryCast<Villager>(),
                "fox_pickup");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                "Fox take-items animation skipped: " + e.Message);
        }
    }
}
