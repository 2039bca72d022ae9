/*
 * Runs a loot-dice feature: enemy kills may spawn a spinning dice, and collecting it rolls a
 * weighted random effect. BindConfig must run before anything else, because every ConfigEntry
 * field starts as null and the other methods read them. OnEnemyKilled checks several conditions
 * before calling Spawn, which adds to Drops. Tick reads Time.deltaTime, so it expects one call per
 * frame; it animates and collects drops, counts effect timers down, and logs a delayed stat check.
 * A collected dice goes through Roll, then Apply, which records timed effects in Active for
 * TickEffects, EffectTimers and the HUD to read. ClearStage resets all of this on every scene
 * load.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LuckyDice;

/// <summary>Golden dice that enemies can drop; walking over one rolls a random effect.</summary>
internal static class Dice
{
    /// <summary>
    /// Config entries assigned by BindConfig; they are null until it has run, so reading one
    /// earlier throws.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> DropChancePercent = null!;
    internal static ConfigEntry<float> MinSecondsBetweenDrops = null!;
    internal static ConfigEntry<int> MaxOnMap = null!;
    internal static ConfigEntry<float> LifetimeSeconds = null!;
    internal static ConfigEntry<float> DiceSize = null!;
    internal static ConfigEntry<float> Glow = null!;
    internal static ConfigEntry<bool> DropsDuringExtraction = null!;
    internal static ConfigEntry<float> MoveSpeedAmount = null!;
    internal static ConfigEntry<float> MiningSpeedAmount = null!;
    internal static ConfigEntry<float> FireRateAmount = null!;
    internal static ConfigEntry<float> SlowSpeedPercent = null!;
    internal static ConfigEntry<int> NitraAmount = null!;
    internal static ConfigEntry<int> GoldAmount = null!;

    /// <summary>
    /// Holds a weight entry for every effect, keyed by effect, and Roll iterates it to pick one.
    /// </summary>
    internal static readonly Dictionary<DiceEffect, ConfigEntry<int>> Weight = new Dictionary<DiceEffect, ConfigEntry<int>>();
    /// <summary>
    /// Holds entries only for effects bound with a positive duration, so a key here is what marks
    /// an effect as timed in Apply.
    /// </summary>
    internal static readonly Dictionary<DiceEffect, ConfigEntry<float>> Duration = new Dictionary<DiceEffect, ConfigEntry<float>>();
    /// <summary>
    /// One shared generator for drop chance, spin, rolls and mineral amounts.
    /// </summary>
    private static readonly System.Random Rng = new System.Random();

    // Timed effects remaining time; permanent effects are not tracked here.
    private static readonly Dictionary<DiceEffect, float> Active = new Dictionary<DiceEffect, float>();
    /// <summary>
    /// Dice currently in the world; TickDrops removes destroyed, expired and collected ones.
    /// </summary>
    private static readonly List<DiceDrop> Drops = new List<DiceDrop>();
    /// <summary>
    /// Seconds left before another drop may happen; Spawn sets it and Tick counts it down.
    /// </summary>
    private static float cooldown;
    /// <summary>
    /// Countdown to the next fear pulse while Invisible is active; Apply sets it to 0 so the first
    /// pulse comes on the next tick.
    /// </summary>
    private static float fearTick;
    /// <summary>
    /// State for a single delayed stat log: ApplyBuff fills these, and Tick logs once when
    /// statLogTimer crosses zero. A value of -1 means nothing is pending.
    /// </summary>
    private static string statLogName = null!;
    private static Func<Player, double>? statLogRead;
    private static double statBefore;
    private static float statLogTimer = -1f;
    /// <summary>
    /// Counters read in the end-of-effect log; Apply zeroes them when Invisible or Star is rolled.
    /// </summary>
    internal static int BlockedHits;
    internal static int StarKills;
    /// <summary>
    /// Number of EffectTimers failures so far; only the first three are logged, so a failure on
    /// every frame does not flood the log.
    /// </summary>
    private static int timerErrors;
    /// <summary>True while the mod kills enemies itself, so those kills don't drop more dice.</summary>
    internal static bool InternalDamage;

    /// <summary>
    /// Binds every setting, including the per-effect weight and duration rows, and also binds
    /// BoscoBackup's own settings.
    /// </summary>
    public static void BindConfig(ConfigFile cfg)
    {
        // Every effect gets a weight entry, but a duration entry only when dur is positive. This
        // is why Nuke, Nitra, Gold, Magnet and BiomeMineral count as instant in Apply.
        void Effect(DiceEffect e, int weight, float dur, string desc)
        {
            Weight[e] = cfg.Bind("Dice Effects - Weights", e.ToString(), weight, desc + " Relative chance; 0 disables it.");
            if (dur > 0f) Duration[e] = cfg.Bind("Dice Effects - Durations", e.ToString(), dur, $"Seconds the {e} effect lasts.");
        }

        Enabled = cfg.Bind("Dice", "Enabled", true, "Enemies can drop a golden dice that triggers a random effect when picked up.");
        DropChancePercent = cfg.Bind("Dice", "DropChancePercent", 0.4f,
            new ConfigDescription("Chance (%) for each enemy kill to drop a dice (subject to the cooldown below).", new AcceptableValueRange<float>(0f, 100f)));
        MinSecondsBetweenDrops = cfg.Bind("Dice", "MinSecondsBetweenDrops", 25f, "Cooldown after a dice drops before another can.");
        MaxOnMap = cfg.Bind("Dice", "MaxOnMap", 1, "Most dice that can be lying on the ground at once.");
        LifetimeSeconds = cfg.Bind("Dice", "LifetimeSeconds", 60f, "A dice disappears if not picked up within this time (blinks for the last 5 s).");
        DropsDuringExtraction = cfg.Bind("Dice", "DropsDuringExtraction", false, "Allow dice to drop once the extraction countdown has started.");
        DiceSize = cfg.Bind("Dice", "Size", 0f, "Dice size in world units. 0 = automatic (based on the dwarf's size).");
        Glow = cfg.Bind("Dice", "Glow", 0.35f, new ConfigDescription("How much the dice glows so it stands out (0 = none).", new AcceptableValueRange<float>(0f, 3f)));

        // Weight and duration per effect.
        Effect(DiceEffect.Nuke, 1, 0f, "Kills every enemy on the map.");
        Effect(DiceEffect.MoveSpeed, 4, 20f, "Move speed boost.");
        Effect(DiceEffect.MiningSpeed, 4, 20f, "Mining speed boost.");
        Effect(DiceEffect.FireRate, 4, 15f, "Fire rate boost with infinite ammo.");
        Effect(DiceEffect.OneHitKills, 2, 8f, "Every hit on an enemy kills it.");
        Effect(DiceEffect.SlowMo, 4, 20f, "All enemies move very slowly.");
        Effect(DiceEffect.Invisible, 2, 15f, "Bugs stop chasing and can't attack you; you take no damage.");
        Effect(DiceEffect.Star, 3, 15f, "Mario star: you take no damage and any bug that hits you dies.");
        Effect(DiceEffect.Nitra, 2, 0f, "Instant nitra.");
        Effect(DiceEffect.Gold, 2, 0f, "Instant gold.");
        Effect(DiceEffect.InfiniteAmmo, 3, 10f, "Infinite ammo: no reloading.");
        Effect(DiceEffect.Magnet, 3, 0f, "Spawns a magnet (pulls in all XP). Never rolled while Magnet Tweaks is set to AlwaysActive.");
        Effect(DiceEffect.BoscoBackup, 3, 20f, "Bosco gets a copy of every weapon you're holding.");
        Effect(DiceEffect.BiomeMineral, 1, 0f, "2-8 of one of the current biome's rich minerals (rare by design so upgrades don't get out of hand).");
        BoscoBackup.BindConfig(cfg);

        // Per-effect strength.
        MoveSpeedAmount = cfg.Bind("Dice Effects - Amounts", "MoveSpeedAmount", 1.0f, "MoveSpeed bonus. 1.0 = +100% (double).");
        MiningSpeedAmount = cfg.Bind("Dice Effects - Amounts", "MiningSpeedAmount", 1.0f, "MiningSpeed bonus. 1.0 = +100% (double).");
        FireRateAmount = cfg.Bind("Dice Effects - Amounts", "FireRateAmount", 1.0f, "FireRate bonus. 1.0 = +100% (double).");
        SlowSpeedPercent = cfg.Bind("Dice Effects - Amounts", "SlowSpeedPercent", 50f,
            new ConfigDescription("During SlowMo enemies move at this % of their normal speed (50 = half speed).", new AcceptableValueRange<float>(1f, 100f)));
        NitraAmount = cfg.Bind("Dice Effects - Amounts", "NitraAmount", 25, "Nitra given by the Nitra effect.");
        GoldAmount = cfg.Bind("Dice Effects - Amounts", "GoldAmount", 25, "Gold given by the Gold effect.");

    }

    /// <summary>
    /// Registers the scene-load reset and builds the HUD object. A HUD failure is only logged,
    /// because effects do not depend on it.
    /// </summary>
    public static void Init()
    {
        // A new stage starts clean: no dice, effects or timer rows, and the player back in the pod.
        SceneManager.sceneLoaded += (_, _) => { Game.ResetStage(); ClearStage(); };
        try
        {
            ClassInjector.RegisterTypeInIl2Cpp<DiceHud>();
            // The HUD object survives scene loads and is hidden from the hierarchy and from
            // saving, so it is created once and not per stage.
            var hudGo = new GameObject("LuckyDice.Hud");
            UnityEngine.Object.DontDestroyOnLoad(hudGo);
            hudGo.hideFlags = HideFlags.HideAndDontSave;
            hudGo.AddComponent<DiceHud>();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"HUD setup failed (effects still work): {ex}");
        }
    }

    /// <summary>
    /// An effect counts as active only when it has an entry with time left. Instant effects never
    /// get an entry, so they always read false.
    /// </summary>
    internal static bool IsActive(DiceEffect e) => Active.TryGetValue(e, out var t) && t > 0f;

    /// <summary>
    /// Destroys every lying dice and forgets all effects, timers and pending stat logs. The
    /// cooldown goes back to 0, so a drop is possible right away.
    /// </summary>
    public static void ClearStage()
    {
        foreach (var d in Drops)
            if (d.Go != null && !d.Go.WasCollected && d.Go) UnityEngine.Object.Destroy(d.Go);
        Drops.Clear();
        Active.Clear();
        BoscoBackup.Forget();
        EffectTimers.Clear();
        cooldown = 0f;
        statLogTimer = -1f;
    }

    /// <summary>Called when an enemy (bug) dies. May drop a dice.</summary>
    public static void OnEnemyKilled(Enemy enemy)
    {
        // The checks run from cheapest to most specific, and the random number is drawn last, so a
        // blocked kill costs nothing.
        if (!Enabled.Value || InternalDamage || !Game.OutOfPod) return;
        if (Game.ExtractionStarted && !DropsDuringExtraction.Value) return;
        if (cooldown > 0f || Drops.Count >= MaxOnMap.Value) return;
        // NextDouble * 100 falls in [0, 100), and a value below the percent drops a dice. At the
        // default 0.4, about one kill in 250 drops one, while the cooldown and MaxOnMap allow it.
        if (Rng.NextDouble() * 100.0 >= DropChancePercent.Value) return;

        Spawn(enemy.transform.position);
    }

    /// <summary>
    /// Creates the model, scales and places it, gives it a random orientation and starts the drop
    /// cooldown. If the model cannot be created, nothing is recorded and the cooldown is not set.
    /// </summary>
    public static void Spawn(Vector3 pos)
    {
        var go = DiceModel.Create();
        if (go == null) return;

        // Size: fixed value if set, otherwise based on the dwarf's in-game size
        float size = DiceSize.Value;
        if (size <= 0f)
        {
            // Default size of 1 is used when the player or its collider cannot be read.
            size = 1f;
            try
            {
                var coll = Game.GetPlayer()?.Collider;
                if (coll != null)
                {
                    // Example: a collider 2 units tall gives 1.1. A very small or very large
                    // collider is held between 0.3 and 5.
                    size = Mathf.Clamp(coll.bounds.size.y * 0.55f, 0.3f, 5f);
                }
            }
            catch { }
        }
        go.transform.localScale = Vector3.one * size;

        // The dice is lifted by 0.9 times its size so it sits above the ground, and BaseY stores
        // that height as the centre of its bobbing.
        var p = pos + Vector3.up * size * 0.9f;
        go.transform.position = p;
        go.transform.rotation = Quaternion.Euler(Rng.Next(360), Rng.Next(360), Rng.Next(360));
        Drops.Add(new DiceDrop { Go = go, BaseY = p.y });
        cooldown = MinSecondsBetweenDrops.Value;
        Plugin.Logger.LogInfo($"Dice dropped at {pos} (size {size:0.00}).");
    }

    public static void Tick()
    {
        float dt = Time.deltaTime;
        // A zero or negative delta, as when the game is paused, freezes cooldowns, drops and
        // effects for that frame.
        if (dt <= 0f) return;

        if (cooldown > 0f) cooldown -= dt;
        TickDrops(dt);
        TickEffects(dt);
        try { EffectTimers.Tick(Active); } catch (Exception ex) { if (timerErrors++ < 3) Plugin.Logger.LogError($"Effect timers: {ex}"); }
        // statLogTimer is decremented only while it is positive, so the -1 idle value never fires.
        // A pending check logs exactly once, 0.5 s after ApplyBuff.
        if (statLogTimer > 0f && (statLogTimer -= dt) <= 0f)
        {
            var p = Game.GetPlayer();
            if (p != null && statLogRead != null)
            {
                try { Plugin.Logger.LogInfo($"{statLogName} check: {statBefore:0.###} -> {statLogRead(p):0.###}"); } catch { }
            }
        }
    }

    /// <summary>
    /// Moves each dice through its life: it bobs in place, blinks near expiry, flies to the player
    /// once within pickup range, and rolls an effect on arrival.
    /// </summary>
    private static void TickDrops(float dt)
    {
        if (Drops.Count == 0) return;
        var player = Game.GetPlayer();
        Vector3 ppos = player != null ? player.transform.position : Vector3.zero;
        float pickup = 2.5f;
        // The pickup radius is the player's stat, but never less than 2.5. If reading it fails,
        // the radius stays at 2.5.
        try { if (player != null) pickup = Mathf.Max(2.5f, (float)player.pickupRadius.Value); } catch { }

        // Iterates backwards, so RemoveAt does not shift entries that have not been visited yet.
        for (int i = Drops.Count - 1; i >= 0; i--)
        {
            var d = Drops[i];
            if (d.Go == null || d.Go.WasCollected || !d.Go) { Drops.RemoveAt(i); continue; }

            d.Age += dt;
            var t = d.Go.transform;
            t.Rotate(new Vector3(35f, 70f, 20f) * dt);

            if (d.Age >= LifetimeSeconds.Value)
            {
                UnityEngine.Object.Destroy(d.Go); Drops.RemoveAt(i); continue;
            }

            float remaining = LifetimeSeconds.Value - d.Age;
            // During the last 5 s the dice is hidden for 0.15 of every 0.4 s cycle, which makes it
            // blink. Before that it stays visible.
            d.Go.SetActive(remaining > 5f || Mathf.Repeat(remaining, 0.4f) > 0.15f);

            // While the player is missing or dead, dice still age, spin and expire, but they
            // neither bob nor fly.
            if (player == null || !player.IsAlive) continue;

            Vector3 dicePos = t.position;
            // Horizontal distance only, so a dice hovering above the player still counts as close.
            var flat = new Vector3(ppos.x - dicePos.x, 0f, ppos.z - dicePos.z);
            float dist = flat.magnitude;

            // Once flying, a dice keeps homing in even if the player moves out of range.
            if (!d.Flying && dist <= pickup) d.Flying = true;

            if (d.Flying)
            {
                // Speed is at least 12 units/s and grows with distance; at 4 units away it moves
                // 24 units/s.
                float speed = Mathf.Max(12f, dist * 6f);
                var target = new Vector3(ppos.x, d.BaseY, ppos.z);
                t.position = Vector3.MoveTowards(dicePos, target, speed * dt);
                // Uses the distance measured before this frame's move. The dice is removed before
                // Roll, so Roll works on a list that no longer holds it.
                if (dist < 0.8f)
                {
                    UnityEngine.Object.Destroy(d.Go);
                    Drops.RemoveAt(i);
                    Roll();
                }
            }
            else
            {
                // The bob height scales with the dice size, so large and small dice look alike.
                float bob = Mathf.Sin(d.Age * 3f) * 0.15f * t.localScale.y;
                t.position = new Vector3(dicePos.x, d.BaseY + bob, dicePos.z);
            }
        }
    }

    /// <summary>
    /// Counts every timed effect down, runs end-of-effect cleanup when one expires, and repeats the
    /// per-frame work for active effects.
    /// </summary>
    private static void TickEffects(float dt)
    {
        if (Active.Count == 0) return;
        // Iterates over a copy of the keys, because entries are changed and removed inside the
        // loop.
        foreach (var e in new List<DiceEffect>(Active.Keys))
        {
            Active[e] -= dt;
            if (Active[e] <= 0f)
            {
                Active.Remove(e);
                if (e == DiceEffect.BoscoBackup) BoscoBackup.Remove();
                // FireRate and InfiniteAmmo share the endless-ammo state. Since the expired entry
                // was already removed, the check looks only at the other effect, and Ended runs
                // only when neither remains.
                if (e == DiceEffect.FireRate || e == DiceEffect.InfiniteAmmo)
                {
                    if (!IsActive(DiceEffect.FireRate) && !IsActive(DiceEffect.InfiniteAmmo)) InfiniteAmmo.Ended();
                }
                string extra = e == DiceEffect.Star
                    ? $" (blocked {BlockedHits} hits, killed {StarKills} attackers)"
                    : e == DiceEffect.Invisible ? $" (blocked {BlockedHits} hits)" : "";
                Plugin.Logger.LogInfo($"Dice effect ended: {e}{extra}");
            }
        }

        // Keep re-applying the endless-ammo part while either infinite-ammo effect is active (covers reloads)
        if (IsActive(DiceEffect.FireRate) || IsActive(DiceEffect.InfiniteAmmo)) InfiniteAmmo.Tick();

        // fearTick is decremented only while Invisible is active, so fear is reapplied every 0.5 s
        // to all live enemies.
        if (IsActive(DiceEffect.Invisible) && (fearTick -= dt) <= 0f)
        {
            fearTick = 0.5f;
            // Fear makes the bugs break off and stop chasing the player.
            foreach (var e in Game.LiveEnemies(out _))
            {
                // A failure on one enemy is ignored so the rest still get fear.
                try { e.ApplyFear(1f); } catch { }
            }
        }
    }

    // Slow-move calibration for ApplySlow below
    private static int slowMode;                   // 0 = not calibrated yet, 1 = additive, 2 = multiplier

    /// <summary>
    /// Picks one effect with chance in proportion to its weight, after zeroing effects that the
    /// current situation rules out.
    /// </summary>
    private static void Roll()
    {
        // No Nitra while the player has Pickled Nitra
        bool skipNitra = Game.HasPickledNitra();
        // No point rolling Bosco twice (it'd just restock his ammo)
        bool noBosco = !BoscoBackup.Available();
        // Magnet Tweaks AlwaysActive already has a magnet pulling XP in forever, a second one's pointless
        bool noMagnet = MagnetLink.MagnetAlwaysOn();
        // The three flags are captured once, so both passes below see the same weights. Negative
        // weights count as 0.
        int W(DiceEffect e, ConfigEntry<int> cfg) => skipNitra && e == DiceEffect.Nitra || noBosco && e == DiceEffect.BoscoBackup ||
                noMagnet && e == DiceEffect.Magnet ? 0 : Math.Max(0, cfg.Value);

        int total = 0;
        foreach (var kv in Weight) total += W(kv.Key, kv.Value);
        if (total <= 0)
        {
            Plugin.Logger.LogWarning("Dice picked up but every effect weight is 0.");
            return;
        }

        // Walks the weights and subtracts each one until the roll goes negative. Example with
        // weights A=1, B=4: the total is 5, a roll of 0 picks A, and rolls 1 to 4 pick B.
        int roll = Rng.Next(total);
        foreach (var kv in Weight)
        {
            roll -= W(kv.Key, kv.Value);
            if (roll < 0) { Apply(kv.Key); break; }
        }
    }

    /// <summary>
    /// Runs the effect's immediate action, then records timed effects in Active or announces
    /// instant ones. Invisible, Star, OneHitKills and InfiniteAmmo do nothing here beyond resets;
    /// their entry in Active is what others read.
    /// </summary>
    public static void Apply(DiceEffect e)
    {
        Plugin.Logger.LogInfo($"Dice rolled: {e}");
        string? stamp = null;
        try
        {
            switch (e)
            {
                case DiceEffect.Nuke:
                    // The string is passed to the game as the kill reason.
                    Game.KillAllEnemies("dice nuke");
                    break;
                case DiceEffect.MoveSpeed:
                    // Each stat buff passes a reader so its value can be logged before and 0.5 s
                    // after. FireRate passes none, so no check is logged for it.
                    ApplyBuff("MoveSpeed", EStatModID.MoveSpeedBuff, EStatType.MoveSpeed, MoveSpeedAmount.Value, Duration[e].Value,
                        p => p.moveSpeed.Value);
                    break;
                case DiceEffect.MiningSpeed:
                    ApplyBuff("MiningSpeed", EStatModID.MiningSpeedBuff, EStatType.MiningSpeed, MiningSpeedAmount.Value, Duration[e].Value,
                        p => p.miningSpeed.Value);
                    break;
                case DiceEffect.FireRate:
                    ApplyBuff("FireRate", EStatModID.FireRateBuff, EStatType.FireRate, FireRateAmount.Value, Duration[e].Value, null);
                    break;
                case DiceEffect.BoscoBackup:
                    BoscoBackup.Give();
                    break;
                case DiceEffect.Magnet:
                    MagnetLink.SpawnMagnet();
                    break;
                case DiceEffect.BiomeMineral:
                    var pool = RichMinerals();
                    // Picks one mineral from the biome pool and an amount from 2 to 8; Next's
                    // upper bound of 9 is exclusive.
                    var m = pool[Rng.Next(pool.Length)];
                    int amount = Rng.Next(2, 9);
                    GiveCurrency(m, amount);
                    Plugin.Logger.LogInfo($"Biome mineral: +{amount} {MineralName(m)} (rich here: {string.Join(", ", pool)}).");
                    stamp = $"+{amount} {MineralName(m).ToUpperInvariant()}";
                    break;
                case DiceEffect.Nitra:
                    GiveCurrency(ECurrency.Nitra, NitraAmount.Value);
                    break;
                case DiceEffect.Gold:
                    GiveCurrency(ECurrency.Gold, GoldAmount.Value);
                    break;
                case DiceEffect.SlowMo:
                    ApplySlow(Game.LiveEnemies(out _), Duration[e].Value, log: true);
                    break;
                case DiceEffect.Invisible: case DiceEffect.Star:
                    fearTick = 0f;
                    BlockedHits = 0;
                    StarKills = 0;
                    break;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Dice effect {e} failed: {ex}");
        }

        // Reached even if the switch threw, so a timed effect is still recorded. A re-roll resets
        // the timer to the full duration rather than adding to it: with 5 s left of a 20 s effect,
        // it becomes 20.
        if (Duration.TryGetValue(e, out var dur))
            Active[e] = Math.Max(Active.TryGetValue(e, out var cur) ? cur : 0f, dur.Value);
        else
            Announcer.Show(stamp ?? Label(e)); // instant effects get a brief on-screen note
    }

    /// <summary>Applies an additive percentage buff as a timed player stat mod.</summary>
    private static void ApplyBuff(string name, EStatModID id, EStatType stat, float amount, float seconds, Func<Player, double>? read)
    {
        // Without a player, neither the log state nor the buff is set.
        var p = Game.GetPlayer();
        if (p == null) return;
        // Overwrites any pending check. A null reader leaves the timer running, but Tick then
        // skips the log because statLogRead is null.
        statLogName = name;
        statLogRead = read;
        if (read != null)
        {
            statBefore = read(p);
            statLogTimer = 0.5f;
        }
        var mods = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StatMod>(1);
        // One additive mod of the given amount; the config text describes 1.0 as +100%.
        mods[0] = new StatMod(stat, EModGroupType.Additive, amount);
        // The buff gets its own duration from seconds, so the stat boost expires on the game's
        // timer, separately from the Active countdown.
        p.Stats.AddTimedMod(new TimedBuff
        {
            BuffID = id,
            Guid = Guid.NewGuid().ToString(),
            MaxStacks = 1,
            Duration = seconds,
            StatMods = mods,
            TagStatMods = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<TagStatMod>(0),
        });
    }

    /// <summary>
    /// Returns the candidate minerals for the current biome. Known biomes use fixed pairs, others
    /// use the biome's primary crafting materials, and the fixed six-mineral list is the last
    /// fallback.
    /// </summary>
    private static ECurrency[] RichMinerals()
    {
        var biome = (EBiomeType)100000;
        // If the player or biome data cannot be read, the initial value is kept and the switch
        // goes on with it.
        try { biome = Game.GetPlayer().runSettingsManager.BiomeData.BiomeType; } catch { }
        switch (biome)
        {
            case EBiomeType.Caves: return new[] { ECurrency.Hunzium, ECurrency.OstrumCrystal };
            case EBiomeType.Caldera: return new[] { ECurrency.Hunzium, ECurrency.EnorPearl };
            case EBiomeType.Sandbox: return new[] { ECurrency.Hunzium, ECurrency.OstrumCrystal };
            case EBiomeType.Salt: return new[] { ECurrency.Croppa, ECurrency.CrystalClay };
            case EBiomeType.SoftSugar: return new[] { ECurrency.Croppa, ECurrency.FossilBerries };
            case EBiomeType.Sugar: return new[] { ECurrency.EnorPearl, ECurrency.FossilBerries };
        }
        // Rich minerals are the game's own primary-crafting-material list for the biome
        try
        {
            var pcm = Game.GetPlayer().runSettingsManager.BiomeData.PrimaryCraftingMaterials;
            if (pcm != null && pcm.Length > 0)
            {
                var list = new List<ECurrency>();
                for (int k = 0; k < pcm.Length; k++) list.Add(pcm[k]);
                return list.ToArray();
            }
        }
        catch { }
        return Minerals; // fallback if the list isn't available
    }

    /// <summary>
    /// Only EnorPearl gets a spaced display name; other minerals use their enum name.
    /// </summary>
    private static string MineralName(ECurrency c) => c == ECurrency.EnorPearl ? "ENOR PEARL" : c.ToString();

    /// <summary>
    /// Prefers dropping the material at the player's feet through the spawner, falls back to adding
    /// it straight to the wallet, and only logs if neither exists. A zero or negative amount gives
    /// nothing.
    /// </summary>
    private static void GiveCurrency(ECurrency currency, int amount)
    {
        if (amount <= 0) return;
        var p = Game.GetPlayer();
        var spawner = Game.GetSpawner();
        if (p != null && spawner != null)
        {
            spawner.SpawnMaterial(currency, amount, p.transform.position, 1f);
            Plugin.Logger.LogInfo($"Spawned {amount} {currency}.");
            return;
        }
        var w = p?.wallet;
        if (w != null)
        {
            w.Add(currency, amount, false);
            Plugin.Logger.LogInfo($"Added {amount} {currency} to wallet.");
            return;
        }
        Plugin.Logger.LogWarning($"Couldn't give {currency}: no spawner or wallet found.");
    }

    /// <summary>Forces the given enemies to a fraction of their move speed for the duration, then restores normal speed. Calibrates its own method on first use, since the game reads move speed from more than one source and some don't carry percentage stat mods.</summary>
    public static void ApplySlow(List<Enemy> enemies, float seconds, bool log)
    {
        // Turns the percent into a speed fraction; 50 becomes 0.5. The clamp also guards values
        // set outside the config range.
        float factor = Mathf.Clamp(SlowSpeedPercent.Value, 1f, 100f) / 100f;
        int n = 0;

        // Each enemy is wrapped on its own, so one failure does not stop the others.
        foreach (var en in enemies)
        {
            try
            {
                // The first enemy ever slowed calibrates the mode: it gets factor-1 as a
                // MoveSpeedAdd mod that ends at once, then the speed is re-read. slowMode is never
                // reset, so later stages reuse the result.
                if (slowMode == 0)
                {
                    double before = en.MoveSpeed.Value;
                    AddSlow(en, 0f, factor - 1f);
                    double after = en.MoveSpeed.Value;
                    double ratio = before > 0 ? after / before : 1.0;
                    // With factor 0.5 the value is -0.5. If speed goes from 10 to 9.5 (ratio
                    // 0.95), the mod is additive, mode 1. A ratio below 0.25 means it acted as a
                    // multiplier, mode 2, and enemies, this one too, are given factor itself.
                    slowMode = ratio < factor * 0.5 ? 2 : 1;
                    Plugin.Logger.LogInfo($"SlowMo calibration: speed {before:0.###} -> {after:0.###} (ratio {ratio:0.##}, wanted {factor:0.##}) => {(slowMode == 1 ? "additive" : "multiplier")} mode");
                }
                AddSlow(en, seconds, slowMode == 1 ? factor - 1f : factor);

                n++;
            }
            catch (Exception ex)
            {
                // Errors are logged only until the first success, which keeps a failing enemy type
                // from spamming the log.
                if (n == 0) Plugin.Logger.LogError($"Slow failed: {ex}");
            }
        }
        if (log) Plugin.Logger.LogInfo($"SlowMo applied to {n} enemies at {factor:P0} speed.");
    }

    /// <summary>
    /// Adds a MoveSpeedAdd mod to the enemy; the value is either an offset or a fraction, depending
    /// on slowMode.
    /// </summary>
    private static void AddSlow(Enemy en, float seconds, float value)
    {
        en.Stats.AddTimedMod(new TimedEnemyStatBuff
        {
            Source = EnemyStatHandler.TimedMod.ESource.ModifierItem,
            Type = EnemyStat.EType.MoveSpeedAdd,
            Duration = seconds,
            Value = value,
        });
    }

    /// <summary>Hook for new enemy spawns, so an active slow-mo also covers bugs that show up afterwards.</summary>
    public static void OnEnemySpawned(Enemy enemy)
    {
        // A new enemy is slowed only for the time the effect has left, so its slow ends together
        // with everyone else's.
        if (!Active.TryGetValue(DiceEffect.SlowMo, out var dur) || dur <= 0f) return;
        ApplySlow(new List<Enemy> { enemy }, dur, log: false);
    }

    /// <summary>
    /// Nitra and Gold labels read the config at call time, so they show the current amounts.
    /// </summary>
    public static string Label(DiceEffect e) => e switch
    {
        DiceEffect.Nuke => "NUKE!",
        DiceEffect.MoveSpeed => "SPEED BOOST",
        DiceEffect.MiningSpeed => "MINING FRENZY",
        DiceEffect.FireRate => "RAPID FIRE",
        DiceEffect.InfiniteAmmo => "INFINITE AMMO",
        DiceEffect.Magnet => "MAGNET!",
        DiceEffect.Nitra => $"+{NitraAmount.Value} NITRA",
        DiceEffect.Gold => $"+{GoldAmount.Value} GOLD",
        DiceEffect.BiomeMineral => "BIOME MINERALS",
        DiceEffect.BoscoBackup => "BOSCO BACKUP",
        DiceEffect.OneHitKills => "ONE-HIT KILLS",
        DiceEffect.SlowMo => "SLOW-MO",
        DiceEffect.Invisible => "INVISIBLE",
        DiceEffect.Star => "STAR POWER",
        _ => e.ToString(),
    };

    /// <summary>
    /// Exposes the Active dictionary itself, not a copy, with each timed effect and its remaining
    /// seconds.
    /// </summary>
    public static IEnumerable<KeyValuePair<DiceEffect, float>> ActiveEffects() => Active;

    /// <summary>
    /// Fallback pool used when no biome-specific list can be found.
    /// </summary>
    private static readonly ECurrency[] Minerals =
        { ECurrency.Hunzium, ECurrency.Croppa, ECurrency.EnorPearl, ECurrency.OstrumCrystal, ECurrency.CrystalClay, ECurrency.FossilBerries };

    /// <summary>
    /// Per-dice state: the model object, age in seconds, bob centre height, and whether it is
    /// homing in on the player.
    /// </summary>
    private class DiceDrop
    {
        public GameObject Go = null!;
        public float Age;
        public float BaseY;
        public bool Flying;
    }
}
