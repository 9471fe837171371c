/*
 * Reports whether a player or villager study session is under way. A session counts only once
 * started; it is then cast to either study session type, and its confirmed flag and whether an
 * item is being studied go to FoxRitualAnimation.Studying.
 */
using SSSGame;

namespace AskaWolfPrototype;

internal static class FoxResearchContext
{
    internal static bool Read(InteractionSession session)
    {
        if (session == null || session.SessionState != InteractionSessionState.Started) return false;
        PlayerStudyInteractionConfig.PlayerStudyInteractionSession player =
            session.TryCast<PlayerStudyInteractionConfig.PlayerStudyInteractionSession>();
        if (player != null)
        {
            return FoxRitualAnimation.Studying(true, player._confirmed, player._studiedItem != null);
        }
        VillagerStudyInteractionConfig.VillagerStudyInteractionSession villager =
            session.TryCast<VillagerStudyInteractionConfig.VillagerStudyInteractionSession>();
        return villager != null &&
               FoxRitualAnimation.Studying(true, villager._confirmed, villager._studiedItem != null);
    }

    internal static bool For(PlayerCharacter player)
    {
        // Returns true as soon as any tracked session reads as studying; no sessions gives false.
        foreach (InteractionSession session in FoxInteractionTracking.For(player))
            if (Read(session)) return true;
        return false;
    }
}
