/*
 * Decides whether an object name is one of the listed build hammers, with or without the "(Clone)"
 * suffix and in any case. It also gives how strongly the hammer grip applies at a point in the
 * build strike clip.
 */
using System;

namespace AskaWolfPrototype;

internal static class FoxBuildGrip
{
    internal static bool IsHammer(string name)
    {
        return name != null &&
            (name.Equals("1HBuildHammer", StringComparison.OrdinalIgnoreCase) ||
             name.Equals("1HBuildIronHammer", StringComparison.OrdinalIgnoreCase) ||
             name.Equals("1HBuildWoodHammer1", StringComparison.OrdinalIgnoreCase) ||
             name.Equals("1HBuildHammer(Clone)", StringComparison.OrdinalIgnoreCase) ||
             name.Equals(
                "1HBuildIronHammer(Clone)",
                StringComparison.OrdinalIgnoreCase) ||
             name.Equals(
                "1HBuildWoodHammer1(Clone)",
                StringComparison.OrdinalIgnoreCase));
    }

    internal static float Weight(string clip, float time, float duration)
    {
        // The weight is zero for any other clip, and for a non-finite time or a non-positive
        // duration.
        if (!FoxBuildAnimation.IsBuild(clip) || !float.IsFinite(time) ||
            !float.IsFinite(duration) || duration <= 0f)
            return 0f;
        float normalized = Math.Clamp(time / duration, 0f, 1f);
        // The ramp rises from 0.015 to 0.08 of the clip, holds at full until 0.36, then falls
        // until 0.88.
        float edge = normalized < 0.015f ? 0f :
            normalized < 0.08f ? (normalized - 0.015f) / 0.065f :
            normalized <= 0.36f ? 1f :
            normalized < 0.88f ? (0.88f - normalized) / 0.52f : 0f;
        // Smoothstep of the ramp, so the midpoints 0.0475 and 0.62 both give 0.5.
        return edge * edge * (3f - 2f * edge);
    }
}
