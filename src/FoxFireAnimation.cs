/*
 * Recognises the Fox fire-lighting clip from the animator. The state name is hashed once with the
 * supplied function, and Read reports the clip only when the current state matches and the time is
 * finite and non-negative.
 */
using System;

namespace AskaWolfPrototype;

internal sealed class FoxFireAnimation(Func<string, int> hash)
{
    internal const string Clip = "fox_light_fire", State = "Actions.StartFire";
    private readonly int _state = hash(State);
    internal static bool IsFire(string clip) => clip == Clip;
    internal static bool FollowsNativePhase(string clip) => !IsFire(clip);
    internal static bool CanPlay(float speed) => float.IsFinite(speed) && speed >= 0 && speed < .5f;
    internal bool Read(int state, float time, out string? clip)
    {
        clip = null;
        if (state != _state || !float.IsFinite(time) || time < 0) return false;
        clip = Clip;
        return true;
    }
}
