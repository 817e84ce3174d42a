using System;
using System.Collections.Generic;

namespace Evolve.Sim;

/// <summary>Ticket d'entrée en file. ProfileId sert d'identité unique (un ticket par joueur).</summary>
public sealed class QueueTicket
{
    public string Id;                // identifiant unique du ticket
    public string ProfileId;         // identité du joueur (même id si reconnexion)
    public int Rating;
    public League League;
    public long EnqueuedAtMs;        // horloge simulée, injectée
    public long BotAfterMs;          // délai propre au ticket (<=0 : défaut du matchmaker)
}

/// <summary>
/// A pairing with no Second is a bot match; First is always set when the matchmaker builds one.
/// </summary>
public sealed class Pairing
{
    public QueueTicket First = null!;
    public QueueTicket? Second;
    public bool IsBot => Second == null;
}

/// <summary>
/// File d'attente ELO-aware. La fenêtre s'élargit avec le temps d'attente ;
/// un ticket trop attendu est apparié avec un bot.
/// </summary>
public sealed class Matchmaker
{
    private readonly List<QueueTicket> _queue = new();

    public int BaseWindow = 100;
    public int WindowPerSecond = 40;   // élargissement de la fenêtre ELO avec le temps d'attente
    public long BotAfterMs = 15_000;

    public int Count => _queue.Count;

    public void Enqueue(QueueTicket ticket)
    {
        // Only one ticket per ProfileId may wait, so a reconnect must cancel the old ticket before
        // enqueuing again.
        if (_queue.Exists(t => t.ProfileId == ticket.ProfileId))
            throw new InvalidOperationException("Ce joueur est déjà en file d'attente.");
        _queue.Add(ticket);
    }

    /// <summary>
    /// Cancels by ticket Id, not by profile; returns false when no ticket had that Id.
    /// </summary>
    public bool Cancel(string ticketId) => _queue.RemoveAll(t => t.Id == ticketId) > 0;

    public int Window(QueueTicket t, long nowMs)
    {
        // Waiting time is counted in whole seconds and never goes negative if the clock is behind
        // EnqueuedAtMs. Example: 2.9 s waited gives 2, so the window is 100 + 2 * 40 = 180.
        var waited = Math.Max(0, nowMs - t.EnqueuedAtMs) / 1000;
        return BaseWindow + (int)waited * WindowPerSecond;
    }

    /// <summary>Forme les paires : adversaire le plus proche en ELO, sinon un bot après le délai.</summary>
    public List<Pairing> Tick(long nowMs)
    {
        var pairs = new List<Pairing>();
        // Le plus attendu d'abord, départagé par Id pour la reproductibilité.
        _queue.Sort((a, b) => a.EnqueuedAtMs != b.EnqueuedAtMs
            ? a.EnqueuedAtMs.CompareTo(b.EnqueuedAtMs)
            : string.CompareOrdinal(a.Id, b.Id));
        // Tracks tickets already matched in this tick so no ticket is paired twice.
        var used = new HashSet<QueueTicket>();
        foreach (var t in _queue)
        {
            if (used.Contains(t)) continue;
            QueueTicket? best = null;
            int bestDiff = int.MaxValue;
            foreach (var other in _queue)
            {
                if (ReferenceEquals(other, t) || used.Contains(other)) continue;
                int diff = Math.Abs(other.Rating - t.Rating);
                // The wider of the two windows decides, so a long-waiting player can pull in a
                // fresh one. Strict less-than keeps the first candidate found on equal distance.
                if (diff <= Math.Max(Window(t, nowMs), Window(other, nowMs)) && diff < bestDiff)
                {
                    bestDiff = diff;
                    best = other;
                }
            }
            if (best != null)
            {
                used.Add(t);
                used.Add(best);
                pairs.Add(new Pairing { First = t, Second = best });
            }
            else if (nowMs - t.EnqueuedAtMs >= (t.BotAfterMs > 0 ? t.BotAfterMs : BotAfterMs))
            {
                used.Add(t);
                pairs.Add(new Pairing { First = t });
            }
        }
        // Removal happens after the loop because the queue cannot be modified while it is being
        // enumerated.
        _queue.RemoveAll(used.Contains);
        return pairs;
    }
}
