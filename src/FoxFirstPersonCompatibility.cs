/*
 * Lets a separately installed first-person camera mod follow the Fox's head. Install finds that
 * mod's behaviour type by reflection, checks its head, toggle, stable-position and velocity fields
 * and its LateUpdate signature, and patches LateUpdate with a prefix and a finalizer. Before each
 * camera update the prefix points the head field at the Fox camera head while first person is on.
 * The finalizer puts the original head back whether or not LateUpdate threw.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class FoxFirstPersonCompatibility
{
    private sealed class LastView { internal int FoxAnchor; }
    /// <summary>
    /// Remembers, per camera behaviour instance, which Fox anchor it last used, without keeping
    /// that instance alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, LastView> Views = new();
    private static FieldInfo? _head, _active, _stablePosition, _velocity;
    private static bool _warned;

    internal static void Install()
    {
        if (!Plugin.FirstPersonCompatibility.Value) return;
        Type? type = null;
        foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
            if ((type = candidate.GetType("AskaFirstPerson.FirstPersonBehaviour")) is not null) break;
        if (type is null)
        {
            Plugin.Logger.LogInfo("First-person mod absent; Fox camera compatibility is inactive.");
            return;
        }
        var patcher = new Harmony("com.aska.wolfprototype.firstperson");
        try
        {
            _head = AccessTools.Field(type, "_headBone");
            _active = AccessTools.Field(type, "IsFirstPerson");
            _stablePosition = AccessTools.Field(type, "_stableBasePos");
            _velocity = AccessTools.Field(type, "_smoothVelocity");
            var method = AccessTools.DeclaredMethod(type, "LateUpdate");
            // Any mismatch throws into the catch, which removes this Harmony ID's patches and
            // leaves the mod running unpatched.
            if (_head?.FieldType != typeof(Transform) || _head.IsStatic || _active?.FieldType != typeof(bool)
                || !_active.IsStatic || _stablePosition?.FieldType != typeof(Vector3)
                || _velocity?.FieldType != typeof(Vector3) || method?.ReturnType != typeof(void)
                || method.GetParameters().Length != 0)
                throw new InvalidOperationException("The installed first-person mod's camera API has changed.");
            patcher.Patch(method, prefix: new HarmonyMethod(typeof(FoxFirstPersonCompatibility), nameof(BeforeCamera)),
                finalizer: new HarmonyMethod(typeof(FoxFirstPersonCompatibility), nameof(AfterCamera)));
            Plugin.Logger.LogInfo("First-person Fox head compatibility enabled for " + type.Assembly.GetName().Name
                + ". The mod retains its toggle and camera controls.");
        }
        catch (Exception ex)
        {
            patcher.UnpatchSelf();
            Plugin.Logger.LogWarning("First-person compatibility disabled; native mod retained: " + ex.Message);
        }
    }
    private sealed class Swap { internal Transform? Original, Fox; }
    private static void BeforeCamera(object __instance, out Swap? __state)
    {
        __state = null;
        try
        {
            var active = (bool)_active!.GetValue(null)!;
            var original = _head!.GetValue(__instance) as Transform;
            var fox = active && Plugin.FirstPersonCompatibility.Value
                ? Plugin.Behaviour?.LocalCameraVisual?.CameraHead : null;
            var last = Views.GetValue(__instance, static _ => new());
            int anchor = fox != null ? fox.GetInstanceID() : 0;
            // Anchor 0 means no Fox head. When the anchor changes, the smoothing base moves to the
            // new head (or back to the original) and velocity is zeroed, so the camera doesn't
            // glide across the jump.
            if (last.FoxAnchor != anchor)
            {
                Transform? basis = fox != null ? fox : original;
                if (basis != null) _stablePosition!.SetValue(__instance, basis.position);
                _velocity!.SetValue(__instance, Vector3.zero);
                last.FoxAnchor = anchor;
            }
            // The swap happens only when both heads exist; otherwise __state stays null and
            // AfterCamera leaves the field alone.
            if (fox == null || original == null) return;
            __state = new() { Original = original, Fox = fox };
            _head.SetValue(__instance, fox);
        }
        catch (Exception ex)
        {
            if (!_warned) { _warned = true; Plugin.Logger.LogWarning("First-person Fox anchor unavailable: " + ex.Message); }
        }
    }
    private static Exception? AfterCamera(object __instance, Swap? __state, Exception? __exception)
    {
        if (__state is not null)
        {
            try
            {
                // Restores the original only if the field still holds the Fox head, so a head the
                // mod assigned during LateUpdate is kept.
                if (_head!.GetValue(__instance) as Transform == __state.Fox)
                    _head.SetValue(__instance, __state.Original);
            }
            catch (Exception ex)
            {
                if (!_warned) { _warned = true; Plugin.Logger.LogWarning("First-person head restoration failed: " + ex.Message); }
            }
        }
        // Returning the incoming exception lets an error from LateUpdate propagate unchanged.
        return __exception;
    }
}
