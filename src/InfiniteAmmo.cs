namespace LuckyDice;

/// <summary>
/// The endless ammo shared by FireRate and InfiniteAmmo: while it is on, the player's weapons
/// neither use up rounds nor reload.
/// </summary>
internal static class InfiniteAmmo
{
    /// <summary>Every frame while on, so a weapon picked up meanwhile gets it too.</summary>
    public static void Tick() => Set(true);

    /// <summary>Gives the weapons their normal ammo back.</summary>
    public static void Ended()
    {
        Set(false);
        Plugin.Logger.LogInfo("Infinite ammo over: weapons use ammo again.");
    }

    private static void Set(bool unlimited)
    {
        var weapons = Game.GetPlayer()?.Weapons;
        for (int i = 0; weapons != null && i < weapons.Count; i++)
            if (weapons[i] != null) weapons[i].UnlimitedAmmo = unlimited;
    }
}
