/*
 * Picks the fox animation clip name for a player's current work by inspecting the active
 * interaction sessions from FoxInteractionTracking. Active checks in a fixed priority order:
 * resting, the optional gather context, the craft context and impact harvesting. After those come
 * the started geometry actions, then per-session type checks. A null result means no work clip
 * applies.
 */
using System.Collections.Generic;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class FoxWorkAnimation
{
    /// <summary>
    /// Interaction type names that fall back to digging when no earlier check in Active claimed the
    /// session.
    /// </summary>
    private static readonly HashSet<string> Pawing = new()
    {
        "CraftInteraction", "CarpenterInteraction", "AnvilInteraction", "DigInteraction", "GatherInteraction",
        "HarvestInteraction", "FarmCropInteraction", "CookingInteraction", "GrindingInteraction",
        "BellowsInteraction", "ForgeInteraction", "DyeingInteraction", "PaintInteraction"
    };

    /// <summary>
    /// True when any active harvest session uses an attack moveset that FoxActionMapping counts as
    /// an impact harvest.
    /// </summary>
    internal static bool ImpactHarvest(PlayerCharacter player)
    {
        foreach (var session in FoxInteractionTracking.For(player))
            if (session.SessionState == InteractionSessionState.Active &&
                session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>() is { } harvest &&
                FoxActionMapping.ImpactHarvest(harvest.HarvestInteraction?.GetAttackMoveset()?.name)) return true;
        return false;
    }

    internal static bool Skinning(PlayerCharacter player)
    {
        foreach (var session in FoxInteractionTracking.For(player))
            if (session != null && session.SessionState == InteractionSessionState.Active &&
                session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>() is { } harvest &&
                FoxSkinAnimation.IsSkinningMoveset(harvest.HarvestInteraction?.GetAttackMoveset()?.name)) return true;
        return false;
    }

    /// <summary>
    /// Returns the first non-null clip the gather context reads from any session.
    /// </summary>
    internal static string Gathering(PlayerCharacter player, FoxGatherContext context)
    {
        foreach (var session in FoxInteractionTracking.For(player)) { var animation = context.Read(session); if (animation != null) return animation; }
        return null;
    }

    internal static string Crafting(PlayerCharacter player)
    {
        foreach (var session in FoxInteractionTracking.For(player)) { var animation = FoxCraftContext.Read(session); if (animation != null) return animation; }
        return null;
    }

    internal static string Active(PlayerCharacter player, FoxGatherContext gathering = null)
    {
        // Resting overrides every work clip.
        if (FoxTreatmentContext.PlayerResting(player)) return "fox_sleep";
        var gather = gathering == null ? null : Gathering(player, gathering);
        if (gather != null) return gather;
        var craft = Crafting(player);
        if (craft != null) return craft;
        // An active impact harvest yields no clip, so the geometry and session checks below are
        // skipped.
        if (ImpactHarvest(player)) return null;
        var geometry = player.GetCharacterMovement()?.characterGeometry?
            .GetComponentInChildren<CharacterGeometry>(true);
        // Any started geometry action that maps to digging forces the dig clip.
        if (geometry?._startedActions != null)
            foreach (var item in geometry._startedActions)
                if (FoxActionMapping.Action(item) == "fox_dig") return "fox_dig";
        foreach (var session in FoxInteractionTracking.For(player))
        {
            if (session == null || session.SessionState != InteractionSessionState.Active || session.Interaction == null) continue;
            var type = session.Interaction.GetIl2CppType().Name;
            // A rest session counts only once it has a started action or sleeping effects applied.
            if (type == "RestInteraction" && session.TryCast<PlayerRestInteractionConfig.RestInteractionSession>() is { } rest &&
                (!string.IsNullOrWhiteSpace(rest._startedAction) || rest._sleepingEffectsApplied))
            {
                var animation = FoxRestAnimation.Classify(rest._startedAction, rest._sleepingEffectsApplied);
                if (animation != null) return animation;
            }
            if (session.TryCast<PlayerHarvestInteractionConfig.PlayerHarvestInteractionSession>() is { } harvest)
            {
                // A non-skinning harvest session digs, while a skinning one moves on to the next
                // session.
                if (!FoxSkinAnimation.IsSkinningMoveset(harvest.HarvestInteraction?.GetAttackMoveset()?.name)) return "fox_dig";
                continue;
            }
            if (session.TryCast<PlayerGatherInteractionConfig.PlayerGatherInteractionSession>() is { } gatherSession)
            {
                // A gather session digs once it has a positive volume target or a started action.
                if (gatherSession._volumeTarget > 0 || !string.IsNullOrWhiteSpace(gatherSession._actionStarted)) return "fox_dig";
                continue;
            }
            if (type == "CraftInteraction")
            {
                // A craft session yields the craft clip only when the craft context can read it.
                if (FoxCraftContext.Read(session.TryCast<PlayerCraftInteractionConfig.PlayerCraftInteractionSession>()) != null) return "fox_craft_work";
                continue;
            }
            if (Pawing.Contains(type)) return "fox_dig";
        }
        return null;
    }
}
