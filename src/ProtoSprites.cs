/*
 * Builds each placeholder sprite on first use and caches it, drawing a 64-pixel white square or a
 * white disc on transparency so that SpriteRenderer colour can tint it.
 */
using UnityEngine;

// Flat placeholder sprites generated at runtime, so no asset files are needed.
public static class ProtoSprites
{
    static Sprite _square;
    static Sprite _circle;

    public static Sprite Square => _square ?? (_square = Make(false));
    public static Sprite Circle => _circle ?? (_circle = Make(true));

    static Sprite Make(bool circle)
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var c = new Vector2((size - 1) / 2f, (size - 1) / 2f);

        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Pixels within 31 of the centre at 31.5 are kept; the rest become clear.
                bool inside = !circle || Vector2.Distance(new Vector2(x, y), c) <= size / 2f - 1f;
                tex.SetPixel(x, y, inside ? Color.white : Color.clear);
            }
        tex.Apply();

        // Setting pixels per unit equal to size makes the sprite one world unit wide, with a
        // centred pivot.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
    }
}
