/*
 * BepInEx entry point that publishes the logger and settings through static properties and then
 * applies every Harmony patch in the assembly; Settings is assigned before PatchAll because the
 * patched code reads Plugin.Settings.
 */
namespace EnemyHealthBar;

using BepInEx;
using BepInEx.Logging;
using EnemyHealthBar.Config;
using HarmonyLib;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "TorleRen.EnemyHealthBar";
    public const string ModName = "EnemyHealthBar";
    public const string ModVersion = "1.2.0";

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static ModConfig Settings { get; private set; } = null!;

    private readonly Harmony _harmony = new(ModGuid);

    private void Awake()
    {
        Log = Logger;
        Settings = new ModConfig(Config);

        _harmony.PatchAll();
        Log.LogInfo($"{ModName} by TorleRen loaded. v{ModVersion}");
    }

    private void OnDestroy()
    {
        // Removes only the patches registered under this plugin's Harmony ID.
        _harmony.UnpatchSelf();
    }
}
