/*
 * Tracks a foot's relative height over a sliding 0.6-second window and reports contact when the
 * height is near that window's minimum and nearly still.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mibera
{
    /// <summary>Contact-pied projeté par fenêtre glissante.</summary>
    public sealed class FootContact
    {
        public float Min { get; private set; }
        private readonly Queue<Vector2> _hist = new Queue<Vector2>();
        private float _lastY;
        private bool _has;

        public bool Update(float t, float relY, float dt, float scale, float tol = 0.015f)
        {
            _hist.Enqueue(new Vector2(t, relY));
            while (_hist.Count > 0 && t - _hist.Peek().x > 0.6f) _hist.Dequeue();
            float min = float.MaxValue;
            foreach (var h in _hist) min = Mathf.Min(min, h.y);
            Min = min;
            // The first call has no earlier sample, so its speed counts as zero.
            float vel = _has ? Mathf.Abs(relY - _lastY) / Mathf.Max(dt, 0.0001f) : 0f;
            _lastY = relY;
            _has = true;
            // With scale 1 and the default tol, relY must sit within 0.015 of Min and change by
            // under 0.4 per second.
            return relY < min + tol * scale && vel < 0.4f;
        }
    }
}
