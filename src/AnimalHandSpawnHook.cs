/*
 * After any ItemInfo.SpawnObject overload returns, the spawned object and the parent it was
 * spawned under go to the behaviour's SpawnedHandProp. Failures are logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SandSailorStudio.Inventory;
using UnityEngine;

namespace AskaWolfPrototype;

[HarmonyPatch]
internal static class AnimalHandSpawnHook
{
    /// <summary>
    /// Every method declared on ItemInfo with this name is patched, so all overloads share the one
    /// postfix.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return AccessTools.GetDeclaredMethods(typeof(ItemInfo))
            .Where(m => m.Name == "SpawnObject");
    }

    private static void Postfix(GameObject __result, Transform parent)
    {
        try
        {
            // Spawns without a parent, or that returned nothing, are not forwarded.
            if (__result != null && parent != null)
                Plugin.Behaviour?.SpawnedHandProp(__result, parent);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Animal hand prop skipped: " + e.Message);
        }
    }
}
