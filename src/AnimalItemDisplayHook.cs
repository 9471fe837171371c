/*
 * Two postfixes run after slot display instances are set up, one for equipment stacks and one for
 * generic item prefab stacks. Each passes displays of non-equipment items to the behaviour's
 * StackProp or SlotProp. Errors are logged as warnings and swallowed.
 */
using System;
using HarmonyLib;
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

[HarmonyPatch(typeof(EquipmentStackSlot), "_SetupInstance")]
internal static class AnimalStackDisplayHook
{
    private static void Postfix(ItemPrefabStackSlot.DisplayStack displayStack)
    {
        try
        {
            // TryCast yields null when the display stack is not an equipment stack, and then
            // nothing happens.
            EquipmentStackSlot.EquipmentStack stack =
                displayStack?.TryCast<EquipmentStackSlot.EquipmentStack>();
            if (stack != null)
            {
                // This passes when the item is null or is not an EquipmentItem, so equipment items
                // are never forwarded.
                if (stack.item?.TryCast<EquipmentItem>() == null)
                    Plugin.Behaviour?.StackProp(
                        stack._eqManager,
                        stack.gameObject);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Animal stack prop skipped: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(ItemPrefabStackSlot), "_SetupInstance")]
internal static class AnimalResourceDisplayHook
{
    private static void Postfix(
        ItemPrefabStackSlot __instance,
        ItemPrefabStackSlot.DisplayStack displayStack)
    {
        try
        {
            if (displayStack != null)
            {
                // The same rule applies here: a null item or a non-equipment item goes to
                // SlotProp, along with the slot and the display's object.
                if (displayStack.item?.TryCast<EquipmentItem>() == null)
                    Plugin.Behaviour?.SlotProp(__instance, displayStack.gameObject);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning(
                "Animal resource prop skipped: " + e.Message);
        }
    }
}
