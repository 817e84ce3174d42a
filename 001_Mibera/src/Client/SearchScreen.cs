using System;
using System.Collections.Generic;
using System.Linq;
using Evolve.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Mibera.Client;

/// <summary>
/// Searching, drawn from §7.6: the salon with ten seats, the search time counting
/// up, and a hint that the wait is worth it. Seats fill in as the server finds
/// opponents. Cancel is always available:
/// a search that cannot be abandoned is a game that holds you hostage.
/// </summary>
public sealed class SearchScreen : MonoBehaviour
{
    private GameApp _app;
    private Text _title;
    private Text _time;
    private Text _found;
    private Text _hint;
    private Ui.UiButton _cancel;
    private readonly List<Image> _slots = new();
    /// <summary>
    /// Index-aligned with _slots, with one face image per seat.
    /// </summary>
    private readonly List<Image> _faces = new();   // empty until someone has sat down
    private string _ticket;
    /// <summary>
    /// Seats already revealed. Fill only animates seats past this index, so repeat polls do not pop
    /// the same seats again.
    /// </summary>
    private int _shown;
    private Coroutine _poll;

    public static SearchScreen Create(Transform parent, GameApp app)
    {
        var root = Ui.Fill(Ui.Node(parent, "Recherche"), 0f);
        var screen = root.gameObject.AddComponent<SearchScreen>();
        screen._app = app;
        screen.Build(root);
        // Stays hidden until Begin is called.
        root.gameObject.SetActive(false);
        return screen;
    }

    private void Build(RectTransform root)
    {
        Ui.Fill(Ui.Rect(root, "Voile", new Color(0.06f, 0.03f, 0.10f, 0.6f)).rectTransform, 0f);

        var panel = Ui.Panel(root, "Salon", Ui.Plum, frame: true);
        Ui.At(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1180, 520));
        _title = Ui.Label(panel.transform, "", 44, Ui.Gold, TextAnchor.MiddleCenter, display: true);
        Ui.At(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -30), new Vector2(1100, 60));

        var seats = Ui.Node(panel.transform, "Places");
        Ui.At(seats, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 30), new Vector2(1100, 220));
        var grid = seats.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(96, 96);
        grid.spacing = new Vector2(16, 16);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 10;
        grid.childAlignment = TextAnchor.MiddleCenter;
        for (var i = 0; i < 10; i++)
        {
            var slot = Ui.Panel(seats, "Place", new Color(1, 1, 1, 0.06f));
            slot.sprite = Ui.Circle();
            // Until someone sits down the seat is empty, not full of placeholders.
            var face = Ui.Rect(slot.transform, "Visage", Color.white);
            Ui.Fill(face.rectTransform, 6);
            face.preserveAspect = true;
            face.enabled = false;
            _slots.Add(slot);
            _faces.Add(face);
        }

        _found = Ui.Label(panel.transform, "", 30, Ui.Cream, TextAnchor.MiddleCenter, display: true);
        Ui.At(_found.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-200, 150), new Vector2(500, 44));
        _time = Ui.Label(panel.transform, "", 30, Ui.Muted, TextAnchor.MiddleCenter, display: true);
        Ui.At(_time.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(240, 150), new Vector2(300, 44));

        // The reason of the wait: what the room is gathering for.
        _hint = Ui.Label(panel.transform, "", 20, Ui.Muted, TextAnchor.MiddleCenter, display: true);
        Ui.At(_hint.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 108), new Vector2(1080, 34));
        Ui.Fit(_hint, 12);

        _cancel = Ui.Button(panel.transform, "", Look.Red, Cancel, 28);
        Ui.At(_cancel.Rect, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 26), new Vector2(260, 68));
    }

    /// <summary>
    /// Async void: every exception has to be caught here, because nothing above this method awaits
    /// it.
    /// </summary>
    public async void Begin(string mode)
    {
        gameObject.SetActive(true);
        Ui.Refont(transform);
        _title.text = Loc.T("ui.searching");
        _cancel.Text.text = Loc.T("ui.cancel");
        _hint.text = "";
        _time.text = Loc.T("ui.searchTime", "n", 0);
        _shown = 0;
        foreach (var s in _slots) { s.color = new Color(1, 1, 1, 0.06f); s.transform.localScale = Vector3.one; }
        foreach (var f in _faces) { f.enabled = false; }
        // The player's own seat is lit at once, shown as 1 of 6 until the server reports a size.
        Fill(1, Match.DefaultPlayers);

        try
        {
            var ticket = await Api.Queue(mode);
            // Polling starts only once a ticket exists. Cancel before then finds _ticket null and
            // makes no server call, so the ticket is cancelled here once it comes.
            if (!gameObject.activeSelf)
            {
                try { await Api.CancelQueue(ticket.ticketId); }
                catch (Exception) { /* whatever the server kept, the client relaxes */ }
                return;
            }
            _ticket = ticket.ticketId;
            _poll = StartCoroutine(Poll());
        }
        catch (ApiException e) when (e.Status == 426)
        {
            // Should not happen after Bootstrap, but the race is possible.
            _app.ShowLobby();
            _app.Updater.Required();
        }
        catch (Exception)
        {
            _app.Toast.Show(Loc.T("ui.serverError"));
            _app.ShowLobby();
        }
    }

    public void Hide()
    {
        if (_poll != null) { StopCoroutine(_poll); }
        _poll = null;
        _ticket = null;
        gameObject.SetActive(false);
    }

    private System.Collections.IEnumerator Poll()
    {
        // Hide and Cancel clear _ticket, which ends this loop at its next check.
        while (_ticket != null)
        {
            var task = Api.QueueStatus(_ticket);
            // The task is awaited frame by frame, so the main thread never blocks.
            while (!task.IsCompleted) { yield return null; }
            // The ticket is checked again after the wait, because Cancel may have run while the
            // request was in flight.
            if (_ticket == null) { yield break; }   // cancelled while waiting

            if (task.IsFaulted)
            {
                _app.Toast.Show(Loc.T("ui.serverError"));
                // Errors are retried 1.5 s apart with no cap; only Cancel or a terminal status
                // stops the retries.
                yield return new WaitForSeconds(1.5f);
                continue;                            // keep trying until Cancel says otherwise
            }

            var q = task.Result;
            if (q.status == "matched")
            {
                // Bursts, not a trickle: the room fills, then the match builds.
                Fill(q.size > 0 ? q.size : Match.DefaultPlayers, q.size > 0 ? q.size : Match.DefaultPlayers);
                // Clearing the ticket first means a Cancel during the 0.7 s pause makes no cancel
                // call for an already matched ticket.
                _ticket = null;
                yield return new WaitForSeconds(0.7f);
                _app.JoinMatch(q.token);
                yield break;
            }
            if (q.status == "cancelled") { _app.ShowLobby(); yield break; }

            // Integer division floors to whole seconds, so 2999 ms reads as 2.
            _time.text = Loc.T("ui.searchTime", "n", q.waitedMs / 1000);
            if (q.found > 0) { Fill(q.found, q.size > 0 ? q.size : Match.DefaultPlayers); }
            _hint.text = Loc.T("ui.searchHint");
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>Reveal seats up to <paramref name="n"/> out of <paramref name="size"/>.</summary>
    private void Fill(int n, int size)
    {
        // Seats beyond the match size are hidden; the grid has 10 seats in all.
        for (var i = 0; i < _slots.Count; i++) { _slots[i].gameObject.SetActive(i < size); }
        var pool = new List<string>();
        foreach (var h in Catalog.Heroes) { pool.Add(h.Id); }
        // Capped at the ten seats. A lower n never hides seats that are already shown, because
        // _shown only grows.
        for (var i = _shown; i < Mathf.Min(n, _slots.Count); i++)
        {
            // Seat 0, the player's own, is gold; the others are violet.
            _slots[i].color = i == 0 ? new Color(1, 0.82f, 0.25f, 0.85f) : new Color(0.55f, 0.4f, 0.75f, 0.85f);
            // A stand-in face: a random hero's portrait.
            _faces[i].sprite = Ui.Portrait(pool[UnityEngine.Random.Range(0, pool.Count)]);
            _faces[i].enabled = true;
            // A find is an event: the seat lands with a pop.
            StartCoroutine(Pop(_slots[i].transform));
        }
        _shown = Mathf.Max(_shown, n);
        _found.text = Loc.T("ui.searchFound", "n", n, "m", size);
    }

    private static System.Collections.IEnumerator Pop(Transform t)
    {
        // Unscaled time, so the 0.25 s pop still plays when timeScale is 0.
        for (var k = 0f; k < 1f; k += Time.unscaledDeltaTime / 0.25f)
        {
            var s = 1f + 0.25f * Mathf.Sin(k * Mathf.PI);
            t.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        t.localScale = Vector3.one;
    }

    private async void Cancel()
    {
        // The ticket is read before Hide clears it.
        var ticket = _ticket;
        Hide();
        if (ticket != null)
        {
            try { await Api.CancelQueue(ticket); }
            catch (Exception) { /* whatever the server kept, the client relaxes */ }
        }
        _app.ShowLobby();
    }
}
