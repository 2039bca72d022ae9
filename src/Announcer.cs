using System.Collections.Generic;
using BepInEx.Logging;
using DRS.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization;

namespace LuckyDice;

/// <summary>
/// Borrows the swarm-incoming announcement (the game's banner) to show dice
/// status text. The banner's normal line gets swapped for the dice line while
/// that announcement is up.
/// </summary>
[HarmonyPatch]
internal static class Announcer
{
    /// <summary>announcement instance -> dice line to show through it</summary>
    private static readonly Dictionary<nint, string> Overrides = new();
    /// <summary>
    /// Set only for the length of the DoAnnouncement call in Show, so ShowPrefix can tell a dice
    /// banner from one the game raises itself.
    /// </summary>
    private static string pending;

    private static UICoreForm form;
    private static bool warned;

    public static void Show(string text)
    {
        try
        {
            // The cached HUD is searched for again once its Unity object has been destroyed or its
            // wrapper collected.
            if (form == null || form.WasCollected || !form) form = UnityEngine.Object.FindObjectOfType<UICoreForm>();
            if (form == null) { Warn("game HUD not found"); return; }

            LocalizedString loc = form.locSwarmIncAnnouncement;
            if (loc == null) { Warn("no announcement text to borrow"); return; }

            pending = text;
            // The finally clears pending even if DoAnnouncement throws, so no later game banner
            // picks up a stale dice line.
            try { form.DoAnnouncement(loc, null); }
            finally { pending = null; }
        }
        catch (System.Exception e) { Warn(e.Message); }
    }

    private static void Warn(string why)
    {
        // Logs only the first failure, so a missing HUD doesn't flood the log on every roll.
        if (warned) return;
        warned = true;
        Plugin.Logger.LogWarning($"Dice announcement unavailable ({why}).");
    }

    /// <summary>point an announcement's text at the dice line if one is waiting</summary>
    private static void Apply(UICoreAnnouncement a)
    {
        // Keyed by native pointer, so the same banner is found whichever managed wrapper a patch
        // receives.
        if (a == null || !Overrides.TryGetValue(a.Pointer, out string line)) return;
        try { if (a.text != null) a.text.text = line; }
        catch { }
    }

    // ---- remember which announcements carry our line, before they're shown ----

    [HarmonyPatch(typeof(UICoreAnnouncement), nameof(UICoreAnnouncement.Show))]
    [HarmonyPrefix]
    private static void ShowPrefix(UICoreAnnouncement __instance)
    {
        // A banner the game reuses for its own text drops any dice line left from an earlier
        // showing.
        if (pending != null) Overrides[__instance.Pointer] = pending;
        else Overrides.Remove(__instance.Pointer);
    }

    [HarmonyPatch(typeof(UICoreAnnouncement), nameof(UICoreAnnouncement.Show))]
    [HarmonyPostfix]
    private static void ShowPostfix(UICoreAnnouncement __instance) => Apply(__instance);

    // ---- catch every path that writes plain text into the banner ----

    [HarmonyPatch(typeof(UICoreAnnouncement), nameof(UICoreAnnouncement.UpdateText))]
    [HarmonyPostfix]
    private static void UpdateTextPostfix(UICoreAnnouncement __instance) => Apply(__instance);

    /// <summary>
    /// UpdateText and AnimateIn can rewrite the text after Show, so the dice line is applied again
    /// after each.
    /// </summary>
    [HarmonyPatch(typeof(UICoreAnnouncement), nameof(UICoreAnnouncement.AnimateIn))]
    [HarmonyPostfix]
    private static void AnimateInPostfix(UICoreAnnouncement __instance) => Apply(__instance);

    // ---- forget it once the banner has faded out ----

    [HarmonyPatch(typeof(UICoreAnnouncement), nameof(UICoreAnnouncement.OnDisappearComplete))]
    [HarmonyPostfix]
    private static void Done(UICoreAnnouncement __instance) => Overrides.Remove(__instance.Pointer);
}
