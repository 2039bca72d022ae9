using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace LuckyDice;

/// <summary>The start: BepInEx creates this and calls Load once the game is up.</summary>
[BepInPlugin(Guid, "LuckyDice", "1.0.0")]
public class Plugin : BasePlugin
{
    public const string Guid = "luckydice";
    internal static ManualLogSource Logger = null!;

    public override void Load()
    {
        Logger = Log;
        Dice.BindConfig(Config);
        ConfigReload.Start(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Dice.Init();
    }
}
