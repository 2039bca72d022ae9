/*
 * Runs the LuckyDice plug-in inside the game host and checks its behaviour end to end with xUnit.
 * Host loads the plug-in once per run, in a fresh temporary working folder, with all console
 * output captured. Each test gets a new DiceTests instance, and its constructor resets the log and
 * the drop settings. Tests then spawn and kill enemies, move the player onto dice and advance the
 * clock with Engine.Step. They assert on scene objects, stats, screen text and log lines. The
 * plug-in's config and the log are shared by every test, so a test that changes other settings
 * sets them back before it ends.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP;
using DRS.UI;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests;

/// <summary>The game, once per run: the stand-in loader loads the built plug-in in a folder of its own.</summary>
internal static class Host
{
    /// <summary>
    /// Receives all console output once the static constructor redirects it. Tests read it through
    /// DiceTests.Log, and the constructor clears it before each test.
    /// </summary>
    public static readonly StringWriter Log = new();
    /// <summary>
    /// A copy of what the plug-in printed while loading, kept because Log is cleared before every
    /// test.
    /// </summary>
    public static readonly string StartLog;
    public static readonly BasePlugin Plugin;

    /// <summary>
    /// Runs once, on first use of Host. The order matters: the working folder must be set before
    /// loading so the relative config path resolves inside it, and the console must be redirected
    /// before loading so the start-up messages are captured.
    /// </summary>
    static Host()
    {
        // A new folder each run means the plug-in writes a new config here instead of reusing one
        // from an earlier run.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("luckydice").FullName);
        Console.SetOut(Log);
        Plugin = IL2CPPChainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "LuckyDice.dll"));
        StartLog = Log.ToString();
    }
}

/// <summary>Each test plays a fresh stage, out of the pod, with every dice kill dropping and no effect weighted.</summary>
public class DiceTests
{
    /// <summary>
    /// The fourteen weight keys. Weights writes every one of them, so any effect not named in a
    /// call gets weight 0.
    /// </summary>
    private static readonly string[] Effects = { "Nuke", "MoveSpeed", "MiningSpeed", "FireRate", "OneHitKills", "SlowMo", "Invisible",
        "Star", "Nitra", "Gold", "InfiniteAmmo", "Magnet", "BoscoBackup", "BiomeMineral" };
    /// <summary>
    /// Relative path, so it resolves inside the temporary folder Host made current.
    /// </summary>
    private static string ConfigPath => Path.Combine("BepInEx", "config", "luckydice.cfg");
    private static string Log => Host.Log.ToString();
    /// <summary>
    /// Queried again on every access, so destroyed dice drop out of the list and dice dropped since
    /// the last access show up.
    /// </summary>
    private static List<GameObject> Dice => Engine.Objects.Where(o => o.name == "LuckyDice.Dice").ToList();
    private static List<string> Screen => Engine.ScreenText();

    /// <summary>
    /// xUnit builds a new instance for every test, so this setup runs before each one. Clearing the
    /// log first means Contains and Matches see only this test's lines.
    /// </summary>
    public DiceTests()
    {
        Host.Log.GetStringBuilder().Clear();
        Stage.Load(EBiomeType.Caves);
        Set("Dice", "DropChancePercent", 100f);
        Set("Dice", "MinSecondsBetweenDrops", 0f);
        Set("Dice", "MaxOnMap", 1);
        Set("Dice", "DropsDuringExtraction", false);
        Weights();
        Stage.LeavePod();
        // A zero-length step gives the game one update after the player leaves the pod, before the
        // test starts.
        Engine.Step(0);
    }

    /// <summary>
    /// T is inferred from the literal, so 100f sets a float entry and 1 an int entry. Bind returns
    /// the entry the plug-in already registered under that section and key, so assigning Value
    /// changes the live setting.
    /// </summary>
    private static void Set<T>(string section, string key, T value) => Host.Plugin.Config.Bind(section, key, value, "").Value = value;

    private static void Weights(params (string Effect, int Weight)[] weights)
    {
        // When an effect is not listed, FirstOrDefault returns the default tuple, whose Weight is
        // 0. For example, Weights(("Gold", 1)) sets Gold to 1 and the other thirteen to 0, and
        // Weights() zeroes them all.
        foreach (var e in Effects) Set("Dice Effects - Weights", e, weights.FirstOrDefault(w => w.Effect == e).Weight);
    }

    /// <summary>An enemy 8 units off is shot dead and drops a dice.</summary>
    private static GameObject DropDice()
    {
        // Returns the newest dice, or null when a gate blocked the drop. Tests that check for an
        // empty Dice list rely on that null.
        Stage.Spawn(1);
        Stage.Kill(1);
        return Dice.LastOrDefault();
    }

    /// <summary>A dice drops and the player walks onto it, with only these effects weighted.</summary>
    private static void Roll(params (string, int)[] weights)
    {
        Weights(weights);
        var dice = DropDice();
        // Precondition: the gates must allow a drop, because a null dice throws here. Moving the
        // player to the dice's x and z at ground level puts them on it, and the 0.05 s step lets
        // the pickup and the roll happen.
        Stage.Player.transform.position = new Vector3(dice.transform.position.x, 0, dice.transform.position.z);
        Engine.Step(0.05f);
    }

    /// <summary>
    /// A single weight of 1 with every other weight at 0 makes the roll certain.
    /// </summary>
    private static void Roll(string effect) => Roll((effect, 1));

    private static void Shoot(Enemy e, long damage) =>
        e.TakeDamage(damage, false, EDamageType.Bullet, false, EDamageSource.Unassigned, Stage.Player, false);

    /// <summary>
    /// Sleeping gives the config file watcher real time, which Engine.Step does not advance. The
    /// zero step then gives the game an update afterwards.
    /// </summary>
    private static void WaitForReload(int ms)
    {
        Thread.Sleep(ms);
        Engine.Step(0);
    }

    [Fact]
    public void Start_WritesEveryConfigEntry_PatchesTheGame_PutsTheHudUp_WatchesTheConfig()
    {
        var config = File.ReadAllText(ConfigPath);
        foreach (var section in new[] { "Dice", "Dice Effects - Weights", "Dice Effects - Durations", "Dice Effects - Bosco Backup", "Dice Effects - Amounts" })
            Assert.Contains($"[{section}]", config);
        // Counts setting lines, those containing " = " that are not # comments. Adding or removing
        // a config entry changes the expected 39.
        Assert.Equal(39, config.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        // Only methods declared in the game's own assembly, Player's, are listed, and they are
        // sorted ordinally to match the expected order.
        Assert.Equal(new[] { "BaseEnemyBehaviour.HandleSeekPathing", "CoreGameEvents.TriggerEnemySpawn", "DropPod.OnPlayerExit", "Enemy.TakeDamage",
                "PickupSpawner.OnEnemyDeath", "Player.TakeDamage", "UICoreAnnouncement.AnimateIn", "UICoreAnnouncement.OnDisappearComplete",
                "UICoreAnnouncement.Show", "UICoreAnnouncement.UpdateText", "UIDropPodCountdown.StartCountdown" },
            Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType.Assembly == typeof(Player).Assembly)
                .Select(m => $"{m.DeclaringType.Name}.{m.Name}").OrderBy(n => n, StringComparer.Ordinal));
        Assert.Contains(Engine.Objects, o => o.name == "LuckyDice.Hud"); // and kept across the stage load
        Assert.Contains("Watching config file for live changes.", Host.StartLog);
    }

    [Fact]
    public void Drop_IsTheDiceModelSizedByThePlayer_ThatBlinksAndExpires()
    {
        // Restored to 60 at the end because the config is shared with later tests.
        Set("Dice", "LifetimeSeconds", 10f);
        var dice = DropDice();
        Assert.Equal(24, dice.GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        Assert.Equal(64, dice.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width);
        Assert.Equal(1.1f, dice.transform.localScale.y, 3); // 55% of the player's 2-unit height
        Engine.Step(4.5f);
        Assert.True(dice.activeInHierarchy);
        var seen = new HashSet<bool>();
        // At 4.5 s the dice is still shown. Over 240 zero-length steps it must appear both shown
        // and hidden, which proves it blinks.
        for (int i = 0; i < 240; i++) { Engine.Step(0); seen.Add(dice.activeInHierarchy); }
        Assert.Equal(2, seen.Count);
        Engine.Step(1.5f);
        // Unity's bool conversion of an Object is false once the object is destroyed.
        Assert.False(dice);
        Set("Dice", "LifetimeSeconds", 60f);
    }

    [Fact]
    public void DropGates_InThePod_Chance_Cooldown_MostOnMap_Extraction_OwnKills()
    {
        // Reloading puts the player back in the pod, so this kill must not drop a dice. The same
        // holds when the chance is 0%, even over 20 kills.
        Stage.Load(EBiomeType.Caves);
        Stage.Spawn(1);
        Stage.Kill(1);
        Assert.Empty(Dice);
        Stage.LeavePod();
        Set("Dice", "DropChancePercent", 0f);
        Stage.Spawn(20);
        Stage.Kill(20);
        Assert.Empty(Dice);

        Set("Dice", "DropChancePercent", 100f);
        Set("Dice", "MaxOnMap", 2);
        Set("Dice", "MinSecondsBetweenDrops", 5f);
        // With a 5 s cooldown, two kills at the same moment give one dice. After 5.1 s two more
        // kills add the second. The next drop is then blocked by the cap of 2 on the map.
        Stage.Spawn(2);
        Stage.Kill(2);
        Assert.Single(Dice);
        Engine.Step(5.1f);
        Stage.Spawn(2);
        Stage.Kill(2);
        Assert.Equal(2, Dice.Count);
        Engine.Step(5.1f);
        DropDice();
        Assert.Equal(2, Dice.Count);

        Set("Dice", "MaxOnMap", 5);
        Set("Dice", "MinSecondsBetweenDrops", 0f);
        // The cap is raised to 5 and the cooldown to 0 so that only the extraction gate can
        // explain the count staying at 2. Allowing drops during extraction brings it to 3.
        Stage.Extract();
        DropDice();
        Assert.Equal(2, Dice.Count);
        Set("Dice", "DropsDuringExtraction", true);
        DropDice();
        Assert.Equal(3, Dice.Count);

        Stage.Load(EBiomeType.Caves);
        Stage.LeavePod();
        Stage.Spawn(5);
        // Roll adds a sixth enemy and kills it for the dice. The nuke then kills the other five
        // without any of them dropping a dice, even though every gate is open.
        Roll("Nuke");
        Assert.Empty(Stage.Enemies);
        Assert.Empty(Dice); // the nuke's own kills drop nothing
    }

    [Fact]
    public void Pickup_DiceFliesToAPlayerWhoComesNear_AndRollsTheWeightedEffect()
    {
        Weights(("MoveSpeed", 1));
        var dice = DropDice();
        // After a second the dice is still there, so it does not come to a player 8 units away.
        // Moving nearer brings it to the player within 0.5 s.
        Engine.Step(1);
        Assert.True(dice); // 8 units off: out of reach
        Stage.Player.transform.position = new Vector3(5.5f, 0, 0);
        Engine.Step(0.5f);
        Assert.False(dice);
        // 10 is the base move speed of 5 doubled, as the buff test's check line shows.
        Assert.Equal(10, Stage.Player.moveSpeed.Value, 3);
    }

    [Fact]
    public void Roll_LeavesOutNitraWithTheNitraArtifact_BoscoWhenAway_MagnetWhenAlwaysOn_AndWarnsWhenAllAreZero()
    {
        // Each of the three rolls weights an effect at 1000 against Gold at 1. Gold rolling every
        // time shows the heavy effect was left out: Nitra with the artifact held, Bosco while
        // inactive, Magnet while the magnet config is set to always active.
        Stage.PickUpArtifact();
        Roll(("Nitra", 1000), ("Gold", 1));
        Stage.Player.Bosco.gameObject.SetActive(false);
        Roll(("BoscoBackup", 1000), ("Gold", 1));
        var tweaks = Path.Combine("BepInEx", "config", "MagnetTweaks.cfg");
        // Written into the shared config folder and deleted in finally, so later tests never see
        // it.
        File.WriteAllText(tweaks, "[Magnet]\nMode = AlwaysActive\n");
        try { Roll(("Magnet", 1000), ("Gold", 1)); }
        finally { File.Delete(tweaks); }
        Assert.Equal(3, Regex.Matches(Log, "Dice rolled: Gold").Count);
        // With every weight at 0 the pickup only warns, so the count of "Dice rolled" lines stays
        // at 3.
        Roll();
        Assert.Contains("Dice picked up but every effect weight is 0.", Log);
        Assert.Equal(3, Regex.Matches(Log, "Dice rolled").Count);
    }

    [Fact]
    public void InstantEffects_NukeKillsEveryEnemy_NitraGoldAndMagnetDropAtThePlayer()
    {
        Stage.Spawn(4);
        Roll("Nuke");
        Assert.Empty(Stage.Enemies);
        Roll("Nitra");
        Roll("Gold");
        Roll("Magnet");
        // Picked-up dice are gone and the nuke leaves nothing, so only the three drops remain,
        // named by content and listed in the order they spawned.
        Assert.Equal(new[] { "Nitra x25", "Gold x25", "Magnet" }, Engine.Objects.Where(o => o.GetComponent<Pickup>()).Select(o => o.name));
    }

    [Fact]
    public void Buffs_RaiseTheirStatForTheirTime_AndCheckIt()
    {
        var p = Stage.Player;
        Roll("MoveSpeed");
        Engine.Step(1);
        Roll("MiningSpeed");
        Engine.Step(1);
        Roll("FireRate");
        // Each stat is doubled from its base: move 5 to 10, mining 1 to 2, fire rate 2 to 4. One
        // second passes between rolls. After 20 more seconds every timer has run out and the bases
        // are back.
        Assert.Equal((10.0, 2.0, 4.0), (p.moveSpeed.Value, p.miningSpeed.Value, p.fireRate.Value));
        Assert.Contains("MoveSpeed check: 5 -> 10", Log);
        Assert.Contains("MiningSpeed check: 1 -> 2", Log);
        Engine.Step(20);
        Assert.Equal((5.0, 1.0, 2.0), (p.moveSpeed.Value, p.miningSpeed.Value, p.fireRate.Value));
    }

    [Fact]
    public void CombatEffects_OneHitKills_SlowMoAlsoOnLateSpawns_Invisible_Star()
    {
        Roll("OneHitKills");
        Stage.Spawn(1);
        Shoot(Stage.Enemies[0], 10);
        Assert.Empty(Stage.Enemies);

        Stage.Spawn(2);
        Roll("SlowMo");
        Stage.Spawn(1);
        // SlowMo halves enemy move speed from 3 to 1.5, and this includes the enemy spawned after
        // the roll. After 21 s all three are back at 3.
        Assert.Equal(new[] { 1.5, 1.5, 1.5 }, Stage.Enemies.Select(e => e.MoveSpeed.Value));
        Engine.Step(21);
        Assert.Equal(new[] { 3.0, 3.0, 3.0 }, Stage.Enemies.Select(e => e.MoveSpeed.Value));

        var p = Stage.Player;
        Roll("Invisible");
        Engine.Step(0.1f);
        Stage.Spawn(1);
        var late = Stage.Enemies.Last();
        // The distance is measured just after the late enemy spawns. It must stay the same while
        // the enemy neither seeks nor is pushed away.
        float away = (late.transform.position - p.transform.position).magnitude;
        Engine.Step(0.2f); // before the next fear pulse: it just doesn't seek
        Assert.Equal(away, (late.transform.position - p.transform.position).magnitude, 3);
        Engine.Step(0.5f);
        // After the next fear pulse the late enemy has fear time left, and a hit costs no health.
        Assert.True(late.FearLeft > 0);
        Stage.Hit();
        Assert.Equal(100, p.Health);

        // Waiting 15 s ends Invisible first. Under Star a hit costs nothing and kills the
        // attacker, so one enemy fewer remains. After Star ends, a hit costs 10.
        Engine.Step(15);
        Roll("Star");
        int enemies = Stage.Enemies.Count;
        Stage.Hit();
        Assert.Equal(100, p.Health);
        Assert.Equal(enemies - 1, Stage.Enemies.Count);
        Engine.Step(15);
        Stage.Hit();
        Assert.Equal(90, p.Health);
    }

    [Fact]
    public void BlockedHitsAndStarKills_AreCountedPerRoll()
    {
        // Counters start again on every roll. The first Star blocks two hits and kills two
        // attackers, Invisible blocks one without killing, and the second Star logs only its own
        // single hit. Each 16 s step ends the effect that is running.
        Stage.Spawn(4);
        Roll("Star");
        Stage.Hit();
        Stage.Hit();
        Engine.Step(16);
        Roll("Invisible");
        Stage.Hit();
        Engine.Step(16);
        Roll("Star");
        Stage.Hit();
        Engine.Step(16);
        Assert.Contains("Dice effect ended: Star (blocked 2 hits, killed 2 attackers)", Log);
        Assert.Contains("Dice effect ended: Invisible (blocked 1 hits)", Log);
        Assert.Contains("Dice effect ended: Star (blocked 1 hits, killed 1 attackers)", Log);
    }

    [Fact]
    public void OneHitKills_BeatTheEnemysDamageMultiplier_ButTakeAnOddOneAsOne()
    {
        Roll("OneHitKills");
        Stage.Spawn(2);
        var (normal, odd) = (Stage.Enemies[0], Stage.Enemies[1]);
        // A multiplier of 0.5 still lets a single point of damage kill. 0.1 is handled as the odd
        // case worked out in the assert below.
        normal.DamageTakenMod.BaseValue = 0.5;
        odd.DamageTakenMod.BaseValue = 0.1;
        Shoot(normal, 1);
        Shoot(odd, 1);
        Assert.True(normal.IsDead);
        Assert.Equal(50 - 6.1f, odd.CurrentHP, 3); // 0.1 is out of range: 50 * 1.2 + 1 = 61 damage, a tenth taken
    }

    [Fact]
    public void ReRoll_KeepsTheLongerTime_NeverTheSum()
    {
        // MoveSpeed lasts 20 s. The re-roll at 15 s keeps the new 20 s over the 5 s left, so 6 s
        // later it is still running. At 20.5 s after the re-roll it has ended, which would not
        // happen if the times were added, since 5 + 20 = 25 s.
        Roll("MoveSpeed");
        Engine.Step(15);
        Roll("MoveSpeed");
        Engine.Step(6);
        Assert.DoesNotContain("Dice effect ended: MoveSpeed", Log);
        Engine.Step(14.5f);
        Assert.Contains("Dice effect ended: MoveSpeed", Log);
    }

    [Fact]
    public void EndlessAmmo_KeepsWeaponsFiring_UntilFireRateAndInfiniteAmmoAreBothOver()
    {
        // InfiniteAmmo lasts 10 s and FireRate 15 s, and ammo stays at 6 while either one runs. At
        // 11 s only InfiniteAmmo is over, so nothing is logged. At 16 s both are over, and one
        // shot takes a round.
        var weapons = Stage.Player.Weapons;
        Roll("InfiniteAmmo"); // 10 s
        Roll("FireRate"); // 15 s
        for (int i = 0; i < 10; i++) Stage.Fire();
        Assert.All(weapons, w => Assert.Equal(6, w.CurrentAmmo));
        Engine.Step(11);
        Assert.DoesNotContain("Infinite ammo over", Log);
        Stage.Fire();
        Assert.All(weapons, w => Assert.Equal(6, w.CurrentAmmo));
        Engine.Step(5);
        Assert.Contains("Infinite ammo over", Log);
        Stage.Fire();
        Assert.All(weapons, w => Assert.Equal(5, w.CurrentAmmo));
    }

    [Fact]
    public void BoscoBackup_CopiesLevelsAndOverclocks_SkipsTurretsWhenSet_AndTakesThemBack()
    {
        var p = Stage.Player;
        // Title, level and overclock names for each copied weapon. A weapon with no overclocks
        // leaves a trailing space, as the turret does.
        string Copies() => string.Join("; ", p.BoscoWeapons.Select(w => $"{w.Data.Title} {w.WeaponLevel} {string.Join(",", w.AllOverclocks.Select(o => o.name))}"));
        Roll("BoscoBackup");
        Assert.Equal("Pistol 3 Quick Draw; Shotgun 5 Buckshot,Wide Spread; Sentry Turret 2 ", Copies());
        // After 21 s the copies are taken back, and so is Bosco's WeaponHandler component.
        Engine.Step(21);
        Assert.Empty(p.BoscoWeapons);
        Assert.Null(p.Bosco.GetComponent<WeaponHandler>());

        // These settings are restored right after the roll, before the assert. The copies still
        // lack the turret and overclocks, which shows the settings are read at roll time.
        Set("Dice Effects - Bosco Backup", "SkipTurretsAndDrones", true);
        Set("Dice Effects - Bosco Backup", "CopyOverclocks", false);
        Roll("BoscoBackup");
        Set("Dice Effects - Bosco Backup", "SkipTurretsAndDrones", false);
        Set("Dice Effects - Bosco Backup", "CopyOverclocks", true);
        Assert.Equal("Pistol 3 ; Shotgun 5 ", Copies());
    }

    [Fact]
    public void BiomeMineral_ComesFromTheBiomeTable_ElseTheGamesList_ElseAnyRichMineral()
    {
        // Salt's minerals come from the biome table, at 2 to 8 of one of them, and the drop is
        // named to match.
        Stage.Load(EBiomeType.Salt);
        Stage.LeavePod();
        Roll("BiomeMineral");
        Assert.Matches(@"Biome mineral: \+[2-8] (Croppa|CrystalClay) \(rich here: Croppa, CrystalClay\)", Log);
        Assert.Single(Engine.Objects, o => Regex.IsMatch(o.name, "^(Croppa|CrystalClay) x[2-8]$"));

        Stage.Load(EBiomeType.Glacier);
        Stage.LeavePod();
        // Glacier's minerals come from the biome data's PrimaryCraftingMaterials. Emptying that
        // list makes the next roll fall back to all six rich minerals.
        Roll("BiomeMineral");
        Assert.Contains("(rich here: OstrumCrystal, FossilBerries)", Log);
        Stage.Player.runSettingsManager.BiomeData.PrimaryCraftingMaterials = Array.Empty<ECurrency>();
        Roll("BiomeMineral");
        Assert.Contains("(rich here: Hunzium, Croppa, EnorPearl, OstrumCrystal, CrystalClay, FossilBerries)", Log);
    }

    [Fact]
    public void Timers_AreRowsClonedFromTheExtractionCountdown_ElseTheHudsText()
    {
        Roll("MoveSpeed");
        // While the extraction countdown exists, the row clones it, so the label and the seconds
        // are separate texts. Once it is destroyed, the row falls back to one combined HUD text.
        Assert.Contains("SPEED BOOST", Screen);
        Assert.Contains("20", Screen);
        Assert.DoesNotContain(Screen, t => t.Contains("SPEED BOOST  20s"));
        Object.Destroy(Object.FindObjectOfType<UIDropPodCountdown>().gameObject);
        // Unity destroys the object at the end of the frame, so a step is needed before the HUD
        // notices.
        Engine.Step(0);
        Assert.Contains(Screen, t => t.Contains("SPEED BOOST  20s"));
    }

    [Fact]
    public void Banner_AnnouncesInstantEffects_AndKeepsTheGamesOwnText()
    {
        Roll("Gold");
        Assert.Contains("+25 GOLD", Screen);
        var form = Object.FindObjectOfType<UICoreForm>();
        // A game announcement after the dice banner replaces it, and the game's own text is what
        // stays on screen.
        form.DoAnnouncement(form.locSwarmIncAnnouncement, null);
        Engine.Step(0);
        Assert.Contains("SWARM INCOMING", Screen);
        Assert.DoesNotContain("+25 GOLD", Screen);
    }

    [Fact]
    public void ConfigReload_TakesASavedFile()
    {
        // Only the saved file changes. The live value must arrive through the plug-in's config
        // file watcher.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("DropChancePercent = 100", "DropChancePercent = 0"));
        WaitForReload(500);
        Assert.Contains("Config reloaded. Dice chance = 0%", Log);
        DropDice();
        Assert.Empty(Dice);
    }

    [Fact]
    public void ConfigReload_ThatFails_TriesAgainWithoutANewSave()
    {
        // The config is saved as a link to a file that is only written later, so the first reload
        // finds nothing and the file's completion raises no event of its own.
        string saved = ConfigPath + ".saving", text = File.ReadAllText(ConfigPath).Replace("DropChancePercent = 100", "DropChancePercent = 0");
        // The config becomes a link to a file that does not exist yet, so the first reload fails
        // to read it.
        File.Delete(ConfigPath);
        File.CreateSymbolicLink(ConfigPath, Path.GetFullPath(saved));
        try
        {
            WaitForReload(500);
            Assert.Contains("Config reload failed", Log);
            File.WriteAllText(saved, text);
            // Longer than the first wait, to leave time for the retry that must pick up the file
            // written after the failure.
            WaitForReload(1200);
            Assert.Contains("Config reloaded. Dice chance = 0%", Log);
        }
        finally
        {
            // Replaces the link with the real file, so later tests find an ordinary config at the
            // same path.
            File.Delete(ConfigPath);
            File.Move(saved, ConfigPath);
        }
    }

    [Fact]
    public void NewStage_ClearsDiceEffectsAndRows_AndPutsThePlayerBackInThePod()
    {
        // Extracting and loading a new stage must remove the dice, the effect and its row. While
        // the player is in the pod, kills drop nothing.
        Roll("MoveSpeed");
        DropDice();
        Stage.Extract();
        Stage.Load(EBiomeType.Caves);
        Engine.Step(1);
        Assert.Empty(Dice);
        Assert.DoesNotContain(Screen, t => t.Contains("SPEED BOOST"));
        DropDice();
        Assert.Empty(Dice);
        Stage.LeavePod();
        DropDice();
        Assert.Single(Dice);
    }

    [Fact]
    public void DiceMesh_WithABadHeader_BuildsNoDice()
    {
        // A broken model stays broken, so this game is a second one, in a load context of its own.
        var dir = Directory.CreateTempSubdirectory("luckydice").FullName;
        // The second game needs its own folder with the plug-in, Stubs.dll, the texture, a mesh
        // with a bad header and a config whose drop chance is 100.
        foreach (var f in new[] { "LuckyDice.dll", "Stubs.dll", "dice.png" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f));
        File.WriteAllText(Path.Combine(dir, "dice.mesh"), "OBJ1 not a dice mesh");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "luckydice.cfg"), "[Dice]\nDropChancePercent = 100\n");
        var home = Directory.GetCurrentDirectory();
        // Made current so the plug-in's relative paths resolve in the new folder. It is set back
        // in finally because the other tests use Host's folder.
        Directory.SetCurrentDirectory(dir);
        try
        {
            // The types live in another load context, so they are reached by name through
            // reflection. Enum.ToObject builds that context's EBiomeType value 0.
            var stubs = new SecondGame(dir).LoadFromAssemblyPath(Path.Combine(dir, "Stubs.dll"));
            object Call(string type, string method, params object[] args) => stubs.GetType(type).GetMethod(method).Invoke(null, args);
            Call("BepInEx.Unity.IL2CPP.IL2CPPChainloader", "LoadPlugin", Path.Combine(dir, "LuckyDice.dll"));
            Call("Stage", "Load", Enum.ToObject(stubs.GetType("EBiomeType"), 0));
            Call("Stage", "LeavePod");
            Call("Stage", "Spawn", 1);
            Call("Stage", "Kill", 1);
        }
        finally { Directory.SetCurrentDirectory(home); }
        // Console output is process-wide, and Host sent it to Host.Log, so the second game's
        // errors land in the same log.
        Assert.Contains("Couldn't build the dice model", Log);
        Assert.Contains("bad dice.mesh header", Log);
    }

    /// <summary>
    /// Resolves an assembly from the given folder only when a matching .dll is there. Returning
    /// null leaves every other assembly to the default load context.
    /// </summary>
    private class SecondGame : AssemblyLoadContext
    {
        private readonly string dir;
        public SecondGame(string dir) => this.dir = dir;
        protected override Assembly Load(AssemblyName name)
        {
            var path = Path.Combine(dir, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
