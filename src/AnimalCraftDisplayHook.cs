/*
 * Runs after the game starts a crafting sequence at a display and passes that display and its
 * session to the current behaviour's CraftProps, if a behaviour exists. An error is logged as a
 * warning instead of escaping into the game's call.
 */
using System;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

[HarmonyPatch(typeof(CraftInteractionDisplay), "BeginCraftingSequence")]
internal static class AnimalCraftDisplayHook
{
    private static void Postfix(
        CraftInteractionDisplay __instance,
        InteractionSession interactionSession)
    {
        try
        {
            Plugin.Behaviour?.CraftProps(__instance, interactionSession);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Animal craft props skipped: " + e.Message);
        }
    }
}
