/*
 * Converts the playback time of the build state into a phase of the fox build strike clip. The
 * time is stretched so that a per-character contact moment lands on the clip's contact phase of
 * 0.22.
 */
using System;

namespace AskaWolfPrototype;

internal static class FoxBuildAnimation
{
    internal const string State = "Actions.Build";
    internal const string Clip = "fox_build_strike";
    internal const float ContactPhase = 0.22f;
    internal const float PlayerContact = 0.17844622f;
    internal const float RagnarContact = 0.18667318f;
    internal const float VillagerContact = 0.15012468f;

    internal static bool IsBuild(string clip)
    {
        return clip == Clip;
    }

    internal static bool Read(
        int state,
        int buildState,
        float time,
        bool loop,
        bool villager,
        bool alternate,
        out string clip,
        out float phase)
    {
        clip = null;
        phase = 0f;
        // Returns false when the state is not the build state, or the time is non-finite or
        // negative.
        if (state != buildState || !float.IsFinite(time) || time < 0f)
            return false;
        // A looping state keeps only the fractional part, so 2.4 becomes 0.4; a non-looping one is
        // clamped to 0..1.
        float normalized = loop ? time - MathF.Floor(time) :
            Math.Clamp(time, 0f, 1f);
        float contact = villager ? VillagerContact :
            alternate ? RagnarContact : PlayerContact;
        // The mapping is piecewise linear. With the player contact of about 0.178, time 0.089 maps
        // to 0.11 and 0.4 maps to about 0.43.
        phase = normalized <= contact
            ? normalized / contact * ContactPhase
            : ContactPhase + (normalized - contact) / (1f - contact) *
                (1f - ContactPhase);
        clip = Clip;
        return true;
    }
}
