/*
 * Tracks a fox's dodge, airborne and landing timers frame by frame and picks a traversal clip
 * name, or null when none applies. Tick expects each frame's delta. BeginDodge starts a 0.6 second
 * scurry, and a blocked frame resets all state.
 */
using System;

namespace AskaWolfPrototype;

internal sealed class FoxTraversal
{
    private bool _known, _grounded, _nativeDodge;
    private float _air, _landing, _dodge;
    internal bool Dodging => _dodge > 0;

    internal bool BeginDodge()
    {
        if (Dodging) return false;
        _dodge = 0.6f;
        _landing = 0;
        return true;
    }

    internal void Reset() { _known = _grounded = _nativeDodge = false; _air = _landing = _dodge = 0; }
    internal string? Tick(bool grounded, float velocityY, float delta, bool blocked, bool nativeDodge = false)
    {
        if (blocked) { Reset(); return null; }
        // The delta is clamped to 0.1, so a long frame can't skip a whole timer. A non-finite
        // delta counts as 0.
        float elapsed = float.IsFinite(delta) ? Math.Clamp(delta, 0f, .1f) : 0f;
        // The first tick adopts the current ground state, so it never reports a landing.
        if (!_known) { _known = true; _grounded = grounded; }
        bool landed = grounded && !_grounded;
        _grounded = grounded;
        // When a native dodge ends, any running local dodge timer is cleared too.
        if (_nativeDodge && !nativeDodge) _dodge = 0f;
        _nativeDodge = nativeDodge;
        if (nativeDodge) { _air = _landing = 0f; return "fox_scurry"; }
        if (Dodging)
        {
            _dodge = Math.Max(0f, _dodge - elapsed);
            _air = 0f;
            return "fox_scurry";
        }
        if (!grounded)
        {
            _air += elapsed;
            _landing = 0f;
            if (velocityY <= -.15f) return "fox_jump_fall";
            return _air <= .1f && velocityY > .15f ? "fox_jump_takeoff" : "fox_jump_air";
        }
        // The 0.42 second landing clip plays only after at least 0.08 seconds in the air.
        if (landed && _air >= .08f) _landing = .42f;
        _air = 0f;
        if (_landing > 0f) { _landing = Math.Max(0f, _landing - elapsed); return "fox_jump_land"; }
        return null;
    }
}
