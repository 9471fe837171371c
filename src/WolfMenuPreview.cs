/*
 * Drives a character-selection page's menu preview: when the chosen or saved character resolves to
 * the Wolf or Fox, it builds a WolfVisual under the page's CharacterDisplay, hides the human
 * renderers and human-only panels, swaps the stat sheet and shows the Fox color controls. Two
 * WolfPreviewIdentity objects decide whether a previewed save is a Wolf or a Fox, and the Fox one
 * also follows the live picker. Refresh reapplies the whole state, and Tick runs each frame to
 * resolve saves, keep hiding and animate. Hidden renderers, panels and stats are recorded with
 * their original values so Restore, RestoreStats and Dispose can put them back, and an exception
 * in Refresh or Tick disables the preview through Fail.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio;
using SandSailorStudio.Attributes;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class WolfMenuPreview : IDisposable
{
    internal readonly CharacterSelectionTabPage Page;

    /// <summary>
    /// Only reports for this preview's own display are kept; the flag feeds UpdateVisibility and
    /// decides whether Restore keeps its renderer records.
    /// </summary>
    internal void SetDisplayVisibility(CharacterDisplay display, bool visible)
    {
        if (display == _display)
        {
            _displayVisible = visible;
        }
    }

    /// <summary>
    /// Clears colors left from an earlier save and puts both identities into save mode for the
    /// session, so both report no animal until RefreshSavedIdentity reads that save.
    /// </summary>
    internal void BeginSavePreview(string session)
    {
        _saveMode = true;
        _savedColors = default;
        _identity.BeginSave(session);
        _foxIdentity.BeginSave(session);
        Refresh();
    }

    /// <summary>
    /// Both identities return to the picker choice without a Refresh here; the next Tick refreshes
    /// once the computed identity differs from the applied one.
    /// </summary>
    internal void ClearSavePreview()
    {
        _saveMode = false;
        _identity.SelectCharacter();
        _foxIdentity.SelectCharacter();
    }

    /// <summary>
    /// Runs each Tick: it recomputes the identity for the session the page last loaded and
    /// refreshes only on a change, then, while a requested save is unresolved, looks it up in
    /// StorageManager and resolves it.
    /// </summary>
    private void RefreshSavedIdentity()
    {
        var shown = Page._lastLoadedCharacter;
        var fox = _foxIdentity.IsWolf(Page._selectedCharacterSetup?.characterDefinition == WolfSelection.FoxDefinition, shown);
        var wolf = _identity.IsWolf(false, shown) | fox;
        if (_wolf != wolf || _fox != fox)
        {
            Refresh();
        }
        // NeedsResolution holds only in save mode while the shown session is the requested one and
        // is not yet resolved, so the storage scan below runs once per save.
        if (!_identity.NeedsResolution(shown))
        {
            return;
        }
        // With no storage manager or session list yet, nothing is resolved and the lookup is
        // retried on the next Tick.
        if (!GameManagers.TryGet<StorageManager>(out var storage) || storage.AllSessions == null)
        {
            return;
        }
        foreach (var session in storage.AllSessions)
        {
            if (session.metadata.sessionId != shown)
            {
                continue;
            }
            var saved = false;
            // The save's palette is read before Refresh so SetColors in save mode shows this
            // save's colors.
            _savedColors = FoxCustomization.Read(session.playerData);
            _identity.Resolve(shown, saved);
            _foxIdentity.Resolve(shown, WolfSelection.HasFoxMarker(session.playerData));
            Refresh();
            Plugin.Logger.LogInfo($"Save preview identity: {(WolfSelection.HasFoxMarker(session.playerData) ? "Fox" : saved ? "Wolf" : "human")} for {shown}.");
            return;
        }
    }

    private readonly CharacterDisplay _display;
    private readonly Dictionary<int, (Renderer renderer, bool original)> _hidden = new();
    private readonly Dictionary<int, (GameObject panel, bool original)> _panels = new();
    private readonly Dictionary<int, float> _originalStats = new();
    private readonly WolfPreviewIdentity _foxIdentity = new();
    private readonly WolfPreviewIdentity _identity = new();
    private WolfVisual _visual;
    private CharacterDataSheet _humanSheet;
    private bool _wolf;
    private bool _failed;
    private bool _fox;
    private bool _displayVisible;
    private bool _saveMode;
    private FoxPalette _savedColors;
    private FoxCustomizationPanel _customization;
    private bool _customizationFailed;

    internal WolfMenuPreview(CharacterSelectionTabPage page, CharacterDisplay display)
    {
        Page = page;
        _display = display;
    }

    /// <summary>
    /// The sheet is swapped only when the selected index is in range and points at the Fox
    /// definition; any other choice, including an index of -1, restores the human values.
    /// </summary>
    internal void PrepareStats()
    {
        var characters = Page.playableCharacterDefinitions.definitions;
        var selected = Page.SelectedCharacterIndex;
        if (selected >= 0 && selected < characters.Count && characters[selected] == WolfSelection.FoxDefinition)
        {
            // The first sheet seen is kept, so a later call never stores an already swapped sheet
            // as the human one.
            _humanSheet ??= _display.dataSheet;
            WolfStats.Ensure(_humanSheet);
            var fox = characters[selected] == WolfSelection.FoxDefinition;
            _display.dataSheet = fox ? WolfStats.FoxSheet : WolfStats.Sheet;
            // _originalStats is the dictionary RestoreStats later writes back by attribute key and
            // then clears.
            WolfStats.Apply(_display.Attributes, _originalStats, fox);
        }
        else
        {
            RestoreStats();
        }
    }

    private void RestoreStats()
    {
        if (_display == null)
        {
            return;
        }
        if (_humanSheet != null)
        {
            _display.dataSheet = _humanSheet;
        }
        foreach (var item in _originalStats)
        {
            _display.Attributes.GetAttribute(item.Key)?.SetValue(item.Value);
        }
        _originalStats.Clear();
    }

    internal void Refresh()
    {
        try
        {
            var definition = Page._selectedCharacterSetup?.characterDefinition;
            var fox = _foxIdentity.IsWolf(definition == WolfSelection.FoxDefinition, Page._lastLoadedCharacter);
            // Switching between Wolf and Fox drops the current model because each model is created
            // for one kind; the block below builds the new one.
            if (fox != _fox)
            {
                _visual?.Dispose();
                _visual = null;
            }
            _fox = fox;
            // _identity is asked with a picker value of false, so outside save mode only the Fox
            // choice makes _wolf true; in save mode a resolved Wolf save can.
            _wolf = _identity.IsWolf(false, Page._lastLoadedCharacter) | fox;
            // Geometry renderers stay active for an animal or the human definition and are
            // switched off for any other definition.
            _display.SetGeometryRenderersActiveState(_wolf || definition == WolfSelection.HumanDefinition);
            if (_wolf && !_failed)
            {
                // A model is built only when none exists or its root was destroyed, and it needs
                // the display geometry that HideHuman walks.
                if (_visual?.Root == null)
                {
                    if (_display.Geometry == null)
                    {
                        throw new InvalidOperationException("Menu display geometry is not ready.");
                    }
                    _visual = WolfVisual.Create(_display.transform, _fox);
                    _visual.Select("wolf_idle", false);
                }
                // Hiding runs after the model exists because HideHuman skips renderers under the
                // model root.
                HideHuman();
                HidePanel(Page.faceAndHairDropdown?.gameObject);
                HidePanel(Page.bodyDropdown?.gameObject);
                HidePanel(Page.selectedPresetPanel?.gameObject);
                HidePanel(Page.saveButton?.gameObject);
                RefreshCustomization();
                // In save mode the palette read from the save is shown; otherwise the live Fox
                // customization selection.
                _visual.SetColors(_saveMode ? _savedColors : FoxCustomization.Selected);
            }
            else
            {
                Restore();
            }

            UpdateVisibility();
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    internal void Tick()
    {
        if (_failed)
        {
            return;
        }
        try
        {
            RefreshSavedIdentity();
            // HideHuman runs every frame after this so renderers that appear under the geometry
            // later are forced off as well.
            if (_visual?.Root == null)
            {
                return;
            }
            if (!UpdateVisibility())
            {
                return;
            }
            HideHuman();
            RefreshCustomization();
            _visual.SetColors(_saveMode ? _savedColors : FoxCustomization.Selected);
            // The step uses unscaled time capped at 0.1 seconds, so a 0.5 second hitch advances
            // the animation by only 0.1 and a zero time scale does not freeze it.
            _visual.Tick(Math.Min(Time.unscaledDeltaTime, .1f), 1f);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    /// <summary>
    /// A failure here turns off only the color controls for the rest of this preview's life; the
    /// model stays.
    /// </summary>
    private void RefreshCustomization()
    {
        if (_customizationFailed)
        {
            return;
        }
        try
        {
            // The panel is created only outside save mode and is shown only outside it, so a
            // save's colors are not offered for editing.
            if (_customization == null && !_saveMode)
            {
                _customization = new FoxCustomizationPanel(Page);
            }
            _customization?.Show(!_saveMode);
            _customization?.Refresh();
        }
        catch (Exception ex)
        {
            _customizationFailed = true;
            _customization?.Dispose();
            _customization = null;
            Plugin.Logger.LogError("Fox color controls unavailable; Fox preview retained: " + ex);
        }
    }

    private bool UpdateVisibility()
    {
        // The model shows only for an animal identity, no failure, a last visible report for this
        // display and a display active in the hierarchy.
        var visible = _wolf && !_failed && _displayVisible && _display != null && _display.gameObject.activeInHierarchy;
        if (_visual?.Root != null && _visual.Root.activeSelf != visible)
        {
            _visual.Root.SetActive(visible);
        }
        return visible;
    }

    private void HideHuman()
    {
        foreach (var renderer in _display.Geometry.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer.transform.IsChildOf(_visual.Root.transform))
            {
                continue;
            }
            // The original forceRenderingOff is recorded on first sight by instance ID, so later
            // calls never overwrite it with the forced value.
            var id = renderer.GetInstanceID();
            if (!_hidden.ContainsKey(id))
            {
                _hidden[id] = (renderer, renderer.forceRenderingOff);
            }
            renderer.forceRenderingOff = true;
        }
    }

    private void HidePanel(GameObject panel)
    {
        if (panel == null)
        {
            return;
        }
        var id = panel.GetInstanceID();
        if (!_panels.ContainsKey(id))
        {
            _panels[id] = (panel, panel.activeSelf);
        }
        panel.SetActive(false);
    }

    private void Restore()
    {
        _customization?.Show(false);
        foreach (var item in _hidden.Values)
        {
            if (item.renderer != null)
            {
                // A renderer stays off if it was off before, or if the display is hidden now; the
                // records are then kept so a Restore once the display shows again puts them back.
                item.renderer.forceRenderingOff = item.original || !_displayVisible;
            }
        }
        if (_displayVisible) _hidden.Clear();

        foreach (var item in _panels.Values)
        {
            if (item.panel != null)
            {
                item.panel.SetActive(item.original);
            }
        }
        // Unlike renderers, panels are always restored and their records dropped.
        _panels.Clear();
    }

    /// <summary>
    /// Runs once: it marks this preview failed, sets WolfVisual.SessionFailed and disposes, logging
    /// a cleanup error instead of throwing from the caller's catch.
    /// </summary>
    private void Fail(Exception ex)
    {
        if (_failed)
        {
            return;
        }
        _failed = true;
        WolfVisual.SessionFailed = true;
        Plugin.Logger.LogError("Fox menu preview disabled until restart after failure: " + ex);
        try
        {
            Dispose();
        }
        catch (Exception cleanup)
        {
            Plugin.Logger.LogError("Fox menu cleanup: " + cleanup);
        }
    }

    /// <summary>
    /// Stats, renderers and panels are put back before the color panel and model are disposed; the
    /// null-conditional calls let this run whether or not either was ever created.
    /// </summary>
    public void Dispose()
    {
        RestoreStats();
        Restore();
        _customization?.Dispose();
        _customization = null;
        _visual?.Dispose();
        _visual = null;
    }
}
