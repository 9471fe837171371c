/*
 * Moves a fox model's root so its front paws land on the log being worked at a carpentry station.
 * Harmony hooks on the station's session start and finish record which agent transform is using
 * which station, in a static map shared by all foxes. FoxCarpentryPlacement.Apply runs once per
 * call with the current clip name. It asks that map for the station tied to the fox's parent
 * transform, or else falls back to a periodic scan of every station in the scene. It then picks
 * the nearest display side and blends a positional offset toward that side's contact point. Cached
 * targets are dropped once the blend has faded back to zero.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Fusion;
using Il2CppInterop.Runtime;
using SandSailorStudio;
using TMPro;
using SSSGame;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace AskaWolfPrototype
{
    internal static class FoxCarpentryContext
    {
        // The native station owns the session; the fox only adds a transform target.
        private static readonly Dictionary<int, (UnityEngine.Transform Agent, InteractionSession Session, CarpenterInteraction Station)> Running = new();
        /// <summary>
        /// Only the first exception is logged, so a failure that repeats every frame does not flood
        /// the log.
        /// </summary>
        private static bool _warned;

        internal static void Start(CarpenterInteraction station, InteractionSession session)
        {
            try
            {
                var agent = session?.Agent?.GetTransform();
                if (agent == null || station == null) return;
                // A size cap: past 256 entries the whole map is emptied rather than trimmed, so
                // entries whose finish hook never ran cannot grow it forever. Live sessions lose
                // their entry until they start again.
                if (Running.Count > 256) Running.Clear();
                // Keyed by the agent transform's instance ID, so a new session for the same agent
                // replaces the previous entry.
                Running[agent.GetInstanceID()] = (agent, session, station);
            }
            catch (Exception ex) { Warn(ex); }
        }

        internal static void End(InteractionSession session)
        {
            try
            {
                var agent = session?.Agent?.GetTransform();
                // The session reference check stops a late finish of an older session from
                // removing a newer session that the same agent has since started.
                if (agent != null && Running.TryGetValue(agent.GetInstanceID(), out var entry) && ReferenceEquals(entry.Session, session))
                    Running.Remove(agent.GetInstanceID());
            }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// Walks every entry instead of looking up by ID, because root may be a child of the agent.
        /// Returns the station of the first entry whose session is still running on that same
        /// station.
        /// </summary>
        internal static CarpenterInteraction For(UnityEngine.Transform root)
        {
            if (root == null) return null;
            foreach (var entry in Running.Values)
            {
                // Destroyed Unity objects compare equal to null, so dead entries are skipped here
                // but not removed.
                if (entry.Agent == null || entry.Station == null || entry.Session == null) continue;
                if (entry.Session.SessionState != InteractionSessionState.Running) continue;
                if (entry.Session.Interaction != entry.Station) continue;
                if (root == entry.Agent || root.IsChildOf(entry.Agent)) return entry.Station;
            }
            return null;
        }

        private static void Warn(Exception ex)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Logger.LogWarning("Fox carpentry session tracking skipped: " + ex.Message);
        }
    }

    [HarmonyPatch(typeof(CarpenterInteraction), "_OnStartSession")]
    internal static class FoxCarpentryStartHook
    {
        /// <summary>
        /// __0 binds by position to the patched method's first argument, the session being started.
        /// As a postfix this runs after the station's own start logic.
        /// </summary>
        private static void Postfix(CarpenterInteraction __instance, InteractionSession __0)
        {
            FoxCarpentryContext.Start(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(CarpenterInteraction), "_OnFinishSession")]
    internal static class FoxCarpentryEndHook
    {
        /// <summary>
        /// As a prefix this runs before the native finish handler, while the session still reports
        /// its agent.
        /// </summary>
        private static void Prefix(InteractionSession __0)
        {
            FoxCarpentryContext.End(__0);
        }
    }

    internal sealed class FoxCarpentryPlacement
    {
        public FoxCarpentryPlacement() { }

        /// <summary>
        /// Static cache of the last scene scan, shared by every placement instance.
        /// </summary>
        private static CarpenterInteraction[] _stations = Array.Empty<CarpenterInteraction>();
        private static float _nextScan;
        /// <summary>
        /// Caps the success trace at eight lines across all foxes.
        /// </summary>
        private static int _traced;

        private CarpenterInteraction _station;
        private CarpenterInteraction.CarpentryDisplay _display;
        private CarpenterInteraction.CarpentryDisplay.Side _side;
        private Vector3 _offset;
        /// <summary>
        /// Remembers whether the previous call wanted placement, so the first carpentry frame
        /// resolves at once.
        /// </summary>
        private bool _active;
        /// <summary>
        /// _blend is the 0 to 1 weight applied to the offset; _retry is the unscaled time of the
        /// next re-resolve.
        /// </summary>
        private float _blend, _retry;
        /// <summary>
        /// Height from the contact point up to the measured top of the log, set in Resolve.
        /// </summary>
        private float _surfaceAboveAnchor;
        private static int _failedTraces;

        private static bool IsCarpentry(string clip)
        {
            return clip == "fox_carpentry_idle" || clip == "fox_carpentry_draw"
                || clip == "fox_carpentry_rotate";
        }

        internal void Apply(Transform root, string clip, float dt)
        {
            bool want = IsCarpentry(clip);
            // Resolves on the first carpentry frame and then every 0.75 s of unscaled time. For
            // example, a switch to fox_carpentry_draw at t = 10 resolves at 10, then again at
            // 10.75.
            if (want && (!_active || Time.unscaledTime >= _retry)) { Resolve(root); _retry = Time.unscaledTime + 0.75f; }
            _active = want;
            bool can = want && _station != null && _station.gameObject.activeInHierarchy
                && _display != null && _display.rootObject != null
                && _side != null && _side.mtPos != null && _side.closestHitPos != null;

            if (can)
            {
                Vector3 forward = _side.mtPos.position - root.parent.position;
                // The side's match point must stay within 2 m horizontally (4 is 2 squared) and 2
                // m vertically of the actor (root.parent); otherwise the fox has moved away and
                // placement stops.
                can = HorizontalSquare(forward) < 4f && Mathf.Abs(forward.y) < 2f;
                if (can)
                {
                    // A fixed point 0.345 forward and 0.005 up in the root's local space is the
                    // point brought onto the contact.
                    Vector3 wrist = root.TransformPoint(new Vector3(0f, 0.005f, 0.345f));
                    Vector3 anchor = _side.closestHitPos.position;
                    // Raised by the measured surface height, so the paws rest on top of the log
                    // rather than at the contact point.
                    anchor.y += _surfaceAboveAnchor;
                    Vector3 next = anchor - wrist;
                    Vector3 horizontal = new Vector3(next.x, 0f, next.z);
                    // Accepts only finite offsets within 1.2 m horizontally and from 0.1 m down to
                    // 1.35 m up. For example, an anchor 0.5 m ahead and 0.4 m above the wrist
                    // gives next = (0, 0.4, 0.5), which is accepted.
                    can = float.IsFinite(next.x) && float.IsFinite(next.y) && float.IsFinite(next.z)
                        && horizontal.sqrMagnitude <= 1.2f * 1.2f && next.y >= -0.1f && next.y <= 1.35f;
                    // On rejection _offset keeps its last accepted value, so the fade-out starts
                    // from where the fox already was.
                    if (can) _offset = next;
                }
            }
            // The step is four times dt, so with dt = 0.1 the blend moves 0.4 per call and a full
            // fade takes 0.25 s. A negative dt counts as zero.
            _blend = Mathf.MoveTowards(_blend, can ? 1f : 0f, Mathf.Max(0f, dt) * 4f);
            // The offset is scaled by the blend, so at a blend of 0.5 the fox moves half the way.
            root.position += _offset * _blend;
            // Logs the first eight failed frames, counted across all foxes.
            if (want && !can && _failedTraces++ < 8)
                Plugin.Logger.LogInfo("Fox carpentry placement unavailable: actor=" + root.parent.position
                    + ", station=" + (_station?.name ?? "none")
                    + ", log=" + (_display?.rootObject?.name ?? "none")
                    + ", anchor=" + (_side?.closestHitPos?.position)
                    + ", offset=" + _offset + ".");
            // Targets are cleared only once fully faded, so a fade-out keeps the last offset and
            // the next resolve starts from nothing.
            if (_blend == 0f)
            {
                _station = null; _display = null; _side = null; _offset = Vector3.zero;
            }
        }

        private static float HorizontalSquare(Vector3 v) { return v.x * v.x + v.z * v.z; }

        /// <summary>
        /// Prefers the station from a tracked native session and searches its active displays, then
        /// its inactive ones. Without one, it searches every scanned station. Afterwards it
        /// measures how far the log top sits above the contact.
        /// </summary>
        private void Resolve(Transform root)
        {
            _station = null; _display = null; _side = null;
            _surfaceAboveAnchor = 0f;
            var native = FoxCarpentryContext.For(root.parent);
            if (native != null)
            {
                FindSide(native, root.parent.position, false);
                if (_side == null) FindSide(native, root.parent.position, true);
            }
            else
            {
                if (Time.unscaledTime >= _nextScan)
                {
                    // The scene search is costly, so its result is cached for 5 s of unscaled
                    // time.
                    var found = Object.FindObjectsOfType<CarpenterInteraction>();
                    _stations = new CarpenterInteraction[found.Length];
                    for (int i = 0; i < found.Length; i++) _stations[i] = found[i];
                    _nextScan = Time.unscaledTime + 5f;
                }
                // FindSide keeps the best side found so far, so this loop ends with the nearest
                // side across all stations.
                foreach (var station in _stations) FindSide(station, root.parent.position, false);
            }
            if (_display != null && _side != null)
            {
                float anchorY = _side.closestHitPos.position.y;
                float surfaceY = anchorY;
                // The surface is the highest top among enabled, active renderers lying between the
                // anchor and 0.7 m above it. For example, anchor 1.0 with tops at 1.25 and 2.1
                // gives a surface of 1.25 and a raise of 0.25.
                foreach (var renderer in _display.rootObject.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                        continue;
                    float top = renderer.bounds.max.y;
                    if (float.IsFinite(top) && top >= anchorY && top <= anchorY + 0.7f)
                        surfaceY = Mathf.Max(surfaceY, top);
                }
                _surfaceAboveAnchor = surfaceY - anchorY;
                if (_traced++ < 8)
                    Plugin.Logger.LogInfo("Fox carpentry placement: nativeSession=" + (native != null)
                        + ", station=" + _station.name
                        + ", componentEnabled=" + _station.isActiveAndEnabled
                        + ", log=" + _display.rootObject.name
                        + ", nativeMatch=" + _side.mtPos.position
                        + ", contact=" + _side.closestHitPos.position
                        + ", surfaceY=" + surfaceY.ToString("F3") + ".");
            }
        }

        /// <summary>
        /// Picks the side whose match point is nearest horizontally, within 2 m horizontally and
        /// under 2 m vertically. When a side is already chosen, the search starts from its
        /// distance, so another station wins only if it is strictly closer.
        /// </summary>
        private void FindSide(CarpenterInteraction station, Vector3 actor, bool inactiveTemplates)
        {
            if (station == null || !station.gameObject.activeInHierarchy || station.carpentries == null) return;
            float best = _side == null ? 4f : HorizontalSquare(_side.mtPos.position - actor);
            foreach (var d in station.carpentries)
            {
                if (d == null || d.rootObject == null || (!inactiveTemplates && !d.rootObject.activeInHierarchy)) continue;
                if (d.sides == null) continue;
                foreach (var s in d.sides)
                {
                    if (s == null || s.mtPos == null || s.closestHitPos == null) continue;
                    var diff = s.mtPos.position - actor;
                    float sq = HorizontalSquare(diff);
                    if (sq >= best || Mathf.Abs(diff.y) >= 2f) continue;
                    best = sq; _station = station; _display = d; _side = s;
                }
            }
        }
    }
}
