/*
 * Slides a fox model toward a nearby anvil while an anvil clip plays. Resolve runs when work
 * starts, and again every 0.75 s while no station is known. It picks the closest active anvil
 * within 1.5 m horizontally, from a station list shared by all instances that is rescanned at most
 * every 5 s. The horizontal offset toward the strike point fades in and out at 8 per second and is
 * added to the root position.
 */
using System;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class FoxAnvilPlacement
{
    private static AnvilInteraction[] _stations =
        Array.Empty<AnvilInteraction>();
    private static float _nextScan;
    private AnvilInteraction _station;
    private bool _active;
    private Vector3 _offset;
    private float _blend, _retry;

    internal void Apply(Transform root, string clip, float dt)
    {
        bool working = clip == "fox_anvil_tap" ||
                       clip == "fox_anvil_idle";
        if (working && (!_active || (_station == null &&
                        Time.unscaledTime >= _retry)))
        {
            Resolve(root);
            _retry = Time.unscaledTime + 0.75f;
        }
        _active = working;
        bool target = working && _station != null &&
                      _station.isActiveAndEnabled &&
                      _station.hitFxPos != null;
        // Only stations whose container has one of the known names get a nonzero approach
        // distance. All others count as no target.
        float strike = target ? Approach(_station) : 0f;
        target = target && strike > 0f;
        if (target)
        {
            Vector3 toAnvil = _station.hitFxPos.position -
                              root.parent.position;
            toAnvil.y = 0f;
            float distance = toAnvil.magnitude;
            // Distance is measured horizontally from the root's parent, and no shift is made
            // outside the 0.35 to 1.5 m range.
            target = distance > 0.35f && distance < 1.5f;
            if (target)
            {
                // The shift is capped at the approach distance and stops 0.35 m short of the
                // anvil. At 0.5 m away it is 0.15 m; at 1 m it is the full 0.3 m.
                float move = Mathf.Min(strike, distance - 0.35f);
                _offset = toAnvil / distance * move;
            }
        }

        // At 8 per second, a full fade in or out takes 0.125 s. A negative dt counts as zero.
        _blend = Mathf.MoveTowards(
            _blend,
            target ? 1f : 0f,
            Mathf.Max(0f, dt) * 8f);
        root.position += _offset * _blend;
        // Once the blend has fully faded out, the station is forgotten, so the next work session
        // resolves afresh.
        if (_blend == 0f)
        {
            _offset = Vector3.zero;
            _station = null;
        }
    }

    private static float Approach(AnvilInteraction station)
    {
        return station.bloomBlockContainer?.gameObject.name switch
        {
            "bloomBlockStorageAnvil" => 0.3f,
            "anvilContainer" => 0.3f,
            _ => 0f
        };
    }

    private void Resolve(Transform root)
    {
        _station = null;
        if (Time.unscaledTime >= _nextScan)
        {
            var array = UnityEngine.Object.FindObjectsOfType<AnvilInteraction>();
            _stations = new AnvilInteraction[array.Length];
            for (int i = 0; i < array.Length; i++) _stations[i] = array[i];
            _nextScan = Time.unscaledTime + 5f;
        }
        // This is compared against squared horizontal distances, so 2.25 means a 1.5 m radius.
        float best = 2.25f;
        foreach (AnvilInteraction station in _stations)
        {
            if (station == null || !station.isActiveAndEnabled ||
                station.hitFxPos == null) continue;
            Vector3 toAnvil = station.hitFxPos.position -
                              root.parent.position;
            toAnvil.y = 0f;
            float distance = toAnvil.sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                _station = station;
            }
        }
    }
}
