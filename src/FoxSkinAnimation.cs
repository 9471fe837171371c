/*
 * Turns skinning and smithing animator states into fox clip names and phases. Time is remapped so
 * that the source animation's contact moment lands on a fixed fox phase. FoxSkinAnimation reads
 * skinning states and can also take its phase from a harvest clip. FoxSmithAnimation builds a hash
 * lookup from its state table when it is constructed. FoxSmithGrip recognizes hammer object names
 * and gives a grip weight for anvil clips.
 */
using System;

namespace AskaWolfPrototype;

internal static class FoxSkinAnimation
{
    internal const string Clip = "fox_skin_pull", State = "Actions.Skinning", TallState = "Actions.SkinningTall";
    internal const float ContactPhase = .15f;

    internal static bool IsSkin(string? clip) => clip == Clip;
    internal static bool IsSkinningMoveset(string name) =>
        string.Equals(name, "Moveset_HarvestSkinning", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "Moveset_HarvestSkinningHigh", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "Moveset_HarvestSkinningHighAxe", StringComparison.OrdinalIgnoreCase);
    internal static bool Read(int state, int ground, int tall, float time, bool loop, bool villager, bool female, out string? clip, out float phase)
    {
        clip = null; phase = 0f;
        // The ground state is accepted for everyone, but the tall state is accepted only for
        // non-villagers. Non-finite or negative times are rejected.
        if ((state != ground && (villager || state != tall)) || !float.IsFinite(time) || time < 0f) return false;
        // The tall state uses 0.1736. Villagers use half of their gender's value, and all others
        // use 0.1512.
        float contact = state == tall ? .17360799f : villager ? (female ? .29894328f : .30411842f) / 2f : .15119007f;
        float t = loop ? time - MathF.Floor(time) : Math.Clamp(time, 0f, 1f);
        phase = Align(t, contact);
        clip = Clip;
        return true;
    }
    internal static bool BorrowHarvest(bool skinHarvest, string? harvestClip, float harvestPhase, out string? clip, out float phase)
    {
        clip = null; phase = 0f;
        // Borrowing needs the skin-harvest flag, a recognized harvest clip and a finite,
        // non-negative phase.
        if (!skinHarvest || !FoxHarvestAnimation.IsHarvest(harvestClip) || !float.IsFinite(harvestPhase) || harvestPhase < 0f) return false;
        clip = Clip; phase = FromHarvestPhase(harvestPhase);
        return true;
    }
    /// <summary>
    /// This is a piecewise-linear remap. The span from 0 to contact fills 0 to 0.15, and the span
    /// from contact to 1 fills 0.15 to 1. For example, with contact 0.15119 and time 0.3, the
    /// result is 0.15 + (0.14881 / 0.84881) * 0.85, which is about 0.299.
    /// </summary>
    private static float Align(float time, float contact) => time <= contact
        ? time / contact * ContactPhase
        : ContactPhase + (time - contact) / (1f - contact) * .85f;
    /// <summary>
    /// A non-finite phase gives 0. Otherwise the phase is clamped and realigned using the harvest
    /// clip's contact point.
    /// </summary>
    internal static float FromHarvestPhase(float phase) => float.IsFinite(phase) ? Align(Math.Clamp(phase, 0f, 1f), FoxHarvestAnimation.ContactPhase) : 0f;
}

/// <summary>
/// Each table row pairs a source state with a fox clip and its contact points. A contact of 0 marks
/// an idle row whose time passes through unchanged.
/// </summary>
internal sealed class FoxSmithAnimation
{
    internal const string Anvil = "fox_anvil_tap", AnvilIdle = "fox_anvil_idle", Up = "fox_bellows_up", Down = "fox_bellows_down";
    internal const string Push = "fox_bellows_push", Return = "fox_bellows_return";
    internal static bool IsBellows(string? clip) => clip is Up or Down or Push or Return;
    internal static bool IsSmith(string? clip) => clip is Anvil or AnvilIdle || IsBellows(clip);

    // State, clip, contact phase, female villager contact phase.
    internal static readonly (string State, string Clip, float Source, float Female)[] States =
    {
        ("Attack1H.Harvest.VerticalTargetHammer", Anvil, .31034487f, .31034487f),
        ("Attack2H.Harvest.VerticalTargetHammer", Anvil, .31034487f, .31034487f),
        ("Movesets.Hammer Anvil.Idle_Hammer Anvil", AnvilIdle, 0, 0),
        ("Actions.Anvil", Anvil, .305414f, .30021912f),
        ("Actions.Bellows.Bellows Idle Up", Up, 0, 0),
        ("Actions.Bellows.Bellows Idle Down", Down, 0, 0),
        ("Actions.Bellows.Bellows Push Down", Push, .52928275f, .57117116f),
        ("Actions.Bellows.Bellows Pull Up", Return, .54799813f, .457057f),
    };
    private readonly System.Collections.Generic.Dictionary<int, (string Clip, float Source, float Female)> _states = new();
    /// <summary>
    /// Dictionary.Add throws if two state names hash to the same key.
    /// </summary>
    internal FoxSmithAnimation(Func<string, int> hash) { foreach (var (state, clip, source, female) in States) _states.Add(hash(state), (clip, source, female)); }

    internal bool Read(int state, float time, bool loop, bool villager, bool female, out string? clip, out float phase)
    {
        clip = null; phase = 0f;
        if (!float.IsFinite(time) || time < 0f || !_states.TryGetValue(state, out var point)) return false;
        float t = loop ? time - MathF.Floor(time) : Math.Clamp(time, 0f, 1f);
        float contact = villager && female ? point.Female : point.Source;
        // For non-villagers, push and return use fixed contact points instead of the table values.
        if (!villager && point.Clip == Push) contact = .5509408f;
        if (!villager && point.Clip == Return) contact = .48663473f;
        // The anvil tap reaches contact at phase 0.3, and the bellows clips reach it at 0.55.
        float anticipation = point.Clip == Anvil ? .3f : .55f;
        // Take the anvil for a non-villager, with contact 0.305414 and t = 0.5. The result is 0.3
        // + (0.194586 / 0.694586) * 0.7, which is about 0.496.
        phase = contact == 0 ? t : t <= contact ? t / contact * anticipation : anticipation + (t - contact) / (1 - contact) * (1 - anticipation);
        clip = point.Clip;
        return true;
    }
}

internal static class FoxSmithGrip
{
    internal static bool IsHammer(string? name)
    {
        if (name == null) return false;
        // A trailing "(Clone)", seven characters long and matched in any case, is removed before
        // the exact match. That way "1HBuildHammer(Clone)" still matches.
        if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) name = name[..^7];
        return name is "1HBuildHammer" or "1HBuildIronHammer" or "1HBuildWoodHammer1" or "1HIronBattleHammer" or "2HIronBattleHammer" or "1HDraugarBattleHammer" or "2HDraugarBattleHammer" or "1HDraugarBattleHammerRef" or "2HDraugarBattleHammerRef" or "1HDesertHammer" or "2HDesertHammer";
    }
    /// <summary>
    /// The full grip applies only to the anvil tap and anvil idle clips. Every bellows clip gets 0.
    /// </summary>
    internal static float Weight(string? clip) => clip is FoxSmithAnimation.Anvil or FoxSmithAnimation.AnvilIdle ? 1f : 0f;
}
