/*
 * Yields the crafting clip for an active crafting session whose menu isn't set to open and whose
 * volume target is finite and positive; otherwise it yields null.
 */
using SSSGame;
using static SSSGame.PlayerCraftInteractionConfig;

namespace AskaWolfPrototype;

internal static class FoxCraftContext
{
    internal static string? Read(InteractionSession? session) =>
        session is not null && session.SessionState == InteractionSessionState.Active &&
            session.TryCast<PlayerCraftInteractionSession>() is { } craft &&
            FoxCraftAnimation.Active(true, craft._menuShouldBeOpened, craft._volumeTarget)
                ? FoxCraftAnimation.Clip : null;
}
