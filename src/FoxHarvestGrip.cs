/*
 * Recognises harvesting tool objects by name and gives a blend weight for the downward chop. The
 * weight rises, holds, then falls over the clip's normalized time, and is zero for every other
 * clip.
 */
namespace AskaWolfPrototype;

using System;
using HarmonyLib;
using SSSGame;
using SSSGame.Combat;
using SSSGame.Controllers;
using UnityEngine;

internal static class FoxHarvestGrip
{
    internal const float DownTwist = 26;

    internal static bool IsTool(string name)
    {
        if (name is null) return false;
        // Instantiated objects carry the seven-character "(Clone)" suffix, which is removed so
        // clones match the base names.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name[..^7];
        return name is
            "1HHarvestingStoneAxe" or "1HHarvestingPickAxe1"
            or "2HHarvestingStoneAxe" or "1HHarvestingIronSmallAxe" or "2HHarvestingLargeIronAxe"
            or "1HHarvestingStonePickaxe" or "2HHarvestingStonePickaxe"
            or "2HHarvestingAxe1" or "1HHarvestingIronSmallPickaxe" or "2HHarvestingLargeIronPickaxe";
    }

    internal static float Weight(string clip, float time, float duration)
    {
        if (clip != "fox_chop_down" || !float.IsFinite(time) || !float.IsFinite(duration) || duration <= 0)
            return 0;
        var unitTime = Math.Clamp(time / duration, 0, 1);
        // Ramps up between 12% and 26%, holds full to 39%, then ramps down until 78%.
        var ramp = unitTime switch
        {
            < 0.12f => 0,
            < 0.26f => (unitTime - 0.12f) / 0.14f,
            <= 0.39f => 1,
            < 0.78f => (0.78f - unitTime) / 0.39f,
            _ => 0,
        };
        // Smoothstep easing: a ramp of 0.5, reached at time 0.19, stays 0.5, and the ends ease in
        // and out.
        return ramp * ramp * (3 - 2 * ramp);
    }
}
