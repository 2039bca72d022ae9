using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The game, once per run: the stand-in loader loads the built plug-in in a folder of its own.</summary>
internal static class Host
{
    public static readonly StringWriter Log = new();
    public static readonly string StartLog;
    public static readonly BasePlugin Plugin;

    static Host()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("luckydice").FullName);
        Console.SetOut(Log);
        Plugin = IL2CPPChainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "LuckyDice.dll"));
        StartLog = Log.ToString();
    }
}

public class DiceTests
{
    private static string ConfigPath => Path.Combine("BepInEx", "config", "luckydice.cfg");

    public DiceTests() => Host.Log.GetStringBuilder().Clear();

    [Fact]
    public void Start_WritesEveryConfigEntry_PatchesTheGame_PutsTheHudUp_WatchesTheConfig()
    {
        var config = File.ReadAllText(ConfigPath);
        foreach (var section in new[] { "Dice", "Dice Effects - Weights", "Dice Effects - Durations", "Dice Effects - Bosco Backup", "Dice Effects - Amounts" })
            Assert.Contains($"[{section}]", config);
        Assert.Equal(39, config.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Equal(new[] { "BaseEnemyBehaviour.HandleSeekPathing", "CoreGameEvents.TriggerEnemySpawn", "DropPod.OnPlayerExit", "Enemy.TakeDamage",
                "PickupSpawner.OnEnemyDeath", "Player.TakeDamage", "UICoreAnnouncement.AnimateIn", "UICoreAnnouncement.OnDisappearComplete",
                "UICoreAnnouncement.Show", "UICoreAnnouncement.UpdateText", "UIDropPodCountdown.StartCountdown" },
            Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Assembly == typeof(Player).Assembly)
                .Select(m => $"{m.DeclaringType.Name}.{m.Name}").OrderBy(n => n, StringComparer.Ordinal));
        Assert.Contains(Engine.Objects, o => o.name == "LuckyDice.Hud");
        Assert.Contains("Watching config file for live changes.", Host.StartLog);
    }
}
