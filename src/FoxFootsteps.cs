/*
 * Swaps the player's footstep sounds for the wolf's paw clips while keeping the native step
 * timing. Tick runs at most once per second of unscaled time. It loads the paw surface from the
 * wolf item's prefab, re-collects the player's footstep samplers, and registers each audio source
 * in a static map. The Harmony prefix on AudioSurface.PlayRandomClip looks the source up there and
 * lets the owning instance play a paw clip instead. Any failure disables the swap for that
 * instance, and native sounds resume.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SandSailorStudio.Inventory;
using SandSailorStudio.Utils;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class FoxFootsteps : IDisposable
{
    private readonly Dictionary<int, FootPlantingPlayer> _sources = [];
    /// <summary>
    /// Static so the static prefix can route by audio-source ID to the instance that claimed that
    /// source.
    /// </summary>
    private static readonly Dictionary<int, FoxFootsteps> Owners = [];
    private AudioSurface? _paws;
    private FisherYatesRandom? _random;
    private float _nextScan;
    private bool _failed, _logged;
    internal void Tick(Character? player, bool suspended)
    {
        // Suspension or a missing player drops all registrations; because _nextScan is reset, the
        // next Tick rescans at once.
        if (suspended || player == null) { Dispose(); return; }
        if (_failed || Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 1f;
        try
        {
            if (_paws == null)
            {
                var sampler = Resources.Load<ItemInfo>("item_population_wolf")?.spawnObject
                    ?.GetComponentInChildren<FootPlantingPlayer>(true);
                _paws = sampler?.defaultSurface;
                // Requires the surface named defaultSurfaceDog with at least one clip; otherwise
                // the whole swap fails.
                if (_paws == null || _paws.name != "defaultSurfaceDog" || _paws.audioClips is null || _paws.audioClips.Count == 0)
                    throw new InvalidOperationException("Native wolf paw clips unavailable.");
                _random = new();
            }
            // Rebuilding on each scan picks up samplers added or removed since the last one.
            Unregister();
            foreach (var sampler in player.GetComponentsInChildren<FootPlantingPlayer>(true))
            {
                var source = sampler.footstepAudioSource;
                if (source) { _sources[source.GetInstanceID()] = sampler; Owners[source.GetInstanceID()] = this; }
            }
            if (!_logged && _sources.Count > 0)
            {
                _logged = true;
                Plugin.Logger.LogInfo($"Fox footsteps: {_paws.audioClips.Count} native wolf paw clips on {_sources.Count} player footstep source(s); original timing retained.");
            }
        }
        catch (Exception ex) { Fail(ex); }
    }
    [HarmonyPatch(typeof(AudioSurface), nameof(AudioSurface.PlayRandomClip))]
    private static class PawSample { private static bool Prefix(AudioSurface? __instance, AudioSource __1, float __2) =>
        !__1 || !Owners.TryGetValue(__1.GetInstanceID(), out var owner) || !owner.TryPlay(__instance!, __1, __2); }
    private bool TryPlay(AudioSurface surface, AudioSource source, float volume)
    {
        try
        {
            // Refuses for a dead or mismatched sampler, a non-positive volume, an inactive object
            // or underwater feet, leaving those cases to native handling.
            if (_failed || _paws == null || !source || volume <= 0
                || !_sources.TryGetValue(source.GetInstanceID(), out var sampler) || !sampler
                || sampler.footstepAudioSource != source || !sampler.gameObject.activeInHierarchy
                || sampler.IsUnderwater) return false;
            var clips = _paws.audioClips;
            if (clips is null || clips.Count == 0) return false;
            var clip = clips[_random!.Next(clips.Count)];
            if (clip == null) return false;
            // Uses the native surface's mixer group when it has one.
            if (surface.audioMixerGroup != null) source.outputAudioMixerGroup = surface.audioMixerGroup;
            source.PlayOneShot(clip, volume);
            return true;
        }
        catch (Exception ex) { Fail(ex); return false; }
    }
    private void Fail(Exception ex)
    {
        _failed = true; Dispose();
        Plugin.Logger.LogError("Fox paw replacement disabled; native footsteps retained: " + ex);
    }
    private void Unregister()
    {
        foreach (var id in _sources.Keys)
            if (Owners.TryGetValue(id, out var owner) && ReferenceEquals(owner, this)) Owners.Remove(id);
        _sources.Clear();
    }
    public void Dispose()
    {
        Unregister(); _sources.Clear(); _paws = null; _random = null; _nextScan = 0; _logged = false;
    }
}
