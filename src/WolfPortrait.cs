/*
 * Loads the embedded PNG once into a texture and a centered full-rect sprite cached in static
 * fields, so later calls return the same sprite. Both get DontUnloadUnusedAsset so Unity's
 * unused-asset cleanup keeps them; on any failure the partly created objects are destroyed, the
 * cache stays empty and the next call tries again.
 */
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaWolfPrototype;

internal static class WolfPortrait
{
    private static Texture2D _texture;
    private static Sprite _sprite;

    internal static Sprite Get()
    {
        if (_sprite != null)
        {
            return _sprite;
        }
        using var stream = typeof(WolfPortrait).Assembly.GetManifestResourceStream(
            "AskaWolfPrototype.WolfPortrait.png") ??
            throw new System.InvalidOperationException("Embedded Wolf portrait is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            // LoadImage resizes the 2x2 texture to the PNG's dimensions, and passing true marks it
            // no longer readable from script.
            if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(memory.ToArray()), true))
            {
                throw new System.InvalidOperationException("Unity could not decode the Wolf portrait PNG.");
            }
            texture.name = "AskaWolfPrototype_WolfPortrait";
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            // The rect covers the whole decoded texture, the pivot is its center and 100 pixels
            // make one world unit.
            _sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(.5f, .5f),
                100f,
                0u,
                SpriteMeshType.FullRect);
            if (_sprite == null)
            {
                throw new System.InvalidOperationException("Unity could not create the Wolf portrait sprite.");
            }
            _sprite.name = "AskaWolfPrototype_WolfPortrait";
            _sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _texture = texture;
            return _sprite;
        }
        catch
        {
            if (_sprite != null)
            {
                UnityEngine.Object.Destroy(_sprite);
            }
            _sprite = null;
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }
}
