using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace SoDLorradexslist;

public static class Theme
{
    public enum Colour { Game, Red, Amber, Violet, Blue, White }

    /// <summary>
    /// Keyed by native pointer; holds the colour last written to each graphic.
    /// </summary>
    static readonly Dictionary<IntPtr, Color> applied = new();
    static readonly HashSet<string> logged = new();

    // Hue per theme; Game and White have none.
    static float Hue(Colour c) => c switch
    {
        Colour.Red => 0.985f, Colour.Amber => 0.09f, Colour.Violet => 0.80f, Colour.Blue => 0.60f,
        _ => -1f,
    };

    static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

    internal static Color Map(Color orig, Colour theme)
    {
        Color.RGBToHSV(orig, out var h, out var s, out var v);
        if (s < 0.12f || v < 0.04f) return orig;     // near-neutral and the black: left alone

        // New colour = the theme's hue with this colour's saturation and value held, so the
        // scheme's own contrast is kept while every hue moves. White takes the value only.
        var grey = new Color(v, v, v, orig.a);
        if (theme == Colour.White) return grey;
        var c = Color.HSVToRGB(Hue(theme), s, v);
        c.a = orig.a;
        float ol = Lum(orig);
        // A mapped colour at least as bright as the original is used as is.
        if (Lum(c) >= ol) return c;
        // Dark colours drop below the original luminance at full saturation (pure blue is
        // 0.07). Pull toward the grey at this value until it fits: darker, same hue, same s.
        float lo = 0, hi = 1;
        // The grey at this value always fits, since luminance never exceeds the largest channel;
        // 12 halvings narrow the blend to 1/4096.
        for (int i = 0; i < 12; i++)
        {
            float m = (lo + hi) / 2;
            if (Lum(Color.Lerp(c, grey, m)) >= ol) hi = m; else lo = m;
        }
        // Returns hi, the side known to fit.
        return Color.Lerp(c, grey, hi);
    }

    internal static void Apply(UnityEngine.Component root)
    {
        var theme = Plugin.Colours.Value;
        if (theme == Colour.Game) return;
        var gs = root.GetComponentsInChildren<Graphic>(true);
        foreach (var g in gs)
        {
            // RawImages are skipped.
            if (g == null || g.TryCast<RawImage>() != null) continue;
            Color orig = g.color;
            // Reapply only when the scheme has changed what we wrote.
            if (applied.TryGetValue(g.Pointer, out Color prev) && prev == orig) continue;
            float h, s, v;
            UnityEngine.Color.RGBToHSV(orig, out h, out s, out v);
            Color nc = theme != Colour.White && s < 0.05f && v > 0.95f && g.TryCast<Image>() != null
                // Near-white images take a light tint of the theme's hue.
                ? Color.Lerp(Color.white, Color.HSVToRGB(Hue(theme), 1f, 1f), 0.13f) * new Color(1, 1, 1, orig.a)
                : Map(orig, theme);
            g.color = nc;
            applied[g.Pointer] = nc;
            string look = ColorUtility.ToHtmlStringRGBA(orig);
            // At most 40 distinct original colours are logged.
            if (logged.Count < 40 && logged.Add(look))
                Plugin.L.LogInfo($"[KL] colour {g.GetIl2CppType().Name} {g.name}: #{look} -> #{ColorUtility.ToHtmlStringRGBA(nc)}");
        }
    }
}
