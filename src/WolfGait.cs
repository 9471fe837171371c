namespace AskaWolfPrototype;

/// <summary>Chooses Fox animations from native movement state. It never calls gameplay methods.</summary>
internal static class WolfGait
{
    internal static string Select(float speed, bool crouched, bool canSprint, float sprintMultiplier)
    {
        // Below 0.15 the hero counts as standing still; crouching is only checked once moving, so
        // a crouched stop still idles.
        if (speed < 0.15f)
        {
            return "wolf_idle";
        }
        if (crouched)
        {
            return "wolf_walk";
        }
        // A multiplier at or near 1 gives no real speed gain, so the trot is kept; 1.001 leaves
        // room for float noise.
        if (!canSprint || !(sprintMultiplier > 1.001f))
        {
            return "wolf_trot";
        }
        return "wolf_sprint";
    }
}
