using SandSailorStudio.Inventory;

namespace AskaWolfPrototype;

internal sealed partial class FoxGatherContext
{
    /// <summary>
    /// The clip is looked up again only when the item changes; the last item is remembered by its
    /// native pointer.
    /// </summary>
    private string? Classify(ItemInfo? info)
    {
        if (info is null) return null;
        if (info.Pointer != _info) { _info = info.Pointer; _clip = FoxGatherAnimation.Classify(info.name); }
        return _clip;
    }
}
