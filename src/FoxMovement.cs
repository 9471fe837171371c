/*
 * Gives a fox player its own movement tuning by swapping the CharacterMovement's stats for a clone
 * with fox speed, sprint multiplier and sprint stamina drain. The original stats return once the
 * player stops being a simulated, active, non-ghost, non-raven fox. Tick is called repeatedly and
 * does nothing while its clone is still installed. Any exception disables the override for this
 * instance for good.
 */
namespace AskaWolfPrototype;

using System;
using SandSailorStudio.Parameters;
using SSSGame;
using SSSGame.Controllers;
using UnityEngine;

internal sealed class FoxMovement : IDisposable
{
    private CharacterMovement _movement;
    private MovementStats _original;
    private MovementStats _copy;
    private FloatParameterNode _sprintDrain;
    private bool _failed;

    internal void Tick(PlayerCharacter player)
    {
        if (_failed) return;
        try
        {
            var movement = player?.GetCharacterMovement();
            if (!WolfSelection.IsFox(player) || !FoxCoop.MaySimulate(player) || movement == null ||
                !player.gameObject.activeInHierarchy ||
                player.IsGhost || movement.IsRaven)
            {
                Dispose();
                return;
            }
            // Rebuilds if the movement component changed or something else replaced the
            // parameters.
            if (_movement == movement && _copy != null && movement.parameters == _copy)
                return;
            // Restores and destroys any earlier clones first, so only one copy is ever live.
            Dispose();
            if (movement.parameters == null) return;
            var original = movement.parameters;
            var copy = UnityEngine.Object.Instantiate(original);
            _movement = movement;
            _original = original;
            _copy = copy;
            copy.name = "AskaFox_MovementProfile";
            copy.speed = FoxProfile.MoveSpeed;
            // The multiplier is chosen so speed times multiplier equals SprintSpeed: a move speed
            // of 4 and a sprint speed of 6 give 1.5.
            copy.sprintMultiplier = FoxProfile.SprintSpeed / FoxProfile.MoveSpeed;
            var nativeDrain = original.sprintStaminaUsage;
            // This throws before the copy is installed, so the movement keeps its original stats
            // and the catch destroys the copy.
            if (nativeDrain?.parameter == null) throw new InvalidOperationException("Native sprint drain parameter missing.");
            // The drain parameter is cloned so SetValue changes only the fox copy, not the
            // parameter the original stats refer to.
            _sprintDrain = UnityEngine.Object.Instantiate(nativeDrain.parameter);
            _sprintDrain.name = "AskaFox_SprintDrain";
            _sprintDrain.SetValue(FoxProfile.SprintDrainPerSecond);
            copy.sprintStaminaUsage = new FloatParameterReference { parameter = _sprintDrain };
            movement.parameters = copy;
            Plugin.Logger.LogInfo($"Fox movement: base={copy.speed}, sprint={copy.speed * copy.sprintMultiplier}, sprint drain={copy.sprintStaminaUsage.Value}/s (native={nativeDrain.Value}/s, before discounts).");
        }
        catch (Exception ex)
        {
            // The flag is set before cleanup, and cleanup's own exceptions are swallowed so the
            // error is still logged.
            _failed = true;
            try { Dispose(); } catch { }
            Plugin.Logger.LogError("Fox movement override disabled after failure: " + ex);
        }
    }

    public void Dispose()
    {
        // Restores the original only if the clone is still installed, so a replacement set
        // elsewhere is left alone.
        if (_movement != null && _copy != null && _movement.parameters == _copy)
            _movement.parameters = _original;
        if (_copy != null) UnityEngine.Object.Destroy(_copy);
        if (_sprintDrain != null) UnityEngine.Object.Destroy(_sprintDrain);
        _sprintDrain = null;
        _movement = null;
        _original = null;
        _copy = null;
    }
}
