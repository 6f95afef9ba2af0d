/*
 * Parses HTML-style colour strings through Unity's ColorUtility, returning the caller's fallback
 * on failure, and replaces a colour's alpha clamped to 0 through 1.
 */
namespace EnemyHealthBar.Utilities;

using UnityEngine;

internal static class ColorUtils
{
    internal static Color Parse(string htmlColor, Color fallback)
    {
        return ColorUtility.TryParseHtmlString(htmlColor, out Color color) ? color : fallback;
    }

    internal static Color WithAlpha(Color color, float alpha)
    {
        color.a = Mathf.Clamp01(alpha);
        return color;
    }
}
