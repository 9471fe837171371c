/*
 * Maps hoe and shovel animator states to the fox rake clip and builds a tool grip pose over that
 * clip. FoxSoilAnimation hashes its state table when constructed. Its Read stretches time so that
 * each gender's terrain contact lands at phase 0.30. FoxSoilGrip classifies two-handed terrain
 * tools by name. It then blends weight, tilt and twist across the clip's progress.
 */
using System;

namespace AskaWolfPrototype;

internal sealed class FoxSoilAnimation
{
    internal const float ContactPhase = .30f;
    internal const string Clip = "fox_soil_rake";
    internal static bool IsSoil(string? clip) => clip == Clip;

    // state, Male terrain contact, Female terrain contact
    internal static readonly (string State, float Male, float Female)[] States =
    {
        ("Attack2H.Harvest.HorizontaTargetHoe", .36380967f, .45138338f),
        ("Attack1H.Harvest.Shovel", .22865395f, .21782576f),
        ("Attack1H.Harvest.Shovel Paint", .22757599f, .22757599f),
        ("Actions.Till.Hoe Attack", .35517812f, .37632006f),
        ("Actions.Shovel", .22307988f, .21526651f),
    };
    private readonly System.Collections.Generic.Dictionary<int, (float Male, float Female)> _states = new();
    /// <summary>
    /// Dictionary.Add throws if two state names produce the same hash.
    /// </summary>
    internal FoxSoilAnimation(Func<string, int> hash) { foreach (var (state, male, female) in States) _states.Add(hash(state), (male, female)); }

    internal bool Read(int state, float normalizedTime, bool loop, bool alternate, out string? clip, out float phase)
    {
        clip = null; phase = 0f;
        if (!float.IsFinite(normalizedTime) || normalizedTime < 0f || !_states.TryGetValue(state, out var point)) return false;
        float t = loop ? normalizedTime - MathF.Floor(normalizedTime) : Math.Clamp(normalizedTime, 0f, 1f);
        // The alternate flag selects the Female contact column.
        float contact = alternate ? point.Female : point.Male;
        // Take the male shovel, with contact 0.22865 and t = 0.5. The result is 0.3 + (0.27135 /
        // 0.77135) * 0.7, which is about 0.546.
        phase = t <= contact ? t / contact * ContactPhase : ContactPhase + (t - contact) / (1f - contact) * .70f;
        clip = Clip;
        return true;
    }
}

internal readonly record struct FoxSoilGripPose(float Weight, float Tilt, float Twist);

internal static class FoxSoilGrip
{
    internal static FoxSoilToolKind Classify(bool terrainTool, string? name)
    {
        // Only names starting with "2H" qualify. Hoe is checked before Rake, and Rake before
        // Shovel, so a name containing both Hoe and Rake counts as Hoe.
        if (!terrainTool || string.IsNullOrWhiteSpace(name) || !name.StartsWith("2H", StringComparison.OrdinalIgnoreCase)) return FoxSoilToolKind.None;
        return name.Contains("Hoe", StringComparison.OrdinalIgnoreCase) ? FoxSoilToolKind.Hoe :
            name.Contains("Rake", StringComparison.OrdinalIgnoreCase) ? FoxSoilToolKind.Rake :
            name.Contains("Shovel", StringComparison.OrdinalIgnoreCase) ? FoxSoilToolKind.Shovel : FoxSoilToolKind.None;
    }
    /// <summary>
    /// This is smoothstep interpolation from a to b, with t clamped to the range 0 to 1.
    /// </summary>
    private static float Ease(float a, float b, float t) { t = Math.Clamp(t, 0, 1); return a + (b - a) * t * t * (3 - 2 * t); }
    internal static FoxSoilGripPose Read(FoxSoilToolKind kind, string? clip, float time, float duration)
    {
        // An unknown tool, a non-soil clip, a non-finite time or a duration that is not positive
        // returns a zero pose.
        if (kind == FoxSoilToolKind.None || !FoxSoilAnimation.IsSoil(clip) || !float.IsFinite(time) || !float.IsFinite(duration) || duration <= 0f) return default;
        float p = Math.Clamp(time / duration, 0, 1);
        // Weight eases in from 0.12 to 0.26, holds at 1 until 0.58, then eases out by 0.94. At p =
        // 0.19 the ease input is 0.5, which gives a weight of 0.5.
        float weight = p < .12f ? 0 : p < .26f ? Ease(0, 1, (p - .12f) / .14f) : p <= .58f ? 1 : p < .94f ? Ease(1, 0, (p - .58f) / .36f) : 0;
        // The shovel only tilts, by 14 scaled by weight, with no twist.
        if (kind == FoxSoilToolKind.Shovel) return new(weight, 14 * weight, 0);
        float sourceTilt = kind == FoxSoilToolKind.Rake ? -7 : -22;
        // The rake starts from a tilt of -7 and the hoe from -22. The tilt eases to 0 between
        // progress 0.54 and 0.68, and the twist is 90 scaled by weight.
        float tilt = p <= .54f ? sourceTilt : p < .68f ? Ease(sourceTilt, 0, (p - .54f) / .14f) : 0;
        return new(weight, tilt * weight, 90 * weight);
    }
}
