// Stand-in for the game the plug-in is made for: its player, enemies, weapons, pickups, stats and HUD,
// with only the members the plug-in calls, doing plain work on the stand-in Unity scene (Unity.cs).
// Stage builds a stage the way the game does and acts as the player on it; the example and the tests
// share it. Methods the plug-in patches are kept from inlining, so Harmony's patches take.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.Scripts;
using DRS.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Il2CppList = Il2CppSystem.Collections.Generic;

public enum EBiomeType { Caves, Caldera, Sandbox, Salt, SoftSugar, Sugar, Glacier }
public enum ECurrency { Nitra, Gold, Hunzium, Croppa, EnorPearl, OstrumCrystal, CrystalClay, FossilBerries }
public enum EDamageType { Bullet, Melee }
public enum EDamageSource { Unassigned, Enemy }
public enum EStatType { MoveSpeed, MiningSpeed, FireRate, NitraFind }
public enum EStatModID { MoveSpeedBuff, MiningSpeedBuff, FireRateBuff }
public enum EModGroupType { Additive }

/// <summary>A value with the bonuses of its running mods on top: 1.0 adds +100%.</summary>
public class Stat
{
    public double BaseValue;
    private readonly Func<double> bonus;
    public Stat(double baseValue, Func<double> bonus = null) { BaseValue = baseValue; this.bonus = bonus ?? (() => 0); }
    public double Value => Math.Max(0, BaseValue * (1 + bonus()));
}

/// <summary>Mods that run out: each counts until its duration has passed.</summary>
public class TimedMods<T>
{
    protected readonly List<(T Mod, float Ends)> mods = new();
    private float now;
    internal IEnumerable<T> Running => mods.Select(m => m.Mod);
    protected void Add(T mod, float duration) => mods.Add((mod, now + duration));
    internal void Tick(float dt) { now += dt; mods.RemoveAll(m => m.Ends <= now); }
}

public class StatMod
{
    public EStatType StatType;
    public float Value;
    public StatMod(EStatType statType, EModGroupType group, float value) { StatType = statType; Value = value; }
}
public class TagStatMod { }

public class TimedBuff
{
    public EStatModID BuffID;
    public string Guid;
    public int MaxStacks;
    public float Duration;
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StatMod> StatMods;
    public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<TagStatMod> TagStatMods;
}

public class PlayerStatHandler : TimedMods<TimedBuff>
{
    /// <summary>A buff already at its most stacks starts over instead of stacking again.</summary>
    public void AddTimedMod(TimedBuff buff)
    {
        if (Running.Count(b => b.BuffID == buff.BuffID) >= buff.MaxStacks) mods.RemoveAll(m => m.Mod.BuffID == buff.BuffID);
        Add(buff, buff.Duration);
    }
    internal double Sum(EStatType type) => Running.SelectMany(b => b.StatMods).Where(m => m.StatType == type).Sum(m => m.Value);
}

public class EnemyStat { public enum EType { MoveSpeedAdd } }
public class TimedEnemyStatBuff
{
    public EnemyStatHandler.TimedMod.ESource Source;
    public EnemyStat.EType Type;
    public float Duration;
    public float Value;
}
public class EnemyStatHandler : TimedMods<TimedEnemyStatBuff>
{
    public class TimedMod { public enum ESource { ModifierItem } }
    public void AddTimedMod(TimedEnemyStatBuff buff) => Add(buff, buff.Duration);
    internal double Sum(EnemyStat.EType type) => Running.Where(b => b.Type == type).Sum(b => b.Value);
}

public class Entity : MonoBehaviour { }

public class Player : Entity
{
    public Collider Collider;
    public readonly PlayerStatHandler Stats = new();
    public readonly Stat moveSpeed, miningSpeed, fireRate, pickupRadius = new(3);
    public float Health = 100;
    public bool IsAlive => Health > 0;
    public readonly Il2CppList.List<Artifact> EquippedArtifacts = new();
    public readonly RunSettingsManager runSettingsManager = new();
    public readonly Wallet wallet = new();
    public Bosco Bosco;
    public readonly Il2CppList.List<WeaponHandler> Weapons = new(), BoscoWeapons = new();

    public Player()
    {
        moveSpeed = new(5, () => Stats.Sum(EStatType.MoveSpeed));
        miningSpeed = new(1, () => Stats.Sum(EStatType.MiningSpeed));
        fireRate = new(2, () => Stats.Sum(EStatType.FireRate));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(float damage, bool crit, EDamageType type, bool ignoreArmor, EDamageSource source, Entity attacker)
    {
        Health -= damage;
        return true;
    }

    /// <summary>Bosco gets a weapon of his own, at level 1 with no overclocks.</summary>
    public WeaponHandler EquipBoscoWeapon(WeaponSkillData data)
    {
        var h = Bosco.gameObject.AddComponent<WeaponHandler>();
        h.Data = data;
        BoscoWeapons.Add(h);
        return h;
    }

    private void Update() => Stats.Tick(Time.deltaTime);
}

public class Bosco : MonoBehaviour { }
public class Wallet
{
    public readonly Dictionary<ECurrency, int> Amounts = new();
    public void Add(ECurrency currency, int amount, bool notify) => Amounts[currency] = Amounts.GetValueOrDefault(currency) + amount;
}
public class RunSettingsManager { public BiomeData BiomeData; }
public class BiomeData
{
    public EBiomeType BiomeType;
    public ECurrency[] PrimaryCraftingMaterials;
}

public class ArtifactData : Object { }
public class ScaleStatWithWalletArtifactData : ArtifactData
{
    public ECurrency CurrencyType;
    public StatMod[] StatModPrCurrency;
}
public class Artifact { public ArtifactData Data; }

public class WeaponSkillData : Object { public string Title; }
public class SpawnWeaponSkillData : WeaponSkillData { }
public class DefenseDroneWeaponSkillData : WeaponSkillData { }

public class WeaponHandler : MonoBehaviour
{
    public WeaponSkillData Data;
    public int WeaponLevel = 1;
    public readonly Il2CppList.List<AOverclockData> AllOverclocks = new();
    public int ClipSize = 6, CurrentAmmo = 6;
    public bool UnlimitedAmmo;
    public float ReloadLeft;

    public void AddWeaponLevel(int levels, bool notify) => WeaponLevel += levels;
    public bool HasOverlock(AOverclockData overclock) => AllOverclocks.Contains(overclock);
    public void AddOverclock(AOverclockData overclock) => AllOverclocks.Add(overclock);

    /// <summary>One 10-damage shot at the nearest enemy. Each shot takes a round unless ammo is unlimited; an empty clip reloads for 1.5 s.</summary>
    public bool Fire()
    {
        if (ReloadLeft > 0) return false;
        Stage.Nearest()?.TakeDamage(10, false, EDamageType.Bullet, false, EDamageSource.Unassigned, GetComponent<Player>(), false);
        if (!UnlimitedAmmo && --CurrentAmmo <= 0) ReloadLeft = 1.5f;
        return true;
    }

    private void Update()
    {
        if (ReloadLeft > 0 && (ReloadLeft -= Time.deltaTime) <= 0) CurrentAmmo = ClipSize;
    }
}
public class SpawnWeaponHandler : WeaponHandler { }
public class OrbitingDroneWeaponHandler : WeaponHandler { }

namespace Assets.Scripts
{
    public class AOverclockData : UnityEngine.Object { }
}

public class Enemy : Entity
{
    public float CurrentHP = 50;
    public bool IsDead;
    public float FearLeft;
    public readonly EnemyStatHandler Stats = new();
    public readonly Stat DamageTakenMod = new(1), MoveSpeed;

    public Enemy() => MoveSpeed = new(3, () => Stats.Sum(EnemyStat.EType.MoveSpeedAdd));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(long damage, bool crit, EDamageType type, bool ignoreArmor, EDamageSource source, Entity attacker, bool silent)
    {
        if (IsDead) return;
        CurrentHP -= (float)(damage * DamageTakenMod.Value);
        if (CurrentHP <= 0) Die(type, damage, crit);
    }

    /// <summary>Dies through the pickup spawner, leaves the spawner's list and the scene.</summary>
    public void Die(EDamageType type, long damage, bool crit)
    {
        if (IsDead) return;
        IsDead = true;
        Object.FindObjectOfType<PickupSpawner>()?.OnEnemyDeath(this);
        Object.FindObjectOfType<EnemySpawner>()?.enemies.Remove(this);
        Object.Destroy(gameObject);
    }

    public void ApplyFear(float seconds) => FearLeft = Math.Max(FearLeft, seconds);
    public bool Attack(Player player) => player.TakeDamage(10, false, EDamageType.Melee, false, EDamageSource.Enemy, this);

    private void Update()
    {
        Stats.Tick(Time.deltaTime);
        FearLeft -= Time.deltaTime;
    }
}

/// <summary>Moves the enemy: toward the player, or away while it is afraid.</summary>
public class BaseEnemyBehaviour : MonoBehaviour
{
    private void Update()
    {
        if (GetComponent<Enemy>().FearLeft > 0) Move(-1);
        else HandleSeekPathing();
    }

    /// <summary>Chases the player, up to arm's length.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleSeekPathing() => Move(1);

    private void Move(float toward)
    {
        var player = Object.FindObjectOfType<Player>();
        if (player == null) return;
        var d = player.transform.position - transform.position;
        d.y = 0;
        if (toward > 0 && d.magnitude <= 1) return;
        float step = (float)GetComponent<Enemy>().MoveSpeed.Value * Time.deltaTime;
        transform.position = Vector3.MoveTowards(transform.position, transform.position + d * toward, step);
    }
}

public class Pickup : MonoBehaviour { }
public class PickupSpawner : MonoBehaviour
{
    /// <summary>Where the game drops a dead enemy's loot; the stand-in drops none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnemyDeath(Enemy enemy) { }
    public void SpawnMaterial(ECurrency currency, int amount, Vector3 position, float radius) => Spawn($"{currency} x{amount}", position);
    /// <summary>The XP magnet pickup.</summary>
    public void SpawnMagnet(Vector3 position) => Spawn("Magnet", position);
    private static void Spawn(string name, Vector3 position) => new GameObject(name, typeof(Pickup)).transform.position = position;
}

public class EnemySpawnArgs { public Enemy Enemy; }
public class CoreGameEvents
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerEnemySpawn(EnemySpawnArgs args) { }
}

public class EnemySpawner : MonoBehaviour
{
    public readonly Il2CppList.List<Enemy> enemies = new();
    public Enemy Spawn(Vector3 position)
    {
        var e = new GameObject("Enemy", typeof(Enemy), typeof(BaseEnemyBehaviour)).GetComponent<Enemy>();
        e.transform.position = position;
        enemies.Add(e);
        CoreGameEvents.TriggerEnemySpawn(new EnemySpawnArgs { Enemy = e });
        return e;
    }
}

/// <summary>The landing pod the player starts the stage in.</summary>
public class DropPod : MonoBehaviour
{
    public bool PlayerInside = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerExit() => PlayerInside = false;
}

namespace DRS.UI
{
    public class UICoreForm : MonoBehaviour
    {
        public LocalizedString locSwarmIncAnnouncement;
        public UICoreAnnouncement announcement;
        public void DoAnnouncement(LocalizedString text, object args) => announcement.Show(text.GetLocalizedString());
    }

    /// <summary>The banner: shows a line, then fades out after three seconds.</summary>
    public class UICoreAnnouncement : MonoBehaviour
    {
        public TMP_Text text;
        private float shownFor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(string line)
        {
            gameObject.SetActive(true);
            shownFor = 3;
            UpdateText(line);
            AnimateIn();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText(string line) => text.text = line;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AnimateIn() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisappearComplete() => gameObject.SetActive(false);

        private void Update()
        {
            if (shownFor > 0 && (shownFor -= Time.deltaTime) <= 0) OnDisappearComplete();
        }
    }

    /// <summary>The extraction countdown; its content shows once the countdown starts.</summary>
    public class UIDropPodCountdown : MonoBehaviour
    {
        public RectTransform content;
        public TMP_Text titleText, countdownText;
        private float left;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCountdown(float seconds)
        {
            left = seconds;
            content.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (left > 0) countdownText.text = Mathf.CeilToInt(left -= Time.deltaTime).ToString();
        }
    }
}

/// <summary>A stage as the game builds it, and what the player does on it.</summary>
public static class Stage
{
    public static Player Player => Object.FindObjectOfType<Player>();

    /// <summary>Loads a new stage in the biome: the player in the landing pod with three weapons (one places turrets), Bosco, the spawners and the HUD.</summary>
    public static void Load(EBiomeType biome) => SceneManager.LoadScene("Stage", () =>
    {
        var p = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        p.Collider = p.gameObject.AddComponent<Collider>();
        p.Collider.bounds = new Bounds { size = new Vector3(1, 2, 1) };
        p.runSettingsManager.BiomeData = new BiomeData { BiomeType = biome, PrimaryCraftingMaterials = new[] { ECurrency.OstrumCrystal, ECurrency.FossilBerries } };
        p.Bosco = new GameObject("Bosco", typeof(Bosco)).GetComponent<Bosco>();
        Weapon<WeaponHandler>(p, new WeaponSkillData { Title = "Pistol" }, 3, "Quick Draw");
        Weapon<WeaponHandler>(p, new WeaponSkillData { Title = "Shotgun" }, 5, "Buckshot", "Wide Spread");
        Weapon<SpawnWeaponHandler>(p, new SpawnWeaponSkillData { Title = "Sentry Turret" }, 2);
        new GameObject("Drop Pod", typeof(DropPod));
        new GameObject("Pickups", typeof(PickupSpawner));
        new GameObject("Enemies", typeof(EnemySpawner));

        var hud = new GameObject("HUD", typeof(RectTransform), typeof(UICoreForm));
        var form = hud.GetComponent<UICoreForm>();
        form.locSwarmIncAnnouncement = new LocalizedString("SWARM INCOMING");
        form.announcement = Ui("Banner", hud).AddComponent<UICoreAnnouncement>();
        form.announcement.text = Ui("Text", form.announcement.gameObject).AddComponent<TMP_Text>();
        form.announcement.gameObject.SetActive(false);
        var countdown = Ui("Extraction", hud).AddComponent<UIDropPodCountdown>();
        var content = Ui("Content", countdown.gameObject);
        countdown.content = (RectTransform)content.transform;
        countdown.content.sizeDelta = new Vector2(300, 30);
        countdown.titleText = Ui("Title", content).AddComponent<TMP_Text>();
        countdown.titleText.text = "EXTRACTION";
        countdown.countdownText = Ui("Time", content).AddComponent<TMP_Text>();
        content.SetActive(false);
    });

    private static void Weapon<T>(Player p, WeaponSkillData data, int level, params string[] overclocks) where T : WeaponHandler
    {
        var h = p.gameObject.AddComponent<T>();
        h.Data = data;
        h.WeaponLevel = level;
        foreach (var oc in overclocks) h.AllOverclocks.Add(new AOverclockData { name = oc });
        p.Weapons.Add(h);
    }

    private static GameObject Ui(string name, GameObject parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.parent = parent.transform;
        return go;
    }

    public static List<Enemy> Enemies => Object.FindObjectOfType<EnemySpawner>().enemies.Where(e => e && !e.IsDead).ToList();

    private static IEnumerable<Enemy> ByDistance() => Enemies.OrderBy(e => (e.transform.position - Player.transform.position).magnitude);
    public static Enemy Nearest() => ByDistance().FirstOrDefault();

    /// <summary>N enemies appear in a ring 8 units around the player.</summary>
    public static void Spawn(int n)
    {
        var spawner = Object.FindObjectOfType<EnemySpawner>();
        for (int i = 0; i < n; i++)
            spawner.Spawn(Player.transform.position + new Vector3(MathF.Cos(i * 2 * MathF.PI / n), 0, MathF.Sin(i * 2 * MathF.PI / n)) * 8);
    }

    public static void LeavePod() => Object.FindObjectOfType<DropPod>().OnPlayerExit();

    /// <summary>The player's shots kill n enemies, nearest first.</summary>
    public static void Kill(int n)
    {
        foreach (var e in ByDistance().Take(n))
            e.TakeDamage((long)MathF.Ceiling(e.CurrentHP), false, EDamageType.Bullet, false, EDamageSource.Unassigned, Player, false);
    }

    public static void Hit() => Nearest()?.Attack(Player);

    public static void Fire()
    {
        foreach (var w in Player.Weapons) w.Fire();
    }

    /// <summary>The player picks up an artifact that scales Nitra find with the Nitra in the wallet.</summary>
    public static void PickUpArtifact() => Player.EquippedArtifacts.Add(new Artifact
    {
        Data = new ScaleStatWithWalletArtifactData
        {
            name = "Nitra artifact",
            CurrencyType = ECurrency.Nitra,
            StatModPrCurrency = new[] { new StatMod(EStatType.NitraFind, EModGroupType.Additive, 0.01f) },
        },
    });

    public static void Extract() => Object.FindObjectOfType<UIDropPodCountdown>().StartCountdown(60);
}
