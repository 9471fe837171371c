/*
 * Nudges a root transform toward the nearest study table's item spot while the fox_research clip
 * plays, then eases it back. Apply resolves a table when research starts, and retries every 0.75 s
 * while none is found. Resolve picks from a static table list shared by all instances and
 * rescanned from the scene at most every 5 s. The offset is blended at 3 per second of dt and
 * added to root.position on each call.
 */
using System;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

// Root translation, no torso/feet/camera, legs or rotation.
internal sealed class FoxResearchPlacement
{
    private static StudyInteraction[] _tables = Array.Empty<StudyInteraction>();
    private static float _nextScan;
    private StudyInteraction _table;
    private bool _active;
    private Vector3 _offset;
    private float _blend;
    private float _retry;

    internal void Apply(Transform root, string clip, float dt)
    {
        bool want = clip == "fox_research";
        if (want &&
            (!_active || (_table == null && Time.unscaledTime >= _retry)))
        {
            Resolve(root);
            _retry = Time.unscaledTime + 0.75f;
        }

        _active = want;
        bool usable = want && _table != null && _table.isActiveAndEnabled &&
            _table._itemDecompositionLocation != null;
        if (usable)
        {
            Vector3 delta = _table._itemDecompositionLocation.position - root.parent.position;
            delta.y = 0f;
            float distance = delta.magnitude;
            // Only a horizontal distance strictly between 0.47 and 1.6 is used, and the offset
            // toward the spot is capped at 0.35: 0.6 away gives 0.13, and 1.0 away gives 0.35.
            usable = distance > 0.47f && distance < 1.6f;
            if (usable) _offset = delta / distance * Mathf.Min(0.35f, distance - 0.47f);
        }

        _blend = Mathf.MoveTowards(_blend, usable ? 1f : 0f, Mathf.Max(0f, dt) * 3f);
        root.position += _offset * _blend;
        // Once fully blended out, the table and offset are dropped, so the next research start
        // resolves again.
        if (_blend == 0f) { _table = null; _offset = Vector3.zero; }
    }

    private void Resolve(Transform root)
    {
        _table = null;
        if (Time.unscaledTime >= _nextScan)
        {
            var tables = UnityEngine.Object.FindObjectsOfType<StudyInteraction>();
            _tables = new StudyInteraction[tables.Length];
            for (int i = 0; i < tables.Length; i++) _tables[i] = tables[i];
            _nextScan = Time.unscaledTime + 5f;
        }

        // Candidates are measured by matchTarget within 1.6 horizontally, the same upper bound
        // Apply uses for the decomposition spot.
        float best = 1.6f * 1.6f;
        foreach (var table in _tables)
        {
            if (table == null || !table.isActiveAndEnabled || table.matchTarget == null ||
                table._itemDecompositionLocation == null) continue;
            Vector3 distance = table.matchTarget.position - root.parent.position; distance.y = 0f;
            if (distance.sqrMagnitude >= best) continue;
            best = distance.sqrMagnitude;
            _table = table;
        }
    }
}
