/*
 * Raises the gameplay cameras by a configured height while a local fox visual exists. After each
 * camera update, each of the manager's seven camera rigs gets its shoulder offset set to its saved
 * original plus the configured value. Originals are saved the first time a rig is seen and
 * restored by Reset. Reset also runs when the manager changes, the feature is off or an error
 * occurs.
 */
using System;
using System.Collections.Generic;
using Cinemachine;
using HarmonyLib;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class FoxCamera
{
    /// <summary>
    /// Original shoulder offsets keyed by rig instance ID, stored with the rig itself so a
    /// different object under the same key is detected.
    /// </summary>
    private static readonly Dictionary<
            int,
            (Cinemachine3rdPersonFollow Rig, Vector3 Offset)> Saved =
        new Dictionary<
            int,
            (Cinemachine3rdPersonFollow, Vector3)>();
    private static InputManager _manager;

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateCamera))]
    private static class UpdateCamera
    {
        private static void Postfix(InputManager __instance)
        {
            try
            {
                Refresh(__instance);
            }
            catch (Exception error)
            {
                // The originals are restored so a failure does not leave the cameras shifted.
                Reset();
                Plugin.Logger.LogWarning(
                    "Fox camera offset skipped: " + error.Message);
            }
        }
    }

    private static void Apply(InputManager.CameraObject camera)
    {
        Cinemachine3rdPersonFollow rig = camera?.baseComp;
        if (rig == null) return;
        int id = rig.GetInstanceID();
        if (!Saved.TryGetValue(id, out var original) || original.Rig != rig)
            Saved[id] = original = (rig, rig.ShoulderOffset);
        // The offset is built from the saved original, not the current value, so it never
        // accumulates. An original y of 0.5 with a setting of 0.3 gives 0.8 on every frame.
        Vector3 offset = original.Offset;
        offset.y += Plugin.CameraHeightOffset.Value;
        rig.ShoulderOffset = offset;
    }

    internal static void Reset()
    {
        foreach (var original in Saved.Values)
            if (original.Rig != null) original.Rig.ShoulderOffset = original.Offset;
        Saved.Clear();
        _manager = null;
    }

    private static void Refresh(InputManager manager)
    {
        // A different input manager means the saved rigs belong to the old one, so they are
        // restored and forgotten first.
        if (_manager != manager) Reset();
        _manager = manager;
        if (Plugin.Behaviour?.LocalCameraVisual == null ||
            Plugin.CameraHeightOffset.Value == 0f)
        {
            Reset();
            return;
        }
        Apply(manager.normalCamera);
        Apply(manager.aimCamera);
        Apply(manager.climbingCamera);
        Apply(manager.lockCamera);
        Apply(manager.buildCamera);
        Apply(manager.insideBuildingCamera);
        Apply(manager.caveCamera);
    }
}
