/*
 * Maps the shaman praying and casting animator states to fox ritual clips and a 0 to 1 phase. The
 * constructor hashes both state names once with the supplied function, and Read compares incoming
 * state hashes against those two values.
 */
using System;

namespace AskaWolfPrototype;

internal sealed class FoxRitualAnimation
{
    internal const string Channel = "fox_ritual_channel", Boon = "fox_ritual_boon", Research = "fox_research";
    internal const string PrayState = "Actions.Religion.Shaman Praying", CastState = "Actions.Religion.Shaman Cast";
    private readonly int _pray, _cast;
    internal FoxRitualAnimation(Func<string, int> hash) { _pray = hash(PrayState); _cast = hash(CastState); }
    internal static bool IsRitual(string clip) => clip is Channel or Boon or Research;
    internal static bool FollowsNativePhase(string clip) => !IsRitual(clip);
    /// <summary>
    /// Only the three ritual clips can play, and only with a finite speed of zero or more. Every
    /// clip except the boon also needs a speed below 0.5.
    /// </summary>
    internal static bool CanPlay(string clip, float speed) => IsRitual(clip) && float.IsFinite(speed) && speed >= 0f && (clip == Boon || speed < .5f);
    internal bool IsPraying(int state) => state == _pray;
    internal static bool Studying(bool running, bool confirmed, bool hasItem) => running && confirmed && hasItem;
    internal bool Read(int state, float time, bool loop, bool studying, out string? clip, out float phase)
    {
        clip = null; phase = 0f;
        if (!float.IsFinite(time) || time < 0f) return false;
        if (state == _cast) clip = Boon;
        else if (state == _pray) clip = studying ? Research : Channel;
        else return false;
        // A looping state keeps only the fractional part, so a time of 2.3 becomes 0.3. A one-shot
        // state is clamped to the range 0 to 1.
        phase = loop ? time - MathF.Floor(time) : Math.Clamp(time, 0f, 1f);
        return true;
    }
}
