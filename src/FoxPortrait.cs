/*
 * Lazily builds a sprite from a PNG embedded in the assembly, decoding it with Unity's
 * ImageConversion into a new RGBA32 texture. The first successful Get stores the sprite and
 * texture in static fields, and later calls return the cached sprite. On failure it destroys what
 * it created and rethrows, leaving the cache empty so the next call tries again.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaWolfPrototype;

// Embedded PNG -> Texture2D -> Sprite; never mutates native art.
internal static class FoxPortrait
{
    private static Texture2D _texture;
    private static Sprite _sprite;

    internal static Sprite Get()
    {
        if (_sprite != null) return _sprite;
        using (Stream stream = typeof(FoxPortrait).Assembly.GetManifestResourceStream("AskaWolfPrototype.FoxPortrait.png") ??
            throw new InvalidOperationException("Embedded Fox portrait is missing."))
        using (MemoryStream output = new MemoryStream())
        {
            stream.CopyTo(output);
            // LoadImage replaces the 2x2 size with the PNG's own dimensions, and its true argument
            // marks the texture non-readable after upload.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(output.ToArray()), true))
                    throw new InvalidOperationException("Unity could not decode the Fox portrait PNG.");
                texture.name = "AskaWolfPrototype_FoxPortrait";
                // DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from freeing the
                // texture and sprite while the static fields still reference them.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // The sprite covers the whole texture, with a centered pivot and 100 pixels per
                // unit.
                _sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                if (_sprite == null) throw new InvalidOperationException("Unity could not create the Fox portrait sprite.");
                _sprite.name = "AskaWolfPrototype_FoxPortrait";
                _sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _texture = texture;
                return _sprite;
            }
            catch
            {
                if (_sprite != null) UnityEngine.Object.Destroy(_sprite);
                _sprite = null;
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
    }
}
