/*
 * Logs the marker and visibility state of villagers in passes: Begin clears the seen set, Observe
 * runs per villager, and End drops records of villagers not observed in that pass. A line is
 * logged only when a villager's state string changes, up to MaxAttempts lines per villager. After
 * that limit, or after a read failure, the villager stays silent until End drops it or Reset runs.
 */
namespace AskaWolfPrototype;

using System;
using System.Collections.Generic;
using SSSGame;
using UnityEngine;

internal static class FoxMarkerDiagnostics
{
    private const int MaxAttempts = 32;
    /// <summary>
    /// Maps an instance id to the villager object, its last logged state string and the number of
    /// lines logged so far.
    /// </summary>
    private static readonly Dictionary<int, (Villager Villager, string Key, int Attempts)> Last = [];
    private static readonly HashSet<int> Seen = [];
    private static readonly List<int> Removed = [];

    internal static void Begin() => Seen.Clear();

    internal static void Observe(Villager villager)
    {
        if (villager == null || Plugin.Enabled?.Value != true) return;
        var id = villager.GetInstanceID();
        Seen.Add(id);
        try
        {
            // Counts as a fox only if the registry entry is for this same villager object, has not
            // failed and has a visual.
            var fox = FoxVillagers.Foxes.TryGetValue(id, out var entry) && entry.Villager == villager && !entry.Failed && entry.Visual is not null;
            var icon = villager.workstationMarkerIcon;
            var border = villager.workstationMarkerBorder;
            var bodyProbe = villager.activeGameObjectListener?.GetComponent<Renderer>();
            var job = villager.GetWorkstation();
            var jobIcon = job != null ? job.GetJobIcon() : null;
            var key = $"fox={fox}; show={villager._showMarker}; visible={villager._isVisible}; " +
                $"hideWork={villager._hideWorkstationMarker}; job={Name(job)}; expected={Name(jobIcon)}; probe=[{Visibility(bodyProbe)}]; " +
                $"icon=[{State(icon)}]; frame=[{State(border)}]; party=[{State(villager.partyMarkerIcon)}]";
            // A reused id with a different villager object does not count as repeated and restarts
            // its count at 1.
            var repeated = Last.TryGetValue(id, out var previous) && previous.Villager == villager;
            // The first line stores a count of 1, so after 32 logged changes every further change
            // is skipped.
            if (repeated && (previous.Key == key || previous.Attempts >= MaxAttempts)) return;
            Last[id] = (villager, key, repeated ? previous.Attempts + 1 : 1);
            Plugin.Logger.LogInfo($"Fox marker diagnostic: {villager.GetName()} #{id}; {key}; " +
                $"iconPlacement=[{Placement(icon, villager)}]; framePlacement=[{Placement(border, villager)}]");
        }
        catch (Exception ex)
        {
            // Consecutive failures warn only once per villager.
            if (!Last.TryGetValue(id, out var previous) || previous.Villager != villager || previous.Key != "read-failed")
                Plugin.Logger.LogWarning($"Fox marker diagnostic read skipped: {ex.Message}");
            // Setting the count to MaxAttempts also suppresses later successful reads until End or
            // Reset clears the entry.
            Last[id] = (villager, "read-failed", MaxAttempts);
        }
    }

    private static string Name(UnityEngine.Object obj) => obj == null ? "null" : obj.name + "#" + obj.GetInstanceID();
    private static string Visibility(Renderer r) => r == null ? "null" :
        $"{Name(r)}, enabled={r.enabled}, active={r.gameObject.activeInHierarchy}, forcedOff={r.forceRenderingOff}, visible={r.isVisible}";

    private static string State(SpriteRenderer r)
    {
        if (r == null) return "null";
        var color = r.color;
        var sprite = r.sprite;
        return $"renderer={r.GetInstanceID()}, sprite={Name(sprite)}, texture={Name(sprite?.texture)}, " +
            $"enabled={r.enabled}, active={r.gameObject.activeInHierarchy}, forcedOff={r.forceRenderingOff}, " +
            $"color={color.r:F2}/{color.g:F2}/{color.b:F2}/{color.a:F2}, order={r.sortingOrder}, layer={r.gameObject.layer}";
    }

    private static string Placement(SpriteRenderer r, Villager v)
    {
        if (r == null) return "null";
        var t = r.transform;
        var path = t.name;
        // Builds the path from the renderer up to, but excluding, the villager's transform; a
        // renderer outside the villager gets the full path to its root.
        for (var parent = t.parent; parent != null && parent != v.transform; parent = parent.parent)
            path = parent.name + "/" + path;
        var bounds = r.bounds;
        var material = r.sharedMaterial;
        // Heights are reported relative to the villager's position.
        return $"path={path}, y={t.position.y - v.transform.position.y:F3}, local={t.localPosition}, scale={t.lossyScale}, " +
            $"boundsCenterY={bounds.center.y - v.transform.position.y:F3}, boundsSize={bounds.size}, visible={r.isVisible}, " +
            $"material={Name(material)}, shader={Name(material?.shader)}";
    }

    internal static void End()
    {
        // The reused Removed list avoids modifying Last while its keys are enumerated.
        Removed.Clear();
        foreach (var id in Last.Keys)
            if (!Seen.Contains(id)) Removed.Add(id);
        foreach (var id in Removed) Last.Remove(id);
    }

    internal static void Reset()
    {
        Last.Clear();
        Seen.Clear();
        Removed.Clear();
    }
}
