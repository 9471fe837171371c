using SSSGame;

namespace AskaWolfPrototype;

internal sealed partial class AnimalCarryVisuals
{
    /// <summary>
    /// True when the container, or the slot's target container, is one of the character
    /// inventory's restricted (carry) containers.
    /// </summary>
    private static bool Restricted(
        SandSailorStudio.Inventory.ItemContainer container,
        CharacterInventory inventory,
        SandSailorStudio.Inventory.ItemContainer target = null)
    {
        if (inventory?.restrictedContainers == null) return false;
        foreach (var restricted in inventory.restrictedContainers)
            if (Same(restricted, container) || Same(restricted, target)) return true;
        return false;
    }
}
