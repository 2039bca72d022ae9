using DRS.UI;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LuckyDice;

/// <summary>
/// Each active effect gets its own row under the extraction countdown,
/// cloned from the game's countdown UI.
/// </summary>
internal static partial class EffectTimers {
    /// <summary>
    /// LastShown starts at -1 so the first Tick always writes the text.
    /// </summary>
    private class Timer { public GameObject Go; public TMP_Text Counter, Label; public int LastShown = -1; }
    private static readonly Dictionary<DiceEffect, Timer> Timers = new();

    /// <summary>The countdown the rows are cloned from.</summary>
    private static UIDropPodCountdown template;
    private static bool warned; // log once, not every frame
    /// <summary>Our rows are clones of the native extraction countdown; gate the fallback on this.</summary>

    public static bool UsingNativeUi { get; private set; }

    private static UIDropPodCountdown FindTemplate() {
        // Cache the hit and revalidate: the scan over every loaded object only needs
        // to happen when the cache goes bad.
        if (template != null && !template.WasCollected && template) return template;
        template = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<UIDropPodCountdown>())) {
            var u = o?.TryCast<UIDropPodCountdown>();
            // FindObjectsOfTypeAll also returns prefabs and assets; a valid scene keeps only a
            // live instance.
            if (u != null && u.gameObject.scene.IsValid()) { template = u; break; }
        }
        return template;
    }

    /// <summary>Called with the effects and their remaining seconds, in roll order.</summary>
    public static void Tick(IEnumerable<KeyValuePair<DiceEffect, float>> active) {
        bool any = false;
        foreach (var kv in active) if (kv.Value > 0) { any = true; break; }
        // Nothing active and no rows left to remove, so the object search is skipped.
        if (!any && Timers.Count == 0) return;

        var tpl = FindTemplate();
        // DiceHud reads this every frame and draws its text only while it's false.
        UsingNativeUi = tpl != null && tpl.content != null;
        if (!UsingNativeUi) { if (!warned) { warned = true; Plugin.Logger.LogWarning("Effect timers: extraction countdown UI not found yet; using fallback text."); } return; } // native UI not up; the HUD draws the fallback

        var seen = new HashSet<DiceEffect>();
        // With the native countdown visible, rows start one slot lower so the first row doesn't
        // cover it.
        int slot = tpl.content.gameObject.activeInHierarchy ? 1 : 0; // the first slot is under the native one while it's showing
        foreach (var kv in active) {
            if (kv.Value <= 0) continue;
            seen.Add(kv.Key);
            // A row whose object was destroyed is rebuilt rather than reused.
            if (!Timers.TryGetValue(kv.Key, out var t) || t.Go == null || t.Go.WasCollected || !t.Go) {
                t = Create(tpl, kv.Key);
                if (t == null) continue;
                Timers[kv.Key] = t;
            }
            Place(tpl, t, slot++);

            int secs = Mathf.CeilToInt(kv.Value);
            // The text is rewritten only when the whole second changes, not every frame.
            if (secs != t.LastShown) {
                t.LastShown = secs;
                if (t.Label != null) t.Counter.text = secs.ToString(); // label keeps its icon
                else t.Counter.text = $"<size=50%>{Dice.Label(kv.Key)}</size>  {secs}";
            }
        }
        // Keys are copied first because Remove changes the dictionary.
        foreach (var k in new List<DiceEffect>(Timers.Keys))
            if (!seen.Contains(k)) Remove(k);
    }

    /// <summary>
    /// Size a row like the countdown's content and stack it below it, one slot per row.
    /// </summary>
    private static void Place(UIDropPodCountdown tpl, Timer t, int slot) {
        var content = tpl.content;
        var rt = t.Go.GetComponent<RectTransform>();
        if (rt == null) return;
        var size = content.rect.size;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        var parent = rt.parent;
        Vector3 basePos = parent.InverseTransformPoint(content.TransformPoint(content.rect.center));
        var pr = parent.TryCast<RectTransform>();
        Vector2 pivot = pr != null ? pr.rect.center : Vector2.zero;
        // At least 40 plus an 8 spacing, e.g. content 30 high at scale 1 gives max(30, 40) + 8 =
        // 48, so slot 2 sits 96 below.
        float gap = Mathf.Max(size.y * content.localScale.y, 40f) + 8f;
        rt.anchoredPosition = new Vector2(basePos.x - pivot.x, basePos.y - pivot.y - slot * gap);
    }

    /// <summary>Root-relative '/' path of target, null if not a descendant of root.</summary>
    private static string RelativePath(Transform root, Transform target) {
        if (target == null) return null;
        var parts = new List<string>();
        for (var t = target; t != null; t = t.parent) {
            // Wrappers are compared by native pointer, since two wrappers of one object are
            // different managed objects.
            if (t.Pointer == root.Pointer) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(t.name);
        }
        return null;
    }

    private static void Remove(DiceEffect e) {
        if (Timers.TryGetValue(e, out var t) && t.Go != null && !t.Go.WasCollected && t.Go)
            Object.Destroy(t.Go);
        Timers.Remove(e);
    }

    /// <summary>New run: rows belong to the old template/parent, so throw them all away.</summary>
    public static void Clear() {
        foreach (var k in new List<DiceEffect>(Timers.Keys)) Remove(k);
        // A cleared template forces a fresh scan, and a cleared warning lets the next run log it
        // once again.
        template = null;
        warned = false;
    }
}
