/*
 * Maps clip names for a fox on a chair. OnChair turns a ground-seated clip name into a chair
 * variant, and Animation turns a chair name into the clip that is actually played. Names without a
 * mapping pass through unchanged.
 */
namespace AskaWolfPrototype
{
    internal static class FoxChairPose
    {
        /// <summary>
        /// Shared seat height constant for chair poses.
        /// </summary>
        internal const float Height = 0.55f;
        internal static bool IsChair(string clip) => clip != null && clip.StartsWith("fox_chair_");

        internal static string OnChair(string clip)
            => clip switch
            {
                "fox_toast_seated" => "fox_chair_toast",
                "fox_eat" => "fox_chair_eat",
                "fox_drink" => "fox_chair_drink",
                "fox_sit" => "fox_chair_sit",
                "fox_sit_down" => "fox_chair_sit_down",
                "fox_sit_up" => "fox_chair_sit_up",
                "fox_emote_wave_seated" => "fox_chair_wave",
                "fox_emote_cheer_seated" => "fox_chair_cheer",
                _ => clip,
            };

        internal static string Animation(string clip)
            => clip switch
            {
                "fox_chair_toast" => "fox_toast_seated",
                "fox_chair_eat" => "fox_sit_eat",
                "fox_chair_drink" => "fox_sit_drink",
                "fox_chair_sit" => "fox_sit",
                "fox_chair_sit_down" => "fox_sit_down",
                "fox_chair_sit_up" => "fox_sit_up",
                "fox_chair_wave" => "fox_emote_wave_seated",
                "fox_chair_cheer" => "fox_emote_cheer_seated",
                _ => clip,
            };
    }
}
