/*
 * Draws a bow string on its own LineRenderer under a display root, copying the look settings of
 * the bow's string renderer. Create builds the copy disabled. Each Tick reads the bow's three
 * string points and writes them into the copy. Tick then stops the source renderer from drawing
 * through forceRenderingOff. Dispose puts back the source flag that was read at construction and
 * destroys the copy's object. Once IsValid turns false, Tick keeps the copy disabled until
 * Dispose.
 */
using SSSGame;
using SSSGame.Combat;
using UnityEngine;

namespace AskaWolfPrototype;

/// <summary>
/// Owns a separate LineRenderer copied from the real bow string.  The source
/// renderer is only hidden for copy-life and restored when the copy ends.
/// </summary>
internal sealed class AnimalBowString : System.IDisposable
{
    /// <summary>
    /// Shared across all instances, so a failed Create logs its warning only once per process.
    /// </summary>
    private static bool _warned;
    private readonly RangedWeapon _bow;
    private readonly Transform _sourceRoot;
    private readonly LineRenderer _source, _copy;
    private readonly bool _hidden;

    private AnimalBowString(RangedWeapon bow, Transform sourceRoot, LineRenderer copy)
    {
        _bow = bow;
        _sourceRoot = sourceRoot;
        _source = bow.stringRenderer;
        _copy = copy;
        // Read before any Tick forces the source off, so Dispose restores the flag that was set
        // before this copy existed.
        _hidden = _source.forceRenderingOff;
    }

    /// <summary>
    /// Besides the Unity null checks, the copy becomes invalid if the bow now uses a different
    /// string renderer from the one copied.
    /// </summary>
    internal bool IsValid =>
        _bow != null && _sourceRoot != null && _source != null && _copy != null &&
        _bow.stringRenderer == _source && _bow.localStringPoint0 != null &&
        _bow.localStringPoint1 != null && _bow.localStringPointArrow != null;

    internal static AnimalBowString Create(RangedWeapon bow, Transform sourceRoot, Transform displayRoot)
    {
        if (bow == null || bow.stringRenderer == null || bow.localStringPoint0 == null ||
            bow.localStringPoint1 == null || bow.localStringPointArrow == null)
        {
            return null;
        }
        // Created before the try so the catch can destroy it if any setup step throws.
        var obj = new GameObject("Animal bow string visual");
        try
        {
            obj.layer = displayRoot.gameObject.layer;
            obj.transform.SetParent(displayRoot, false);
            var copy = obj.AddComponent<LineRenderer>();
            var source = bow.stringRenderer;
            copy.sharedMaterials = source.sharedMaterials;
            // Points written in Tick are local to the display root, so the string moves with
            // whatever that root is placed on.
            copy.useWorldSpace = false;
            // Three points, in the order Tick writes them: one end, the arrow point, then the
            // other end.
            copy.positionCount = 3;
            copy.loop = false;
            copy.startWidth = source.startWidth;
            copy.endWidth = source.endWidth;
            copy.startColor = source.startColor;
            copy.endColor = source.endColor;
            copy.numCapVertices = source.numCapVertices;
            copy.numCornerVertices = source.numCornerVertices;
            copy.alignment = source.alignment;
            copy.textureMode = source.textureMode;
            copy.shadowCastingMode = source.shadowCastingMode;
            copy.receiveShadows = source.receiveShadows;
            // Stays hidden until the first Tick decides visibility from the source.
            copy.enabled = false;
            return new AnimalBowString(bow, sourceRoot, copy);
        }
        catch (System.Exception ex)
        {
            Object.Destroy(obj);
            if (!_warned)
            {
                _warned = true;
                Plugin.Logger.LogWarning(
                    "Bow string visual unavailable; fox display retained: " + ex.Message);
            }
            return null;
        }
    }

    internal void Tick()
    {
        if (!IsValid)
        {
            if (_copy != null) _copy.enabled = false;
            return;
        }
        // Each point is converted into sourceRoot's local space and used as a local position under
        // the display root. The copy therefore keeps the string's shape relative to the item,
        // wherever the display sits.
        _copy.SetPosition(0, _sourceRoot.InverseTransformPoint(_bow.localStringPoint0.position));
        _copy.SetPosition(
            1,
            _sourceRoot.InverseTransformPoint(_bow.localStringPointArrow.position));
        _copy.SetPosition(2, _sourceRoot.InverseTransformPoint(_bow.localStringPoint1.position));
        // The copy is shown only while the source renderer is enabled and its object is active in
        // the hierarchy.
        _copy.enabled = _source.enabled && _source.gameObject.activeInHierarchy;
        _copy.forceRenderingOff = false;
        // The original string stays in place but is not drawn while the copy shows.
        _source.forceRenderingOff = true;
    }

    public void Dispose()
    {
        // The null checks let Dispose run after either renderer has already been destroyed.
        if (_source != null) _source.forceRenderingOff = _hidden;
        if (_copy != null) Object.Destroy(_copy.gameObject);
    }
}
