/*
 * Maps a game action or moveset name to a fox animation clip name, returning null when none
 * applies. It also tells whether a moveset counts as an impact harvest.
 */
using System;
using System.Collections.Generic;

namespace AskaWolfPrototype;

internal static class FoxActionMapping
{
    /// <summary>
    /// Case-insensitive work names that all fall back to the generic fox_dig clip.
    /// </summary>
    private static readonly HashSet<string> WorkActions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Gather",
            "GatherLow",
            "GatherMiddle",
            "GatherHigh",
            "Harvest",
            "Carpentry",
            "Grinding",
            "Cooking",
            "Forge",
            "Painting"
        };

    internal static string Action(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // The name is trimmed, its leading underscores are dropped, and every space and underscore
        // is removed. For example, "_Chop_Ground " becomes "ChopGround", which maps to
        // fox_chop_down.
        string move = name.Trim().TrimStart('_').Replace(" ", "")
            .Replace("_", "");
        // Pickup and Bellows match as prefixes; every other check needs the whole normalised name.
        if (move.StartsWith("Pickup", StringComparison.OrdinalIgnoreCase))
            return "fox_pickup";
        if (move.Equals("Chop", StringComparison.OrdinalIgnoreCase))
            return "fox_chop_side";
        if (move.Equals("ChopGround", StringComparison.OrdinalIgnoreCase))
            return "fox_chop_down";
        if (move.Equals("Shovel", StringComparison.OrdinalIgnoreCase) ||
            move.Equals("Till", StringComparison.OrdinalIgnoreCase))
            return "fox_soil_rake";
        if (move.Equals("Build", StringComparison.OrdinalIgnoreCase) ||
            move.Equals("Repair", StringComparison.OrdinalIgnoreCase))
            return "fox_build_strike";
        if (move.Equals("Skinning", StringComparison.OrdinalIgnoreCase))
            return "fox_skin_pull";
        if (move.Equals("Craft", StringComparison.OrdinalIgnoreCase))
            return "fox_craft_work";
        if (move.Equals("Anvil", StringComparison.OrdinalIgnoreCase))
            return "fox_anvil_tap";
        if (move.StartsWith("Bellows", StringComparison.OrdinalIgnoreCase))
            return "fox_bellows_up";
        return WorkActions.Contains(move) ? "fox_dig" : null;
    }

    /// <summary>
    /// Returns true for null or for any moveset that does not contain "Skinning" in any case;
    /// "Skinning2" gives false.
    /// </summary>
    internal static bool ImpactHarvest(string moveset)
    {
        return moveset?.Contains(
            "Skinning",
            StringComparison.OrdinalIgnoreCase) != true;
    }
}
