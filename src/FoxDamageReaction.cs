/*
 * Times a 0.7 s hurt reaction. Trigger restarts it for finite, positive damage unless the Fox is
 * unavailable or a reaction is under 0.15 s in, and Tick advances it up to that cap.
 */
using System;

namespace AskaWolfPrototype;

internal sealed class FoxDamageReaction
{
    internal const float Duration = 0.7f;
    internal float Elapsed { get; private set; } = Duration;
    internal bool Active => Elapsed < Duration;
    internal bool Trigger(float damage, bool unavailable)
    {
        if (unavailable || !float.IsFinite(damage) || damage <= 0 || (Active && Elapsed < .15f)) return false;
        Elapsed = 0;
        return true;
    }
    internal void Tick(float delta) =>
        Elapsed = Math.Min(Duration, Elapsed + Math.Max(0f, delta));
    internal void Reset() => Elapsed = Duration;
}
