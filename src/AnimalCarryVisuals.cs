/*
 * Keeps detached mesh copies of items a character holds or carries, and poses them on a
 * WolfVisual's sockets instead of where the items really sit. Refresh rebuilds the set of wanted
 * objects from stack slots and from equipped items on equipment points. It then drops displays
 * that are unwanted or stale and creates missing ones, all keyed by GameObject instance ID. Place
 * moves each copy onto the item or shield socket, eases in tool-specific grip rotations, and
 * forces source renderers off. Dispose and Release put back each source renderer's recorded flag
 * and destroy the copies and any baked meshes.
 */
using System;
using System.Collections.Generic;
using SSSGame;
using SSSGame.Combat;
using UnityEngine;

namespace AskaWolfPrototype;

/// <summary>
/// Owns only detached vanilla carry-pose display copies. Source objects are
/// never parented, scaled, destroyed, authority-transferred, or restarted, and
/// their normal inventory/equipment renderers are restored when copies end.
/// </summary>
internal sealed partial class AnimalCarryVisuals
{
    /// <summary>
    /// Unscaled time at which the slot list is next rebuilt; Release sets it to 0 so the next
    /// Refresh scans at once.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// Live displays that persist across Refresh calls, keyed by the source object's instance ID.
    /// </summary>
    private readonly Dictionary<int, Display> _shown = new();
    /// <summary>
    /// Cleared and refilled on every Refresh, using the same keys as _shown.
    /// </summary>
    private readonly Dictionary<int, GameObject> _wanted = new();
    /// <summary>
    /// Keys from _wanted that get tool placement and orientation.
    /// </summary>
    private readonly HashSet<int> _tools = new();
    /// <summary>
    /// Reused buffer, so _shown is not modified while it is being enumerated.
    /// </summary>
    private readonly List<int> _remove = new();
    /// <summary>
    /// Cached scan result that is reused between scans; it can hold destroyed slots, which the loop
    /// skips.
    /// </summary>
    private readonly List<ItemPrefabStackSlot> _slots = new();

    /// <summary>
    /// Two containers match when both wrappers exist and their Pointer values are equal. Two
    /// separate wrapper objects for one native container therefore still count as the same.
    /// </summary>
    private static bool Same(
        SandSailorStudio.Inventory.ItemContainer a,
        SandSailorStudio.Inventory.ItemContainer b)
    {
        object pointerA = a;
        object pointerB = b;
        return pointerA is not null && pointerB is not null && a.Pointer == b.Pointer;
    }

    /// <summary>
    /// True when child is the root itself or any descendant of it; a null on either side gives
    /// false.
    /// </summary>
    private static bool Below(Transform child, Transform root) =>
        child != null && root != null && (child == root || child.IsChildOf(root));

    /// <summary>
    /// Reports membership in the latest Refresh's wanted set, which can include an object whose
    /// copy has not been created yet.
    /// </summary>
    internal bool Contains(GameObject item) =>
        item != null && _wanted.ContainsKey(item.GetInstanceID());

    /// <summary>
    /// True for any renderer on or under the source object of a currently shown display.
    /// </summary>
    internal bool Owns(Renderer renderer)
    {
        foreach (Display display in _shown.Values)
        {
            if (display.Source != null && renderer != null &&
                Below(renderer.transform, display.Source.transform))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The rendering flag a copied source renderer had before its copy hid it, so a caller that
    /// records it later keeps the true original; any other renderer gives its current flag.
    /// </summary>
    internal bool OriginalOff(Renderer renderer)
    {
        // The first part whose source is this renderer supplies the answer.
        foreach (Display display in _shown.Values)
            foreach (var part in display.Parts)
                if (part.Source == renderer) return part.Hidden;
        return renderer.forceRenderingOff;
    }

    internal void Refresh(
        Character player,
        GameObject geometry,
        SandSailorStudio.Inventory.EquipmentManager equipment,
        WolfVisual visual,
        Action<GameObject> exclude,
        Action<GameObject> releaseVisibility)
    {
        // Only the wanted sets are rebuilt here; _shown carries over and is reconciled below.
        _wanted.Clear();
        _tools.Clear();
        var inventory = player.Inventory?.TryCast<CharacterInventory>();
        PlayerCharacter animalPlayer = player.TryCast<PlayerCharacter>();
        Villager villagerPlayer = player.TryCast<Villager>();
        // For a PlayerCharacter, FoxCoop.Agent supplies the hands and lockable equipment ids.
        // Villagers supply their hands themselves.
        var interaction = animalPlayer != null ? FoxCoop.Agent(animalPlayer) : null;
        // A character that is neither a villager nor the agent's own character gets no copies at
        // all, and every existing copy is released.
        if (villagerPlayer == null && (interaction == null ||
            interaction.GetCharacter()?.GetInstanceID() != player.GetInstanceID()))
        {
            Release(releaseVisibility);
            return;
        }

        Transform rightHand = villagerPlayer != null
            ? villagerPlayer.GetGrabbingHand()
            : interaction.grabbingHand;
        Transform leftHand = villagerPlayer != null
            ? villagerPlayer.GetGrabbingOffHand()
            : interaction.grabbingOffHand;
        // The slot search runs at most every 0.5 s of unscaled time. For example, a scan at 10.2
        // sets the next to 10.7, so a call at 10.5 reuses the cached list.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            _slots.Clear();
            // Geometry may lie under the player object, so this set keeps a slot found from both
            // roots from being listed twice.
            var seenSlots = new HashSet<int>();
            foreach (GameObject searchRoot in new[] { player.gameObject, geometry })
            {
                if (searchRoot == null) continue;
                foreach (var slot in searchRoot.GetComponentsInChildren<ItemPrefabStackSlot>(true))
                {
                    if (seenSlots.Add(slot.GetInstanceID())) _slots.Add(slot);
                }
            }
        }

        foreach (var slot in _slots)
        {
            if (slot == null || slot._instances == null) continue;
            // For villagers, a slot whose handle is under either grabbing hand counts as held.
            bool villagerHand = villagerPlayer != null &&
                (Below(slot.handle, rightHand) || Below(slot.handle, leftHand));
            // A villager slot under the equip point carrying the pickup handle id also counts as
            // held.
            if (!villagerHand && villagerPlayer != null && equipment?.equipPoints != null &&
                equipment.pickupHandleId != null)
            {
                foreach (var point in equipment.equipPoints)
                {
                    if (point != null && point.HasId(equipment.pickupHandleId) &&
                        Below(slot.handle, point.handle))
                    {
                        villagerHand = true;
                        break;
                    }
                }
            }
            // A slot is used only when Restricted reports its container or it is held by a
            // villager.
            if (!Restricted(slot._container, inventory, slot.target) && !villagerHand) continue;
            foreach (var stack in slot._instances)
            {
                // Only stacks with a positive count whose item still belongs to this slot's
                // container are wanted, never as tools.
                if (stack?.item is { } item && item.count > 0 && Same(item.Container, slot._container))
                {
                    Want(stack.gameObject);
                }
            }
        }

        if (equipment?.equipPoints != null)
        foreach (var point in equipment.equipPoints)
        {
            var item = point?.GetCurrentItem();
            if (item == null || !item.IsEquipped() || item.count <= 0) continue;
            bool armed = false;
            var activePoints = item.GetActivePoints();
            if (activePoints != null)
            {
                foreach (var activePoint in activePoints)
                {
                    // Pointer comparison means an item is considered only on an equip point it
                    // currently lists as active.
                    if (activePoint != null && activePoint.Pointer == point.Pointer)
                    {
                        armed = true;
                        break;
                    }
                }
            }
            if (!armed) continue;

            var obj = item.GetObject();

            // Held when the point's handle or the item object's parent is under either grabbing
            // hand.
            bool held = Below(point.handle, rightHand) || Below(point.handle, leftHand) ||
                Below(obj?.transform.parent, rightHand) || Below(obj?.transform.parent, leftHand);

            // Equip points matching any of the agent's lockable ids also count as held.
            if (!held && interaction?.lockableEquipmentIds != null)
            {
                foreach (var lockable in interaction.lockableEquipmentIds)
                {
                    if (point.HasId(lockable))
                    {
                        held = true;
                        break;
                    }
                }
            }

            bool restricted = Restricted(item.Container, inventory);
            if (held || restricted)
            {
                // The tool flag needs held and not restricted. A restricted item is still copied,
                // but with non-tool placement.
                Want(obj, held && !restricted);
            }
        }

        _remove.Clear();
        foreach (var pair in _shown)
        {
            // A stale display is disposed here. Its key is still in _wanted, so it is recreated
            // fresh in the loop below.
            if (!_wanted.ContainsKey(pair.Key) ||
                NeedsRefresh(pair.Value, _tools.Contains(pair.Key)))
            {
                Dispose(pair.Value, releaseVisibility);
                _remove.Add(pair.Key);
            }
        }
        foreach (int key in _remove) _shown.Remove(key);
        foreach (var pair in _wanted)
        {
            // exclude runs for every wanted object on every Refresh, including ones whose copy
            // already exists.
            exclude.Invoke(pair.Value);
            if (!_shown.ContainsKey(pair.Key))
            {
                // Copies are parented under the visual's root object; Place then moves them each
                // time it runs.
                var created = Create(pair.Value, visual.Root.transform, _tools.Contains(pair.Key));
                _shown.Add(pair.Key, created);
                Plugin.Logger.LogInfo(
                    "Animal continuous held display: " + pair.Value.name +
                    "; mesh parts=" + created.Parts.Count +
                    "; tool=" + created.Tool +
                    "; shield=" + created.Shield +
                    "; bowString=" + (created.BowString != null) +
                    "; source scale=" + created.SourceScale);
            }
        }
    }

    /// <summary>
    /// Rejects NaN or infinite components and any axis whose magnitude is 0.00001 or less. For
    /// example, a scale of (1, 0, 1) fails.
    /// </summary>
    private static bool ValidScale(Vector3 scale) =>
        float.IsFinite(scale.x) && float.IsFinite(scale.y) && float.IsFinite(scale.z) &&
        Mathf.Abs(scale.x) > 0.00001f && Mathf.Abs(scale.y) > 0.00001f &&
        Mathf.Abs(scale.z) > 0.00001f;

    private void Want(GameObject obj, bool tool = false)
    {
        // Inactive objects and objects with degenerate world scale are never wanted.
        if (obj == null || !obj.activeInHierarchy || !ValidScale(obj.transform.lossyScale)) return;
        int id = obj.GetInstanceID();
        // Wanting the same object twice overwrites the entry. The tool flag can be added by either
        // call but is never removed within one Refresh.
        _wanted[id] = obj;
        if (tool) _tools.Add(id);
    }

    private static bool NeedsRefresh(Display d, bool tool)
    {
        // A display is rebuilt when its source or root is gone, the source was reparented, or its
        // tool role changed.
        if (d.Source == null || d.Root == null || d.Source.transform.parent != d.Parent ||
            d.Tool != tool) return true;
        // Scale drift is checked by squared distance. For example, lossyScale x moving from 1 to
        // 1.004 gives 0.000016, which is over the 0.00001 limit, so the display is rebuilt.
        if ((d.Source.transform.lossyScale - d.SourceScale).sqrMagnitude > 0.00001f) return true;
        if (d.BowString != null && !d.BowString.IsValid) return true;
        // A display with no mesh parts is retried only once RetryAfter has passed, 0.25 s after
        // creation, rather than on every call.
        if (d.Parts.Count == 0) return Time.unscaledTime >= d.RetryAfter;
        foreach (var part in d.Parts)
        {
            if (part.Source == null || part.Copy == null) return true;
        }
        return false;
    }

    private static Display Create(GameObject source, Transform parent, bool tool)
    {
        // Only tools look for a RangedWeapon; a found one marks the display as a bow and feeds its
        // string copy.
        var bow = tool ? source.GetComponentInChildren<RangedWeapon>(true) : null;
        var d = new Display
        {
            Bow = bow != null,
            Source = source,
            Parent = source.transform.parent,
            Tool = tool,
            Shield = tool && source.GetComponentInChildren<MeleeObject>(true)?.isShield == true,
            SourceScale = source.transform.lossyScale,
            RetryAfter = Time.unscaledTime + 0.25f
        };
        // Created before the try so the catch can dispose a partly built display.
        d.Root = new GameObject("Animal held visual");
        try
        {
            // Grip classification applies only to tools that are neither shields nor bows.
            if (tool && !d.Shield && !d.Bow)
            {
                d.SoilKind = FoxSoilGrip.Classify(
                    source.GetComponentInChildren<HeightmapTool>(true) != null,
                    source.name);
            }
            d.SmithHammer = tool && !d.Shield && !d.Bow &&
                FoxSmithGrip.IsHammer(source.name);
            d.BuildHammer = tool && !d.Shield && !d.Bow &&
                FoxBuildGrip.IsHammer(source.name);
            d.HarvestTool = tool && !d.Shield && !d.Bow &&
                FoxHarvestGrip.IsTool(source.name);
            d.Root.layer = parent.gameObject.layer;
            var rootTransform = d.Root.transform;
            // The root starts at the source's world pose and lossy scale, so children attached
            // with world position kept preserve their layout. The root is only reparented
            // afterwards.
            rootTransform.position = source.transform.position;
            rootTransform.rotation = source.transform.rotation;
            rootTransform.localScale = d.SourceScale;
            bool first = true;
            Bounds bounds = new Bounds();
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                // Tool renderers with a degenerate world scale are left out.
                if (tool && !ValidScale(renderer.transform.lossyScale)) continue;
                // Skinned renderers without a mesh filter are baked once into a new Mesh, freezing
                // their pose at creation. The mesh is recorded in Baked so Dispose can destroy it.
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                if (mesh == null && skinned != null)
                {
                    mesh = new Mesh();
                    skinned.BakeMesh(mesh);
                    d.Baked.Add(mesh);
                }
                // Renderers that yield no mesh get no part; the bow string is handled by
                // AnimalBowString instead.
                if (mesh == null) continue;
                var child = new GameObject(renderer.gameObject.name + " mouth visual")
                {
                    layer = tool ? parent.gameObject.layer : renderer.gameObject.layer,
                    transform =
                    {
                        position = renderer.transform.position,
                        rotation = renderer.transform.rotation,
                        localScale = renderer.transform.lossyScale
                    }
                };
                child.transform.SetParent(rootTransform, true);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rendererCopy = child.AddComponent<MeshRenderer>();
                rendererCopy.sharedMaterials = renderer.sharedMaterials;
                rendererCopy.shadowCastingMode = renderer.shadowCastingMode;
                rendererCopy.receiveShadows = renderer.receiveShadows;
                // The source's current flag is recorded before Place forces it on, so Dispose can
                // restore it.
                d.Parts.Add((renderer, rendererCopy, renderer.forceRenderingOff));
                // The first copy's bounds seed the total, which keeps the default empty Bounds at
                // the origin out of the union.
                if (first)
                {
                    bounds = rendererCopy.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(rendererCopy.bounds);
                }
            }
            if (tool)
            {
                d.BowString = AnimalBowString.Create(bow, source.transform, rootTransform);
            }
            // The bounds center in root-local space, or zero when there are no parts. Place lines
            // this point up with the socket.
            d.Center = first ? Vector3.zero : rootTransform.InverseTransformPoint(bounds.center);
            rootTransform.SetParent(parent, true);
            // Shields are shrunk to 65% of the source's scale.
            if (d.Shield) rootTransform.localScale *= 0.65f;
            return d;
        }
        catch
        {
            // The partial display is cleaned up without releaseVisibility, then the exception goes
            // on to the caller.
            Dispose(d, null);
            throw;
        }
    }

    internal void Place(WolfVisual visual)
    {
        foreach (var d in _shown.Values)
        {
            var socket = d.Shield
                ? visual?.ShieldSide
                : visual?.ItemSocket(false);
            if (d.Root == null || d.Source == null || socket == null) continue;
            // Base orientation relative to the socket: shields roll 90° about z, bows use (0, 90,
            // -90), other tools yaw 90° and non-tools yaw 180°.
            Quaternion localYaw = d.Shield
                ? Quaternion.Euler(0f, 0f, 90f)
                : d.Bow
                    ? Quaternion.Euler(0f, 90f, -90f)
                    : Quaternion.Euler(0f, d.Tool ? 90f : 180f, 0f);
            Quaternion rotation = socket.rotation * localYaw;
            Vector3 stateCenter = d.Center;
            if (d.SoilKind != FoxSoilToolKind.None)
            {
                var grip = FoxSoilGrip.Read(
                    d.SoilKind,
                    visual.ClipName,
                    visual.PlaybackTime,
                    visual.Length(visual.ClipName));
                // The soil weight, tilt and twist ease toward FoxSoilGrip's targets at 12 per
                // second, 720°/s and 1080°/s. At dt 0.0167 the weight moves at most 0.2 per call,
                // so going from 0 to 1 takes five calls.
                float dt = Mathf.Max(0f, Time.deltaTime);
                d.SoilWeight = Mathf.MoveTowards(
                    d.SoilWeight, grip.Weight, dt * 12f);
                d.SoilTilt = Mathf.MoveTowards(
                    d.SoilTilt, grip.Tilt, dt * 720f);
                d.SoilTwist = Mathf.MoveTowards(
                    d.SoilTwist, grip.Twist, dt * 1080f);
                rotation *= Quaternion.Euler(d.SoilTilt, 0f, 0f) *
                    Quaternion.Euler(0f, 0f, d.SoilTwist);
                // As the weight rises, the center blends toward its z part alone, dropping the x
                // and y offsets.
                stateCenter = Vector3.Lerp(
                    d.Center,
                    new Vector3(0f, 0f, d.Center.z),
                    d.SoilWeight);
            }
            if (d.BuildHammer)
            {
                float target = FoxBuildGrip.Weight(
                    visual.ClipName,
                    visual.PlaybackTime,
                    visual.Length(visual.ClipName));
                d.BuildWeight = Mathf.MoveTowards(
                    d.BuildWeight,
                    target,
                    Mathf.Max(0f, Time.deltaTime) * 24f);
                rotation *= Quaternion.Euler(0f, 0f, 90f * d.BuildWeight);
                // This blend starts from d.Center rather than the running stateCenter.
                stateCenter = Vector3.Lerp(
                    d.Center,
                    new Vector3(0f, 0f, d.Center.z),
                    d.BuildWeight);
            }
            if (d.SmithHammer)
            {
                // The smith target depends only on the clip name, not on playback time.
                float target = FoxSmithGrip.Weight(visual.ClipName);
                d.SmithWeight = Mathf.MoveTowards(
                    d.SmithWeight,
                    target,
                    Mathf.Max(0f, Time.deltaTime) * 24f);
                rotation *= Quaternion.Euler(0f, 0f, 90f * d.SmithWeight);
                // Unlike the build blend, this one starts from the current stateCenter, so it
                // stacks on any earlier blend.
                stateCenter = Vector3.Lerp(
                    stateCenter,
                    new Vector3(0f, 0f, d.Center.z),
                    d.SmithWeight);
            }
            if (d.HarvestTool)
            {
                float target = FoxHarvestGrip.Weight(
                    visual.ClipName,
                    visual.PlaybackTime,
                    visual.Length(visual.ClipName));
                d.HarvestWeight = Mathf.MoveTowards(
                    d.HarvestWeight,
                    target,
                    Mathf.Max(0f, Time.deltaTime) * 24f);
                // Harvest tools only twist; their center is left unchanged.
                rotation *= Quaternion.Euler(0f, 0f, FoxHarvestGrip.DownTwist * d.HarvestWeight);
            }
            d.Root.transform.rotation = rotation;
            // TransformVector applies the root's rotation and scale to the center, so that point
            // lands on the socket. With identity rotation, scale 1 and Center (0, 0.2, 0), the
            // root goes 0.2 below the socket.
            d.Root.transform.position = socket.position -
                d.Root.transform.TransformVector(stateCenter);
            // The string follows only after the root has moved this frame.
            d.BowString?.Tick();
            foreach (var part in d.Parts)
            {
                if (part.Source == null || part.Copy == null) continue;
                // Tool copies always show; other copies follow the source's visibility.
                part.Copy.enabled = d.Tool ||
                    (part.Source.enabled && part.Source.gameObject.activeInHierarchy);
                // Forced again on every Place, so anything that turns source rendering back on is
                // overridden on the next call.
                part.Copy.forceRenderingOff = false;
                part.Source.forceRenderingOff = true;
            }
        }
    }

    private static void Dispose(Display d, Action<GameObject> releaseVisibility)
    {
        // The bow string puts back its own source flag before the mesh parts restore theirs.
        d.BowString?.Dispose();
        // Flags and releaseVisibility are applied only while the source object is still alive;
        // releaseVisibility may be null.
        if (d.Source != null)
        {
            foreach (var part in d.Parts)
            {
                if (part.Source != null) part.Source.forceRenderingOff = part.Hidden;
            }
            releaseVisibility?.Invoke(d.Source);
        }
        if (d.Root != null) UnityEngine.Object.Destroy(d.Root);
        // Baked meshes are assets, not children of the root, so they need their own Destroy.
        foreach (var mesh in d.Baked)
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }

    internal void Release(Action<GameObject> releaseVisibility)
    {
        foreach (var d in _shown.Values) Dispose(d, releaseVisibility);
        _shown.Clear();
        _wanted.Clear();
        _tools.Clear();
        _slots.Clear();
        // Clearing _slots and zeroing _nextScan makes the next Refresh rescan immediately.
        _nextScan = 0f;
    }

    /// <summary>
    /// Per-source display state. The grip weights and angles persist between Place calls so they
    /// can ease over time, and Hidden holds each source's flag from creation.
    /// </summary>
    private sealed class Display
    {
        internal GameObject Source, Root;
        internal Transform Parent;
        internal Vector3 Center, SourceScale;
        internal bool Tool, Shield, Bow;
        internal bool BuildHammer;
        internal bool SmithHammer;
        internal bool HarvestTool;
        internal float BuildWeight;
        internal float SmithWeight;
        internal float HarvestWeight;
        internal FoxSoilToolKind SoilKind;
        internal float SoilWeight;
        internal float SoilTilt;
        internal float SoilTwist;
        internal AnimalBowString BowString;
        internal float RetryAfter;
        internal readonly List<(Renderer Source, Renderer Copy, bool Hidden)> Parts = new();
        internal readonly List<Mesh> Baked = new();
    }
}
