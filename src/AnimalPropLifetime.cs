/*
 * Tracks temporary picked-up or crafted props and decides how long each stays posed.
 * AnimalPropLifetime gives each prop an expiry time. AnimalPropSet keys props by Unity instance
 * ID, attaches an AnimalHeldItem binding to each, and on every Place call drops props that expired
 * or were destroyed, deactivated or reparented. Dropped props are kept as retired, so later pickup
 * notices for the same object are ignored, while craft notices can track it again.
 */
using System.Collections.Generic;
using SSSGame;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class AnimalPropLifetime
{
    internal const float PickupSeconds = 1f;
    private float _expires;

    internal AnimalPropKind Kind { get; private set; }

    internal AnimalPropLifetime(AnimalPropKind kind, float now)
    {
        Kind = kind;
        // A Pickup created at t=10 expires at 11; any other kind created then expires at 10.25.
        _expires = now + (kind == AnimalPropKind.Pickup ? PickupSeconds : 0.25f);
    }

    internal void Observe(AnimalPropKind kind, float now)
    {
        // Only Craft refreshes the timer and switches the kind. A Craft seen at 10.5 on a pickup
        // created at 10 becomes a Craft expiring at 10.75, so it can shorten the life; a Pickup
        // notice never extends it.
        if (kind == AnimalPropKind.Craft)
        {
            Kind = kind;
            _expires = now + 0.25f;
        }
    }

    internal bool Expired(float now)
    {
        return now >= _expires;
    }
}

internal sealed class AnimalPropSet
{
    private sealed class Entry
    {
        internal GameObject Item;
        internal Transform Parent;
        internal AnimalHeldItem Binding = new AnimalHeldItem();
        internal AnimalPropLifetime Lifetime;
    }

    private readonly Dictionary<int, Entry> _items =
        new Dictionary<int, Entry>();
    /// <summary>
    /// Keys to remove are collected here because a dictionary cannot be modified while it is being
    /// enumerated.
    /// </summary>
    private readonly List<int> _expired = new List<int>();
    /// <summary>
    /// Holds props already released. A match requires the stored object to equal the queried one,
    /// not just share its ID.
    /// </summary>
    private readonly Dictionary<int, GameObject> _retired =
        new Dictionary<int, GameObject>();

    internal bool IsRetired(GameObject item)
    {
        return item != null &&
               _retired.TryGetValue(item.GetInstanceID(), out GameObject owner) &&
               owner == item;
    }

    internal void Add(GameObject item, AnimalPropKind kind)
    {
        if (item == null) return;
        int id = item.GetInstanceID();
        // A retired item is not re-tracked for a pickup, but a Craft notice can track it again.
        if (_retired.TryGetValue(id, out GameObject retired) &&
            retired == item && kind == AnimalPropKind.Pickup)
            return;
        // An item that is already tracked only has its lifetime updated; its binding keeps what it
        // captured at first sight.
        if (_items.TryGetValue(id, out Entry existing))
        {
            existing.Lifetime.Observe(kind, Time.time);
            return;
        }

        var entry = new Entry
        {
            Item = item,
            Parent = item.transform.parent,
            Lifetime = new AnimalPropLifetime(kind, Time.time)
        };
        entry.Binding.Observe(item);
        _items[id] = entry;
    }

    internal bool Owns(Renderer renderer)
    {
        foreach (Entry entry in _items.Values)
            if (entry.Binding.Owns(renderer)) return true;
        return false;
    }

    internal void Exclude(GameObject item)
    {
        if (item == null) return;
        int id = item.GetInstanceID();
        if (_items.TryGetValue(id, out Entry entry))
        {
            entry.Binding.Release();
            _items.Remove(id);
        }
        // The item is retired even if it was never tracked, so later pickups of it are ignored.
        _retired[id] = item;
    }

    internal void Place(WolfVisual visual, bool working)
    {
        _expired.Clear();
        foreach (KeyValuePair<int, Entry> pair in _items)
        {
            Entry entry = pair.Value;
            if (entry.Item == null || !entry.Item.activeInHierarchy ||
                entry.Item.transform.parent != entry.Parent ||
                entry.Lifetime.Expired(Time.time))
            {
                if (entry.Item != null) _retired[pair.Key] = entry.Item;
                // Released props are hidden when the HideEquipment setting is on; otherwise their
                // renderers get their original flags back.
                entry.Binding.Release(Plugin.HideEquipment.Value);
                _expired.Add(pair.Key);
                continue;
            }

            // Craft props use the crafting socket at yaw 90 only while working. All other props
            // use the other socket at yaw 180.
            bool crafting = entry.Lifetime.Kind == AnimalPropKind.Craft &&
                            working;
            entry.Binding.Place(
                visual.ItemSocket(crafting),
                crafting ? 90f : 180f);
        }
        foreach (int key in _expired) _items.Remove(key);
        _expired.Clear();
        // Retired entries whose objects have been destroyed are purged, reusing the scratch list.
        foreach (var pair in _retired)
            if (pair.Value == null) _expired.Add(pair.Key);
        foreach (int key in _expired) _retired.Remove(key);
    }

    internal void Release()
    {
        foreach (Entry entry in _items.Values)
            entry.Binding.Release();
        _items.Clear();
        _retired.Clear();
    }
}
