/*
 * Picks the gather clip for whichever interaction session is active. Read tries four session kinds
 * in turn: player gathering, villager gathering, then player crop planting and villager crop
 * planting. Each yields a clip only once its action name is non-blank. The gathered item, or the
 * planted seed for crops, is then passed to Classify.
 */
using System;
using SandSailorStudio.Inventory;
using SSSGame;
using static SSSGame.PlayerFarmCropInteractionConfig;
using static SSSGame.PlayerGatherInteractionConfig;
using static SSSGame.VillagerFarmCropInteractionConfig;
using static SSSGame.VillagerGatherInteractionConfig;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed partial class FoxGatherContext
{
    private nint _info;
    private string? _clip;
    internal void Reset() { _info = IntPtr.Zero; _clip = null; }
    private static ItemInfo? Seed(FarmCropInteraction? crop) =>
        crop && crop!.TryGetFarmCellData(crop.CellCropTile, out var data) ? data?.PlantedSeed : null;
    internal string? Read(InteractionSession? session)
    {
        if (session is null || session.SessionState != InteractionSessionState.Active)
            return null;
        if (session.TryCast<PlayerGatherInteractionSession>() is { } player)
            return FoxGatherAnimation.Active(true, true, !string.IsNullOrWhiteSpace(player._actionStarted), true)
                ? Classify(player.GatherInteraction?.GetGatherableItemInfo()) : null;
        if (session.TryCast<VillagerGatherInteractionSession>() is { } villager)
            return FoxGatherAnimation.Active(true, true, !string.IsNullOrWhiteSpace(villager._startedAction), true)
                ? Classify(villager.GatherInteraction?.GetGatherableItemInfo()) : null;
        if (session.TryCast<FarmCropInteractionSession>() is { } playerCrop)
            return FoxGatherAnimation.Active(true, playerCrop._function == FarmCropSessionFunction.Plant,
                !string.IsNullOrWhiteSpace(playerCrop._actionStarted), playerCrop._targetMatched)
                    ? Classify(Seed(playerCrop.FarmCropInteraction)) : null;
        if (session.TryCast<VillagerFarmCropInteractionSession>() is { } crop)
            return FoxGatherAnimation.Active(true, crop._currentTileAndFunctionSet
                && crop._function == FarmCropSessionFunction.Plant, !string.IsNullOrWhiteSpace(crop._actionStarted),
                    crop._targetMatched)
                ? Classify(Seed(crop.FarmCropInteraction)) : null;
        return null;
    }
}
