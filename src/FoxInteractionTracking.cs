/*
 * Records which player each interaction session was handed to, keyed by the session's native
 * pointer. A postfix on GetInteractionSession adds or overwrites the entry, and a prefix on
 * ClearInteractionSession removes it. For lists a player's sessions, and Forget drops a player's
 * entries along with those whose player has been destroyed.
 */
namespace AskaWolfPrototype;

using System;
using System.Collections.Generic;
using HarmonyLib;
using SSSGame;

internal static class FoxInteractionTracking
{
    private static readonly Dictionary<nint, (PlayerCharacter, InteractionSession)> Sessions = [];

    internal static IEnumerable<InteractionSession> For(PlayerCharacter player)
    {
        // Yields lazily, so Track, Release or Forget running during the enumeration makes the
        // dictionary throw.
        foreach (var entry in Sessions.Values)
            if (entry.Item1 != null && entry.Item1 == player)
                yield return entry.Item2;
    }

    internal static void Track(PlayerInteractionAgent agent, InteractionSession session)
    {
        var character = agent?.GetCharacter();
        if (character != null && session is not null)
            Sessions[session.Pointer] = (character, session);
    }

    internal static void Forget(PlayerCharacter player)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var stale = new List<nint>();
        foreach (var entry in Sessions)
            if (entry.Value.Item1 == null || entry.Value.Item1 == player) stale.Add(entry.Key);
        foreach (var pointer in stale) Sessions.Remove(pointer);
    }

    internal static void Release(InteractionSession session)
    {
        if (session is not null) Sessions.Remove(session.Pointer);
    }
}

[HarmonyPatch(typeof(PlayerInteractionAgent), nameof(PlayerInteractionAgent.GetInteractionSession))]
internal static class FoxSessionRentedHook
{
    private static void Postfix(PlayerInteractionAgent __instance, InteractionSession __result)
    {
        // A tracking failure is logged as a warning so it never propagates into the game's method.
        try { FoxInteractionTracking.Track(__instance, __result); }
        catch (Exception ex) { Plugin.Logger.LogWarning($"Fox session tracking skipped: {ex.Message}"); }
    }
}

[HarmonyPatch(typeof(PlayerInteractionAgent), nameof(PlayerInteractionAgent.ClearInteractionSession))]
internal static class FoxSessionReturnedHook
{
    private static void Prefix(InteractionSession session) => FoxInteractionTracking.Release(session);
}
