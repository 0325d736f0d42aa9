/*
 * Draws a 32x32 icon pixel by pixel and returns it as a sprite. It clears the texture to
 * transparent, then draws an outlined paper block with a dark edge offset below and to the right,
 * a coloured band near the top, and grey rows in two columns. An outlined box then goes over the
 * right column.
 */
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SoDLorradexslist;

/// <summary>
/// A small pixel-art sprite drawn in code.
/// </summary>
internal static class Icon
{
    internal static Sprite Make()
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        // Point filtering keeps hard pixel edges when the sprite is scaled.
        tex.filterMode = FilterMode.Point;

        var clear = new Color(0f, 0f, 0f, 0f);
        var paper = new Color(0.93f, 0.91f, 0.84f);
        var outline = new Color(0.15f, 0.12f, 0.20f);
        var band = new Color(0.42f, 0.27f, 0.62f);
        var lines = new Color(0.45f, 0.43f, 0.48f);

        // Every pixel starts transparent, so anything outside the drawn shapes stays see-through.
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
                tex.SetPixel(x, y, clear);

        // main block, 24 x 26, outlined by one dark pixel all around
        for (int x = 4; x < 28; x++)
            for (int y = 3; y < 29; y++)
            {
                bool edge = x == 4 || x == 27 || y == 3 || y == 28;
                tex.SetPixel(x, y, edge ? outline : paper);
            }

        // Column 28 and row 2 sit one pixel right of and below the block, since y counts up from
        // the bottom.
        for (int y = 2; y < 28; y++)
            tex.SetPixel(28, y, outline);
        for (int x = 5; x < 29; x++)
            tex.SetPixel(x, 2, outline);

        // band, 20 x 4
        for (int x = 6; x < 26; x++)
            for (int y = 23; y < 27; y++)
                tex.SetPixel(x, y, band);
        // yy takes the values 7, 10, 13, 16 and 19, giving two columns with a gap at x 15–16.
        for (int yy = 7; yy < 21; yy += 3)
        {
            for (int x = 6; x < 15; x++)
                tex.SetPixel(x, yy, lines);
            for (int x = 17; x < 26; x++)
                tex.SetPixel(x, yy, lines);
        }
        // Rows 15 and 19 overwrite lines already drawn on the right.
        for (int x = 17; x < 26; x++)
        {
            tex.SetPixel(x, 19, outline);
            tex.SetPixel(x, 15, outline);
        }
        // These close the box spanning x 17–25 and y 15–19.
        for (int yy = 15; yy < 20; yy++)
        {
            tex.SetPixel(17, yy, outline);
            tex.SetPixel(25, yy, outline);
        }

        // Apply uploads the SetPixel changes; without it the sprite would not show them.
        tex.Apply();
        // The pivot is centred, and 32 pixels per unit makes the sprite one unit wide.
        return Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
    }
}
