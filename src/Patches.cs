using System;
using HarmonyLib;

namespace LuckyDice;

[HarmonyPatch(typeof(BaseEnemyBehaviour), "HandleSeekPathing")]
internal static class InvisibleNoSeek {
    /// <summary>
    /// Returning false skips the game's method, so while Invisible is active enemies never run
    /// their seek pathing.
    /// </summary>
    private static bool Prefix() => !Dice.IsActive(DiceEffect.Invisible);
}


/// <summary>
/// Hooks into the run.
/// </summary>
[HarmonyPatch]
internal static class DicePatches {

    /// <summary>The player stepped out of the landing pod: dice can drop from now on.</summary>
    [HarmonyPatch(typeof(DropPod), "OnPlayerExit")]
    [HarmonyPostfix]
    static void LeftPod() => Game.OutOfPod = true;

    /// <summary>The extraction countdown started.</summary>
    [HarmonyPatch(typeof(DRS.UI.UIDropPodCountdown), "StartCountdown")]
    [HarmonyPostfix]
    static void ExtractionCountdown() => Game.ExtractionStarted = true;

    /// <summary>Enemy killed: start its drop. <paramref name="__0"/> = the enemy.</summary>
    [HarmonyPatch(typeof(PickupSpawner), "OnEnemyDeath")]
    [HarmonyPostfix]
    static void EnemyDied(Enemy __0) {
        try { Dice.OnEnemyKilled(__0); } catch (Exception e) { Plugin.Logger.LogError($"Dice drop failed: {e}"); }
    }

    /// <summary>Global spawn cue. The args <paramref name="__0"/> carry the enemy.</summary>
    [HarmonyPatch(typeof(CoreGameEvents), "TriggerEnemySpawn")]
    [HarmonyPostfix]
    static void EnemySpawned(EnemySpawnArgs __0) {
        // Errors are swallowed so a failed spawn hook can't interrupt the game's spawn event.
        try { if (__0 != null) Dice.OnEnemySpawned(__0.Enemy); } catch { }
    }

    /// <summary>One-hit kills: raises every hit to a lethal one. Instance = damaged enemy.</summary>
    [HarmonyPatch(typeof(Enemy), "TakeDamage")]
    [HarmonyPrefix]
    static void EnemyTakeDamage(Enemy __instance, ref long __0) {
        // Zero and negative hits are left alone, Math.Max keeps hits that were already bigger, and
        // damage from Game.Kill is excluded through InternalDamage.
        if (Dice.IsActive(DiceEffect.OneHitKills) && __0 > 0 && !Dice.InternalDamage)
            __0 = Math.Max(__0, Game.LethalDamage(__instance));
    }

    /// <summary>Invisible / Star: block incoming hits. Star also kills the attacker.</summary>
    [HarmonyPatch(typeof(Player), "TakeDamage")]
    [HarmonyPrefix]
    static bool PlayerTakeDamage(Entity __5, ref bool __result) {
        bool star = Dice.IsActive(DiceEffect.Star);
        if (!star && !Dice.IsActive(DiceEffect.Invisible)) return true;

        // Counted even when the attacker is null or isn't an enemy.
        Dice.BlockedHits++;
        if (star && __5 != null) {
            try {
                // The sixth argument is the attacker; only an attacker that casts to Enemy is
                // killed.
                var enemy = __5.TryCast<Enemy>();
                if (enemy != null && Game.Kill(enemy)) Dice.StarKills++;
            } catch { }
        }
        __result = false; // "you took no damage"
        return false;     // and the game's damage logic never runs
    }

}
