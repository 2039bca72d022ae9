using System;
using System.IO;
using BepInEx.Configuration;

namespace LuckyDice;

/// <summary>
/// Watches the config file and reloads it the moment it's saved, so changes
/// made in the in-game config manager take effect straight away.
/// </summary>
internal static class ConfigReload
{
    private static ConfigFile config;
    private static FileSystemWatcher watcher;
    /// <summary>
    /// Queue runs on the watcher's thread and Tick on the main thread, hence volatile.
    /// </summary>
    private static volatile bool pending;
    private static DateTime dueAt;

    public static void Start(ConfigFile cfg)
    {
        config = cfg;
        try
        {
            watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath))
            {
                // more than LastWrite - FileSystemWatcher tracks several at once
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Created and Renamed are also handled, so a save that replaces the file triggers a
            // reload too.
            watcher.Changed += (_, _) => Queue();
            watcher.Created += (_, _) => Queue();
            watcher.Renamed += (_, _) => Queue();
            watcher.EnableRaisingEvents = true;
            Plugin.Logger.LogInfo("Watching config file for live changes.");
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Live config reload unavailable: {e.Message}");
        }
    }

    private static void Queue()
    {
        // Each event pushes the due time back, so a burst of events gives one reload 300 ms after
        // the last. dueAt is written before pending, so Tick never pairs pending with an old due
        // time.
        dueAt = System.DateTime.UtcNow.AddMilliseconds(300);
        pending = true;
    }

    /// <summary>called from the game's main thread: re-reads once any writing has finished</summary>
    public static void Tick()
    {
        if (!pending || System.DateTime.UtcNow < dueAt) return;
        pending = false;
        try
        {
            config.Reload();
            DiceModel.ResetMaterial();
            Plugin.Logger.LogInfo($"Config reloaded. Dice chance = {Dice.DropChancePercent.Value}%");
        }
        catch (System.Exception e)
        {
            // the save is mid-flight; try again shortly
            Plugin.Logger.LogError($"Config reload failed (file mid-save?): {e.Message}");
            // Retries a second later, and again after that, until a reload succeeds or a new save
            // reschedules it.
            pending = true;
            dueAt = System.DateTime.UtcNow.AddSeconds(1);
        }
    }
}
