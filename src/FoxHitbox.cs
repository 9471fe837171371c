/*
 * Reshapes a character's upright capsule colliders so each spans a fixed height upward from the
 * fox visual's root, and restores them on Dispose. While active, the instance registers itself in
 * a static table under the owner's instance id. The Harmony postfixes use that table to redirect
 * the character's focus and attack points to the visual's CombatFocus. Tick must run repeatedly:
 * it rescans candidate capsules at most every half second of unscaled time and reapplies the shape
 * every call.
 */
namespace AskaWolfPrototype;

using System;
using System.Collections.Generic;
using HarmonyLib;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

internal sealed class FoxHitbox : IDisposable
{
    internal const float Height = 1.10f;
    /// <summary>
    /// Holds one hitbox per owner instance id; the latest instance to Tick replaces any earlier
    /// one.
    /// </summary>
    private static readonly Dictionary<int, FoxHitbox> Active = [];
    private readonly Character _owner;
    private readonly WolfVisual _visual;
    private readonly CharacterMovement _movement;
    private readonly Transform _geometry;
    private readonly int _id;
    private readonly Dictionary<int, Saved> _capsules = [];
    private float _nextScan;
    private bool _active;

    internal FoxHitbox(Character owner, WolfVisual visual, Transform geometry, CharacterMovement movement = null)
    {
        _owner = owner;
        _visual = visual;
        _geometry = geometry;
        _movement = movement;
        _id = owner.GetInstanceID();
    }

    private bool Available => Plugin.Enabled?.Value == true && _owner != null && !_owner.IsDead &&
        _owner.gameObject.activeInHierarchy &&
        _visual.Root != null && _visual.Root.activeInHierarchy && _visual.CombatFocus != null;

    private void Remember(CapsuleCollider capsule)
    {
        // The first sighting saves the original height and center; later rescans skip that
        // capsule, so reshaped values never overwrite the saved ones.
        if (capsule == null || _capsules.ContainsKey(capsule.GetInstanceID())) return;
        // Only Y-axis capsules whose up axis is within about 18 degrees of world vertical, with a
        // world height of at least 1.25, are taken.
        if (capsule.direction != 1 || Mathf.Abs(Vector3.Dot(capsule.transform.up, Vector3.up)) < 0.95f)
            return;
        if (capsule.height * Mathf.Abs(capsule.transform.lossyScale.y) < 1.25f)
            return;
        _capsules.Add(capsule.GetInstanceID(), new()
        {
            Collider = capsule,
            Center = capsule.center,
            Height = capsule.height,
        });
        Plugin.Logger.LogInfo(
            $"Fox hitbox: {_owner.name}/{capsule.name}; original height={capsule.height:F2}, generous fox height={Height:F2}m; width retained.");
    }

    internal void Tick(bool suspended = false)
    {
        if (suspended || !Available)
        {
            Dispose();
            return;
        }
        // Scans on the first Tick after activation or Dispose, and every 0.5 seconds after that.
        if (!_active || Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            Remember(_owner.GetComponent<CapsuleCollider>());
            if (_geometry != null) Remember(_geometry.GetComponent<CapsuleCollider>());
            var front = _owner.transform.Find("colliderFront");
            if (front != null) Remember(front.GetComponent<CapsuleCollider>());
            // The crouching collider is taken only when it sits on the owner, the geometry or the
            // front child, the same objects scanned above.
            var crouching = _movement?.crouchingCollider;
            if (crouching != null && (crouching.transform == _owner.transform ||
                crouching.transform == _geometry || crouching.transform == front))
                Remember(crouching);
        }
        _active = true;
        Active[_id] = this;
        foreach (var saved in _capsules.Values)
        {
            var capsule = saved.Collider;
            if (capsule == null) continue;
            var scale = capsule.transform.lossyScale;
            var y = Mathf.Abs(scale.y);
            if (y < 0.0001f || !float.IsFinite(y)) continue;
            // A capsule cannot be shorter than its diameter, so the target height is at least the
            // scaled width: a radius of 0.6 at unit scale gives 1.2, which beats 1.10.
            var widthAllowance = 2 * capsule.radius *
                Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            var target = Mathf.Max(Height, widthAllowance);
            var lower = _visual.Root.transform.position.y;
            // Starts from the saved original center, so the horizontal position is kept and only
            // the world y is replaced.
            var worldCenter = capsule.transform.TransformPoint(saved.Center);
            // Puts the capsule's bottom at the visual root's height.
            worldCenter.y = lower + target * 0.5f;
            // Height is in local units: a target of 1.1 on a y scale of 2 gives 0.55.
            capsule.height = target / y;
            capsule.center = capsule.transform.InverseTransformPoint(worldCenter);
        }
    }

    internal static bool TryAim(Character owner, out Vector3 aim)
    {
        aim = default;
        // Fails unless this owner's registered hitbox is still active and available; a non-finite
        // focus position also returns false.
        if (owner == null || !Active.TryGetValue(owner.GetInstanceID(), out var hitbox) ||
            hitbox._owner != owner || !hitbox._active || !hitbox.Available) return false;
        aim = hitbox._visual.CombatFocus.position;
        return float.IsFinite(aim.x) && float.IsFinite(aim.y) && float.IsFinite(aim.z);
    }

    public void Dispose()
    {
        _active = false;
        // Unregisters only if this instance is the registered one, so disposing an older hitbox
        // leaves a newer one for the same owner in place.
        if (Active.TryGetValue(_id, out var current) && ReferenceEquals(current, this))
            Active.Remove(_id);
        foreach (var saved in _capsules.Values)
            if (saved.Collider != null)
            {
                saved.Collider.height = saved.Height;
                saved.Collider.center = saved.Center;
            }
        _capsules.Clear();
        // Cleared so the next activation rescans immediately.
        _nextScan = 0;
    }

    private sealed class Saved
    {
        internal CapsuleCollider Collider;
        internal Vector3 Center;
        internal float Height;
    }

    /// <summary>
    /// These three postfixes override the game's result only when TryAim succeeds; otherwise the
    /// original point stands.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetFocusPoint))]
    private static class FocusPatch
    {
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            if (TryAim(__instance, out var point)) __result = point;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetAttackPoint))]
    private static class AttackPatch
    {
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            if (TryAim(__instance, out var point)) __result = point;
        }
    }

    /// <summary>
    /// Patches the explicit interface implementation of GetAttackPoint by its name.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SSSGame_Combat_IAttackTarget_GetAttackPoint")]
    private static class InterfaceAttackPatch
    {
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            if (TryAim(__instance, out var point)) __result = point;
        }
    }
}
