/*
 * Hands Bosco a temporary copy of each of the player's weapons and later takes them back. Give
 * walks the player's weapon list, equips a copy on Bosco through EquipBoscoWeapon, raises it to
 * the original's level and can copy the overclocks, recording each copy in a shared list. Remove
 * unregisters and destroys the recorded copies and empties the list, while Forget only empties it.
 * Active just reports whether that list holds anything, so Give does nothing while copies are
 * outstanding. BindConfig has to run before Give, since Give reads both settings.
 */
using System.Collections.Generic;
using Assets.Scripts;
using BepInEx.Configuration;

namespace LuckyDice;

/// <summary>
/// The Dice Effects "Bosco Backup": hand Bosco a copy of each of the player's
/// weapons, at the same level and optionally with the same overclocks.
/// The copies are temporary and are taken away again by Remove.
/// </summary>
internal static class BoscoBackup
{
    /// <summary>
    /// Copies handed out in the current activation; non-empty means Active, and no new copies are
    /// given until Remove or Forget clears it.
    /// </summary>
    private static readonly List<WeaponHandler> Copies = new();

    internal static ConfigEntry<bool> CopyOverclocks;
    internal static ConfigEntry<bool> SkipTurretsAndDrones;

    public static void BindConfig(ConfigFile cfg)
    {
        CopyOverclocks = cfg.Bind("Dice Effects - Bosco Backup", "CopyOverclocks", true,
            "Give Bosco's copies the same overclocks as your weapons. Turn off if an " +
            "overclock's side effect doubles up badly.");
        SkipTurretsAndDrones = cfg.Bind("Dice Effects - Bosco Backup", "SkipTurretsAndDrones", false,
            "Don't copy weapons that place turrets or drones (they may behave oddly " +
            "coming from Bosco).");
    }

    /// <summary>is there somewhere for a copy to go right now?</summary>
    public static bool Available()
    {
        // Any exception from these lookups counts as unavailable rather than reaching the caller.
        try
        {
            Player p = Game.GetPlayer();
            Bosco b = p?.Bosco;
            return b != null && Game.Alive(b) && b.gameObject.activeInHierarchy
                && p.Weapons != null && p.Weapons.Count > 0;
        }
        catch { return false; }
    }

    public static bool Active => Copies.Count > 0;

    public static void Give()
    {
        if (Active) return;                 // already given for this activation
        Player p = Game.GetPlayer();
        if (p == null) return;

        Il2CppSystem.Collections.Generic.List<WeaponHandler> owned = p.Weapons;
        int given = 0, skipped = 0;

        for (int i = 0; i < owned.Count; i++)
        {
            WeaponHandler h = owned[i];
            WeaponSkillData data = h?.Data;
            if (data == null) continue;

            // Checked before EquipBoscoWeapon, so a skipped weapon never reaches Bosco at all.
            if (SkipTurretsAndDrones.Value && IsSpawner(h, data))
            {
                skipped++;
                Plugin.Logger.LogInfo($"Bosco Backup: skipped {data.Title} (places turrets/drones).");
                continue;
            }

            try
            {
                WeaponHandler copy = p.EquipBoscoWeapon(data);
                if (copy == null) continue;

                // Recorded straight after equipping, before levelling and overclocks, so if a
                // later step throws the copy is still tracked and Remove will take it away.
                Copies.Add(copy);
                given++;

                // bring the copy up to the same level
                int missing = h.WeaponLevel - copy.WeaponLevel;
                // Only ever raises: a level 5 weapon whose copy starts at 2 gives missing 3 and
                // one AddWeaponLevel(3) call; a copy already at or above the level is left alone.
                if (missing > 0) copy.AddWeaponLevel(missing, false);

                if (CopyOverclocks.Value)
                {
                    Il2CppSystem.Collections.Generic.List<AOverclockData> ocs = h.AllOverclocks;
                    for (int k = 0; ocs != null && k < ocs.Count; k++)
                    {
                        AOverclockData oc = ocs[k];
                        // Skips overclocks the copy already has, so none is added twice.
                        if (oc != null && !copy.HasOverlock(oc)) copy.AddOverclock(oc);
                    }
                }

                Plugin.Logger.LogInfo($"Bosco Backup: copied {data.Title} (level {copy.WeaponLevel}).");
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"Bosco Backup: couldn't copy {data.Title}: {e}");
            }
        }

        Plugin.Logger.LogInfo($"Bosco Backup: {given} weapons given, {skipped} turret/drone weapons skipped.");
    }

    public static void Remove()
    {
        if (Copies.Count == 0) return;
        Player p = Game.GetPlayer();
        int removed = 0;

        foreach (WeaponHandler copy in Copies)
        {
            try
            {
                // Copies already collected elsewhere are passed over and not counted as removed.
                if (copy == null || copy.WasCollected) continue;
                p?.BoscoWeapons?.Remove(copy);           // EquipBoscoWeapon registered it
                if (copy) { UnityEngine.Object.Destroy(copy); removed++; }
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"Bosco Backup: couldn't remove a weapon: {e}"); }
        }
        // Emptied even when some removals failed, which drops those copies from tracking and makes
        // Active false.
        Copies.Clear();
        Plugin.Logger.LogInfo($"Bosco Backup ended: {removed} weapons removed from Bosco.");
    }

    /// <summary>forget copies without destroying them</summary>
    public static void Forget() => Copies.Clear();

    /// <summary>turret and drone spawners</summary>
    private static bool IsSpawner(WeaponHandler h, WeaponSkillData d)
        => h.TryCast<SpawnWeaponHandler>() != null
        || h.TryCast<OrbitingDroneWeaponHandler>() != null
        || d.TryCast<SpawnWeaponSkillData>() != null
        || d.TryCast<DefenseDroneWeaponSkillData>() != null;
}
