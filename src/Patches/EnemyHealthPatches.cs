/*
 * Hooks the game's enemy health lifecycle through Harmony postfixes so that each enemy carries an
 * EnemyHealthBarDisplay and hits produce floating damage numbers. The Awake and OnSpawn postfixes
 * attach the display, reusing one already present. OnSpawn also seeds the display at full health
 * without a reveal. The HurtRPC postfix pushes health to the display: it reads the real current
 * value on the master client or in singleplayer, and subtracts the reported damage on other
 * clients. Death and DeathRPC tear the display down and drop the enemy's entry from the shared,
 * instance-ID-keyed damage-text timestamp table.
 */
namespace EnemyHealthBar.Patches;

using EnemyHealthBar.Services;
using EnemyHealthBar.UI;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

[HarmonyPatch]
internal static class EnemyHealthPatches
{
    /// <summary>
    /// Time.time of the last damage text spawned per enemy, keyed by GetInstanceID and shared by
    /// all enemies; entries are removed in DestroyHealthBar.
    /// </summary>
    private static readonly Dictionary<int, float> LastDamageTextTimeByEnemy = new();
    /// <summary>
    /// Reads EnemyHealth's healthCurrent field by name through Harmony's field accessor; only the
    /// host path of the HurtRPC postfix uses it.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyHealth, int> HealthCurrentRef =
        AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    private static void EnemyHealthAwakePostfix(EnemyHealth __instance)
    {
        try
        {
            EnsureHealthBar(__instance);
            if (Plugin.Settings.VerboseLogging.Value)
            {
                Plugin.Log.LogInfo($"Initialized health bar for {__instance.name}");
            }
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"EnemyHealthBar Awake patch failed: {exception}");
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    private static void EnemyHealthOnSpawnPostfix(EnemyHealth __instance)
    {
        EnemyHealthBarDisplay display = EnsureHealthBar(__instance);
        // Passes max health as both current and max, so a newly spawned enemy shows a full bar
        // that snaps into place without revealing itself.
        display.SetHealth(__instance.health, __instance.health, silent: true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyHealth), "HurtRPC")]
    private static void EnemyHealthHurtRpcPostfix(EnemyHealth __instance, int _damage, Vector3 _hurtDirection)
    {
        // A missing instance or zero or negative damage returns early, so neither the bar nor the
        // damage text reacts.
        if (__instance == null || _damage <= 0)
        {
            return;
        }

        try
        {
            EnemyHealthBarDisplay display = EnsureHealthBar(__instance);
            // Only the master client or singleplayer reads the stored current health; other
            // clients estimate it by subtracting _damage from their own displayed value.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                display.SetHealth(HealthCurrentRef(__instance), __instance.health, silent: false);
            }
            else
            {
                display.ApplyClientDamage(_damage, __instance.health);
            }

            // Runs after the health update and is throttled per enemy inside SpawnDamageText.
            SpawnDamageText(__instance, _damage);
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogError($"EnemyHealthBar HurtRPC patch failed: {exception}");
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    private static void EnemyHealthDeathRpcPostfix(EnemyHealth __instance)
    {
        DestroyHealthBar(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    private static void EnemyHealthDeathPostfix(EnemyHealth __instance)
    {
        DestroyHealthBar(__instance);
    }

    private static EnemyHealthBarDisplay EnsureHealthBar(EnemyHealth enemyHealth)
    {
        EnemyHealthBarDisplay? existing = enemyHealth.GetComponent<EnemyHealthBarDisplay>();
        // Reusing an existing component keeps repeated Awake, OnSpawn and HurtRPC calls from
        // stacking several displays on one enemy.
        return existing != null ? existing : enemyHealth.gameObject.AddComponent<EnemyHealthBarDisplay>();
    }

    private static void DestroyHealthBar(EnemyHealth enemyHealth)
    {
        if (enemyHealth == null)
        {
            return;
        }

        // Dropping the timestamp keeps the shared dictionary from holding entries for dead
        // enemies.
        LastDamageTextTimeByEnemy.Remove(enemyHealth.GetInstanceID());

        EnemyHealthBarDisplay? display = enemyHealth.GetComponent<EnemyHealthBarDisplay>();
        if (display != null)
        {
            display.KillImmediately();
        }
    }

    private static void SpawnDamageText(EnemyHealth enemyHealth, int damage)
    {
        if (!Plugin.Settings.DamageTextEnabled.Value)
        {
            return;
        }

        int enemyId = enemyHealth.GetInstanceID();
        float now = Time.time;
        // Hits on the same enemy less than 0.05 seconds apart show one number; for example, hits
        // at 10.00 and 10.03 yield one text, and a third at 10.06 yields another.
        if (LastDamageTextTimeByEnemy.TryGetValue(enemyId, out float lastTime) && now - lastTime < 0.05f)
        {
            return;
        }

        LastDamageTextTimeByEnemy[enemyId] = now;

        // Damage is clamped to 1 through 9999 for display, so 12000 shows as 9999.
        DamageTextSpawner.Spawn(
            enemyHealth.transform.position + Vector3.up * Plugin.Settings.DamageTextHeightOffset.Value,
            Mathf.Clamp(damage, 1, 9999));
    }
}
