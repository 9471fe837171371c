/*
 * Shows a player as an animal model while the game's own controller, animator, colliders,
 * interaction and inventory keep running underneath. Update checks on a timer whether the target
 * player should look like an animal, then attaches or detaches the visual. LateUpdate runs every
 * frame while attached: it keeps the human renderers hidden, reads the native animator through a
 * chain of readers, picks one clip by priority, turns the model and moves held items onto its
 * sockets. Entry points such as NativeAction, WorkPulse, Pickup, Dodge, Consume and the prop hooks
 * only set short timers and flags that LateUpdate reads later. A remote instance plays network
 * state and does not read its own animator; Snapshot publishes local state, and Detach undoes
 * everything Attach set up.
 */
using System.Collections.Generic;
using System;
using BepInEx.Logging;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.Combat;
using SSSGame.Controllers;
using UnityEngine;

namespace AskaWolfPrototype;

/// <summary>
/// Each instance follows one player. Built without an argument, it follows FoxCoop.Local and reacts
/// to input and native events. Built with a player, it follows that remote player and only plays
/// the state received for it.
/// </summary>
internal sealed class WolfController : IDisposable
{
    private readonly PlayerCharacter _remotePlayer;
    private readonly bool _remote;
    /// <summary>
    /// Holds the Animation counter from the last network state. RemoteLateUpdate restarts the clip
    /// only when this counter changes, so the same clip sent again keeps playing.
    /// </summary>
    private uint _remoteAnimation;
    private PlayerCharacter? _player;
    private CharacterMovement? _movement;
    private Animator? _humanAnimator;
    /// <summary>
    /// Holds the human animator's culling mode from before Attach forced AlwaysAnimate; Detach puts
    /// it back.
    /// </summary>
    private AnimatorCullingMode _oldCulling;
    /// <summary>
    /// True when the human animator's controller has one specific name. It is passed to the soil
    /// and build readers.
    /// </summary>
    private bool _alternateSoil;
    private MeleeManager? _melee;
    /// <summary>
    /// These delegates are kept in fields so that Detach can remove the same instances it added.
    /// </summary>
    private Il2CppSystem.Action<MeleeManager.MeleeWeapon>? _swingCallback;
    private Il2CppSystem.Action<DamageData>? _damageCallback;
    /// <summary>
    /// Holds the previous frame's native dodge result. LateUpdate calls Dodge only on the frame
    /// this goes from false to true.
    /// </summary>
    private bool _nativeDodging;
    private string? _lastTraversal;
    private string? _lastEmote;
    private float _nextRemoteSlotScan;
    /// <summary>
    /// The equipment object last seen as shown, and a deadline one second after it changed. Once
    /// the deadline passes, the held item is released.
    /// </summary>
    private GameObject? _lastTemporary;
    private float _temporaryUntil;
    private ConsumableDisplayer? _foodDisplay;
    private CraftInteractionDisplay? _craftDisplay;
    private InteractionSession? _craftSession;
    /// <summary>
    /// Set by a confirmed pickup transfer. While it is set, NativeAction ignores fox_dig, and the
    /// pickup interrupt logic is told about it. It is cleared when the pickup animation stops.
    /// </summary>
    private bool _quickPickup;
    /// <summary>
    /// Pickup sets a one-second window. During it, the local StackProp and SlotProp accept new
    /// props; outside it they ignore them.
    /// </summary>
    private float _pickupPropsUntil;
    private EquipmentManager? _equipment;
    /// <summary>
    /// Until this time, a frame with no detected work clip still plays fox_dig (see WorkPulse and
    /// the work check in LateUpdate).
    /// </summary>
    private float _workUntil;
    private WolfVisual? _visual;
    private FoxHitbox? _hitbox;
    /// <summary>
    /// Never cleared once set. Update returns early and the toggle key only logs a warning.
    /// </summary>
    private bool _failed;
    private bool _wasDead;
    private bool _suspended;
    /// <summary>
    /// The toggle-key choice for the current player. It overrides the config until the observed
    /// player changes or goes away.
    /// </summary>
    private bool? _sessionOverride;
    private int _observedPlayer;
    private string? _lastGait;
    private float _nextCheck;
    private float _nextRendererScan;
    /// <summary>
    /// End time of a one-shot clip (bite, equip, harvest or soil). Until then, LateUpdate leaves
    /// the current clip running instead of choosing a new one.
    /// </summary>
    private float _biteUntil;
    private Vector3 _lastPosition;
    /// <summary>
    /// Smoothed horizontal speed, capped at 12. Gait and the work-loop check use it; instant
    /// thresholds use the raw per-frame speed instead.
    /// </summary>
    private float _speed;
    private bool _fox;
    /// <summary>
    /// The visual's current heading. It is rotated toward its target at no more than 720 degrees
    /// per second.
    /// </summary>
    private Quaternion _facing;
    private float _nextWorkCheck;
    private string? _workClip;
    private FoxRestAnimation? _rest;
    private readonly FoxDamageReaction _damage = new FoxDamageReaction();
    private readonly FoxVoice _voice = new FoxVoice();
    private readonly FoxFootsteps _footsteps = new FoxFootsteps();
    private readonly FoxConsumeAnimation _consume = new FoxConsumeAnimation();
    private readonly FoxPickupAnimation _pickup = new FoxPickupAnimation();
    private readonly FoxTraversal _traversal = new FoxTraversal();
    private readonly AnimalHeldItem _held = new AnimalHeldItem();
    private readonly FoxNameTag _nameTag = new FoxNameTag();
    private readonly FoxRemotePickupWindow _remotePickupWindow = new FoxRemotePickupWindow();
    private readonly List<ItemPrefabStackSlot> _remoteSlots = new List<ItemPrefabStackSlot>();
    /// <summary>
    /// A scratch list of _hidden keys to remove. Removal happens after the loop because a
    /// Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<int> _releasedRenderers = new List<int>();
    private readonly AnimalPropSet _props = new AnimalPropSet();
    private readonly AnimalHeldItem _food = new AnimalHeldItem();
    private readonly AnimalCarryVisuals _carry = new AnimalCarryVisuals();
    /// <summary>
    /// Starts from the config value; Update recomputes it on every check.
    /// </summary>
    private bool _wanted = Plugin.Enabled.Value;
    private readonly FoxGatherContext _gathering = new FoxGatherContext();
    /// <summary>
    /// -1 means no preview. Movement, attacks and most actions reset it to -1.
    /// </summary>
    private int _previewIndex = -1;
    /// <summary>
    /// Keyed by renderer instance id. Each entry holds the renderer's original forceRenderingOff
    /// and updateWhenOffscreen values so they can be restored exactly.
    /// </summary>
    private readonly Dictionary<int, HiddenRenderer> _hidden = new Dictionary<int, HiddenRenderer>();
    internal WolfController(PlayerCharacter? remote = null)
    {
        _remotePlayer = remote;
        _remote = remote != null;
    }
    /// <summary>
    /// The player this instance follows. It is re-read on every check, so for the local case it
    /// tracks whatever FoxCoop.Local currently returns.
    /// </summary>
    internal PlayerCharacter Target => _remote ? _remotePlayer : FoxCoop.Local;

    /// <summary>
    /// Returns the visual only for the local, live, attached, non-ghost, non-raven player whose
    /// model root is active in the hierarchy; in every other case it returns null.
    /// </summary>
    internal WolfVisual? CameraVisual =>
        !_remote && _fox && !_failed && !_suspended && _player != null &&
        _player == FoxCoop.Local && !_player.IsDead &&
        !_player.IsGhost && _movement != null && !_movement.IsRaven &&
        _visual?.Root != null && _visual.Root.activeInHierarchy
            ? _visual
            : null;

    private static readonly string[] FoxPreviews =
    {
        "wolf_idle", "wolf_walk", "wolf_trot", "wolf_sprint",
        "fox_dig", "wolf_attack1", "fox_eat", "wolf_dodge", "wolf_death",
        "fox_lie_down", "fox_sleep", "fox_wake", "fox_sit_down", "fox_sit", "fox_sit_up", "fox_hit", "fox_drink",
        "fox_pickup", "fox_jump_takeoff", "fox_jump_air", "fox_jump_fall",
        "fox_jump_land", "fox_scurry", "fox_emote_wave", "fox_emote_cheer",
        "fox_emote_wave_seated", "fox_emote_cheer_seated",
        "fox_chop_side", "fox_chop_down", "fox_soil_rake", "fox_build_strike", "fox_skin_pull",
        "fox_gather_low", "fox_gather_tug", "fox_gather_raised", "fox_gather_high", "fox_gather_care", "fox_craft_work", "fox_anvil_tap", "fox_anvil_idle",
        "fox_bellows_up", "fox_bellows_down", "fox_bellows_push", "fox_bellows_return", "fox_ritual_channel", "fox_ritual_boon", "fox_research", "fox_light_fire"
    };
    /// <summary>
    /// Static initializers run in text order, so FoxPreviews is already filled when CombinePreviews
    /// runs.
    /// </summary>
    private static readonly string[] AllFoxPreviews = CombinePreviews();

    /// <summary>
    /// Keeps FoxPreviews' order and then appends each extra coverage clip that is not already
    /// listed, so the preview cycle never shows a clip twice.
    /// </summary>
    private static string[] CombinePreviews()
    {
        var all = new List<string>(FoxPreviews);
        foreach (var clip in FoxCoverageAnimation.AdditionalClips)
            if (!all.Contains(clip)) all.Add(clip);
        return all.ToArray();
    }

    internal void Update()
    {
        if (!_remote && _fox && _visual != null && Input.GetKeyDown(Plugin.FoxPreviewKey.Value))
        {
            // Cycles through N+1 states, where the last one means off. For example, with N clips,
            // index N-1 becomes N and is mapped to -1; the next press gives (-1+1) % (N+1) = 0.
            _previewIndex = (_previewIndex + 1) % (AllFoxPreviews.Length + 1);
            if (_previewIndex == AllFoxPreviews.Length)
                _previewIndex = -1;
            if (_previewIndex >= 0)
                _visual.Select(AllFoxPreviews[_previewIndex], true);
            Plugin.Logger.LogInfo("Fox visual preview: " + (_previewIndex >= 0
                ? AllFoxPreviews[_previewIndex]
                : "off") + ". Move or attack to cancel.");
        }
        if (!_remote && Input.GetKeyDown(Plugin.ToggleKey.Value))
        {
            // After a failure the toggle stays locked, so a setup that has already thrown is not
            // retried.
            if (_failed)
            {
                Plugin.Logger.LogWarning("Fox setup failed earlier in this session. Retry is locked until the game is restarted; human appearance remains active.");
                return;
            }
            _wanted = !_wanted;
            // The override stops the periodic check from putting the config value back. Setting
            // _nextCheck to 0 makes the check run later in this same call.
            _sessionOverride = _wanted;
            _nextCheck = 0f;
            if (!_wanted) Detach();
            Plugin.Logger.LogInfo("Fox appearance " + (_wanted ? "enabled" : "disabled") + ".");
        }
        // Throttles the check to once per second for the local player and ten times per second for
        // a remote one. Unscaled time keeps the check running when the game's time scale is
        // changed.
        if (_failed || Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + (_remote ? 0.1f : 1f);

        var playerChecked = Target;
        // With no active player there is nothing to show. The override is dropped so the next
        // player starts from the config.
        if (playerChecked == null || !playerChecked.gameObject.activeInHierarchy)
        {
            if (_visual != null) Detach();
            _observedPlayer = 0;
            _sessionOverride = null;
            return;
        }
        int playerId = playerChecked.GetInstanceID();
        // A different player instance (for example after a respawn or scene change) must not
        // inherit the earlier toggle choice.
        if (_observedPlayer != playerId)
        {
            _observedPlayer = playerId;
            _sessionOverride = null;
        }
        // A remote player follows the Visible flag from the network. The local player uses the
        // toggle override if one exists; otherwise it uses the config, limited to players chosen
        // as animals when character selection is on.
        _wanted = _remote
            ? FoxCoop.TryState(playerChecked, out var networkState, out _) && networkState.Visible
            : _sessionOverride ?? (Plugin.Enabled.Value &&
                (!Plugin.UseCharacterSelection.Value ||
                 WolfSelection.IsAnimal(playerChecked)));
        if (!_wanted)
        {
            if (_visual != null) Detach();
            return;
        }
        // Already attached to this same player with a live model, so nothing changes.
        if (_player != null && playerChecked.GetInstanceID() == _player.GetInstanceID() &&
            _visual?.Root != null) return;
        // Waits until the geometry exists, because Attach throws without it; the next check tries
        // again.
        if (playerChecked.GetCharacterMovement()?.characterGeometry == null) return;

        // Detach runs first so the old model and event subscriptions are removed before new ones
        // are added.
        Detach();
        Attach(playerChecked);
    }

    private void Attach(PlayerCharacter player)
    {
        _player = player;
        // This may still be null this early; LateUpdate and RemoteLateUpdate look it up again
        // while it is missing.
        _equipment = FoxCoop.Agent(_player)?.GetEquipmentManager();
        _foodDisplay = player.GetComponentInChildren<ConsumableDisplayer>(true);
        _movement = player.GetCharacterMovement();
        if (_movement == null || _movement.characterGeometry == null)
            throw new InvalidOperationException(
                "Player does not yet have its movement/geometry components.");
        _humanAnimator = _movement.GetAnimator();
        _alternateSoil = _humanAnimator?.runtimeAnimatorController?.name ==
            "MoveController_Ragnar_New";
        if (_humanAnimator != null) _oldCulling = _humanAnimator.cullingMode;

        // The model is parented beside the human geometry, or under the player when the geometry
        // has no parent, so it moves with the character.
        Transform parent = _movement.characterGeometry.transform.parent ??   player.transform;
        _fox = true;
        _visual = WolfVisual.Create(parent, _fox);
        _visual.SetColors(FoxCustomization.For(player));
        _hitbox = new FoxHitbox(player, _visual, _movement.characterGeometry.transform, _movement);
        _rest = _fox ? new FoxRestAnimation(_visual.Length) : null;
        // The model starts facing the same way as its parent, so it does not spin on the first
        // frame.
        _facing = parent.rotation;

        // The avatar's own animator still drives resources/Equipment.
        if (_humanAnimator != null) _humanAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Per-attachment tracking is reset. Setting _nextRendererScan to 0 makes the first
        // LateUpdate rescan human renderers at once.
        _lastPosition = player.transform.position;
        _speed = 0f;
        _lastGait = null;
        _wasDead = player.IsDead;
        _nextRendererScan = 0f;

        _melee = player.GetComponent<MeleeManager>();
        // The local player needs a MeleeManager; without one Attach throws and nothing is
        // subscribed. A remote player may have none.
        if (_melee == null && !_remote)
            throw new InvalidOperationException("Local player has no MeleeManager for bite synchronization.");
        // Errors inside OnSwing go to Fail, which turns the feature off, instead of propagating
        // into the game's event.
        _swingCallback = (Action<MeleeManager.MeleeWeapon>)delegate
        {
            try { OnSwing(); }
            catch (Exception error) { Fail(error); }
        };
        // Only the local player reacts to swings; remote attacks arrive as network clips.
        if (!_remote) _melee.OnBeginDamageSwing += _swingCallback;
        if (_fox && !_remote)
        {
            // Trigger gets a flag that is true while hidden, detached or dead. When Trigger
            // returns true, any running preview is cancelled.
            _damageCallback = (Action<DamageData>)delegate(DamageData? data)
            {
                try
                {
                    if (data != null && _damage.Trigger(data.result,
                        _suspended || _player == null || _player.IsDead))
                        _previewIndex = -1;
                }
                catch (Exception error) { Fail(error); }
            };
            _player.OnTakeDamage += _damageCallback;
        }
        // Voice and footsteps are ticked once right away with the current hidden state, before the
        // first LateUpdate.
        _voice.Tick(player, _movement.IsRaven || player.IsGhost);
        _footsteps.Tick(player, _movement.IsRaven || player.IsGhost);
        HideHuman();
        Plugin.Logger.LogInfo("Fox attached to " + (_remote ? "remote player " : "local player ") + player.name + "; original controller, animator, colliders, interaction and inventory remain active.");
    }


    /// <summary>
    /// Turns a native action signal into a clip. Pickup is routed first because it has its own
    /// checks. Build and skin signals are ignored here because LateUpdate reads those states from
    /// the animator. Equip, attack, harvest and soil clips play as one-shots, and dig or craft
    /// signals become a work loop when a gather or craft context exists.
    /// </summary>
    internal void NativeAction(GameObject owner, string clip)
    {
        if (clip == "fox_pickup") { Pickup(owner); return; }
        if (!_fox || _visual == null || _suspended || _player == null ||
            _player.IsDead || owner == null) return;
        if (!OwnsAction(owner)) return;
        if (FoxBuildAnimation.IsBuild(clip) || FoxSkinAnimation.IsSkin(clip)) return;
        // The one-shot branch clears work, pickup, consume and rest state. It sets _biteUntil to
        // now plus the clip length, so LateUpdate leaves the clip running to its end.
        if (clip == "fox_equip" || clip == "wolf_attack1" ||
            FoxHarvestAnimation.IsHarvest(clip) || FoxSoilAnimation.IsSoil(clip))
        {
            _workUntil = 0f;
            _workClip = null;
            _quickPickup = false;
            _previewIndex = -1;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
            _visual.Select(clip, true);
            _biteUntil = Time.time + _visual.Length(clip);
            return;
        }
        // For a work loop _biteUntil is cleared, and _nextWorkCheck is set to 0 so LateUpdate
        // re-evaluates the active work on the next frame.
        if (clip == "fox_dig" || FoxCraftAnimation.IsCraft(clip))
        {
            string? work = FoxWorkAnimation.Gathering(_player, _gathering) ??
                FoxWorkAnimation.Crafting(_player);
            if (work != null)
            {
                _workUntil = 0f;
                _workClip = work;
                _biteUntil = 0f;
                _nextWorkCheck = 0f;
                _previewIndex = -1;
                _pickup.Reset();
                _consume.Reset();
                _rest?.Reset();
                _visual.Select(work, false);
                return;
            }
        }
        // A dig signal during skinning is ignored.
        if (clip == "fox_dig" && FoxWorkAnimation.Skinning(_player)) return;
        // Only fox_dig gets this far. It is dropped during a quick pickup, and during impact
        // harvest, whose motion LateUpdate reads from the animator instead.
        if (clip != "fox_dig" || _quickPickup || FoxWorkAnimation.ImpactHarvest(_player)) return;
        _previewIndex = -1;
        _pickup.Reset();
        _consume.Reset();
        _rest?.Reset();
        _workClip = "fox_dig";
        _biteUntil = 0f;
        _visual.Select("fox_dig", false);
    }

    /// <summary>
    /// True when the owner is the human geometry or lies under it. Otherwise it is true when the
    /// PlayerCharacter above the owner, or the character of its interaction agent, is the attached
    /// player, compared by instance id.
    /// </summary>
    private bool OwnsAction(GameObject owner)
    {
        if (owner == null || _player == null) return false;
        if (_movement?.characterGeometry != null &&
            (owner == _movement.characterGeometry ||
             owner.transform.IsChildOf(_movement.characterGeometry.transform)))
            return true;
        var actor = owner.GetComponentInParent<PlayerCharacter>() ??
            owner.GetComponent<PlayerInteractionAgent>()?.GetCharacter();
        return actor != null && actor.GetInstanceID() == _player.GetInstanceID();
    }

    /// <summary>
    /// When a gather or craft context exists, the pulse is passed to NativeAction's work-loop
    /// branch. Otherwise it opens a 1.05-second fox_dig window. The player's own GameObject passes
    /// OwnsAction because GetComponentInParent also searches the object itself.
    /// </summary>
    internal void WorkPulse(GameObject owner)
    {
        if (!_fox || _visual == null || _suspended || _player == null ||
            _player.IsDead || !OwnsAction(owner)) return;
        if (FoxWorkAnimation.Skinning(_player)) return;
        if (FoxWorkAnimation.Gathering(_player, _gathering) != null ||
            FoxWorkAnimation.Crafting(_player) != null)
        {
            NativeAction(owner, "fox_dig");
            return;
        }
        _workUntil = Time.time + 1.05f;
        NativeAction(_player.gameObject, "fox_dig");
        Plugin.Logger.LogInfo("Fox work animation: direct gather/harvest signal.");
    }

    /// <summary>
    /// The one-second prop window opens even when the visual is not a fox. A confirmed transfer
    /// clears the work window so the pickup motion is not overridden. The pickup clip is selected
    /// at once only when no one-shot is running; otherwise LateUpdate picks it up afterwards.
    /// </summary>
    internal void Pickup(GameObject owner, bool confirmedTransfer = false)
    {
        if (!CanPlaceProps || owner == null) return;
        if (!OwnsAction(owner)) return;
        _pickupPropsUntil = Time.time + 1f;
        if (!_fox) return;
        if (confirmedTransfer)
        {
            // A confirmed stack transaction outranks the held-work arbiter:
            // complete the collection motion even if a surrounding signal was
            // mistaken for chopping. Native phase owns its timing once begun.
            _quickPickup = true;
            _workUntil = 0f;
        }
        if (_pickup.Begin())
        {
            _previewIndex = -1;
            _consume.Reset();
            _rest?.Reset();
            if (Time.time >= _biteUntil) _visual.Select("fox_pickup", true);
            Plugin.Logger.LogInfo("Fox pickup animation started; confirmed transfer=" +
                confirmedTransfer);
        }
    }

    /// <summary>
    /// The shared guard for prop placement and for Dodge: a visual exists, it is not suspended, and
    /// a living player is attached.
    /// </summary>
    private bool CanPlaceProps =>
        _visual != null && !_suspended && _player != null && !_player.IsDead;

    /// <summary>
    /// Swimming rolls are ignored. When BeginDodge returns false, the dodge is not started and
    /// nothing is reset. An accepted dodge clears one-shot, work, pickup, consume and rest state
    /// and starts the scurry clip.
    /// </summary>
    internal void Dodge(GameObject owner)
    {
        if (!_fox || !CanPlaceProps || !OwnsAction(owner) || _movement.IsSwimming) return;
        if (!_traversal.BeginDodge()) return;
        _previewIndex = -1;
        _biteUntil = 0f;
        _workUntil = 0f;
        _workClip = null;
        _pickup.Reset();
        _consume.Reset();
        _rest?.Reset();
        _visual.Select("fox_scurry", true);
        Plugin.Logger.LogInfo("Fox dodge: accepted native roll -> low scurry.");
    }

    /// <summary>
    /// Only props spawned under a hand or pickup handle are tracked, so other spawned visuals are
    /// never tracked as props.
    /// </summary>
    internal void SpawnedHandProp(GameObject prop, Transform parent)
    {
        if (!CanPlaceProps || prop == null || parent == null) return;
        // Equipment also spawns weapon visuals/projectiles. Use only the
        // native pickup handles; never infer a transaction from object names.
        if (!IsPickupHandle(parent)) return;
        TrackProp(prop, AnimalPropKind.Pickup);
    }

    /// <summary>
    /// Stores the display and session only when the session's agent belongs to this player.
    /// LateUpdate tracks the two hand objects later, and only while the session is DoingAction
    /// during gather work.
    /// </summary>
    internal void CraftProps(CraftInteractionDisplay display, InteractionSession session)
    {
        var actor = session?.Agent?.TryCast<PlayerInteractionAgent>()?.GetCharacter();
        if (!CanPlaceProps || actor == null ||
            actor.GetInstanceID() != _player.GetInstanceID()) return;
        _craftDisplay = display;
        _craftSession = session;
        Plugin.Logger.LogInfo("Animal native craft display tracked.");
    }

    /// <summary>
    /// Locally, a stack prop is accepted only inside the pickup window and only from this player's
    /// equipment manager. A remote player has no local pickup window, so the prop must instead hang
    /// under a pickup handle.
    /// </summary>
    internal void StackProp(EquipmentManager owner, GameObject prop)
    {
        if (!CanPlaceProps ||
            (!_remote && Time.time >= _pickupPropsUntil) || owner == null ||
            _equipment == null || owner.GetInstanceID() != _equipment.GetInstanceID())
            return;
        if (_remote && !IsPickupHandle(prop?.transform.parent)) return;
        TrackProp(prop, AnimalPropKind.Pickup);
    }

    /// <summary>
    /// The slot's handle must lie under this player's geometry. Locally the pickup window must be
    /// open; for a remote player the handle must be a pickup handle.
    /// </summary>
    internal void SlotProp(ItemPrefabStackSlot slot, GameObject prop)
    {
        if (!CanPlaceProps ||
            (!_remote && Time.time >= _pickupPropsUntil) || slot == null ||
            slot.handle == null || prop == null) return;
        if (_movement?.characterGeometry == null ||
            !slot.handle.IsChildOf(_movement.characterGeometry.transform)) return;
        if (_remote && !IsPickupHandle(slot.handle)) return;
        TrackProp(prop, AnimalPropKind.Pickup);
    }

    /// <summary>
    /// Records each renderer's original state once and does not change anything yet. If a renderer
    /// is already in _hidden, its first recorded values are kept, so later calls cannot overwrite
    /// the original state.
    /// </summary>
    private void RememberPropVisibility(GameObject prop)
    {
        if (prop == null) return;
        foreach (var renderer in prop.GetComponentsInChildren<UnityEngine.Renderer>(true))
        {
            var rendererId = renderer.GetInstanceID();
            if (_hidden.ContainsKey(rendererId)) continue;
            var skin = renderer.TryCast<SkinnedMeshRenderer>();
            _hidden[rendererId] = new HiddenRenderer
            {
                Renderer = renderer,
                ForcedOff = renderer.forceRenderingOff,
                Skin = skin,
                Offscreen = skin != null && skin.updateWhenOffscreen
            };
        }
    }

    /// <summary>
    /// Objects that the carry visuals already manage are skipped, so the same object is never
    /// driven by both.
    /// </summary>
    private void TrackProp(GameObject prop, AnimalPropKind kind)
    {
        if (_carry.Contains(prop)) return;
        RememberPropVisibility(prop);
        _props.Add(prop, kind);
    }

    /// <summary>
    /// Restores only renderers that are outside the human geometry, or all of them when there is no
    /// geometry. Renderers still on the body stay in _hidden, where LateUpdate keeps forcing them
    /// off. The carry visuals call this when they let an object go.
    /// </summary>
    private void ReleaseCarryVisibility(GameObject prop)
    {
        var geometryRoot = _movement?.characterGeometry?.transform;
        foreach (var renderer in prop.GetComponentsInChildren<UnityEngine.Renderer>(true))
            if ((geometryRoot == null ||
                    !renderer.transform.IsChildOf(geometryRoot)) &&
                _hidden.TryGetValue(renderer.GetInstanceID(), out var hidden))
            {
            renderer.forceRenderingOff = hidden.ForcedOff;
            if (hidden.Skin != null) hidden.Skin.updateWhenOffscreen = hidden.Offscreen;
            _hidden.Remove(renderer.GetInstanceID());
        }
    }

    /// <summary>
    /// A display is accepted when it uses this player's equipment manager or its object belongs to
    /// the player. Only a change of display is logged.
    /// </summary>
    internal void ConsumptionDisplay(ConsumableDisplayer display)
    {
        if (!CanPlaceProps || display == null) return;
        if (!(display.equipmentManager != null && _equipment != null &&
              display.equipmentManager.GetInstanceID() == _equipment.GetInstanceID()) &&
            !OwnsAction(display.gameObject)) return;
        if (_foodDisplay != display) Plugin.Logger.LogInfo("Animal native consumable display tracked.");
        _foodDisplay = display;
    }

    /// <summary>
    /// Closing the pickup prop window keeps the item being eaten from being tracked as a pickup
    /// prop. The consume animation starts and any pickup is reset.
    /// </summary>
    internal void Consume(GameObject owner, string clip, float duration)
    {
        if (!_fox || _visual == null || _suspended || _player == null ||
            _player.IsDead || owner == null) return;
        if (!OwnsAction(owner)) return;
        _pickupPropsUntil = 0f;
        _previewIndex = -1;
        _rest?.Reset();
        _consume.Begin(clip, duration);
        _pickup.Reset();
    }

    /// <summary>
    /// When the animator is already in a smith, impact-harvest, soil, build or skin state, the
    /// swing belongs to that state and LateUpdate plays it, so no bite starts. An active work loop
    /// takes over the swing next, then combat coverage states. Only if none of these apply does the
    /// bite one-shot play.
    /// </summary>
    private void OnSwing()
    {
        if (_visual == null || _suspended || _player == null || _player.IsDead) return;
        _previewIndex = -1;
        _consume.Reset();
        _pickup.Reset();
        _quickPickup = false;
        _rest?.Reset();
        // The heading snaps to the character's rotation so the bite points where the character
        // faces.
        _facing = _visual.Root.transform.parent.rotation;
        if (_fox && (FoxNativeSmith.Read(_humanAnimator, false, false, out _, out _) ||
            (FoxNativeHarvest.Read(_humanAnimator, out _, out _) &&
                FoxWorkAnimation.ImpactHarvest(_player)) ||
            FoxNativeSoil.Read(_humanAnimator, _alternateSoil, out _, out _) ||
            FoxNativeBuild.Read(_humanAnimator, false, _alternateSoil, out _, out _) ||
            FoxNativeSkin.Read(_humanAnimator, false, false,
                FoxWorkAnimation.Skinning(_player), out _, out _)))
        {
            _workUntil = 0f;
            _workClip = null;
            _biteUntil = 0f;
            return;
        }
        else if (_fox)
        {
            var work = FoxWorkAnimation.Active(_player, _gathering);
            // Outside impact harvest, a swing inside the work window, or while a gather clip is
            // active, continues the work loop instead of biting.
            if (!FoxWorkAnimation.ImpactHarvest(_player) &&
                (Time.time < _workUntil || FoxGatherAnimation.IsWork(work)))
            {
                _workClip = work ?? "fox_dig";
                _biteUntil = 0f;
                _visual.Select(_workClip, false);
                return;
            }
        }
        // Combat states covered by the animator are played by LateUpdate's coverage path, so the
        // bite timer is cleared and no bite is selected.
        if (_fox && FoxNativeCoverage.Read(_humanAnimator, 0f, out var original, out _, out _) &&
            FoxCoverageAnimation.IsCombat(original))
        {
            _biteUntil = 0f;
            return;
        }
        _visual.Select("wolf_attack1", true);
        _biteUntil = Time.time + _visual.Length("wolf_attack1");
    }


    /// <summary>
    /// Runs every frame while a model exists. Order: handle hide/show changes, re-hide human
    /// renderers, measure speed, resolve covered native states by priority, update traversal,
    /// props, pickup, consume, rest and emote, choose one clip, then apply heading, damage overlay
    /// and item placement. Remote players branch off after the renderer pass.
    /// </summary>
    internal void LateUpdate()
    {
        if (_visual?.Root == null || _player == null || _movement == null) return;
        if (!_player.gameObject.activeInHierarchy)
        {
            Detach();
            return;
        }
        // Raven or ghost form hides the animal. Only a change of this state runs the block below.
        bool hidden = _movement.IsRaven || _player.IsGhost;
        // Hiding tears down hitbox, name tag, timers and props and shows the human again; showing
        // hides the human once more. _lastPosition is reset so the distance moved while hidden
        // does not show up as a speed spike.
        if (hidden != _suspended)
        {
            _suspended = hidden;
            _visual.Root.SetActive(!hidden);
            if (hidden)
            {
                _hitbox?.Dispose();
                if (!_remote) FoxCamera.Reset();
                _nameTag.Dispose();
                _remotePickupWindow.Reset();
                _traversal.Reset();
                _rest?.Reset();
                _damage.Reset();
                _consume.Reset();
                _pickup.Reset();
                _held.Release(false);
                _food.Release(false);
                _props.Release();
                _carry.Release(ReleaseCarryVisibility);
                _pickupPropsUntil = 0f;
                _quickPickup = false;
                _workUntil = 0f;
                RestoreHuman();
            }
            else HideHuman();
            _lastPosition = _player.transform.position;
        }
        // Voice and footsteps tick even while hidden; they receive the hidden flag.
        _voice.Tick(_player, hidden);
        _footsteps.Tick(_player, hidden);
        if (hidden) return;
        // Human renderers are re-collected every half second so ones spawned later are also
        // hidden.
        if (Time.unscaledTime >= _nextRendererScan)
        {
            _nextRendererScan = Time.unscaledTime + 0.5f;
            HideHuman();
        }
        _releasedRenderers.Clear();
        foreach (var item in _hidden)
        {
            var state = item.Value;
            // Entries whose renderer was destroyed are dropped.
            if (state.Renderer == null) { _releasedRenderers.Add(item.Key); continue; }
            // Name tag renderers always get their original state back and stop being managed.
            if (FoxNameTag.Owns(_player, state.Renderer))
            {
                state.Renderer.forceRenderingOff = state.ForcedOff;
                if (state.Skin != null) state.Skin.updateWhenOffscreen = state.Offscreen;
                _releasedRenderers.Add(item.Key); continue;
            }
            // Held in the hand or worn on the back are transient props, not
            // resident human silhouettes, and therefore follow the animal.
            var stillCarried = _held.Owns(state.Renderer) || _food.Owns(state.Renderer) ||
                _props.Owns(state.Renderer);
            // Renderers that have left the body, or that HideHuman keeps visible with HideEquipment
            // off, and are no longer carried get their original state back. Everything else is
            // forced off again each frame, because the game may turn them back on.
            if (!stillCarried &&
                (_movement.characterGeometry == null ||
                 !state.Renderer.transform.IsChildOf(_movement.characterGeometry.transform) ||
                 (!Plugin.HideEquipment.Value && state.Skin == null)) &&
                !_carry.Owns(state.Renderer))
            {
                state.Renderer.forceRenderingOff = state.ForcedOff;
                if (state.Skin != null) state.Skin.updateWhenOffscreen = state.Offscreen;
                _releasedRenderers.Add(item.Key);
            }
            else state.Renderer.forceRenderingOff = true;
        }
        foreach (var key in _releasedRenderers) _hidden.Remove(key);
        // The human animator is forced to AlwaysAnimate every frame because the native readers and
        // the items held on it depend on it animating.
        if (_humanAnimator != null) _humanAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        float dt = Time.deltaTime;
        // A paused or invalid frame skips everything below, which also avoids dividing by zero.
        if (dt <= 0f || !float.IsFinite(dt)) return;
        if (_remote) { RemoteLateUpdate(dt); return; }
        var position = _player.transform.position;
        var delta = position - _lastPosition;
        _lastPosition = position;
        var horizontal = new Vector2(delta.x, delta.z);
        // Example: 0.05 units of horizontal travel in a 1/60-second frame gives 3 units per
        // second.
        float speed = horizontal.magnitude / dt;
        if (!float.IsFinite(speed)) return;
        // At 60 fps the lerp factor is about 0.167, so the smoothed value closes one sixth of the
        // gap each frame. Raw speed above 12 counts as 12.
        _speed = Mathf.Lerp(_speed, Mathf.Min(speed, 12f), Mathf.Clamp01(dt * 10f));
        if (speed > 0.2f) _previewIndex = -1;
        bool dead = _player.IsDead;
        string? coveredClip = null;
        float coveredPhase = 0f;
        string? nativeClip = null;
        float nativePhase = 0f;
        int nativeState = -1;
        // Native coverage is read here for every living frame, but it is only applied after the
        // dedicated readers below.
        if (_fox && !dead) FoxNativeCoverage.Read(_humanAnimator, speed, out nativeClip,
                out nativePhase, out nativeState);
        // Dedicated readers are tried in fixed order: ritual, fire, smith, skin, impact harvest,
        // soil, build. The first match becomes coveredClip, and every one clears one-shot, work,
        // pickup, consume and rest state.
        if (_fox && !dead && FoxNativeRitual.Read(_humanAnimator, _player,
                out var ritualClip, out var ritualPhase) &&
            FoxRitualAnimation.CanPlay(ritualClip, speed))
        {
            coveredClip = ritualClip;
            coveredPhase = ritualPhase;
            if (ritualClip == "fox_ritual_boon" && _visual.ClipName != ritualClip)
                Plugin.Logger.LogInfo($"Fox player boon playback from start: nativePhase={ritualPhase:F3}, speed={speed:F3}.");
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        if (_fox && !dead && coveredClip == null && FoxFireAnimation.CanPlay(speed) &&
            FoxNativeFire.Read(_humanAnimator, out var fireClip))
        {
            coveredClip = fireClip;
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        if (_fox && !dead && coveredClip == null && FoxNativeSmith.Read(_humanAnimator, false, false, out coveredClip, out coveredPhase))
        {
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        if (_fox && !dead && coveredClip == null && FoxNativeSkin.Read(_humanAnimator, false, false,
            FoxWorkAnimation.Skinning(_player), out coveredClip, out coveredPhase))
        {
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        if (_fox && !dead && coveredClip == null &&
            FoxNativeHarvest.Read(_humanAnimator, out coveredClip, out coveredPhase))
        {
            // A harvest state that is not impact harvest is not covered here and falls through to
            // the work loop.
            if (!FoxWorkAnimation.ImpactHarvest(_player)) coveredClip = null;
            else
            {
                _previewIndex = -1;
                _biteUntil = 0f;
                _workUntil = 0f;
                _workClip = null;
                _pickup.Reset();
                _consume.Reset();
                _rest?.Reset();
            }
        }
        if (_fox && !dead && coveredClip == null &&
            FoxNativeSoil.Read(_humanAnimator, _alternateSoil,
                out coveredClip, out coveredPhase))
        {
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        if (_fox && !dead && coveredClip == null &&
            FoxNativeBuild.Read(_humanAnimator, false, _alternateSoil,
                out coveredClip, out coveredPhase))
        {
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        // The heal clip is dropped while the player is resting.
        if (_fox && nativeClip == "fox_heal" && FoxTreatmentContext.PlayerResting(_player))
            nativeClip = null;
        // A native coverage state of 250 or more wins when nothing else was covered, and 300 or
        // more wins even over a dedicated reader. Example: state 260 with smith covered keeps
        // smith; state 310 replaces it.
        if (nativeClip != null && nativeState >= 250 &&
            (coveredClip == null || nativeState >= 300))
        {
            coveredClip = nativeClip;
            coveredPhase = nativePhase;
            _previewIndex = -1;
            _biteUntil = 0f;
            _workUntil = 0f;
            _workClip = null;
            _pickup.Reset();
            _consume.Reset();
            _rest?.Reset();
        }
        // The active work is re-read at most every 0.12 seconds. Inside the _workUntil window, and
        // outside impact harvest, a missing result still plays fox_dig.
        if (_fox && coveredClip == null)
        {
            if (Time.time >= _nextWorkCheck)
            {
                _nextWorkCheck = Time.time + 0.12f;
                var previousWork = _workClip;
                _workClip = FoxWorkAnimation.Active(_player, _gathering);
                if (_workClip == null && Time.time < _workUntil &&
                    !FoxWorkAnimation.ImpactHarvest(_player)) _workClip = "fox_dig";
                if (_workClip != previousWork)
                    Plugin.Logger.LogInfo("Fox work animation: " + (_workClip ?? "finished"));
                if (_workClip != null) _previewIndex = -1;
            }
        }
        float nativeDodge = 0f;
        int nativeDodgeState = 0;
        // Calls Dodge only on the frame the native dodge begins.
        bool nativeDodging = _fox && !dead &&
            FoxNativeDodge.Read(_humanAnimator, out nativeDodge, out nativeDodgeState);
        if (nativeDodging && !_nativeDodging)
        {
            Dodge(_movement.characterGeometry);
            Plugin.Logger.LogInfo($"Fox native dodge state: {nativeDodgeState}; phase={nativeDodge:F3}.");
        }
        _nativeDodging = nativeDodging;
        // Traversal is suppressed while dead, swimming or climbing, except that a dodge during
        // climbing still counts.
        var traversal = _fox ? _traversal.Tick(_movement.isGrounded,
            _movement.GetVelocityY(), dt,
            dead || _movement.IsSwimming || (_movement.IsClimbing && !nativeDodging),
            nativeDodging) : null;
        if (traversal != _lastTraversal)
        {
            if (traversal != null || _lastTraversal != null)
                Plugin.Logger.LogInfo("Fox traversal visual: " + (traversal ?? "finished"));
            _lastTraversal = traversal;
        }
        // Death releases every held, food, prop and carried item and closes the pickup window.
        if (dead) { _held.Release(false); _food.Release(false); _props.Release(); _carry.Release(ReleaseCarryVisibility); _pickupPropsUntil = 0f; }
        else
        {
            if (_equipment == null) _equipment = FoxCoop.Agent(_player)?.GetEquipmentManager();
            _carry.Refresh(_player, _movement.characterGeometry, _equipment, _visual,
                _props.Exclude, ReleaseCarryVisibility);
            // Shown equipment that the carry visuals already own is treated as nothing shown.
            var activeEquipment = _equipment?.GetCurrentlyShownObject();
            if (_carry.Contains(activeEquipment)) activeEquipment = null;
            // When the shown object changes, a one-second hold timer starts and the object is kept
            // out of the prop set. A pickup clip is triggered when the held item accepts the new
            // object, unless the player is consuming or gathering.
            if (activeEquipment != _lastTemporary)
            {
                _lastTemporary = activeEquipment;
                _temporaryUntil = Time.time + 1f;
                if (activeEquipment != null)
                {
                    _props.Exclude(activeEquipment);
                    RememberPropVisibility(activeEquipment);
                }
                if (_held.Observe(activeEquipment) && _fox && !_consume.Active && !FoxGatherAnimation.IsWork(_workClip))
                    Pickup(_player.gameObject);
            }
            // After the one-second hold, Release is called on every frame, with the HideEquipment
            // setting passed in.
            if (Time.time >= _temporaryUntil)
                _held.Release(Plugin.HideEquipment.Value);
        }
        // The pickup animation is interrupted by a scurry, an active one-shot, leaving the ground,
        // swimming, climbing or death; speed, quick pickup and gather work are also passed in.
        bool nativePickup = _pickup.Tick(dt, FoxPickupAnimation.ShouldInterrupt(
            _quickPickup, speed,
            FoxGatherAnimation.IsWork(_workClip),
            dead || traversal == "fox_scurry" || Time.time < _biteUntil ||
                !_movement.isGrounded || _movement.IsSwimming || _movement.IsClimbing));
        if (!nativePickup) _quickPickup = false;
        // Consume stops on movement above 0.2, a one-shot, leaving the ground, swimming, climbing,
        // gather work or death, and returns the clip to play or null.
        string? nativeConsume = _consume.Tick(dt, dead || speed > 0.2f || Time.time < _biteUntil ||
            !_movement.isGrounded || _movement.IsSwimming || _movement.IsClimbing ||
            FoxGatherAnimation.IsWork(_workClip));
        string? rest = null;
        // Any activity resets the rest sequence, except rest work clips, which may play while
        // airborne. Otherwise the sequence advances using the current work clip.
        if (_rest != null)
        {
            if (dead || _previewIndex >= 0 || speed > 0.2f || Time.time < _biteUntil ||
                (!_movement.isGrounded && !FoxRestAnimation.IsRest(_workClip)) ||
                _movement.IsSwimming || _movement.IsClimbing ||
                (_workClip != null && !FoxRestAnimation.IsRest(_workClip)))
                _rest.Reset();
            else rest = _rest.Tick(_workClip, dt);
        }
        float nativeEmotePhase = 0.0f;
        // Emotes are read only when the player is still and not swimming or climbing, with no work
        // (fox_sit excepted) and no damage reaction running.
        string? emote = !dead && speed <= 0.2f && !_movement.IsSwimming && !_movement.IsClimbing &&
            (_workClip == null || _workClip == "fox_sit") && !_damage.Active
            ? FoxNativeEmotes.Read(_humanAnimator, out nativeEmotePhase) : null;
        if (emote != _lastEmote)
        {
            Plugin.Logger.LogInfo("Fox native emote: " + (emote ?? "finished"));
            _lastEmote = emote;
        }
        _visual.ChairPose = !dead && FoxNativeChair.Read(_humanAnimator);
        bool emoteOverridesMovement = false;
        bool effortOverridesMovement = false;
        // Priority: death, scurry, covered effort (unless a non-combat effort meets a traversal),
        // running one-shot (left alone), preview, airborne traversal other than landing, chair
        // consume, rest when no emote, consume, pickup, emote, work loop below smoothed speed 1.2,
        // native coverage fallback, landing traversal, then gait. Death restarts its clip only on
        // the frame the player dies.
        if (dead)
        {
            if (!_wasDead) _visual.Select("wolf_death", true);
            else _visual.Select("wolf_death", false);
        }
        else if (traversal == "fox_scurry")
            _visual.Select(traversal, false);
        else
        {
            // Resource/combat work is a deliberate action, not ordinary
            // locomotion. Sprint still wins so the player can leave intentionally.
            if (coveredClip != null && (traversal == null || FoxCoverageAnimation.IsCombat(coveredClip)))
            {
                _visual.Select(coveredClip, false);
                effortOverridesMovement = true;
            }
            else if (Time.time < _biteUntil) { }
            else if (_fox && _previewIndex >= 0) _visual.Select(AllFoxPreviews[_previewIndex], false);
            else if (traversal != null && traversal != "fox_jump_land") _visual.Select(traversal, false);
            else if (_visual.ChairPose && nativeConsume != null) _visual.Select(nativeConsume, false);
            else if (rest != null && emote == null) _visual.Select(rest, false);
            else if (_fox && nativeConsume != null) _visual.Select(nativeConsume, false);
            else if (_fox && nativePickup) _visual.Select("fox_pickup", false);
            else if (emote != null)
            {
                _visual.Select(emote, false);
                emoteOverridesMovement = true;
            }
            else if (_fox && _workClip != null && !FoxRestAnimation.IsRest(_workClip) && _speed < 1.2f)
                _visual.Select(_workClip, false);
            // Coverage states below 250 never become coveredClip; they are the fallback here.
            else if ((coveredClip ?? nativeClip) != null)
            {
                // States below 250 end up here. Their native clip and phase are used, and the clip
                // follows the native phase when coverage allows it.
                if (coveredClip == null) { coveredClip = nativeClip; coveredPhase = nativePhase; }
                _visual.Select(coveredClip, false);
                if (FoxCoverageAnimation.FollowsNativePhase(coveredClip))
                    _visual.FollowNativePhase(coveredPhase);
            }
            else if (traversal != null) _visual.Select(traversal, false);
            else if (!_fox && !_movement.isGrounded && !_movement.IsSwimming && !_movement.IsClimbing)
                _visual.Select("wolf_dodge", false);
            else
            {
                float sprintMultiplier = _movement.GetCurrentSprint();
                bool crouched = _movement.IsCrouched;
                bool canSprint = _movement.GetCanSprint();
                // Native sprint is authoritative: walk/trot pinning and
                // stamina depletion must not be replaced by speed alone.
                string gait = WolfGait.Select(_speed, crouched, canSprint,
                    sprintMultiplier);
                _visual.Select(gait, false);
                // Logs only when the gait changes and gait logging is enabled.
                if (gait != _lastGait && Plugin.LogGaitChanges.Value)
                    Plugin.Logger.LogInfo(
                        $"Fox gait: {gait}; speed={_speed:F2}, crouched={crouched}, canSprint={canSprint}, sprintMultiplier={sprintMultiplier:F3}.");
                _lastGait = gait;
            }
        }
        _wasDead = dead;
        // A native dodge may start as callback-ready and become ACTIVE several
        // frames later. Resolve this by native state, not repeated callbacks.
        if (nativeDodging && traversal == "fox_scurry") _visual.FollowNativePhase(nativeDodge);
        // An emote follows the native emote phase so it stays in time with the human animation.
        if (emoteOverridesMovement) _visual.FollowNativePhase(nativeEmotePhase);
        // Covered effort follows the native phase only when the ritual, fire and coverage checks
        // all allow it.
        if (effortOverridesMovement && coveredClip != null &&
            FoxRitualAnimation.FollowsNativePhase(coveredClip) &&
            FoxFireAnimation.FollowsNativePhase(coveredClip) &&
            FoxCoverageAnimation.FollowsNativePhase(coveredClip))
            _visual.FollowNativePhase(coveredPhase);
        // The step is capped at 0.1 seconds so a long frame cannot jump the clip far ahead.
        _visual.Tick(Math.Min(dt, 0.1f), 1f);
        if (dead) _damage.Reset();
        // The damage overlay is skipped when the clip is itself a reaction, and it is weaker
        // (0.65) while a one-shot runs.
        if (_fox && _damage.Active)
        {
            _damage.Tick(dt);
            if (!FoxCoverageAnimation.IsReaction(_visual.ClipName))
                _visual.ApplyDamage(_damage.Elapsed,
                    Time.time < _biteUntil ? 0.65f : 1f);
        }
        if (_fox)
        {
            // While moving faster than 0.2 outside a bite or climb, the model turns toward the
            // direction of travel. During effort, work or climbing it turns back to the
            // character's rotation; otherwise it keeps its heading. At 720 degrees per second a
            // 90-degree turn takes 0.125 seconds.
            if (!dead && Time.time >= _biteUntil && speed > 0.2f &&
                !_movement.IsClimbing)
            {
                var target = Quaternion.LookRotation(new Vector3(delta.x, 0f, delta.z), Vector3.up);
                _facing = Quaternion.RotateTowards(_facing, target, dt * 720f);
            }
            else if (effortOverridesMovement || _workClip != null || _movement.IsClimbing)
                _facing = Quaternion.RotateTowards(_facing,
                    _visual.Root.transform.parent.rotation, dt * 720f);
            // The configured turn offset is added after smoothing, so _facing itself never
            // includes it.
            _visual.Root.transform.rotation = _facing * Quaternion.Euler(0f, Plugin.TurnOffset.Value, 0f);
            _visual.ApplyWorkPlacement(dt);
            _nameTag.Tick(_player, _visual.ItemSocket(false));
            _hitbox?.Tick(false);
        }

        if (!dead)
        {
            // Gather work means a dig or craft loop with no pickup running. It moves the held item
            // to the work socket with a 90-degree turn instead of 180.
            bool gatherWork = _fox && (_workClip == "fox_dig" ||
                FoxCraftAnimation.IsCraft(_workClip)) && !nativePickup;
            if (gatherWork && _craftDisplay != null && _craftSession?.SessionState == InteractionSessionState.DoingAction)
            {
                TrackProp(_craftDisplay._leftHandDisplayObj, AnimalPropKind.Craft);
                TrackProp(_craftDisplay._rightHandDisplayObj, AnimalPropKind.Craft);
            }

            // A displayed food item is kept out of the prop set, and its original visibility is
            // recorded before it is placed on the socket.
            var food = _foodDisplay != null && _foodDisplay.IsShowingItem
                ? _foodDisplay._displayObject : null;
            if (food != null)
            {
                _props.Exclude(food);
                RememberPropVisibility(food);
            }
            _food.Observe(food);
            _held.Place(_visual.ItemSocket(gatherWork), gatherWork ? 90f : 180f);
            _props.Place(_visual, gatherWork);
            _food.Place(_visual.ItemSocket(false), 90f);
            _carry.Place(_visual);
        }
    }

    /// <summary>
    /// Builds the state sent for this player. Visible requires a live model attached to that same
    /// player that is not suspended or failed. Yaw is read from the model root, so it already
    /// includes the turn offset, and it is 0 when not visible.
    /// </summary>
    internal FoxNetState Snapshot(PlayerCharacter player, int owner, uint objectId,
        uint sequence)
    {
        var palette = FoxCustomization.For(player);
        bool visible = _visual?.Root != null && _player == player &&
            !_suspended && !_failed;
        return new FoxNetState(owner, objectId, sequence, WolfSelection.IsFox(player),
            visible, (byte)palette.Coat, (byte)palette.Eye,
            FoxCoopProtocol.ClipId(_visual?.ClipName), _visual?.Animation ?? 0,
            _visual?.PlaybackTime ?? 0f, visible ? _visual.Root.transform.eulerAngles.y : 0f,
            _damage.Elapsed);
    }

    /// <summary>
    /// Plays received state instead of reading the animator: the palette, the clip restarted only
    /// when the Animation counter changes, the playback time advanced by network delay, and the
    /// damage overlay. Prop handling follows the same pattern as local play, except that pickup
    /// props are found by scanning.
    /// </summary>
    private void RemoteLateUpdate(float dt)
    {
        if (!FoxCoop.TryState(_player, out var state, out var delay)) return;
        _visual.SetColors(new FoxPalette(state.Coat, state.Eye));
        // state.Clip is an index into the shared clip table, and ClipId on the sending side
        // produces it.
        var clip = FoxCoopProtocol.Clips[state.Clip];
        _visual.Select(clip, _remoteAnimation != state.Animation);
        _remoteAnimation = state.Animation;
        // The delay added is capped at 0.3 seconds. Example: time 1.2 with a 0.5-second delay
        // follows 1.5.
        _visual.FollowNetworkTime(state.Time + Mathf.Min(delay, 0.3f));
        _visual.Tick(Mathf.Min(dt, 0.1f), 1f);
        if (state.Hit + delay < FoxDamageReaction.Duration && !_player.IsDead &&
            !FoxCoverageAnimation.IsReaction(clip))
            _visual.ApplyDamage(state.Hit + delay,
                clip == "wolf_attack1" ? 0.65f : 1f);
        // No turn offset is added here, because the sent yaw was read after the sender had applied
        // its own.
        _facing = Quaternion.RotateTowards(_facing, Quaternion.Euler(0f, state.Yaw, 0f), 720f * dt);
        _visual.Root.transform.rotation = _facing;
        _visual.ApplyWorkPlacement(dt);
        _nameTag.Tick(_player, _visual.ItemSocket(false));
        _hitbox?.Tick(false);
        if (_player.IsDead) { _held.Release(false); _food.Release(false); _props.Release(); _carry.Release(ReleaseCarryVisibility); return; }
        if (_equipment == null) _equipment = FoxCoop.Agent(_player)?.GetEquipmentManager();
        _carry.Refresh(_player, _movement.characterGeometry, _equipment, _visual,
            _props.Exclude, ReleaseCarryVisibility);
        // The pickup window observes the remote pickup clip and timing; when it returns true, slot
        // displays are scanned.
        if (_remotePickupWindow.Observe(clip == "fox_pickup", state.Animation,
            state.Time, delay, Time.time)) DiscoverRemotePickupDisplays();
        bool gatherWork = clip == "fox_dig" || FoxCraftAnimation.IsCraft(clip);
        if (gatherWork && _craftDisplay != null && _craftSession?.SessionState == InteractionSessionState.DoingAction)
        {
            TrackProp(_craftDisplay._leftHandDisplayObj, AnimalPropKind.Craft);
            TrackProp(_craftDisplay._rightHandDisplayObj, AnimalPropKind.Craft);
        }
        var activeEquipment = _equipment?.GetCurrentlyShownObject();
        if (_carry.Contains(activeEquipment)) activeEquipment = null;
        if (activeEquipment != _lastTemporary)
        {
            _lastTemporary = activeEquipment;
            _temporaryUntil = Time.time + 1f;
            if (activeEquipment != null)
            {
                _props.Exclude(activeEquipment);
                RememberPropVisibility(activeEquipment);
            }
            _held.Observe(activeEquipment);
        }
        if (Time.time >= _temporaryUntil) _held.Release(Plugin.HideEquipment.Value);
        var food = _foodDisplay != null && _foodDisplay.IsShowingItem
            ? _foodDisplay._displayObject : null;
        if (food != null)
        {
            _props.Exclude(food);
            RememberPropVisibility(food);
        }
        _food.Observe(food);
        _held.Place(_visual.ItemSocket(gatherWork), gatherWork ? 90f : 180f);
        _food.Place(_visual.ItemSocket(false), 90f);
        _props.Place(_visual, gatherWork);
        _carry.Place(_visual);
    }

    /// <summary>
    /// Rescans slot components at most every 0.25 seconds. The HashSet drops duplicates, since the
    /// geometry may lie under the player object. It tracks active, non-empty, non-equipment
    /// displays on pickup handles that the carry visuals do not already own.
    /// </summary>
    private void DiscoverRemotePickupDisplays()
    {
        if (FoxCoop.Agent(_player) == null) return;
        if (Time.unscaledTime >= _nextRemoteSlotScan)
        {
            _nextRemoteSlotScan = Time.unscaledTime + 0.25f;
            _remoteSlots.Clear();
            var scanned = new HashSet<int>();
            foreach (var root in new GameObject?[] { _player.gameObject, _movement.characterGeometry })
                if (root != null)
                    foreach (var slot in root.GetComponentsInChildren<ItemPrefabStackSlot>(true))
                        if (scanned.Add(slot.GetInstanceID())) _remoteSlots.Add(slot);
        }
        foreach (var slot in _remoteSlots)
        {
            if (slot == null || slot.handle == null || slot._instances == null ||
                !IsPickupHandle(slot.handle)) continue;
            foreach (var display in slot._instances)
            {
                if (display?.item == null || display.item.count <= 0 ||
                    display.item.TryCast<EquipmentItem>() != null ||
                    display.gameObject == null || !display.gameObject.activeInHierarchy ||
                    _carry.Contains(display.gameObject)) continue;
                TrackProp(display.gameObject, AnimalPropKind.Pickup);
            }
        }
    }

    // A local authority, owner, equipment holder, or inventory slot is
    // required. The object itself is only a transform candidate.
    private bool IsPickupHandle(Transform? handle)
    {
        if (handle == null) return false;
        // A handle counts when it is, or lies under, either grabbing hand, or an equip point
        // carrying the equipment's pickup handle id.
        var interaction = FoxCoop.Agent(_player);
        if (interaction != null && (Below(handle, interaction.grabbingHand) ||
                Below(handle, interaction.grabbingOffHand))) return true;
        if (_equipment?.pickupHandleId != null && _equipment.equipPoints != null)
            foreach (var point in _equipment.equipPoints)
                if (point != null && point.HasId(_equipment.pickupHandleId) &&
                    Below(handle, point.handle)) return true;
        return false;
    }
    /// <summary>
    /// True also when the child is the parent itself.
    /// </summary>
    private static bool Below(Transform child, Transform? parent) =>
        child != null && parent != null &&
        (child == parent || child.IsChildOf(parent));

    /// <summary>
    /// Skips name tag renderers, the model's own renderers, carried items, renderers that are
    /// neither skinned nor mesh, and non-skinned ones when HideEquipment is off. The original state
    /// comes from the carry visuals and is stored once. Skinned meshes get updateWhenOffscreen so
    /// they keep updating while not drawn.
    /// </summary>
    private void HideHuman()
    {
        if (_movement?.characterGeometry == null) return;
        foreach (var renderer in _movement.characterGeometry.GetComponentsInChildren<UnityEngine.Renderer>(true))
        {
            if (renderer == null) continue;
            if (FoxNameTag.Owns(_player, renderer)) continue;
            var visual = renderer.transform.IsChildOf(_visual.Root.transform);
            var carried = _held.Owns(renderer) || _food.Owns(renderer) ||
                _props.Owns(renderer);
            var skin = renderer.TryCast<SkinnedMeshRenderer>();
            var mesh = renderer.TryCast<MeshRenderer>();
            if (visual || carried || (skin == null && mesh == null) ||
                (!Plugin.HideEquipment.Value && skin == null)) continue;
            int id = renderer.GetInstanceID();
            if (!_hidden.ContainsKey(id))
            {
                _hidden[id] = new HiddenRenderer
                {
                    Renderer = renderer, ForcedOff = _carry.OriginalOff(renderer),
                    Skin = skin,
                    Offscreen = skin != null && skin.updateWhenOffscreen
                };
                if (skin != null) skin.updateWhenOffscreen = true;
            }
            renderer.forceRenderingOff = true;
        }
    }
    /// <summary>
    /// Puts back every recorded renderer's original state and forgets all entries, including
    /// renderers that are no longer on the body.
    /// </summary>
    private void RestoreHuman()
    {
        foreach (var item in _hidden.Values)
        {
            if (item.Renderer != null) item.Renderer.forceRenderingOff = item.ForcedOff;
            if (item.Skin != null) item.Skin.updateWhenOffscreen = item.Offscreen;
        }
        _hidden.Clear();
    }

    /// <summary>
    /// Update calls this before every Attach, even when nothing is attached. Each unsubscription
    /// sits in its own try block so a failed removal cannot stop the rest of the cleanup. Human
    /// renderers and animator culling are restored before the model is disposed.
    /// </summary>
    private void Detach()
    {
        if (!_remote) FoxCamera.Reset();
        _hitbox?.Dispose(); _hitbox = null;
        _nameTag.Dispose();
        _remotePickupWindow.Reset();
        _remoteSlots.Clear(); _nextRemoteSlotScan = 0f;
        _footsteps.Dispose(); _voice.Dispose();
        _held.Release(false); _food.Release(false); _props.Release();
        _carry.Release(ReleaseCarryVisibility);
        _foodDisplay = null; _craftDisplay = null; _craftSession = null; _pickupPropsUntil = 0f;
        _quickPickup = false; _equipment = null; _workUntil = 0f;
        _lastTemporary = null; _temporaryUntil = 0f;
        _consume.Reset();
        _traversal.Reset();
        _nativeDodging = false;
        _lastTraversal = null;
        _lastEmote = null;
        _pickup.Reset();
        if (_player != null && _damageCallback != null)
        {
            try { _player.OnTakeDamage -= _damageCallback; }
            catch { }
        }
        _damageCallback = null;
        _damage.Reset();
        if (_melee != null && _swingCallback != null)
        {
            try { _melee.OnBeginDamageSwing -= _swingCallback; }
            catch { }
        }
        _swingCallback = null; _melee = null;
        RestoreHuman();
        if (_humanAnimator != null) _humanAnimator.cullingMode = _oldCulling;
        _humanAnimator = null;
        _visual?.Dispose();
        _visual = null; _player = null; _movement = null; _suspended = false; _biteUntil = 0f; _gathering.Reset();
        _fox = false; _workClip = null; _previewIndex = -1; _nextWorkCheck = 0f; _rest = null;
    }

    /// <summary>
    /// Only the first error is handled. A local failure also sets the shared session flag. Errors
    /// during cleanup are logged and not thrown.
    /// </summary>
    internal void Fail(Exception error)
    {
        if (_failed) return;
        _failed = true;
        if (!_remote) WolfVisual.SessionFailed = true;
        _wanted = false;
        Plugin.Logger.LogError("Fox prototype disabled itself and is restoring human visuals. Setup retry is locked until game restart: " + error);
        try { Detach(); }
        catch (Exception cleanupError) { Plugin.Logger.LogError("Fox cleanup: " + cleanupError); }
    }

    public void Dispose() => Detach();

    /// <summary>
    /// Original renderer state that RememberPropVisibility and HideHuman record, and that every
    /// restore path puts back.
    /// </summary>
    private sealed class HiddenRenderer
    {
        internal UnityEngine.Renderer Renderer;
        internal bool ForcedOff;
        internal SkinnedMeshRenderer Skin;
        internal bool Offscreen;
    }
}
