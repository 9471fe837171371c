/*
 * Replaces a villager's native look with a fox model that follows the villager. It hides the
 * villager's mesh renderers and drives a WolfVisual from the villager's movement speed, its native
 * animator states, its started actions and short event pulses. It also hands carried, held, food
 * and craft props to placement helpers together with the model's item sockets. Attach subscribes
 * to melee-swing and damage events, and Tick rescans renderers and rebuilds everything when the
 * villager's geometry is swapped. Each frame, LateUpdate picks one clip, either from a recent
 * remote packet or from local native state, and then hides or restores renderers. Every renderer
 * changed is saved in _hidden, so that Dispose or a later release can restore its original flags.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SandSailorStudio.Utils;
using SSSGame;
using SSSGame.Combat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace AskaWolfPrototype
{
    internal sealed partial class FoxVillagerVisual : IDisposable
    {
        /// <summary>
        /// Supplies the coat colours, the latest remote packet, its receive time and the study
        /// session used for ritual detection.
        /// </summary>
        private readonly FoxVillagers.Entry _entry;
        private readonly Villager _v;
        /// <summary>
        /// Compared with the villager's current geometry on every Tick, and a mismatch triggers a
        /// full rebuild.
        /// </summary>
        private CharacterGeometry _geometry;
        private WolfVisual _visual;
        private FoxHitbox _hitbox;
        private Animator _animator;
        /// <summary>
        /// Culling mode saved before Attach forces AlwaysAnimate, and put back by Dispose.
        /// </summary>
        private AnimatorCullingMode _oldCulling;
        private FoxRestAnimation _rest;
        /// <summary>
        /// Native work, rest, tool work and coverage fallback are recomputed from scratch on every
        /// native observation.
        /// </summary>
        private string _nativeWork;
        private string _nativeRest;
        private bool _nativeRestEnding;
        /// <summary>
        /// True when the villager uses the female animator controller, and passed to every native
        /// reader that needs it.
        /// </summary>
        private bool _femaleHarvest;
        private float _nextPickupScan;
        private ConsumableDisplayer _foodDisplay;
        private CraftInteractionDisplay _craft;
        private InteractionSession _craftSession;
        private MeleeManager _melee;
        /// <summary>
        /// The swing and damage delegates are kept so that Dispose can unsubscribe the same
        /// instances.
        /// </summary>
        private Il2CppSystem.Action<MeleeManager.MeleeWeapon> _swing;
        private Il2CppSystem.Action<DamageData> _damage;
        private Vector3 _lastPosition;
        private Quaternion _facing;
        private float _speed;
        private float _scan;
        /// <summary>
        /// Time.time at which the current pulse clip stops taking priority.
        /// </summary>
        private float _until;
        /// <summary>
        /// The equipment display object is shown only until this time after it changes.
        /// </summary>
        private float _temporaryUntil;
        private string _pulse;
        /// <summary>
        /// Keyed by renderer instance ID, each entry holds the original forceRenderingOff and
        /// updateWhenOffscreen values, so Restore can put them back exactly.
        /// </summary>
        private readonly Dictionary<int, (Renderer Renderer, bool Off, SkinnedMeshRenderer Skinned, bool OffscreenUpdate)> _hidden = new Dictionary<int, (Renderer Renderer, bool Off, SkinnedMeshRenderer Skinned, bool OffscreenUpdate)>();
        /// <summary>
        /// Scratch list of keys to drop from _hidden after enumerating it, because removing entries
        /// during enumeration would throw.
        /// </summary>
        private readonly List<int> _released = new List<int>();
        private readonly AnimalCarryVisuals _carry = new AnimalCarryVisuals();
        private readonly AnimalPropSet _props = new AnimalPropSet();
        private readonly AnimalHeldItem _food = new AnimalHeldItem();
        private readonly AnimalHeldItem _temporary = new AnimalHeldItem();
        private readonly FoxVoice _voice = new FoxVoice();
        private readonly FoxVillagerMarkers _markers = new FoxVillagerMarkers();
        private readonly FoxFootsteps _feet = new FoxFootsteps();
        /// <summary>
        /// Given Animator.StringToHash so that it classifies states by the same hashes the animator
        /// reports.
        /// </summary>
        private readonly FoxVillagerAnimationSignals _nativeSignals = new FoxVillagerAnimationSignals(Animator.StringToHash);
        private readonly FoxRemotePickupWindow _pickupWindow = new FoxRemotePickupWindow();
        private readonly List<ItemPrefabStackSlot> _pickupSlots = new List<ItemPrefabStackSlot>();
        private readonly HashSet<string> _loggedActions = new HashSet<string>();
        private readonly FoxGatherContext _gathering = new FoxGatherContext();
        private GameObject _lastTemporary;
        /// <summary>
        /// Animation serial from the last remote packet, and a change in it restarts the selected
        /// clip.
        /// </summary>
        private uint _remoteAnimation;
        private VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession _harvestSession;
        private InteractionSession _gatherSession;
        private string _gatherWork;
        private float _nextGatherCheck;
        private IntPtr _skinMoveset;
        private bool _skinContext;
        private string _nativeToolWork;
        private string _coverageFallback;
        private float _coverageFallbackPhase;
        private float _toolPhase;
        /// <summary>
        /// End states of the native sleep and sit actions, which make resting stop at once.
        /// </summary>
        private static readonly int SleepEnd = Animator.StringToHash("Actions.Sleep.Sleep End");
        private static readonly int SitEnd = Animator.StringToHash("Actions.Sit.Sit End");

        /// <summary>
        /// If Attach throws partway through, Dispose undoes any subscriptions and overrides already
        /// made before the exception is rethrown.
        /// </summary>
        internal FoxVillagerVisual(FoxVillagers.Entry entry)
        {
            _entry = entry;
            _v = entry.Villager;
            try { Attach(); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Called from the constructor and again from Tick after a geometry swap, always after
        /// Dispose has reset the state. The model is parented to the geometry's parent, or to the
        /// villager itself when there is none.
        /// </summary>
        private void Attach()
        {
            _geometry = _v.Geometry;
            _visual = WolfVisual.Create(_geometry.transform.parent ?? _v.transform, true);
            _visual.SetColors(_entry.Colors);
            _hitbox = new FoxHitbox(_v, _visual, _geometry.transform);
            _rest = new FoxRestAnimation(_visual.Length);
            _animator = _geometry.Animator;
            _femaleHarvest = _animator?.runtimeAnimatorController?.name == "CharacterVillager_Female";
            // AlwaysAnimate keeps the native animator evaluating states even while its renderers
            // are forced off, and ObserveNativeAnimations reads those states.
            if (_animator != null) { _oldCulling = _animator.cullingMode; _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
            _lastPosition = _v.transform.position;
            _facing = _geometry.transform.rotation;
            _melee = _v.GetMeleeManager();
            // A damage swing becomes an attack pulse only when no smith, harvest, soil, build or
            // skin reader recognises the animator state, so tool swings are not shown as attacks.
            _swing = new Action<MeleeManager.MeleeWeapon>(_ =>
            {
                if (!FoxNativeSmith.Read(_animator, true, _femaleHarvest, out string smith, out float smithPhase)
                    && !FoxNativeHarvest.Read(_animator, out string harvest, out float harvestPhase)
                    && !FoxNativeSoil.Read(_animator, _femaleHarvest, out string soil, out float soilPhase)
                    && !FoxNativeBuild.Read(_animator, true, _femaleHarvest, out string building, out float buildPhase)
                    && !FoxNativeSkin.Read(_animator, true, _femaleHarvest, SkinHarvest, out string skin, out float skinPhase)) Pulse("wolf_attack1");
            });
            if (_melee != null) _melee.OnBeginDamageSwing += _swing;
            _damage = new Action<DamageData>(_ => Pulse("fox_hit"));
            _v.OnTakeDamage += _damage;
            _foodDisplay = _v.GetComponentInChildren<ConsumableDisplayer>(true);
        }

        /// <summary>
        /// True for the villager, its geometry or any descendant of either, and false when the
        /// object or the villager is null.
        /// </summary>
        internal bool Owns(GameObject o) => o != null && _v != null && (o == _v.gameObject || o.transform.IsChildOf(_v.transform) || (_geometry != null && (o == _geometry.gameObject || o.transform.IsChildOf(_geometry.transform))));
        /// <summary>
        /// Counts the root itself as below, and returns false when either transform is null.
        /// </summary>
        private static bool Below(Transform t, Transform root) => t != null && root != null && (t == root || t.IsChildOf(root));
        /// <summary>
        /// A transform is in hand when it sits under either grabbing hand, or under an equip point
        /// that carries the equipment's pickup handle id.
        /// </summary>
        private bool Hand(Transform t)
        {
            if (Below(t, _v.GetGrabbingHand()) || Below(t, _v.GetGrabbingOffHand())) return true;
            var eq = _v.Equipment;
            if (eq?.equipPoints != null && eq.pickupHandleId != null)
                foreach (var point in eq.equipPoints)
                    if (point != null && point.HasId(eq.pickupHandleId) && Below(t, point.handle)) return true;
            return false;
        }

        /// <summary>
        /// Returns the cached gather clip, re-reading the session at most every 0.1 s of unscaled
        /// time, and clears the cache once the session is missing or no longer running.
        /// </summary>
        private string Gathering()
        {
            if (_gatherSession == null || _gatherSession.SessionState != InteractionSessionState.Running) { _gatherWork = null; return null; }
            if (Time.unscaledTime >= _nextGatherCheck) { _nextGatherCheck = Time.unscaledTime + .1f; _gatherWork = _gathering.Read(_gatherSession); }
            return _gatherWork;
        }

        /// <summary>
        /// Runs only for a live, state-authority villager with the plugin enabled, and
        /// FoxVillagerActionMapping.CanBegin decides whether this clip may replace a pulse that is
        /// still active. The duration is the given seconds, or the clip's own length when seconds
        /// is 0 or less.
        /// </summary>
        private void Pulse(string clip, float seconds = 0)
        {
            if (_visual == null || _v == null || _v.IsDead || Plugin.Enabled?.Value != true || _v.NetworkObject?.HasStateAuthority != true || !FoxVillagerActionMapping.CanBegin(_pulse, Time.time < _until, clip)) return;
            // Each distinct clip is logged once per attachment, and Dispose does not clear this
            // set.
            if (_loggedActions.Add(clip)) Plugin.Logger.LogInfo($"Fox villager animation: {_v.GetName()} -> {clip}");
            // Dig and pickup pulses are dropped while native crafting is showing.
            if (FoxCraftAnimation.IsCraft(_nativeWork) && clip is "fox_dig" or "fox_pickup") return;
            _pulse = clip;
            _until = Time.time + (seconds > 0 ? seconds : _visual.Length(clip));
            _visual.Select(clip, true);
        }

        /// <summary>
        /// Filters native action clips before pulsing them. Craft, smith, build and skin clips are
        /// ignored here, as are harvest and soil clips while their native readers already match the
        /// animator. Dig and pickup are ignored during gathering or crafting.
        /// </summary>
        internal void NativeAction(GameObject owner, string clip)
        {
            if (!Owns(owner) || FoxCraftAnimation.IsCraft(clip)) return;
            if (clip is "fox_dig" or "fox_pickup")
            {
                if (Gathering() != null) return;
                if (FoxCraftAnimation.IsCraft(_nativeWork)) return;
            }
            if (FoxSmithAnimation.IsSmith(clip) || FoxBuildAnimation.IsBuild(clip) || FoxSkinAnimation.IsSkin(clip)) return;
            if (FoxHarvestAnimation.IsHarvest(clip) && FoxNativeHarvest.Read(_animator, out _, out _)) return;
            if (FoxSoilAnimation.IsSoil(clip) && FoxNativeSoil.Read(_animator, _femaleHarvest, out _, out _)) return;
            Pulse(clip);
        }

        /// <summary>
        /// The duration is clamped to 1.2–5 s, so 0.5 becomes 1.2 and 8 becomes 5.
        /// </summary>
        internal void Consume(GameObject owner, string clip, float duration) { if (Owns(owner)) Pulse(clip, Mathf.Clamp(duration, 1.2f, 5)); }
        internal void SpawnedHandProp(GameObject prop, Transform parent) { if (Hand(parent)) Track(prop, AnimalPropKind.Pickup); }
        /// <summary>
        /// Only props of this villager's equipment whose parent is a hand are tracked.
        /// </summary>
        internal void StackProp(EquipmentManager owner, GameObject prop) { if (owner == _v.Equipment && Hand(prop?.transform.parent)) Track(prop, AnimalPropKind.Pickup); }
        internal void SlotProp(ItemPrefabStackSlot slot, GameObject prop) { if (slot != null && Hand(slot.handle)) Track(prop, AnimalPropKind.Pickup); }
        /// <summary>
        /// Adopts the display when it belongs to this villager's equipment or sits under the
        /// villager.
        /// </summary>
        internal void ConsumptionDisplay(ConsumableDisplayer display)
        {
            if (display != null && (display.equipmentManager == _v.Equipment || Owns(display.gameObject))) _foodDisplay = display;
        }

        /// <summary>
        /// Keeps the display and session only when the session's agent casts to this villager.
        /// </summary>
        internal void CraftProps(CraftInteractionDisplay display, InteractionSession session)
        {
            if ((session?.Agent)?.TryCast<Villager>() == _v) { _craft = display; _craftSession = session; }
        }
        /// <summary>
        /// The active-object listener's renderer and the marker renderers stay visible and are
        /// never hidden.
        /// </summary>
        private bool PreserveNativeRenderer(Renderer renderer)
        {
            var listener = _v.activeGameObjectListener;
            return (listener != null && renderer.gameObject == listener.gameObject) || _markers.Contains(renderer.transform, _v);
        }

        /// <summary>
        /// Records the original flags of a prop's renderers. A renderer already in _hidden keeps
        /// its first-saved values, so repeated calls do not overwrite them with already-changed
        /// state.
        /// </summary>
        private void Remember(GameObject obj)
        {
            if (obj == null) return;
            foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
                if (!PreserveNativeRenderer(renderer) && !_hidden.ContainsKey(renderer.GetInstanceID()))
                { var skinned = renderer.TryCast<SkinnedMeshRenderer>(); _hidden[renderer.GetInstanceID()] = (renderer, renderer.forceRenderingOff, skinned, skinned != null && skinned.updateWhenOffscreen); }
        }
        /// <summary>
        /// Skips null props, props already carried and pickups that _props has retired.
        /// </summary>
        private void Track(GameObject prop, AnimalPropKind kind)
        {
            if (prop == null || _carry.Contains(prop) || (kind == AnimalPropKind.Pickup && _props.IsRetired(prop))) return;
            Remember(prop); _props.Add(prop, kind);
        }

        /// <summary>
        /// Restores the renderers of a prop that is being released, except those under the
        /// geometry, which stay hidden as part of the villager.
        /// </summary>
        private void ReleaseVisibility(GameObject prop)
        {
            if (prop == null) return;
            foreach (var renderer in prop.GetComponentsInChildren<Renderer>(true))
                if (!Below(renderer.transform, _geometry?.transform) && _hidden.Remove(renderer.GetInstanceID(), out var saved)) Restore(saved);
        }
        /// <summary>
        /// Null checks cover renderers that have been destroyed since they were saved.
        /// </summary>
        private static void Restore((Renderer Renderer, bool Off, SkinnedMeshRenderer Skinned, bool OffscreenUpdate) saved)
        { if (saved.Renderer != null) saved.Renderer.forceRenderingOff = saved.Off; if (saved.Skinned != null) saved.Skinned.updateWhenOffscreen = saved.OffscreenUpdate; }

        /// <summary>
        /// A geometry swap or a lost model root causes a full Dispose and Attach. Voice and
        /// footsteps tick on every call, while the renderer scan runs at most every 0.5 s of
        /// unscaled time.
        /// </summary>
        internal void Tick()
        {
            if (_geometry != _v.Geometry || _visual?.Root == null) { Dispose(); Attach(); }
            _visual.SetColors(_entry.Colors);
            _voice.Tick(_v, false);
            _feet.Tick(_v, false);
            if (Time.unscaledTime < _scan) return;
            _scan = Time.unscaledTime + .5f;
            // Dynamic faces/equipment arrive asynchronously. The scan cost is localized to villager and refreshes slowly.
            foreach (var renderer in _geometry.GetComponentsInChildren<Renderer>(true))
            {
                // Skips the fox model's own renderers, preserved renderers and text renderers.
                if (renderer.transform.IsChildOf(_visual.Root.transform) || PreserveNativeRenderer(renderer) || renderer.GetComponent<TMP_Text>() != null) continue;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                // Only skinned and plain mesh renderers are hidden, and other renderer types are
                // left as they are.
                if (skinned == null && renderer.TryCast<MeshRenderer>() == null) continue;
                // The saved Off value comes from _carry.OriginalOff instead of the renderer's
                // current flag.
                if (!_hidden.ContainsKey(renderer.GetInstanceID())) _hidden[renderer.GetInstanceID()] = (renderer, _carry.OriginalOff(renderer), skinned, skinned != null && skinned.updateWhenOffscreen);
                // Forced on while the renderer is hidden, and Restore puts back the saved value.
                if (skinned != null) skinned.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Walks every animator layer, reading the next state during a transition so the fox reacts
        /// as soon as a native move starts. Layers after the first with weight at or below 0.001
        /// are reported to the signals as empty. On each layer the readers run in order, ritual,
        /// fire, smith, skin, harvest, soil, then build, and the first match sets the tool work and
        /// skips the rest of that layer. A later layer's match therefore overwrites an earlier one.
        /// </summary>
        private void ObserveNativeAnimations()
        {
            _nativeWork = _nativeRest = _nativeToolWork = _coverageFallback = null;
            _nativeRestEnding = false;
            if (_animator == null || !_animator.isActiveAndEnabled || !_animator.isInitialized) { _nativeSignals.Reset(); return; }
            string gathering = Gathering();
            string coverage = null;
            float coveragePhase = 0;
            int coverageLayer = -1;
            for (int l = 0; l < _animator.layerCount; l++)
            {
                if (l > 0 && _animator.GetLayerWeight(l) <= .001f) { _nativeSignals.Observe(l, 0, 0, false); continue; }
                var state = _animator.IsInTransition(l) ? _animator.GetNextAnimatorStateInfo(l) : _animator.GetCurrentAnimatorStateInfo(l);
                FoxNativeCoverage.Signals.TryChoose(state.fullPathHash, state.normalizedTime, state.loop, _speed, ref coverage, ref coveragePhase, ref coverageLayer);
                // A praying state counts only while the study session yields a research context.
                if (FoxNativeRitual.Signals.Read(state.fullPathHash, state.normalizedTime, state.loop, FoxNativeRitual.Signals.IsPraying(state.fullPathHash) && FoxResearchContext.Read(_entry.StudySession), out string ritual, out float ritualPhase))
                {
                    if (ritual == "fox_ritual_boon" && _loggedActions.Add("native-boon")) Plugin.Logger.LogInfo($"Fox villager boon detected: {_v.GetName()}, nativePhase={ritualPhase:F3}, speed={_speed:F3}.");
                    _nativeToolWork = ritual; _toolPhase = ritualPhase; continue;
                }
                if (FoxNativeFire.Signals.Read(state.fullPathHash, state.normalizedTime, out string fire))
                {
                    // A recognised fire state still ends the layer's checks when the fire
                    // animation cannot play at the current speed, and the tool work is simply left
                    // unset.
                    if (FoxFireAnimation.CanPlay(_speed)) { _nativeToolWork = fire; _toolPhase = 0; }
                    continue;
                }
                if (FoxNativeSmith.Signals.Read(state.fullPathHash, state.normalizedTime, state.loop, true, _femaleHarvest, out string smith, out float smithPhase))
                {
                    _nativeToolWork = smith; _toolPhase = smithPhase; continue;
                }
                if (FoxNativeSkin.ReadState(state.fullPathHash, state.normalizedTime, state.loop, true, _femaleHarvest, SkinHarvest, out string skin, out float skinPhase))
                {
                    _nativeToolWork = skin; _toolPhase = skinPhase; continue;
                }
                if (FoxNativeHarvest.Signals.Read(state.fullPathHash, state.normalizedTime, state.loop, _femaleHarvest, out string harvest, out float harvestPhase))
                {
                    _nativeToolWork = harvest; _toolPhase = harvestPhase; continue;
                }
                if (FoxNativeSoil.Signals.Read(state.fullPathHash, state.normalizedTime, state.loop, _femaleHarvest, out string soil, out float soilPhase))
                {
                    _nativeToolWork = soil; _toolPhase = soilPhase; continue;
                }
                if (FoxBuildAnimation.Read(state.fullPathHash, FoxNativeBuild.State, state.normalizedTime, state.loop, true, _femaleHarvest, out string building, out float buildPhase))
                { _nativeToolWork = building; _toolPhase = buildPhase; continue; }
                string work = _nativeSignals.Classify(state.fullPathHash);
                // Only dig and craft classifications become native work, and only rest
                // classifications become native rest.
                if (work == "fox_dig" || FoxCraftAnimation.IsCraft(work)) _nativeWork = work;
                if (FoxRestAnimation.IsRest(work)) _nativeRest = work;
                // Native end states replace resting.
                if (state.fullPathHash == SleepEnd || state.fullPathHash == SitEnd) _nativeRestEnding = true;
                // Observe returns a clip to pulse, which is skipped for craft and rest clips, and
                // for dig while gathering.
                string clip = _nativeSignals.Observe(l, state.fullPathHash, state.normalizedTime, state.loop);
                if (clip != null && !FoxCraftAnimation.IsCraft(clip) && !FoxRestAnimation.IsRest(clip) && (gathering == null || clip != "fox_dig")) Pulse(clip);
            }
            // Depending on the value TryChoose stored in coverageLayer, coverage below 250 is only
            // a fallback used after rest and activity. Coverage at 300 or above always overrides
            // tool work, and values in between fill the tool work only when it is empty.
            if (coverage != null && coverageLayer < 250) { _coverageFallback = coverage; _coverageFallbackPhase = coveragePhase; }
            else if (coverage != null && (_nativeToolWork == null || coverageLayer >= 300))
            {
                _nativeToolWork = coverage;
                _toolPhase = coveragePhase;
            }
        }

        /// <summary>
        /// Resting in treatment wins with sleep, and a native end state returns nothing. After that
        /// come native rest, then gathering, then started actions. The first started action that
        /// classifies as rest or consume returns at once, and otherwise the last mapped clip that
        /// is not smith, build or skin replaces the native work.
        /// </summary>
        private string Activity()
        {
            if (FoxTreatmentContext.Resting(_v.transform)) return "fox_sleep";
            if (_nativeRestEnding) return null;
            if (_nativeRest != null) return _nativeRest;
            string gathering = Gathering();
            if (gathering != null) return gathering;
            string work = _nativeWork;
            if (_geometry?._startedActions != null)
                foreach (string action in _geometry._startedActions)
                {
                    string rest = FoxRestAnimation.Classify(action, false);
                    if (rest != null) return rest;
                    string consume = FoxConsumeAnimation.Classify(action, null);
                    if (consume != null) return consume;
                    string clip = FoxVillagerActionMapping.Action(action);
                    if (clip != null && !FoxSmithAnimation.IsSmith(clip) && !FoxBuildAnimation.IsBuild(clip) && !FoxSkinAnimation.IsSkin(clip)) work = clip;
                }
            return work;
        }

        internal void LateUpdate()
        {
            if (_visual?.Root == null || _geometry == null || !_v.gameObject.activeInHierarchy) return;
            float dt = Time.deltaTime;
            Vector3 position = _v.transform.position;
            // Only horizontal movement counts toward speed.
            Vector3 delta = position - _lastPosition; delta.y = 0; _lastPosition = position;
            float measured = dt > .0001f ? delta.magnitude / dt : 0;
            // A measured speed of 25 or more is treated as a jump and counted as 0. The smoothing
            // factor is dt·12, so at dt = 0.02 the speed moves 24% of the way toward the
            // measurement, and any dt of 1/12 s or more snaps to it.
            _speed = Mathf.Lerp(_speed, measured < 25 ? measured : 0, Mathf.Clamp01(dt * 12));
            // Only the state authority reads its native animator, and every other client clears
            // the native results.
            bool liveNative = _v.NetworkObject?.HasStateAuthority ?? false;
            if (liveNative && !_v.IsDead) ObserveNativeAnimations();
            else { _nativeSignals.Reset(); _nativeWork = _nativeRest = _nativeToolWork = _coverageFallback = null; _nativeRestEnding = false; }
            string clip;
            // A non-authority client follows the owner's packet while one has arrived within the
            // last 3 s, and otherwise falls back to local state.
            if (!liveNative && _entry.HasRemote && Time.unscaledTime - _entry.Received < 3)
            {
                _visual.ChairPose = false;
                FoxNpcPacket p = _entry.Remote; clip = FoxCoopProtocol.Clips[p.Clip];
                // A new animation serial restarts the clip, and playback is extrapolated by the
                // time since receipt, capped at 0.4 s. For example, packet time 2.0 received 1 s
                // ago plays at 2.4.
                _visual.Select(clip, _remoteAnimation != p.Animation); _remoteAnimation = p.Animation; _visual.FollowNetworkTime(p.Time + Mathf.Min(Time.unscaledTime - _entry.Received, .4f));
                _facing = Quaternion.Euler(0, p.Yaw, 0);
            }
            else
            {
                _visual.ChairPose = !_v.IsDead && FoxNativeChair.Read(_animator);
                string activity = Activity();
                // Heal tool work is dropped while the villager is resting in treatment, so the
                // sleep activity shows.
                if (_nativeToolWork == "fox_heal" && FoxTreatmentContext.Resting(_v.transform)) _nativeToolWork = null;
                // The rest animation is given no activity while speed exceeds 0.5, which lets it
                // end once the villager moves.
                string rest = _rest.Tick(_speed > .5f ? null : activity, dt);
                string work = (FoxGatherAnimation.IsGather(activity) || FoxCraftAnimation.IsCraft(activity)) && _speed < .5f ? activity : null;
                // Steady gather or craft work cancels any dig or pickup pulse still running.
                if (work != null && _pulse is "fox_dig" or "fox_pickup") { _pulse = null; _until = 0; }
                // An attack pulse yields to native combat coverage, and a hit pulse plays only
                // when there is no tool work.
                bool pulsing = Time.time < _until && ((_pulse == "wolf_attack1" && !FoxCoverageAnimation.IsCombat(_nativeToolWork)) || (_pulse == "fox_hit" && _nativeToolWork == null));
                // The priority is death, then an active attack or hit pulse, then tool work (a
                // ritual that cannot play at this speed is skipped), then gather or craft work,
                // then any other active pulse, then rest, then a still activity, then coverage
                // fallback, and finally locomotion. Locomotion is idle below 0.12, walk below 1.5,
                // trot below 4.2, and sprint otherwise, so speed 2.0 gives trot.
                clip = _v.IsDead ? "wolf_death" : pulsing ? _pulse : (FoxRitualAnimation.IsRitual(_nativeToolWork) && !FoxRitualAnimation.CanPlay(_nativeToolWork, _speed) ? null : _nativeToolWork) ?? work ?? (Time.time < _until ? _pulse : rest ?? (activity != null && _speed < .5f ? activity : _coverageFallback ?? (_speed < .12f ? "wolf_idle" : _speed < 1.5f ? "wolf_walk" : _speed < 4.2f ? "wolf_trot" : "wolf_sprint")));
                if (clip == "fox_ritual_boon" && _visual.ClipName != clip) Plugin.Logger.LogInfo($"Fox villager boon playback from start: {_v.GetName()}, nativePhase={_toolPhase:F3}, speed={_speed:F3}.");
                _visual.Select(clip, false);
                // Tool clips whose helpers allow it are synced to the native phase instead of
                // running on their own clock.
                if (clip == _nativeToolWork && FoxRitualAnimation.FollowsNativePhase(clip) && FoxFireAnimation.FollowsNativePhase(clip) && FoxCoverageAnimation.FollowsNativePhase(clip)) _visual.FollowNativePhase(_toolPhase);
                if (clip == _coverageFallback && FoxCoverageAnimation.FollowsNativePhase(clip)) _visual.FollowNativePhase(_coverageFallbackPhase);
                // Turns toward horizontal movement at up to 540° per second. When the frame's
                // displacement is below about 0.0045 units, it turns toward the native geometry's
                // rotation instead.
                Quaternion aim = delta.sqrMagnitude > .00002f ? Quaternion.LookRotation(delta) : _geometry.transform.rotation;
                _facing = Quaternion.RotateTowards(_facing, aim, dt * 540);
            }

            _visual.Tick(dt, 1);
            _visual.Root.transform.rotation = _facing;
            _visual.ApplyWorkPlacement(dt);
            _markers.Tick(_v, _visual.ItemSocket(false));
            _hitbox?.Tick();
            // Dig and craft clips show held items in the craft socket instead of the normal item
            // socket.
            bool craftDisplay = clip == "fox_dig" || FoxCraftAnimation.IsCraft(clip);
            _released.Clear();
            // Destroyed renderers are dropped, and preserved renderers are restored. Renderers no
            // longer under the villager and not held by any helper are restored. Everything else
            // is forced off, except prop, food and temporary renderers, which their helpers show.
            foreach (var pair in _hidden)
            {
                var item = pair.Value;
                Renderer r = item.Renderer;
                if (r == null) { _released.Add(pair.Key); continue; }
                if (PreserveNativeRenderer(r)) { Restore(item); _released.Add(pair.Key); }
                else if (!(Below(r.transform, _geometry.transform) || Below(r.transform, _v.transform) || _carry.Owns(r) || _props.Owns(r) || _food.Owns(r) || _temporary.Owns(r))) { Restore(item); _released.Add(pair.Key); }
                else if (!_props.Owns(r) && !_food.Owns(r) && !_temporary.Owns(r)) r.forceRenderingOff = true;
            }
            foreach (var key in _released) _hidden.Remove(key);
            // A dead villager releases every held or carried item and skips placement.
            if (_v.IsDead) { _props.Release(); _temporary.Release(false); _food.Release(false); _carry.Release(ReleaseVisibility); return; }
            _carry.Refresh(_v, _geometry.gameObject, _v.Equipment, _visual, _props.Exclude, ReleaseVisibility);
            float expectedPickup = _visual.PlaybackTime;
            float networkLag = 0;
            uint representedAnimation = _visual.Animation;
            // On a remote client, pickup timing uses the packet's animation and time plus the
            // network lag.
            if (!liveNative && _entry.HasRemote) { expectedPickup = _entry.Remote.Time; representedAnimation = _entry.Remote.Animation; networkLag = Mathf.Max(0, Time.unscaledTime - _entry.Received); }
            if (_pickupWindow.Observe(clip == "fox_pickup", representedAnimation, expectedPickup, networkLag, Time.time)) DiscoverPickupDisplays();
            GameObject equip = _v.Equipment?._displayObject;
            if (_carry.Contains(equip)) equip = null;
            // A newly shown equipment object stays visible on the fox for 1 s after it changes.
            if (equip != _lastTemporary) { _lastTemporary = equip; _temporaryUntil = Time.time + 1; Remember(equip); }
            if (Time.time < _temporaryUntil) _temporary.Observe(equip); else _temporary.Release(true);
            // Craft hand objects are tracked only while a dig or craft clip plays and the craft
            // session is still running.
            if (craftDisplay && _craft != null && _craftSession?.SessionState == InteractionSessionState.Running)
            { Track(_craft._leftHandDisplayObj, AnimalPropKind.Craft); Track(_craft._rightHandDisplayObj, AnimalPropKind.Craft); }
            GameObject food = _foodDisplay != null && _foodDisplay.IsShowingItem ? _foodDisplay._displayObject : null;
            // Food is excluded from the prop set so that only the food helper places it.
            if (food != null) { _props.Exclude(food); Remember(food); }
            _food.Observe(food);
            _temporary.Place(_visual.ItemSocket(craftDisplay), craftDisplay ? 90 : 180);
            _food.Place(_visual.ItemSocket(false), 90);
            _props.Place(_visual, craftDisplay);
            _carry.Place(_visual);
        }

        /// <summary>
        /// Rebuilds the slot list at most every 0.25 s of unscaled time. The seen set removes slots
        /// found under both the villager and the geometry. Between rescans, the cached slots are
        /// checked again for live, non-equipment stacks in a hand.
        /// </summary>
        private void DiscoverPickupDisplays()
        {
            if (Time.unscaledTime >= _nextPickupScan)
            {
                _nextPickupScan = Time.unscaledTime + .25f; _pickupSlots.Clear();
                var seen = new HashSet<int>();
                foreach (var root in new[] { _v.gameObject, _geometry.gameObject })
                    foreach (var slot in root.GetComponentsInChildren<ItemPrefabStackSlot>(true))
                        if (seen.Add(slot.GetInstanceID())) _pickupSlots.Add(slot);
            }
            foreach (var slot in _pickupSlots)
            {
                if (slot == null || slot._instances == null || !Hand(slot.handle)) continue;
                foreach (var stack in slot._instances)
                {
                    if (stack?.item == null || stack.item.count <= 0 || stack.item.TryCast<EquipmentItem>() != null || stack.gameObject == null || !stack.gameObject.activeInHierarchy || _carry.Contains(stack.gameObject)) continue;
                    Track(stack.gameObject, AnimalPropKind.Pickup);
                }
            }
        }

        /// <summary>
        /// Playback time is sent modulo 120, so 130.5 s is sent as 10.5, and the coat and eye
        /// colours are narrowed to bytes.
        /// </summary>
        internal FoxNpcPacket Snapshot(uint objectId, uint serial, int owner)
        {
            return new FoxNpcPacket(FoxNpcPacketKind.Villager, objectId, serial, 0, true,
                (byte)_entry.Colors.Coat, (byte)_entry.Colors.Eye,
                FoxCoopProtocol.ClipId(_visual.ClipName), _visual.Animation, _visual.PlaybackTime % 120,
                _visual.Root.transform.eulerAngles.y, owner);
        }

        /// <summary>
        /// Resets all state so that Attach can run again from Tick. It unsubscribes events before
        /// releasing the helpers, and carried items restore their visibility through
        /// ReleaseVisibility. Every remaining hidden renderer is then restored before the culling
        /// mode and the model are dropped.
        /// </summary>
        public void Dispose()
        {
            _harvestSession = null; _skinMoveset = IntPtr.Zero; _skinContext = false;
            _gatherSession = null; _gathering.Reset(); _gatherWork = null; _nextGatherCheck = 0;
            _nativeSignals.Reset(); _nativeWork = _nativeRest = _nativeToolWork = _coverageFallback = null; _nativeRestEnding = false; _pulse = null; _until = 0;
            _pickupWindow.Reset(); _pickupSlots.Clear(); _nextPickupScan = 0; _scan = 0;
            if (_melee != null && _swing != null) _melee.OnBeginDamageSwing -= _swing;
            if (_v != null && _damage != null) _v.OnTakeDamage -= _damage;
            _swing = null; _damage = null; _melee = null;
            _hitbox?.Dispose(); _hitbox = null;
            _markers.Dispose(); _voice.Dispose(); _feet.Dispose();
            _props.Release(); _food.Release(false); _temporary.Release(false); _carry.Release(ReleaseVisibility);
            foreach (var item in _hidden.Values) Restore(item);
            _hidden.Clear();
            if (_animator != null) _animator.cullingMode = _oldCulling;
            _visual?.Dispose(); _visual = null;
        }
    }
}
