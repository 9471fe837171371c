/*
 * Names the Fox gather clips and maps a gathered item's name to one of them. Low is for ground
 * pickups such as mushrooms and eggs, tug for crops, seeds and saplings, raised for berries, high
 * for honeycomb and mussels, and care for liquids; unlisted items get null.
 */
namespace AskaWolfPrototype;

internal static class FoxGatherAnimation
{
    internal const string Low = "fox_gather_low", Tug = "fox_gather_tug", Raised = "fox_gather_raised",
        High = "fox_gather_high", Care = "fox_gather_care";

    internal static bool IsGather(string clip) =>
        clip == Low || clip == Tug || clip == Raised || clip == High || clip == Care;
    /// <summary>
    /// Digging, every gather clip and crafting all count as work clips.
    /// </summary>
    internal static bool IsWork(string clip) => clip == "fox_dig" || IsGather(clip) || FoxCraftAnimation.IsCraft(clip);
    internal static string? Classify(string? resource) => resource switch
    {
        "Item_Food_Mushroom1" or "Item_Food_MushroomGrey" or "Item_Food_MushroomYellow"
            or "Item_Misc_Feathers" or "Item_Food_Egg" => Low,
        "Item_Seeds_CarrotSeeds" or "Item_Seeds_GarlicSeeds" or "Item_Seeds_SpruceSeeds"
            or "Item_Wood_BirchSapling" or "Item_Seeds_BeetrootSeeds" or "Item_Food_Beetroot"
            or "Item_Food_Carrot" or "Item_Food_Garlic" or "Item_Wood_Thatch" or "Item_Wood_Sticks"
            or "Item_Food_Onion" or "Item_Food_Cabbage" or "Item_Wood_BarkFibres" or "Item_Food_GrainWheat"
            or "Item_Seeds_FlaxSeeds" or "Item_Wood_FirSapling" or "Item_Seeds_OnionSeeds"
            or "Item_Seeds_ReedsSeeds" or "Item_Seeds_WheatSeeds" or "Item_Seeds_CabbageSeeds"
            or "Item_Wood_SmallFirSapling" => Tug,
        "Item_Food_Berries" or "Item_Food_CaveFingers" or "Item_Seeds_BerriesSeeds" => Raised,
        "Item_Food_Honeycomb" or "Item_Food_Mussels" => High,
        "Item_Elements_Water" or "Item_Elements_Smilk" or "Item_Elements_Mead" => Care,
        _ => null,
    };
    /// <summary>
    /// All flags must be true; matched defaults to true for callers that have no target check.
    /// </summary>
    internal static bool Active(bool running, bool gathering, bool started, bool matched = true) =>
        running && gathering && started && matched;
}
