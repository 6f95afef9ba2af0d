/*
 * Binds every user-tunable setting for the enemy health bar and the floating damage numbers to a
 * BepInEx configuration file, and exposes each setting as a typed entry. The constructor runs each
 * Bind call once. Bind reads the saved value for a section and key, or falls back to the default
 * given here, and each resulting entry is kept in a readonly field. Callers read the current
 * setting through an entry's Value property, so an instance must be built from a ConfigFile before
 * any such read.
 */
using BepInEx.Configuration;

namespace EnemyHealthBar.Config;

/// <summary>
/// Holder with no behaviour beyond construction; all state lives in the ConfigEntry objects it
/// keeps, and the fields cannot be reassigned after the constructor.
/// </summary>
internal sealed class ModConfig
{
    /// <summary>
    /// Visibility switches for the bar and its number readout, all bound in the "Health Bar"
    /// section.
    /// </summary>
    internal readonly ConfigEntry<bool> HealthBarEnabled;
    internal readonly ConfigEntry<bool> AlwaysVisible;
    internal readonly ConfigEntry<bool> ShowHealthText;
    internal readonly ConfigEntry<bool> ShowMaxHealth;

    /// <summary>
    /// Bar geometry and smoothing. Width and height are canvas units and BarScale converts them to
    /// world size, so with the defaults a uniformly scaled canvas comes out about 210 × 0.0068 ≈
    /// 1.43 by 28 × 0.0068 ≈ 0.19 world units.
    /// </summary>
    internal readonly ConfigEntry<float> BarWidth;
    internal readonly ConfigEntry<float> BarHeight;
    internal readonly ConfigEntry<float> BarScale;
    internal readonly ConfigEntry<float> BarLerpSpeed;

    /// <summary>
    /// Placement above the enemy, and the timings for hiding the bar once damage stops or the
    /// viewer moves away; times are in seconds, as the descriptions state.
    /// </summary>
    internal readonly ConfigEntry<float> HeightAboveEnemy;
    internal readonly ConfigEntry<float> MaxAutoHeight;
    internal readonly ConfigEntry<float> HideAfterSeconds;
    internal readonly ConfigEntry<float> HideFadeDuration;
    internal readonly ConfigEntry<float> FadeDistance;

    /// <summary>
    /// Colours are stored as HTML-format strings rather than colour values, so they must be parsed
    /// before use. The background default has eight hex digits, with the extra pair holding alpha,
    /// while the other colours use six.
    /// </summary>
    internal readonly ConfigEntry<string> BarColor;
    internal readonly ConfigEntry<string> LowHealthBarColor;
    internal readonly ConfigEntry<string> BackgroundColor;
    internal readonly ConfigEntry<string> TextColor;
    internal readonly ConfigEntry<string> LowHealthTextColor;
    /// <summary>
    /// Fraction of health on a 0 to 1 scale, not a percentage, so the default 0.3 corresponds to 30
    /// health out of 100.
    /// </summary>
    internal readonly ConfigEntry<float> LowHealthThreshold;

    /// <summary>
    /// Styling of the health numbers; the outline width is also on a 0 to 1 scale, per its
    /// description.
    /// </summary>
    internal readonly ConfigEntry<float> TextSize;
    internal readonly ConfigEntry<float> TextOffsetY;
    internal readonly ConfigEntry<bool> TextBold;
    internal readonly ConfigEntry<float> TextOutlineWidth;
    internal readonly ConfigEntry<string> TextOutlineColor;

    /// <summary>
    /// Floating damage number settings live in their own "Damage Text" section, so their keys may
    /// repeat keys from the bar section, as "Enabled" does, without colliding.
    /// </summary>
    internal readonly ConfigEntry<bool> DamageTextEnabled;
    internal readonly ConfigEntry<string> DamageTextFormat;
    internal readonly ConfigEntry<bool> UseDamageTiers;

    /// <summary>
    /// Motion and lifetime of each damage number; the offsets and the canvas scale are world-space
    /// values.
    /// </summary>
    internal readonly ConfigEntry<float> DamageTextHeightOffset;
    internal readonly ConfigEntry<float> DamageTextRandomOffset;
    internal readonly ConfigEntry<float> DamageTextLifetime;
    internal readonly ConfigEntry<float> DamageTextFloatSpeed;
    internal readonly ConfigEntry<float> DamageTextFadeMultiplier;
    internal readonly ConfigEntry<float> DamageTextScale;

    internal readonly ConfigEntry<string> DamageTextColor;
    internal readonly ConfigEntry<float> DamageTextSize;

    /// <summary>
    /// Tier thresholds are ints, so they are whole damage amounts. By their descriptions each is
    /// the minimum damage for its style, so with the defaults of 30 and 60 a hit of 45 reaches the
    /// medium style but not the critical one.
    /// </summary>
    internal readonly ConfigEntry<int> MediumDamageThreshold;
    internal readonly ConfigEntry<string> MediumDamageTextColor;
    internal readonly ConfigEntry<float> MediumDamageTextSize;

    /// <summary>
    /// Defaults rise from the medium tier: 60 against 30 for the threshold and 42 against 35 for
    /// the text size.
    /// </summary>
    internal readonly ConfigEntry<int> CriticalDamageThreshold;
    internal readonly ConfigEntry<string> CriticalDamageTextColor;
    internal readonly ConfigEntry<float> CriticalDamageTextSize;

    /// <summary>
    /// Only entry in the "Debug" section.
    /// </summary>
    internal readonly ConfigEntry<bool> VerboseLogging;

    /// <summary>
    /// No acceptable-value constraint is attached to any entry, so a value edited out of range in
    /// the file is returned unchanged.
    /// </summary>
    internal ModConfig(ConfigFile config)
    {
        // Each Bind takes a section, key, default value and description. The section and key pair
        // identifies the entry in the file, so renaming either string leaves an existing saved
        // value behind, and the default is used instead.
        HealthBarEnabled = config.Bind(
            "Health Bar",
            "Enabled",
            true,
            "Show enemy health bars.");

        AlwaysVisible = config.Bind(
            "Health Bar",
            "AlwaysVisible",
            false,
            "Always show health bars, even without recent damage.");

        ShowHealthText = config.Bind(
            "Health Bar",
            "ShowHealthText",
            true,
            "Show health numbers above the bar.");

        ShowMaxHealth = config.Bind(
            "Health Bar",
            "ShowMaxHealth",
            true,
            "Show current/max health instead of current health only.");

        BarWidth = config.Bind(
            "Health Bar",
            "BarWidth",
            210f,
            "World-space health bar canvas width.");

        BarHeight = config.Bind(
            "Health Bar",
            "BarHeight",
            28f,
            "World-space health bar canvas height.");

        BarScale = config.Bind(
            "Health Bar",
            "BarScale",
            0.0068f,
            "World-space health bar scale.");

        BarLerpSpeed = config.Bind(
            "Health Bar",
            "BarLerpSpeed",
            11f,
            "Health bar fill smoothing speed.");

        HeightAboveEnemy = config.Bind(
            "Health Bar",
            "HeightAboveEnemy",
            0.4f,
            "How far above the enemy's highest point the bar sits.");

        MaxAutoHeight = config.Bind(
            "Health Bar",
            "MaxAutoHeight",
            3.5f,
            "Highest point the bar is allowed to be placed at above the enemy. Stops a stray effect or an oversized mesh from throwing the bar into the sky.");

        HideAfterSeconds = config.Bind(
            "Health Bar",
            "HideAfterSeconds",
            8f,
            "Hide health bar after this many seconds without damage.");

        HideFadeDuration = config.Bind(
            "Health Bar",
            "HideFadeDuration",
            0.45f,
            "Fade-out duration before the bar disappears.");

        FadeDistance = config.Bind(
            "Health Bar",
            "FadeDistance",
            48f,
            "Distance where health bar fully fades out.");

        // The description text is written into the file next to the entry, so this wording is what
        // players see when they edit the setting by hand.
        BarColor = config.Bind(
            "Health Bar",
            "BarColor",
            "#B32B24",
            "Health bar color in HTML format. Kept away from the bright end on purpose: the game's bloom turns a saturated colour into a glow that swallows the numbers.");

        LowHealthBarColor = config.Bind(
            "Health Bar",
            "LowHealthBarColor",
            "#C79A1E",
            "Health bar color below low health threshold.");

        BackgroundColor = config.Bind(
            "Health Bar",
            "BackgroundColor",
            "#16191ECC",
            "Health bar background color in HTML format.");

        TextColor = config.Bind(
            "Health Bar",
            "TextColor",
            "#F7F8FA",
            "Health text color in HTML format.");

        LowHealthTextColor = config.Bind(
            "Health Bar",
            "LowHealthTextColor",
            "#FFD447",
            "Health text color below low health threshold.");

        LowHealthThreshold = config.Bind(
            "Health Bar",
            "LowHealthThreshold",
            0.3f,
            "Low health threshold from 0 to 1.");

        TextSize = config.Bind(
            "Health Bar",
            "TextSize",
            14f,
            "Health text size.");

        TextOffsetY = config.Bind(
            "Health Bar",
            "TextOffsetY",
            0f,
            "Health text vertical offset.");

        TextBold = config.Bind(
            "Health Bar",
            "TextBold",
            true,
            "Draw the health numbers in bold.");

        TextOutlineWidth = config.Bind(
            "Health Bar",
            "TextOutlineWidth",
            0.25f,
            "Thickness of the outline around the health numbers, from 0 to 1. This is what keeps them readable against the bar.");

        TextOutlineColor = config.Bind(
            "Health Bar",
            "TextOutlineColor",
            "#000000",
            "Colour of the outline around the health numbers.");

        DamageTextEnabled = config.Bind(
            "Damage Text",
            "Enabled",
            true,
            "Show floating damage numbers.");

        // Text around the {damage} placeholder is kept as is; with the default, replacing the
        // placeholder with 45 yields "-45".
        DamageTextFormat = config.Bind(
            "Damage Text",
            "TextFormat",
            "-{damage}",
            "Damage text format. Use {damage} as placeholder.");

        UseDamageTiers = config.Bind(
            "Damage Text",
            "UseDamageTiers",
            true,
            "Use separate colors/sizes for medium and critical damage.");

        DamageTextHeightOffset = config.Bind(
            "Damage Text",
            "HeightOffset",
            1.65f,
            "Damage text height above enemy transform.");

        // The key string stored in the file differs from the field name here
        // ("RandomOffsetRadius"), as it does for several entries below; only the key string
        // matters to the file.
        DamageTextRandomOffset = config.Bind(
            "Damage Text",
            "RandomOffsetRadius",
            0.28f,
            "Random offset radius for damage text.");

        DamageTextLifetime = config.Bind(
            "Damage Text",
            "Lifetime",
            1.05f,
            "Damage text lifetime.");

        DamageTextFloatSpeed = config.Bind(
            "Damage Text",
            "FloatSpeed",
            1.25f,
            "Damage text upward movement distance.");

        DamageTextFadeMultiplier = config.Bind(
            "Damage Text",
            "FadeMultiplier",
            1f,
            "Damage text fade multiplier.");

        DamageTextScale = config.Bind(
            "Damage Text",
            "Scale",
            0.0105f,
            "World-space damage text canvas scale.");

        DamageTextColor = config.Bind(
            "Damage Text",
            "Color",
            "#FF9A2F",
            "Default damage text color.");

        DamageTextSize = config.Bind(
            "Damage Text",
            "Size",
            30f,
            "Default damage text size.");

        // Default text size for each tier is set in the entry that follows its colour; the plain
        // style uses 30 for text below the medium threshold.
        MediumDamageThreshold = config.Bind(
            "Damage Text",
            "MediumDamageThreshold",
            30,
            "Minimum damage for medium damage text style.");

        MediumDamageTextColor = config.Bind(
            "Damage Text",
            "MediumColor",
            "#FFD35A",
            "Medium damage text color.");

        MediumDamageTextSize = config.Bind(
            "Damage Text",
            "MediumSize",
            35f,
            "Medium damage text size.");

        CriticalDamageThreshold = config.Bind(
            "Damage Text",
            "CriticalDamageThreshold",
            60,
            "Minimum damage for critical damage text style.");

        CriticalDamageTextColor = config.Bind(
            "Damage Text",
            "CriticalColor",
            "#FF4E45",
            "Critical damage text color.");

        CriticalDamageTextSize = config.Bind(
            "Damage Text",
            "CriticalSize",
            42f,
            "Critical damage text size.");

        // Off by default.
        VerboseLogging = config.Bind(
            "Debug",
            "VerboseLogging",
            false,
            "Enable verbose logs.");
    }
}
