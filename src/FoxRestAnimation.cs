/*
 * Drives a sit or sleep rest sequence as a small state machine fed by Tick. Phase 0 is idle, phase
 * 1 plays the get-down clip, phase 2 holds the rest clip itself, and phase 3 plays the get-up
 * clip. Clip lengths come from the injected length function, and Classify maps a game action
 * string to a desired rest clip.
 */
using System;

namespace AskaWolfPrototype;

// Sleep has priority if both are present.
internal sealed class FoxRestAnimation
{
    private readonly Func<string, float> _length;
    private string _mode, _clip;
    private float _elapsed;
    private int _phase;

    internal FoxRestAnimation(Func<string, float> length) => _length = length;
    internal void Reset() { _mode = _clip = null; _elapsed = 0f; _phase = 0; }
    internal static bool IsRest(string clip) =>
        clip == "fox_sleep" ||
        clip == "fox_sit";

    /// <summary>
    /// Sleeping effects win over any action. Otherwise the trimmed lower-case action is matched,
    /// with sit patterns checked before sleep ones, so a value containing both _sit and sleep
    /// yields fox_sit.
    /// </summary>
    internal static string Classify(string action, bool sleepingEffects)
    {
        if (sleepingEffects) return "fox_sleep";
        if (string.IsNullOrWhiteSpace(action)) return null;
        string value = action.Trim().ToLowerInvariant();
        if (value.StartsWith("sit") || value.StartsWith("_sit") ||
            value.Contains("_sit") || value.Contains(" sit"))
            return "fox_sit";
        if (value == "rest" || value == "_resting" || value.Contains("sleep") || value.Contains("lying") ||
            value.Contains("lie_down"))
            return "fox_sleep";
        return null;
    }

    private string Begin(string mode)
    {
        _mode = mode;
        _phase = 1;
        _elapsed = 0f;
        return _clip = mode == "fox_sleep"
            ? "fox_lie_down"
            : "fox_sit_down";
    }

    internal string Tick(string desired, float delta)
    {
        if (!IsRest(desired)) desired = null;
        if (_phase == 0) return desired == null ? null : Begin(desired);
        _elapsed += Math.Max(0f, delta);
        if (_phase == 1)
        {
            // Changing or dropping the wish during the get-down clip restarts at once, with no
            // get-up clip.
            if (desired != _mode) { Reset(); return desired == null ? null : Begin(desired); }
            if (_elapsed >= _length(_clip)) { _phase = 2; _elapsed = 0f; _clip = _mode; }
        }
        // Leaving the rest clip starts the matching get-up clip. In phase 3 the wish is ignored
        // until that clip's length has elapsed; then Reset and a fresh Begin run in the same tick.
        if (_phase == 2 && desired != _mode)
        {
            _phase = 3;
            _elapsed = 0f;
            _clip = _mode == "fox_sleep"
                ? "fox_wake" : "fox_sit_up";
        }
        else if (_phase == 3 && _elapsed >= _length(_clip)) { Reset(); return desired == null ? null : Begin(desired); }
        return _clip;
    }
}
