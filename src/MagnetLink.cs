using System.IO;
using BepInEx;

namespace LuckyDice;

/// <summary>The game's XP magnet, and the separate Magnet Tweaks plug-in's setting for it.</summary>
internal static class MagnetLink
{
    /// <summary>Magnet Tweaks' config file; missing when that plug-in isn't installed.</summary>
    private static string TweaksConfig => Path.Combine(Paths.ConfigPath, "MagnetTweaks.cfg");

    /// <summary>True only while Magnet Tweaks keeps a magnet always active.</summary>
    public static bool MagnetAlwaysOn()
    {
        try
        {
            if (!File.Exists(TweaksConfig)) return false;
            foreach (var line in File.ReadAllLines(TweaksConfig))
            {
                var kv = line.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim() == "Mode") return kv[1].Trim() == "AlwaysActive";
            }
        }
        catch { }
        return false;
    }

    /// <summary>Drops the game's magnet pickup at the player's feet.</summary>
    public static void SpawnMagnet()
    {
        var p = Game.GetPlayer();
        var spawner = Game.GetSpawner();
        if (p == null || spawner == null) { Plugin.Logger.LogWarning("Couldn't spawn a magnet: no player or spawner found."); return; }
        spawner.SpawnMagnet(p.transform.position);
        Plugin.Logger.LogInfo("Spawned a magnet.");
    }
}
