/*
 * Harmony hooks that hand a villager's interaction session to FoxVillagers.HarvestSession: once
 * when GetInteractionSession returns a non-null session, and again with release set just before
 * ClearInteractionSession runs. Any exception is logged as a warning and swallowed, so the game's
 * own call still completes.
 */
using System;
using HarmonyLib;
using SSSGame;

namespace AskaWolfPrototype;

[HarmonyPatch(typeof(Villager), nameof(Villager.GetInteractionSession))]
internal static class FoxVillagerSkinSessionRentedHook
{
    private static void Postfix(Villager __instance, InteractionSession __result)
    {
        try { if (__result != null) FoxVillagers.HarvestSession(__instance, __result); }
        catch (Exception error) { Plugin.Logger.LogWarning("Fox skinning context skipped: " + error.Message); }
    }
}

[HarmonyPatch(typeof(Villager), nameof(Villager.ClearInteractionSession))]
internal static class FoxVillagerSkinSessionReturnedHook
{
    /// <summary>
    /// As a prefix, this runs while the session is still attached, so the fox visual can let go of
    /// it before the game clears it.
    /// </summary>
    private static void Prefix(Villager __instance, InteractionSession session)
    {
        try { FoxVillagers.HarvestSession(__instance, session, release: true); }
        catch (Exception error) { Plugin.Logger.LogWarning("Fox skinning context release skipped: " + error.Message); }
    }
}
