// Stand-in for the game's classes that the plug-in patches and calls; not the game itself.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Harmony patches these methods by name, so names and parameter names stay as the game's.</summary>
public class EnemyHealth : MonoBehaviour
{
    public int health;
    private int healthCurrent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => healthCurrent = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() => healthCurrent = health;

    /// <summary>A hit as the host or single player takes it: health drops, HurtRPC runs, and at zero the enemy dies.</summary>
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        HurtRPC(_damage, _hurtDirection);
        if (healthCurrent == 0) Death();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC() { }
}

public class EnemyRigidbody : MonoBehaviour { }

public static class SemiFunc
{
    /// <summary>Set by the host: false plays a client that only hears of hits through HurtRPC.</summary>
    public static bool MasterClientOrSingleplayer = true;

    public static bool IsMasterClientOrSingleplayer() => MasterClientOrSingleplayer;
}
