/*
 * Keeps the Fox coat and eye colour choice and builds the two-row picker for it on the character
 * selection page. Config entries hold the default for new Foxes, save records carry each Fox's own
 * indices under two keys, and a per-player map remembers the palette each character was registered
 * with. The panel's arrow buttons step the selection, which writes straight to config and clears
 * Loaded, and then redraw both labels. A Harmony prefix stops the page's preset reset from running
 * for the Fox and resets only the colour selection instead.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio.Storage;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AskaWolfPrototype;

internal static class FoxCustomization
{
    internal const string CoatKey = "com.aska.fox.coat.v1", EyeKey = "com.aska.fox.eyes.v1";
    /// <summary>
    /// Keyed by Unity instance ID; the stored player reference lets For confirm that an entry still
    /// belongs to the same object.
    /// </summary>
    private static readonly Dictionary<int, (PlayerCharacter? Player, FoxPalette Colors)> Players = [];
    private static ConfigEntry<int>? _coat, _eye;
    /// <summary>
    /// Palette read from a save record. While set, Register uses it in place of Selected, and any
    /// new choice written to Selected clears it.
    /// </summary>
    internal static FoxPalette? Loaded;

    internal static void Configure(ConfigFile config)
    {
        _coat = config.Bind("Customization", "NewFoxCoat", 0,
            "New Fox default: 0 Red, 1 Gold, 2 Silver, 3 Arctic, 4 Brown, 5 Black. Saved Fox colors are independent.");
        _eye = config.Bind("Customization", "NewFoxEyes", 0,
            "New Fox default: 0 Green, 1 Amber, 2 Blue, 3 Brown, 4 Gray, 5 Violet.");
    }
    /// <summary>
    /// Reads fall back to index 0 when Configure has not bound the entries; writes need them bound.
    /// </summary>
    internal static FoxPalette Selected
    {
        get => new(_coat?.Value ?? 0, _eye?.Value ?? 0);
        set { _coat!.Value = value.Coat; _eye!.Value = value.Eye; Loaded = null; }
    }
    internal static FoxPalette Read(DataObject? record) => new(
        ReadIndex(record, CoatKey), ReadIndex(record, EyeKey));
    /// <summary>
    /// A null record, a missing key, or an element that isn't an int all read as 0, so records
    /// without these keys give index 0 for both coat and eyes.
    /// </summary>
    private static int ReadIndex(DataObject? record, string key) =>
        record is not null && record.TryGetElement(key, out var element)
            ? element?.TryCast<DataElementInt>()?.value ?? 0 : 0;
    internal static void Write(DataObject record, FoxPalette colors)
    {
        record.AddElement(CoatKey, colors.Coat);
        record.AddElement(EyeKey, colors.Eye);
    }
    /// <summary>
    /// Uses the save's palette when one was loaded, otherwise the current config selection;
    /// registering the same instance again overwrites its entry.
    /// </summary>
    internal static void Register(PlayerCharacter player) =>
        Players[player.GetInstanceID()] = (player, Loaded ?? Selected);
    internal static void Register(PlayerCharacter player, FoxPalette palette) =>
        Players[player.GetInstanceID()] = (player, palette);
    internal static void Forget(PlayerCharacter player) =>
        Players.Remove(player.GetInstanceID());
    /// <summary>
    /// Falls back to Selected for a null player, an unknown ID, or an ID whose stored reference is
    /// a different object.
    /// </summary>
    internal static FoxPalette For(PlayerCharacter player) =>
        player != null && Players.TryGetValue(player.GetInstanceID(), out var entry) && entry.Player == player
            ? entry.Colors : Selected;

    [HarmonyPatch(typeof(CharacterSelectionTabPage), nameof(CharacterSelectionTabPage.ResetSelectedPreset))]
    private static class ResetFoxColors
    {
        /// <summary>
        /// Returning false skips the page's own reset only when the Fox is selected; other
        /// characters reset normally.
        /// </summary>
        private static bool Prefix(CharacterSelectionTabPage __instance)
        {
            if (__instance._selectedCharacterSetup?.characterDefinition != WolfSelection.FoxDefinition) return true;
            Selected = default;
            return false;
        }
    }
}

internal sealed class FoxCustomizationPanel : IDisposable
{
    private GameObject? _root;
    private IncreaseDecreasePanel? _coat, _eye;
    private readonly List<UnityAction> _callbacks = [];

    /// <summary>
    /// Needs an arrow-row template (the hair style panel, else the preset panel) and the face/hair
    /// dropdown's parent; any failure destroys what was built and rethrows.
    /// </summary>
    internal FoxCustomizationPanel(CharacterSelectionTabPage page)
    {
        try
        {
            var template = page.hairStylePanel ?? page.selectedPresetPanel;
            var parent = page.faceAndHairDropdown?.transform.parent;
            if (template == null || parent == null)
                throw new InvalidOperationException("Fox customization template/container unavailable.");
            _root = new GameObject("FoxColorCustomization");
            var rect = _root.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            // The strip is top-anchored, 24 px narrower than its parent and 176 tall. Rows at -20
            // and -98, each 60 tall, fill -20..-80 and -98..-158 inside it.
            rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1); rect.sizeDelta = new Vector2(-24, 176);
            rect.anchoredPosition = new Vector2(0, -12);
            var layout = _root.AddComponent<LayoutElement>();
            layout.preferredHeight = 176; layout.minHeight = 176; layout.flexibleWidth = 1;
            _coat = Row(template, "FoxCoatColor", -20, coat: true);
            _eye = Row(template, "FoxEyeColor", -98, coat: false);
            Refresh();
        }
        catch { Dispose(); throw; }
    }
    private IncreaseDecreasePanel Row(IncreaseDecreasePanel template, string name, float y, bool coat)
    {
        var row = UnityEngine.Object.Instantiate(template, _root!.transform, false);
        // Disabling the clone and clearing its group, events and automatic text stop the
        // template's own value logic from driving or overwriting this row.
        row.name = name; row.enabled = false; row.group = null; row.AutomaticValueText = false;
        row.m_OnValueChanged = new();
        row.m_OnIncrease = new(); row.m_OnDecrease = new();
        foreach (var text in row.GetComponentsInChildren<SSSGame.Localization.LocalizedText>(true))
        { text.enabled = false; UnityEngine.Object.Destroy(text); }
        var rect = row.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0, 1); rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(0.5f, 1); rect.sizeDelta = new Vector2(-20, 60);
        rect.anchoredPosition = new Vector2(0, y);
        var layout = row.GetComponent<LayoutElement>();
        // Ignoring the layout keeps the manual anchored positions set above.
        if (layout != null)
            layout.ignoreLayout = true;
        row.gameObject.SetActive(true);
        Bind(row.IncreaseButton, () => Change(coat, 1));
        Bind(row.DecreaseButton, () => Change(coat, -1));
        if (row.ValueText == null) throw new InvalidOperationException("Fox color row has no value label.");
        row.ValueText.enableAutoSizing = true;
        row.ValueText.fontSizeMin = 14; row.ValueText.fontSizeMax = 22;
        if (row.Icon != null) row.Icon.gameObject.SetActive(false);
        if (row.InputField != null) row.InputField.gameObject.SetActive(false);
        return row;
    }
    private void Bind(Button? button, Action action)
    {
        if (button == null) throw new InvalidOperationException("Fox color row has no arrow button.");
        button.gameObject.SetActive(true); button.interactable = true;
        // A fresh click event drops listeners copied from the template; the delegate is also held
        // in _callbacks until Dispose.
        button.onClick = new();
        UnityAction callback = action;
        _callbacks.Add(callback); button.onClick.AddListener(callback);
    }
    private void Change(bool coat, int step) => WolfSelection.Guard("color selection", () =>
    {
        // Each arrow moves one step. The setter persists to config and clears Loaded, and then
        // both labels are redrawn, all inside Guard.
        FoxCustomization.Selected = coat ? FoxCustomization.Selected.ChangeCoat(step)
            : FoxCustomization.Selected.ChangeEye(step);
        Refresh();
    });
    internal void Refresh()
    {
        var palette = FoxCustomization.Selected;
        _coat!.ValueText!.text = "COAT: " + FoxPalette.Coats[palette.Coat];
        _eye!.ValueText!.text = "EYES: " + FoxPalette.Eyes[palette.Eye];
    }
    internal void Show(bool visible) { if (_root != null) _root.SetActive(visible); }
    public void Dispose()
    {
        // Because _root is nulled, a second call only clears the already empty list.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null; _callbacks.Clear();
    }
}
