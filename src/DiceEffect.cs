namespace LuckyDice;

/// <summary>What a dice can roll; the order is the order of the config entries.</summary>
internal enum DiceEffect
{
    Nuke,
    MoveSpeed,
    MiningSpeed,
    FireRate,
    OneHitKills,
    SlowMo,
    Invisible,
    Star,
    Nitra,
    Gold,
    InfiniteAmmo,
    Magnet,
    BoscoBackup,
    BiomeMineral,
}
