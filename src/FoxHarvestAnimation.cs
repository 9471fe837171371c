/*
 * Maps harvest animator states, keyed by hashed state names, to a fox clip and a contact point,
 * then remaps the state's normalized time into a clip phase. The remap places the state's contact
 * moment at ContactPhase of the clip. The constructor hashes every entry of States with the
 * supplied function, and Read looks states up by that same hash.
 */
namespace AskaWolfPrototype;

using System;
using System.Collections.Generic;

internal sealed class FoxHarvestAnimation
{
    internal const float ContactPhase = 0.30f;
    internal static readonly (string, string, float, float)[] States =
    [
        ("Attack1H.Harvest.VerticalTargetAxe", "fox_chop_side", 0.348380715f, 0.348380715f),
        ("Attack2H.Harvest.VerticalTargetAxe", "fox_chop_side", 0.273674369f, 0.273674369f),
        ("Attack1H.Harvest.HorizontalTarget", "fox_chop_down", 0.336762876f, 0.336762876f),
        ("Attack2H.Harvest.HorizontalTarget", "fox_chop_down", 0.229823127f, 0.229823127f),
        ("Attack2H.Harvest.HorizontalTargetPickaxe", "fox_chop_down", 0.229823127f, 0.229823127f),
        ("Actions.Chop.Chop Side 1H", "fox_chop_side", 0.353957146f, 0.357974976f),
        ("Actions.Chop.Chop Side 2H", "fox_chop_side", 0.198466495f, 0.213125998f),
        ("Actions.Chop.Chop Ground 1H", "fox_chop_down", 0.40780789f, 0.333869278f),
        ("Actions.Chop.Chop Ground 2H", "fox_chop_down", 0.257731885f, 0.27938062f),
    ];

    internal static bool IsHarvest(string clip) => clip is "fox_chop_side" or "fox_chop_down";

    private readonly Dictionary<int, (string, float, float)> _states = [];

    internal FoxHarvestAnimation(Func<string, int> hash)
    {
        // Dictionary.Add throws if two state names hash to the same value, so the hash function
        // must keep these names distinct.
        foreach (var state in States) _states.Add(hash(state.Item1), (state.Item2, state.Item3, state.Item4));
    }

    internal bool Read(int state, float normalizedTime, bool loop, bool female, out string clip, out float phase)
    {
        clip = null;
        phase = 0;
        // On rejection, clip stays null and phase stays 0: this covers NaN, infinite or negative
        // time, and states not in the table.
        if (!float.IsFinite(normalizedTime) || normalizedTime < 0 || !_states.TryGetValue(state, out var data))
            return false;
        // A looping state wraps, so 2.25 becomes 0.25, while a one-shot state clamps to the 0..1
        // range.
        var unitTime = loop ? normalizedTime - MathF.Floor(normalizedTime) :
            Math.Clamp(normalizedTime, 0, 1);
        var unitContact = female ? data.Item3 : data.Item2;
        // Piecewise linear remap with contact 0.4: time 0.2 gives 0.2/0.4*0.3 = 0.15, and time 0.7
        // gives 0.3 + 0.3/0.6*0.7 = 0.65.
        phase = unitTime <= unitContact ? unitTime / unitContact * ContactPhase :
            ContactPhase + (unitTime - unitContact) / (1 - unitContact) * (1 - ContactPhase);
        clip = data.Item1;
        return true;
    }
}
