using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client;

/// <summary>
/// Le coach : un bandeau qui peut apparaître à chaque ronde pour signaler une
/// occasion, et se taire ensuite. Conseils simples, sujets bornés : un conseil
/// ne s'affiche que quelques fois pour le même joueur.
/// </summary>
public sealed class Coach : MonoBehaviour
{
    /// <summary>
    /// Per-tip display cap, counted across sessions in PlayerPrefs. Every id that Pick returns must
    /// have an entry here, since Can indexes this table directly and Reset clears only these keys.
    /// </summary>
    static readonly Dictionary<string, int> Max = new()
    {
        ["place"] = 3, ["slots"] = 4, ["pair"] = 6, ["items"] = 3, ["benchfull"] = 3,
        ["lowhp"] = 3, ["front"] = 3, ["synergy"] = 4, ["levelup"] = 4,
        ["spend"] = 3, ["interest"] = 3,
    };

    public static bool Enabled
    {
        get => PlayerPrefs.GetInt("mibera.coach", 1) == 1;
        set { PlayerPrefs.SetInt("mibera.coach", value ? 1 : 0); PlayerPrefs.Save(); }
    }

    static readonly string[] BackRoles = ["Archer", "Arcanist", "Priest"];
    static readonly string[] FrontRoles = ["Guardian", "Blade"];

    RectTransform _root;
    GameObject _bubble;
    Image _glow;
    int _shownRound = -1;

    /// <summary>Rend la carte de boutique à l'index donné, pour la faire luire.</summary>
    public Func<int, RectTransform> ShopCard;
    public RectTransform Items, XpButton, Shop;

    /// <summary>
    /// Un conseil : sa clé, ses paramètres de texte et l'élément à faire luire.
    /// </summary>
    struct Tip
    {
        public string Id;
        public object[] Params;
        public RectTransform Glow;
    }

    static int Count(string id) => PlayerPrefs.GetInt("mibera.coach." + id, 0);

    public static Coach Create(RectTransform root)
    {
        var c = root.gameObject.AddComponent<Coach>();
        c._root = root;
        return c;
    }

    /// <summary>Appelée à chaque mise à jour de l'état : un conseil éventuel, jamais la même ronde deux fois.</summary>
    public void Tick(StateDto s, List<UnitDto> owned, bool modalOpen)
    {
        // Coaching runs only for Bronze-league players, and never while a modal is open, so the
        // bubble does not pile onto another dialog.
        if (!Enabled || s == null || s.me.league != "Bronze" || modalOpen) return;
        // One tip at a time and at most one per round. A round that yields no tip leaves
        // _shownRound unchanged, so later state updates in that round can still show one.
        if (_bubble != null || _shownRound == s.round) return;
        var tip = Pick(s, owned);
        if (tip == null) return;
        _shownRound = s.round;
        // The count is raised when the tip is shown, not when it is dismissed, so a tip that is
        // ignored still uses up its cap.
        PlayerPrefs.SetInt("mibera.coach." + tip.Value.Id, Count(tip.Value.Id) + 1);
        PlayerPrefs.Save();
        Show(tip.Value);
    }

    public void Hide()
    {
        if (_bubble != null) Destroy(_bubble);
        if (_glow != null) Destroy(_glow.gameObject);
        _bubble = null;
        _glow = null;
    }

    /// <summary>Réinitialise le coach : il redonne ses conseils.</summary>
    public static void Reset()
    {
        foreach (var key in Max.Keys) PlayerPrefs.DeleteKey("mibera.coach." + key);
        PlayerPrefs.Save();
    }

    Tip? Pick(StateDto s, List<UnitDto> owned)
    {
        // Checks run in priority order and the first match wins, so an earlier tip hides later
        // ones in the same round.
        var me = s.me; var board = me.board;
        var spares = me.bench.Count(u => u != null);
        // A tip stays available while its stored count is below its cap. For example, "pair" is
        // shown on six occasions in all.
        bool Can(string tip) => Count(tip) < Max[tip];

        // 1. Plateau vide alors que le banc a des unités : les poser.
        if (Can("place") && board.Count == 0 && spares > 0)
            return new Tip { Id = "place" };

        // 2. Des places libres sur le plateau et des unités sur le banc.
        if (Can("slots") && board.Count < me.level && spares > 0)
            return new Tip { Id = "slots", Params = ["n", me.level, "k", Math.Min(spares, me.level - board.Count)] };

        // 3. La troisième copie d'une unité à une étoile est en boutique et abordable.
        for (var i = 0; i < me.shop.Count; i++)
        {
            var id = me.shop[i];
            // Exactly two one-star copies owned means buying this card makes the third. The pair
            // cap is checked inside the loop, so reaching it just skips every card.
            if (!string.IsNullOrEmpty(id) && Can("pair")
                && owned.Count(u => u.creature == id && u.stars == 1) == 2
                && me.gold >= Catalog.Get(id).Cost)
                return new Tip { Id = "pair", Params = ["name", Loc.Name(id)], Glow = ShopCard?.Invoke(i) };
        }

        // 4. Des objets sont en réserve.
        if (Can("items") && me.items != null && me.items.Count > 0)
            return new Tip { Id = "items", Glow = Items };

        // 5. Banc plein : on vend.
        if (Can("benchfull") && spares >= Match.BenchSize)
            return new Tip { Id = "benchfull", Glow = Shop };

        // 6. Peu de points de vie mais de l'or en réserve.
        if (Can("lowhp") && me.hp <= 40 && me.gold >= 20)
            return new Tip { Id = "lowhp" };

        // 7. Des unités d'arrière au rang 0 et des unités de front au rang 2 ou plus.
        var back = board.Any(b => b.row == 0 && BackRoles.Contains(Catalog.Get(b.unit.creature).Role.ToString()));
        // Row 0 is where back-line roles are flagged and row 2 or more is where front-line roles
        // are flagged. The tip needs both misplacements on the board at once.
        var front = board.Any(b => b.row >= 2 && FrontRoles.Contains(Catalog.Get(b.unit.creature).Role.ToString()));
        if (Can("front") && back && front)
            return new Tip { Id = "front" };

        // 8. Une unité abordable de la boutique renforcerait un trait présent une ou trois fois.
        if (Can("synergy"))
        {
            // Counts each distinct creature on the board once per trait. Duplicates are skipped
            // through ours, so a doubled unit does not add to a trait twice.
            var traits = new Dictionary<string, int>();
            var ours = new HashSet<string>();
            foreach (var b in board)
                if (ours.Add(b.unit.creature))
                {
                    var d = Catalog.Get(b.unit.creature);
                    foreach (var key in new[] { "origin." + d.Origin, "role." + d.Role })
                        traits[key] = traits.TryGetValue(key, out var x) ? x + 1 : 1;
                }
            for (var i = 0; i < me.shop.Count; i++)
            {
                var id = me.shop[i];
                // Creatures already on the board are skipped, because a second copy would not
                // raise the distinct count.
                if (string.IsNullOrEmpty(id) || ours.Contains(id) || me.gold < Catalog.Get(id).Cost) continue;
                var d = Catalog.Get(id);
                foreach (var key in new[] { "origin." + d.Origin, "role." + d.Role })
                    if (traits.TryGetValue(key, out var had) && had is 1 or 3)
                        return new Tip { Id = "synergy", Params = ["name", Loc.Name(id), "trait", Loc.T(key)], Glow = ShopCard?.Invoke(i) };
            }
        }

        // 9. Niveau sous le plafond de l'étape avec assez d'or, ou beaucoup d'or qui dort.
        int LvlCap() => s.stage <= 1 ? 3 : s.stage == 2 ? 4 : s.stage == 3 ? 6 : 7;
        // The level cap depends on stage. Stages 0 and 1 cap at 3, stage 2 at 4, stage 3 at 6, and
        // later stages at 7. The tip needs at least 14 gold.
        if (Can("levelup") && me.level < LvlCap() && me.gold >= 14)
            return new Tip { Id = "levelup", Glow = XpButton };
        if (Can("spend") && me.gold >= 55)
            return new Tip { Id = "spend", Glow = XpButton };

        // 10. L'intérêt sur l'or épargné.
        if (Can("interest") && s.round >= 4 && me.gold >= 4 && me.gold < 50 && me.hp >= 50)
            return new Tip { Id = "interest" };

        return null;
    }

    void Show(Tip tip)
    {
        var bubble = Ui.Panel(_root, "Conseil", new Color(0.12f, 0.20f, 0.42f, 0.97f), frame: true);
        _bubble = bubble.gameObject;
        Ui.At(bubble.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-40, 300), new Vector2(820, 170));
        Ui.At(Ui.Icon(bubble.transform, "star", 38).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -14), new Vector2(38, 38));
        Ui.At(Ui.Label(bubble.transform, Loc.T("coach.title"), 26, Ui.Gold, TextAnchor.MiddleLeft, true).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(66, -12), new Vector2(500, 42));
        // Params alternates placeholder name and value pairs, such as "n", level, "k", count. A
        // null Params becomes an empty array.
        var body = Ui.Label(bubble.transform, Loc.T("coach." + tip.Id, tip.Params ?? []), 22, Ui.Cream, TextAnchor.UpperLeft, true);
        Ui.At(body.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -60), new Vector2(610, 100));
        Ui.Fit(body, 12);
        Ui.At(Ui.Button(bubble.transform, Loc.T("coach.ok"), Look.Yellow, Hide, 24).Rect, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-18, 18), new Vector2(160, 60));

        // Brings the bubble to the front of its siblings under root so it draws above them.
        bubble.transform.SetAsLastSibling();
        StartCoroutine(Pop(bubble.rectTransform));
        Sfx.Play(Snd.CardReveal, 0.5f);

        if (tip.Glow == null) return;
        // The glow is parented to the target element and is destroyed separately in Hide.
        _glow = Ui.Rect(tip.Glow, "Lueur", Ui.Gold, Ui.Frame());
        _glow.type = Image.Type.Sliced;
        Ui.Fill(_glow.rectTransform, -8);
        StartCoroutine(Pulse(_glow));
    }

    static IEnumerator Pop(RectTransform rt)
    {
        // The pop lasts 0.25 s of unscaled time, so it runs the same when time is paused. It stops
        // early if the bubble is destroyed.
        for (var k = 0f; k < 1f && rt != null; k += Time.unscaledDeltaTime / 0.25f)
        {
            // Scale starts at 0.7, rises linearly to about 1.1 by k = 0.4, then settles to 1 with
            // a small sine overshoot.
            var e = 1 + 0.12f * Mathf.Sin(k * Mathf.PI) * (1 - k) + (k < 0.4f ? (k / 0.4f - 1) * 0.3f : 0);
            rt.localScale = new Vector3(e, e, 1);
            yield return null;
        }
        if (rt != null) rt.localScale = Vector3.one;
    }

    static IEnumerator Pulse(Image img)
    {
        while (img != null)
        {
            // Alpha oscillates between 0.1 and 1.0. The loop ends once the image is destroyed by
            // Hide.
            var a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 6);
            img.color = new Color(1f, 0.85f, 0.3f, a);
            yield return null;
        }
    }
}
