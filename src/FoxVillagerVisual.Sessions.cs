using System;
using SSSGame;

namespace AskaWolfPrototype
{
    internal sealed partial class FoxVillagerVisual
    {
        /// <summary>
        /// A harvest with a skinning moveset shows its strikes as the skin pull. The moveset is
        /// classified again only when it changes.
        /// </summary>
        private bool SkinHarvest
        {
            get
            {
                var moveset = _harvestSession?._moveset;
                if (moveset == null) return false;
                if (moveset.Pointer != _skinMoveset) { _skinMoveset = moveset.Pointer; _skinContext = FoxSkinAnimation.IsSkinningMoveset(moveset.name); }
                return _skinContext;
            }
        }

        internal void HarvestSession(InteractionSession session, bool release)
        {
            var harvest = session?.TryCast<VillagerHarvestInteractionConfig.VillagerHarvestInteractionSession>();
            if (harvest == null) return;
            // A release clears the session only when it is the stored one.
            if (!release) _harvestSession = harvest;
            else if (_harvestSession != null && _harvestSession.Pointer == harvest.Pointer) { _harvestSession = null; _skinMoveset = IntPtr.Zero; _skinContext = false; }
        }

        internal void GatherSession(InteractionSession session, bool release)
        {
            if (session?.TryCast<VillagerGatherInteractionConfig.VillagerGatherInteractionSession>() == null
                && session?.TryCast<VillagerFarmCropInteractionConfig.VillagerFarmCropInteractionSession>() == null) return;
            if (!release) { _gatherSession = session; _nextGatherCheck = 0; }
            else if (_gatherSession != null && _gatherSession.Pointer == session.Pointer) { _gatherSession = null; _gathering.Reset(); _gatherWork = null; }
        }
    }
}
