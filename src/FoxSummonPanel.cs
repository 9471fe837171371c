/*
 * Adds a "Make fox" toggle to the villager recruit confirmation menu through Harmony patches, and
 * gates that menu's confirm action on the network. A postfix on setup builds the panel and a
 * postfix on close tears it down. The confirm prefix records the intent directly when this peer
 * holds state authority. Otherwise it sends a request, suppresses the native confirm and waits.
 * Acknowledge matches the reply against the stored request and replays the confirm with _resume
 * set. Tick repositions the panel and expires a wait after eight seconds. All state is static, so
 * one menu is tracked at a time.
 */
using HarmonyLib;
using static SSSGame.Villager;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaWolfPrototype;

internal static class FoxSummonPanel
{
    private static SelectVillagerMenu? _menu;
    private static GameObject? _root;
    private static Toggle? _toggle;
    /// <summary>
    /// _resume lets the replayed confirm pass the prefix. _waiting blocks further confirms until an
    /// acknowledgement, a timeout, an error or Close clears it.
    /// </summary>
    private static bool _resume, _waiting;
    private static FoxNpcPacket _request;
    private static uint _nonce;
    private static float _deadline;
    /// <summary>
    /// With fewer than two choices, this returns the menu's single generated entry. Otherwise it
    /// returns the first choice panel whose toggle is on, indexed into the upcoming choices. It
    /// returns false if no toggle is on or the index is out of range.
    /// </summary>
    internal static bool TryChoice(SelectVillagerMenu menu, out DescriptionData choice)
    {
        choice = default;
        if (menu?._params?.outlet == null) return false;
        if (menu._params.nrOfChoices < 2) { choice = menu._generatedSingleData; return true; }
        var panels = menu._choicePanels;
        if (panels == null) return false;
        for (int i = 0; i < panels.Count; i++)
        {
            if (panels[i]?.toggle?.isOn != true || i >= menu._params.outlet.upcomingVillagerChoices.Length) continue;
            choice = menu._params.outlet.upcomingVillagerChoices[i];
            return true;
        }
        return false;
    }
    /// <summary>
    /// Anchors the rect at its parent's centre, so the position is an offset from that centre.
    /// </summary>
    private static RectTransform Rect(GameObject go, Transform parent, Vector2 size, Vector2 position)
    {
        var r = go.AddComponent<RectTransform>(); r.SetParent(parent, false);
        r.anchorMax = r.anchorMin = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = position; return r;
    }

    private static void Open(SelectVillagerMenu menu)
    {
        // Close runs first, which destroys any earlier panel and clears a pending wait.
        Close();
        if (menu?._params?.outlet == null) return;
        if (menu.ConfirmButton == null) return;
        _menu = menu;
        FoxVillagers.Track(menu._params.outlet);
        _root = new GameObject("Fox summon option");
        var panel = Rect(_root, menu.ConfirmButton.parent, new Vector2(260, 42), Vector2.zero);
        // The top-left pivot means PositionOption places the panel's top-left corner.
        panel.pivot = new Vector2(0, 1);
        var background = _root.AddComponent<Image>(); background.color = new Color(.06f, .1f, .085f, .98f);
        var border = _root.AddComponent<Outline>(); border.effectColor = new Color(.46f, .62f, .55f, 1); border.effectDistance = new Vector2(1, -1);
        panel.SetAsLastSibling();
        PositionOption();
        // ignoreLayout stops any layout group on the confirm button's parent from moving the
        // panel.
        _root.AddComponent<LayoutElement>().ignoreLayout = true;
        var toggle = _root.AddComponent<Toggle>(); _toggle = toggle; toggle.group = null; toggle.isOn = false;
        var box = new GameObject("Checkbox"); Rect(box, panel, new Vector2(28, 28), new Vector2(-100, 0));
        var boxImage = box.AddComponent<Image>(); boxImage.color = new Color(.16f, .23f, .21f, 1);
        var boxBorder = box.AddComponent<Outline>(); boxBorder.effectColor = new Color(.72f, .87f, .81f, 1); boxBorder.effectDistance = new Vector2(1, -1);
        var check = new GameObject("Checked"); Rect(check, box.transform, new Vector2(18, 18), Vector2.zero);
        var checkImage = check.AddComponent<Image>(); checkImage.color = new Color(.74f, .93f, .83f, 1); checkImage.raycastTarget = false;
        toggle.targetGraphic = background;
        toggle.graphic = checkImage;
        var label = new GameObject("Label"); Rect(label, panel, new Vector2(210, 40), new Vector2(26, 0));
        var text = label.AddComponent<TextMeshProUGUI>(); text.font = menu.pageTitleText?.font;
        text.text = "Make fox"; text.fontSize = 22; text.color = new Color(.74f, .88f, .83f, 1);
        text.alignment = TextAlignmentOptions.MidlineLeft; text.raycastTarget = false;
        // The toggle starts off without firing listeners. The checkmark alpha is zeroed by hand,
        // because setting the value without notification doesn't hide the graphic.
        toggle.SetIsOnWithoutNotify(false);
        checkImage.canvasRenderer.SetAlpha(0f);
        Plugin.Logger.LogInfo("Eye of Odin: Make fox option added to recruit confirmation.");
    }
    private static void PositionOption()
    {
        if (_root == null || _menu == null) return;
        var panel = _root.GetComponent<RectTransform>();
        var backgrounds = _menu.slotsBackgrounds;
        if (backgrounds != null && backgrounds.Length > 0 && backgrounds[0] != null)
        {
            var source = backgrounds[0];
            // The panel is placed 10 units right of the first slot background's left edge and 12
            // below its bottom. The local point is converted to world space.
            panel.position = source.TransformPoint(new Vector3(source.rect.xMin + 10, source.rect.yMin - 12, 0));
        }
        else if (_menu.CancelButton != null)
        {
            var cancel = _menu.CancelButton;
            // As a fallback, the panel sits 280 units left of the cancel button and 6 above its
            // top.
            panel.position = cancel.TransformPoint(new Vector3(cancel.rect.xMin - 280, cancel.rect.yMax + 6, 0));
        }
    }
    internal static void Close()
    {
        _waiting = false;
        _menu = null; _toggle = null; if (_root != null) Object.Destroy(_root); _root = null;
    }

    private static void Message(string value)
    {
        if (_menu?.deniedMessageText == null) return;
        _menu.deniedMessageText.gameObject.SetActive(true); _menu.deniedMessageText.text = value;
    }

    internal static void Tick()
    {
        PositionOption();
        // The unscaled clock keeps the timeout running even when the time scale is changed.
        if (_waiting && Time.unscaledTime > _deadline)
        {
            _waiting = false;
            Message("Fox summon did not sync. Check that every player has the same ASKA Fox version, then confirm again.");
            Plugin.Logger.LogWarning("Fox summon confirmation timed out; native summon was not submitted or charged.");
        }
    }

    internal static void Acknowledge(FoxNpcPacket p)
    {
        // Packets are ignored unless a request is pending and every identifying field matches the
        // stored request.
        if (!_waiting || _menu == null || p.Serial != _request.Serial || p.ObjectId != _request.ObjectId ||
            p.Candidate != _request.Candidate || p.Fox != _request.Fox || p.Coat != _request.Coat || p.Eye != _request.Eye) return;
        _waiting = false;
        // Before replaying, this checks again that the selected recruit and the toggle still match
        // the request and that the confirm button isn't disabled.
        if (!TryChoice(_menu, out var choice) || !FoxVillagerProtocol.Acknowledges(
                _request, p, FoxVillagers.Fingerprint(choice), _toggle.isOn) ||
            _menu.ConfirmButton.GetComponent<Button>()?.interactable == false)
        {
            Message("Recruit selection changed. Confirm again to summon this recruit.");
            return;
        }
        // _resume makes the Confirm prefix pass the call through. The finally block resets it even
        // if the native confirm throws.
        _resume = true;
        try { _menu._OnConfirmButtonPressed(); }
        finally { _resume = false; }
    }

    [HarmonyPatch(typeof(SelectVillagerMenu), "OnSetup")]
    private static class Setup
    {
        private static void Postfix(SelectVillagerMenu __instance) => WolfSelection.Guard("fox summon option", () => Open(__instance));
    }

    [HarmonyPatch(typeof(SelectVillagerMenu), "OnClosed")]
    private static class Closed
    {
        /// <summary>
        /// Only the tracked menu's close tears the panel down.
        /// </summary>
        private static void Postfix(SelectVillagerMenu __instance) { if (__instance == _menu) Close(); }
    }

    [HarmonyPatch(typeof(SelectVillagerMenu), "_OnConfirmButtonPressed")]
    private static class Confirm
    {
        private static bool Prefix(SelectVillagerMenu __instance)
        {
            // Replays, other menus and menus without the panel run the native confirm unchanged.
            if (_resume || __instance != _menu || _toggle == null) return true;
            if (_waiting) return false;
            try
            {
                // With no selected recruit, the native confirm runs untouched.
                if (!TryChoice(__instance, out var choice)) return true;
                var outlet = __instance._params.outlet;
                if (outlet.Object == null || !outlet.Object.IsValid) { Message("Eye of Odin is not ready. Reopen the summon menu."); return false; }
                // Random.Range with integers excludes its upper bound, so both indices stay within
                // their arrays.
                var palette = new FoxPalette(UnityEngine.Random.Range(0, FoxPalette.Coats.Length), UnityEngine.Random.Range(0, FoxPalette.Eyes.Length));
                _request = new FoxNpcPacket(
                    FoxNpcPacketKind.Request, outlet.Object.Id.Raw,
                    ++_nonce, FoxVillagers.Fingerprint(choice), _toggle.isOn,
                    (byte)palette.Coat, (byte)palette.Eye, 0, 0, 0f, 0f, outlet.Object.StateAuthority.RawEncoded);
                // The state authority records the intent locally and lets the native confirm run
                // in the same press.
                if (outlet.Object.HasStateAuthority) { FoxVillagers.Intent(outlet, _request); return true; }
                else
                {
                    // Other peers suppress the native confirm and wait up to eight unscaled
                    // seconds for Acknowledge.
                    _waiting = true;
                    _deadline = Time.unscaledTime + 8f;
                    FoxVillagerNetwork.Request(outlet, _request);
                    Message("Confirming recruit...");
                }
                return false;
            }
            catch (System.Exception e)
            {
                // On any exception, the wait is cleared and the native confirm stays blocked.
                _waiting = false;
                Message("Fox summon failed to sync. Try again.");
                Plugin.Logger.LogError(e);
                return false;
            }
        }
    }
}
