/*
 * Borrows one spawned item so it can be posed at a socket and later handed back as it was. Observe
 * records the item's parent, its local pose, each renderer's forceRenderingOff flag and the centre
 * of its bounds. Place moves the item onto a socket and forces it visible, and Release puts the
 * pose and flags back. The item counts as borrowed only while it keeps the parent recorded in
 * Observe; once it is reparented, Place gives it up and Release leaves its state alone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AskaWolfPrototype;

internal sealed class AnimalHeldItem
{
    /// <summary>
    /// Pairs each renderer under the item with its forceRenderingOff value at observe time, so
    /// release can restore that value.
    /// </summary>
    private readonly List<(Renderer Renderer, bool Original)> _renderers =
        new List<(Renderer, bool)>();
    private GameObject _item;
    private Transform _parent;
    private Vector3 _localPosition;
    private Vector3 _center;
    private Quaternion _localRotation;

    internal bool Owns(Renderer renderer)
    {
        return _item != null && renderer != null &&
               (renderer.gameObject == _item ||
                renderer.transform.IsChildOf(_item.transform));
    }

    internal bool Observe(GameObject item)
    {
        // Observing the same item again does nothing and returns false. A different item, or null,
        // first releases the current one.
        if (_item == item) return false;
        Release();
        if (item == null) return false;
        _item = item;
        Transform t = item.transform;
        _parent = t.parent;
        _localPosition = t.localPosition;
        _localRotation = t.localRotation;

        bool first = true;
        Bounds bounds = new Bounds();
        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            _renderers.Add((renderer, renderer.forceRenderingOff));
            if (first)
            {
                bounds = renderer.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        // The combined world bounds centre of all renderers is stored in the item's local space,
        // so Place can land the visual centre rather than the pivot on the socket. It is zero when
        // the item has no renderers.
        _center = first ? Vector3.zero : t.InverseTransformPoint(bounds.center);
        Plugin.Logger.LogInfo("Animal temporary item attached: " + item.name);
        return true;
    }

    internal void Place(Transform socket, float yaw = 90f)
    {
        if (_item == null || socket == null) return;
        // The item was reparented elsewhere, so it is dropped without being moved.
        if (_item.transform.parent != _parent)
        {
            Release();
            return;
        }

        Transform t = _item.transform;
        t.rotation = socket.rotation * Quaternion.Euler(0f, yaw, 0f);
        // Subtracting the rotated and scaled centre offset puts the bounds centre exactly at the
        // socket position.
        t.position = socket.position - t.TransformVector(_center);
        foreach ((Renderer renderer, bool _) in _renderers)
        {
            if (renderer != null) renderer.forceRenderingOff = false;
        }
    }

    internal void Release(bool hide = false)
    {
        // The pose and renderer flags are restored only while the item still sits under its
        // recorded parent. Otherwise the new parent's state is left untouched.
        bool owned = _item != null && _item.transform.parent == _parent;
        if (owned)
        {
            _item.transform.localPosition = _localPosition;
            _item.transform.localRotation = _localRotation;
        }

        // When hide is set, every renderer is forced off; otherwise each one gets its original
        // flag back.
        foreach ((Renderer renderer, bool original) in _renderers)
        {
            if (owned && renderer != null)
                renderer.forceRenderingOff = hide || original;
        }

        _renderers.Clear();
        _item = null;
        _parent = null;
    }
}
