/*
 * Holds fixed stat values for the fox, plus rules for supplying and restoring named attributes,
 * proficiencies and experience multipliers, and menu rating fractions.
 */
using System;

namespace AskaWolfPrototype;

internal static class FoxProfile
{
    internal const float Vitality = 150f;
    internal const float Stamina = 160f;
    internal const float StaminaRegen = 30f;
    internal const float MoveSpeed = 6f;
    internal const float SprintSpeed = 10f;
    internal const float SprintDrainPerSecond = 16f;

    internal static bool IsProficiency(string name) => name.StartsWith("Proficiency_", StringComparison.Ordinal);
    /// <summary>
    /// Unlisted names fall back by prefix: any other Proficiency_ name yields 0 and any other
    /// ExpMultiplier_ yields 1. Other names return false with value left as NaN. NaN can serve as
    /// the no-match marker because no listed value is NaN.
    /// </summary>
    internal static bool TryValue(string name, out float value)
    {
        value = name switch
        {
            "Attribute_Strength" => 2f,
            "Attribute_Dexterity" => 6f,
            "Attribute_Intelligence" => 3f,
            "Attribute_ColdResistance" => 20f,
            "Attribute_Armor" => 0f,
            "Proficiency_Gatherer" => 10f,
            "Proficiency_Skinning" => 5f,
            "Proficiency_Shamanism" => 10f,
            "Proficiency_WoodHarvest" => 3f,
            "Proficiency_StoneHarvest" => 2f,
            "ExpMultiplier_Shamanism" => 1.5f,
            "ExpMultiplier_Gatherer" => 1.3f,
            "ExpMultiplier_Skinning" => 1.25f,
            "ExpMultiplier_Crafting" or "ExpMultiplier_Building"
                or "ExpMultiplier_Blacksmith" or "ExpMultiplier_Carpentry" => 0.25f,
            _ => float.NaN,
        };
        if (!float.IsNaN(value)) return true;
        if (IsProficiency(name)) { value = 0f; return true; }
        if (name.StartsWith("ExpMultiplier_", StringComparison.Ordinal)) { value = 1f; return true; }
        return false;
    }

    /// <summary>
    /// Non-proficiency names and legacyMaxed saves always take the authored value. For
    /// proficiencies, a profile-saved value is kept as is; otherwise the higher of saved and
    /// authored wins, so saved 4 with authored 10 gives 10.
    /// </summary>
    internal static float RestoredValue(
        string name, float saved, float authored, bool profileSaved, bool legacyMaxed)
    {
        if (!IsProficiency(name) || legacyMaxed) return authored;
        return profileSaved ? saved : Math.Max(saved, authored);
    }

    // Menu ratings as fractions of the full scale.
    internal static float? MenuRating(string name) => name switch
    {
        "Vitality" => 0.75f,
        "Stamina" => 0.9142857f,
        "Warmth" => 1f,
        "Strength" => 0.5f,
        "Dexterity" => 1f,
        "Intelligence" => 1f,
        "Perception" => 1f,
        _ => null
    };
}
