// The example: does the host's part. Like BepInEx it loads the built plug-in from its DLL (config under
// BepInEx/config/ in the folder it runs from); like the game it builds a stage and plays it from typed
// commands, one a line, at 60 frames a second. Settings change by saving the config file meanwhile.
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Object = UnityEngine.Object;

IL2CPPChainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "LuckyDice.dll"));
Stage.Load(EBiomeType.Caves);
// One zero-length step still runs a frame, since Step always runs at least one, so the new stage's
// behaviours update once before the first command is read.
Engine.Step(0);
Console.WriteLine("commands: spawn N, pod, kill N, hit, fire, walk, wait S, artifact, extract, stage BIOME, show");

// Reading stops when input ends and ReadLine gives null, so a piped file of commands plays through
// and then the program exits.
for (string line; (line = Console.ReadLine()) != null;)
{
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    // The count falls back to 1 when the second word is missing or is not a whole number: "spawn"
    // and "spawn x" both spawn one enemy.
    int n = a.Length > 1 && int.TryParse(a[1], out var v) ? v : 1;
    var player = Stage.Player;
    switch (a[0])
    {
        case "spawn": Stage.Spawn(n); break;
        case "pod": Stage.LeavePod(); break;
        case "kill": Stage.Kill(n); break;
        case "hit": Stage.Hit(); break;
        case "fire": Stage.Fire(); break;
        case "walk":
            // Picks the nearest dice by straight-line distance, height included; if there is none,
            // the player stays where it is.
            var dice = Engine.Objects.Where(o => o.name == "LuckyDice.Dice")
                .OrderBy(o => (o.transform.position - player.transform.position).magnitude).FirstOrDefault();
            // Subtracting up times the dice's height puts the player at ground level under the
            // dice: a dice at (4, 2, 1) moves the player to (4, 0, 1).
            if (dice != null) player.transform.position = dice.transform.position - Vector3.up * dice.transform.position.y;
            break;
        // Invariant culture makes "0.5" read the same in every locale. Half a second is 30 frames,
        // plus the one frame that follows every command.
        case "wait": Engine.Step(a.Length > 1 ? float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) : 1); break;
        case "artifact": Stage.PickUpArtifact(); break;
        case "extract": Stage.Extract(); break;
        case "stage": Stage.Load(Enum.Parse<EBiomeType>(a.Length > 1 ? a[1] : "Caves", true)); break;
        case "show": Show(Stage.Player); break;
        default: Console.WriteLine($"unknown command: {a[0]}"); break;
    }
    // A frame after every command lets the scene react before the next line is read or shown.
    Engine.Step(0);
}

static void Show(Player p)
{
    Console.WriteLine($"player at {p.transform.position}: health {p.Health}, move {p.moveSpeed.Value:0.##}, mining {p.miningSpeed.Value:0.##}, " +
        $"fire rate {p.fireRate.Value:0.##}, wallet {{{string.Join(", ", p.wallet.Amounts.Select(kv => $"{kv.Key} {kv.Value}"))}}}");
    foreach (var w in p.Weapons)
        Console.WriteLine($"  {w.Data.Title} level {w.WeaponLevel}: ammo {w.CurrentAmmo}/{w.ClipSize}{(w.ReloadLeft > 0 ? " reloading" : "")}{(w.UnlimitedAmmo ? " unlimited" : "")}");
    // The filter uses UnityEngine.Object's conversion to bool, which is false for null and
    // destroyed handlers.
    Console.WriteLine($"Bosco: {string.Join(", ", p.BoscoWeapons.Where(w => w).Select(w => $"{w.Data.Title} level {w.WeaponLevel} [{string.Join(", ", w.AllOverclocks.Select(o => o.name))}]"))}");
    var enemies = Stage.Enemies;
    Console.WriteLine($"enemies: {enemies.Count}");
    foreach (var e in enemies)
        Console.WriteLine($"  HP {e.CurrentHP:0.#}, speed {e.MoveSpeed.Value:0.##}, {(e.transform.position - p.transform.position).magnitude:0.#} away{(e.FearLeft > 0 ? ", afraid" : "")}");
    // Engine.Objects also holds inactive objects, so loot that is switched off is still listed,
    // marked as blinking.
    foreach (var o in Engine.Objects.Where(o => o.name == "LuckyDice.Dice" || o.GetComponent<Pickup>()))
        Console.WriteLine($"on the ground: {o.name} at {o.transform.position}{(o.activeInHierarchy ? "" : " (blinking)")}");
    foreach (var text in Engine.ScreenText().Distinct())
        Console.WriteLine($"screen: {text.Replace("\n", " | ")}");
}
