/*
 * After the equipment manager handles an equipped item, asks the plugin behaviour to play the Fox
 * equip action on that manager's object; failures are swallowed, and only the first is logged.
 */
using System;
using HarmonyLib;
using SandSailorStudio.Inventory;
using UnityEngine;

namespace AskaWolfPrototype;

[HarmonyPatch(typeof(EquipmentManager), "_OnItemEquipped")]
internal static class FoxEquipCompletedHook
{
    private static bool _warned;
    private static void Postfix(EquipmentManager? __instance, EquipmentItem? __0)
    {
        try
        {
            if (__instance && __0 is not null) Plugin.Behaviour?.NativeAction(__instance.gameObject, "fox_equip");
        }
        catch (Exception ex)
        {
            if (!_warned) { _warned = true; Plugin.Logger.LogWarning("Fox equip visual skipped: " + ex.Message); }
        }
    }
}
