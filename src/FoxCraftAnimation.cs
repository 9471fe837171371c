/*
 * Names the Fox crafting clip and decides when it plays: running, no menu open, and a finite,
 * positive volume.
 */
namespace AskaWolfPrototype;

internal static class FoxCraftAnimation
{
    internal const string Clip = "fox_craft_work";

    internal static bool IsCraft(string clip) => clip == Clip;

    internal static bool Active(bool running, bool menu, float volume) =>
        running && !menu && float.IsFinite(volume) && volume > 0f;
}
