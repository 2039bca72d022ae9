using DRS.UI;
using TMPro;
using UnityEngine;

namespace LuckyDice;

internal static partial class EffectTimers {
    /// <summary>
    /// A new row: a clone of the countdown's content beside it, whose texts are found again in the
    /// clone by their path under the content. Null when the countdown has no text to count with.
    /// </summary>
    private static Timer Create(UIDropPodCountdown tpl, DiceEffect e) {
        var content = tpl.content;
        string counter = RelativePath(content, tpl.countdownText?.transform);
        if (counter == null) return null;
        string label = RelativePath(content, tpl.titleText?.transform);

        var go = Object.Instantiate(content.gameObject, content.parent);
        go.name = $"LuckyDice.Timer.{e}";
        go.SetActive(true);
        var t = new Timer { Go = go, Counter = Text(go, counter), Label = label == null ? null : Text(go, label) };
        if (t.Counter == null) { Object.Destroy(go); return null; }
        if (t.Label != null) t.Label.text = Dice.Label(e);
        return t;
    }

    private static TMP_Text Text(GameObject row, string path) =>
        (path.Length == 0 ? row.transform : row.transform.Find(path))?.GetComponent<TMP_Text>();
}
