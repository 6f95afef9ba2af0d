/*
 * Turns one hit into a floating damage number. Spawn checks the setting, builds a DamageTextStyle
 * from the current configuration and the damage amount, and hands both to a new FloatingDamageText
 * object, which then manages its own lifetime. DamageTextStyle is an immutable snapshot of colour,
 * size, timing, scale and format, read once per spawn, so later setting changes affect only later
 * numbers.
 */
namespace EnemyHealthBar.Services;

using EnemyHealthBar.UI;
using EnemyHealthBar.Utilities;
using UnityEngine;

internal static class DamageTextSpawner
{
    internal static void Spawn(Vector3 worldPosition, int damage)
    {
        // Repeats the enabled check so that Spawn honours the setting on its own, not only through
        // its caller.
        if (!Plugin.Settings.DamageTextEnabled.Value)
        {
            return;
        }

        DamageTextStyle style = DamageTextStyle.FromDamage(damage);
        GameObject gameObject = new("EnemyHealthBar_DamageText");
        FloatingDamageText text = gameObject.AddComponent<FloatingDamageText>();
        text.Initialize(damage, worldPosition, style);
    }
}

internal readonly struct DamageTextStyle
{
    internal readonly Color Color;
    internal readonly float Size;
    internal readonly float Lifetime;
    internal readonly float FloatSpeed;
    internal readonly float FadeMultiplier;
    internal readonly float CanvasScale;
    internal readonly string Format;

    private DamageTextStyle(
        Color color,
        float size,
        float lifetime,
        float floatSpeed,
        float fadeMultiplier,
        float canvasScale,
        string format)
    {
        Color = color;
        Size = size;
        Lifetime = lifetime;
        FloatSpeed = floatSpeed;
        FadeMultiplier = fadeMultiplier;
        CanvasScale = canvasScale;
        Format = format;
    }

    /// <summary>
    /// Tiers are tested critical first, then medium; with thresholds of 50 and 20, damage 60 is
    /// critical, 30 is medium, and 10 keeps the base colour and size. Tiers are skipped entirely
    /// when UseDamageTiers is off.
    /// </summary>
    internal static DamageTextStyle FromDamage(int damage)
    {
        var settings = Plugin.Settings;
        // A colour string that fails to parse falls back to the given default, and so does each
        // tier colour.
        Color color = ColorUtils.Parse(settings.DamageTextColor.Value, new Color(1f, 0.6f, 0.18f));
        float size = settings.DamageTextSize.Value;

        if (settings.UseDamageTiers.Value)
        {
            if (damage >= settings.CriticalDamageThreshold.Value)
            {
                color = ColorUtils.Parse(settings.CriticalDamageTextColor.Value, new Color(1f, 0.31f, 0.27f));
                size = settings.CriticalDamageTextSize.Value;
            }
            else if (damage >= settings.MediumDamageThreshold.Value)
            {
                color = ColorUtils.Parse(settings.MediumDamageTextColor.Value, new Color(1f, 0.83f, 0.35f));
                size = settings.MediumDamageTextSize.Value;
            }
        }

        // Lifetime is floored at 0.05 seconds and canvas scale at 0.001, so a zero or negative
        // setting cannot produce a zero-length or zero-size number.
        return new DamageTextStyle(
            color,
            size,
            Mathf.Max(0.05f, settings.DamageTextLifetime.Value),
            settings.DamageTextFloatSpeed.Value,
            settings.DamageTextFadeMultiplier.Value,
            Mathf.Max(0.001f, settings.DamageTextScale.Value),
            settings.DamageTextFormat.Value);
    }
}
