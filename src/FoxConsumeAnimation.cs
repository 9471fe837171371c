/*
 * Times one eat or drink clip. Classify maps a consumable's action or moveset name to a clip, and
 * Begin arms a countdown. Tick, called with each frame's delta, returns that clip until the time
 * runs out or an interruption clears it.
 */
using System;

namespace AskaWolfPrototype
{
    internal sealed class FoxConsumeAnimation
    {
        private string _clip;
        private float _remaining;

        internal bool Active => _remaining > 0f;

        internal static string Classify(string action, string moveset)
        {
            if (string.Equals(action, "Drink", StringComparison.OrdinalIgnoreCase) ||
                moveset?.StartsWith("Moveset_Drink", StringComparison.OrdinalIgnoreCase) == true)
                return "fox_drink";
            if (string.Equals(action, "Eat", StringComparison.OrdinalIgnoreCase) ||
                moveset?.StartsWith("Moveset_Eat", StringComparison.OrdinalIgnoreCase) == true)
                return "fox_eat";
            return null;
        }

        internal void Begin(string clip, float duration)
        {
            // Any other clip name is ignored and leaves a running countdown untouched.
            if (clip != "fox_eat" && clip != "fox_drink") return;
            _clip = clip;
            // For example, a duration of 0.5 becomes 1.2, 8 becomes 5, and NaN or 0 falls back to
            // 2.5.
            _remaining = float.IsFinite(duration) && duration > 0f
                ? Math.Clamp(duration, 1.2f, 5.0f)
                : 2.5f;
        }

        internal string Tick(float delta, bool interrupted)
        {
            if (interrupted) Reset();
            // Negative deltas count as zero, so time never runs backward.
            _remaining = Math.Max(0f, _remaining - Math.Max(0f, delta));
            return _remaining > 0f ? _clip : null;
        }

        internal void Reset()
        {
            _clip = null;
            _remaining = 0f;
        }
    }
}
