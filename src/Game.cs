using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace LuckyDice;

/// <summary>
/// Finding things in the running game and hurting them. Cached references are
/// checked before use, because a reference can outlive its object.
/// </summary>
internal static class Game {

    /// <summary>False for a reference whose object is gone (collected or destroyed).</summary>
    public static bool Alive(UnityEngine.Object o) => o != null && !o.WasCollected && o;

    private static Player player;
    private static PickupSpawner spawner;
    /// <summary>
    /// The player, looked up again when the cached one is gone.
    /// </summary>
    public static Player GetPlayer() {
        if (Alive(player)) return player;
        try { player = UnityEngine.Object.FindObjectOfType<Player>(); } catch { player = null; }
        return Alive(player) ? player : null;
    }

    /// <summary>The pickup spawner, looked up again when the cached one is gone.</summary>
    public static PickupSpawner GetSpawner() {
        if (Alive(spawner)) return spawner;
        try { spawner = UnityEngine.Object.FindObjectOfType<PickupSpawner>(); } catch { spawner = null; }
        return Alive(spawner) ? spawner : null;
    }

    private static EnemySpawner enemySpawner;
    /// <summary>The enemy spawner, whose list holds the live enemies.</summary>

    public static EnemySpawner GetEnemySpawner() {
        if (Alive(enemySpawner)) return enemySpawner;
        try { enemySpawner = UnityEngine.Object.FindObjectOfType<EnemySpawner>(); } catch { enemySpawner = null; }
        return Alive(enemySpawner) ? enemySpawner : null;
    }

    /// <summary>Cache references handed in from elsewhere.</summary>
    internal static void SetSpawner(PickupSpawner s) => spawner = s;
    internal static void SetPlayer(Player p) => player = p;

    /// <summary>
    /// Every enemy alive right now. Tries the spawner's own list first; falls back to a
    /// scene search when that list is empty.
    /// </summary>
    public static List<Enemy> LiveEnemies(out string from) {
        var list = new List<Enemy>();
        from = "none";
        try {
            var src = GetEnemySpawner()?.enemies;    // the spawner's own list
            // A missing spawner or an empty list both fall through to the scene search.
            if (src != null && src.Count > 0) {
                for (int i = 0; i < src.Count; i++) list.Add(src[i]);
                from = "spawner list";
            } else {
                foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>()) list.Add(e);
                from = "scene search";
            }
        } catch (Exception e) { Plugin.Logger.LogError($"Couldn't list enemies: {e}"); }
        // Drop destroyed, dead and inactive ones.
        list.RemoveAll(e => !Alive(e) || e.IsDead || !e.gameObject.activeInHierarchy);
        return list;
    }

    /// <summary>
    /// Damage big enough to beat the enemy's current HP through its damage-taken multiplier, in one hit.
    /// </summary>
    public static long LethalDamage(Enemy enemy) {
        try {
            double hp = enemy.CurrentHP;
            double k = 1.0;
            try { k = enemy.DamageTakenMod.Value; } catch { } // the enemy's own live copy
            // A multiplier outside 0.2 to 5 is treated as 1, so one bad value can't make the
            // damage tiny or huge.
            if (k < 0.2 || k > 5) k = 1.0;
            // Divided by the multiplier, plus 20% and 1 spare: HP 100 at multiplier 0.5 gives 100
            // / 0.5 * 1.2 + 1 = 241. Any failure reading HP gives 1,000,000.
            return (long)Math.Ceiling(hp / k * 1.2) + 1;
        } catch { return 1_000_000; }
    }

    /// <summary>
    /// Kill one enemy through the game's own path (TakeDamage, then Die if that didn't
    /// do it). Returns true if it's dead now.
    /// </summary>
    public static bool Kill(Enemy enemy) {
        if (!Alive(enemy) || enemy.IsDead) return false;

        // Not damage the player dealt, or the one-hit effect will multiply its own kills.
        Dice.InternalDamage = true;
        try {
            long dmg = LethalDamage(enemy); // computed once so Die agrees
            enemy.TakeDamage(dmg, false,
                               EDamageType.Bullet, false, EDamageSource.Unassigned, null, false);
            // Die is called only when TakeDamage didn't kill.
            if (!enemy.IsDead) enemy.Die(EDamageType.Bullet, dmg, false);
        } finally { Dice.InternalDamage = false; }
        return enemy.IsDead;
    }

    public static void KillAllEnemies(string reason) {
        var list = LiveEnemies(out var from);

        int killed = 0, failed = 0;
        foreach (var e in list) {
            try { if (Kill(e)) killed++; else failed++; }
            catch (Exception ex) { if (failed++ == 0) Plugin.Logger.LogError($"Kill failed: {ex}"); }
        }
        Plugin.Logger.LogInfo($"Kill all [{reason}] ({from}): {list.Count} found, {killed} killed, {failed} survived/failed");
    }

    /// <summary>Does the player carry an artifact that scales Nitra find with the Nitra wallet?</summary>
    public static bool HasPickledNitra() {
        try {
            var artifacts = GetPlayer()?.EquippedArtifacts;
            if (artifacts == null) return false;
            for (int i = 0; i < artifacts.Count; i++) {
                // Artifacts whose data isn't this type, or whose currency isn't Nitra, are
                // skipped.
                var d = artifacts[i]?.Data?.TryCast<ScaleStatWithWalletArtifactData>();
                if (d == null || d.CurrencyType != ECurrency.Nitra) continue;
                var mods = d.StatModPrCurrency;
                for (int k = 0; mods != null && k < mods.Length; k++)
                    if (mods[k] != null && mods[k].StatType == EStatType.NitraFind)
                        return true;
            }
        } catch { }
        return false;
    }

    public static bool OutOfPod, ExtractionStarted;

    /// <summary>New level: every roll-timing flag starts clean.</summary>
    public static void ResetStage() => (OutOfPod, ExtractionStarted) = (false, false);
}
