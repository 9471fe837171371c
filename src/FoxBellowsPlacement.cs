/*
 * Moves and tilts a fox model onto a bellows board while a bellows clip plays. It follows the same
 * pattern as the anvil: a shared station list rescanned at most every 5 s, Resolve on entering
 * work or every 0.75 s while nothing is found, and a blend moved at 8 per second. Here the target
 * is a full pose: a point on the board's arm, raised along the board's tilted up direction by the
 * configured height offset. The root's rotation is slerped toward the board's orientation.
 */
using System;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class FoxBellowsPlacement
{
    private static BellowsInteraction[] _stations =
        Array.Empty<BellowsInteraction>();
    private static float _nextScan;
    private BellowsInteraction _station;
    private Transform _board;
    private bool _tier2;
    private bool _active;
    private Vector3 _offset;
    private float _blend, _retry;

    internal void Apply(Transform root, string clip, float dt)
    {
        bool working = FoxSmithAnimation.IsBellows(clip);
        if (working && (!_active ||
            ((_station == null || _board == null) &&
             Time.unscaledTime >= _retry)))
        {
            Resolve(root);
            _retry = Time.unscaledTime + 0.75f;
        }
        _active = working;
        // The target is kept only while the match point stays within 3 m of the root's parent.
        bool target = working && _station != null &&
                      _station.matchTargetPos != null && _board != null &&
                      (_station.matchTargetPos.position -
                       root.parent.position).sqrMagnitude < 9f;
        // The blend is stepped before the pose is computed, so the rotation slerp uses this
        // frame's weight.
        _blend = Mathf.MoveTowards(
            _blend,
            target ? 1f : 0f,
            Mathf.Max(0f, dt) * 8f);
        if (target)
        {
            // Board-local standing point: one for stations whose bellows animator name contains
            // "t2", another for all the rest.
            Vector3 local = _tier2 ? new Vector3(-0.01f, 1.68f, 0.56f) :
                                     new Vector3(0.01f, 1.02f, 0.39f);
            // Up and forward are the board's axes tilted by the same 0.31 ratio, so they stay
            // perpendicular, as LookRotation needs.
            Vector3 visualUp = _board.TransformDirection(
                new Vector3(0f, -0.31f, 1f)).normalized;
            Vector3 visualForward = _board.TransformDirection(
                new Vector3(0f, -1f, -0.31f)).normalized;
            Vector3 goal = _board.TransformPoint(local) +
                           visualUp * Plugin.HeightOffset.Value;
            // The offset is recomputed each frame from the current root position, so at full blend
            // the root lands exactly on the goal.
            _offset = goal - root.position;
            root.rotation = Quaternion.Slerp(
                root.rotation,
                Quaternion.LookRotation(visualForward, visualUp),
                _blend);
        }
        root.position += _offset * _blend;
        if (_blend == 0f)
        {
            _offset = Vector3.zero;
            _station = null;
            _board = null;
        }
    }

    private void Resolve(Transform root)
    {
        _station = null;
        _board = null;
        if (Time.unscaledTime >= _nextScan)
        {
            var array = UnityEngine.Object.FindObjectsOfType<BellowsInteraction>();
            _stations = new BellowsInteraction[array.Length];
            for (int i = 0; i < array.Length; i++) _stations[i] = array[i];
            _nextScan = Time.unscaledTime + 5f;
        }
        // Squared 3 m radius.
        float best = 3f * 3f;
        foreach (BellowsInteraction station in _stations)
        {
            if (station == null || !station.isActiveAndEnabled ||
                station.matchTargetPos == null || station.bellowsAnimator == null) continue;
            float distance = (station.matchTargetPos.position -
                              root.parent.position).sqrMagnitude;
            if (distance >= best) continue;
            // A station whose animator lacks this arm transform is skipped. A closer station only
            // wins when its arm exists.
            Transform board = station.bellowsAnimator.transform.Find(
                "b_bellows_down/b_bellows_arm");
            if (board == null) continue;
            best = distance;
            _station = station;
            _board = board;
            _tier2 = station.bellowsAnimator.gameObject.name.Contains("t2");
        }
    }
}
