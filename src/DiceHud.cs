using System;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace LuckyDice;

/// <summary>
/// On-screen feedback: the active effects with their remaining seconds, drawn as
/// shadowed text whenever the native timer rows aren't up.
/// </summary>
public class DiceHud : MonoBehaviour {

    /// <summary>
    /// Il2CppInterop builds injected components through this pointer constructor.
    /// </summary>
    public DiceHud(IntPtr ptr) : base(ptr) { }

    private void Update() {
        ConfigReload.Tick(); // config reload
        Dice.Tick();
    }

    /// <summary>A one-line announcement. Shows nothing.</summary>
    public static void Announce(string text) {
    }

    private void OnGUI() {
        try {
            if (EffectTimers.UsingNativeUi) return; // the cloned countdown rows are up; don't double up
            string lines = "";
            foreach (var kv in Dice.ActiveEffects()) {
                if (kv.Value <= 0f) continue;
                // Rounded up, so 0.2 seconds left shows as 1s; expired entries are skipped above,
                // so 0s never shows.
                lines += $"{Dice.Label(kv.Key)}  {Mathf.CeilToInt(kv.Value)}s\n";
            }
            if (lines.Length == 0) return;
            Shadowed(new Rect(0, Screen.height * 0.12f, Screen.width, Screen.height * 0.2f),
                lines, Mathf.RoundToInt(Screen.height * 0.022f), TextAnchor.UpperCenter,
                new Color(0.5f, 1f, 0.9f));
        } catch { /* never let a HUD line break OnGUI */ }
    }

    /// <summary>Label with a two-pixel drop shadow, so it stays readable on any background.</summary>
    private static void Shadowed(Rect r, string text, int size, TextAnchor align, Color color) {
        // This is the skin's shared label style, so the size, alignment and colour set here stay
        // on it after this call.
        var s = GUI.skin.label;
        s.fontSize = size;
        s.alignment = align;
        s.normal.textColor = new Color(0, 0, 0, 0.8f);
        // Shadow first, offset by two pixels, so the coloured text lands on top.
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
        s.normal.textColor = color;
        GUI.Label(r, text, s);
    }
}
