using System.Collections.Generic;
using UnityEngine;

namespace Mibera
{
    /// Les effets sonores du jeu. Chaque son de la table renvoie à un ou plusieurs
    /// groupes de clips, chargés depuis <c>Assets/Resources/Audio/Sfx/</c>, avec son gain.
    public static class Sfx
    {
        /// <summary>
        /// Several names play together on one event: ChestBurst layers two groups, and CardRare
        /// plays the plain card group plus the rare one.
        /// </summary>
        static readonly Dictionary<Snd, (string[] names, float gain)> Map =
            new Dictionary<Snd, (string[], float)>
        {
            { Snd.Click,      (new[] { "clic" }, 0.4f) },
            { Snd.Buy,        (new[] { "achat" }, 0.65f) },
            { Snd.Sell,       (new[] { "vente" }, 0.65f) },
            { Snd.Reroll,     (new[] { "relance" }, 0.6f) },
            { Snd.LevelUp,    (new[] { "niveau" }, 0.7f) },
            { Snd.Ready,      (new[] { "pret" }, 0.55f) },
            { Snd.Hit,        (new[] { "coup" }, 0.5f) },
            { Snd.HitHeavy,   (new[] { "gros_coup" }, 0.75f) },
            { Snd.Cast,       (new[] { "sort" }, 0.5f) },
            { Snd.Death,      (new[] { "mort" }, 0.6f) },
            { Snd.Win,        (new[] { "victoire" }, 0.85f) },
            { Snd.Lose,       (new[] { "defaite" }, 0.8f) },
            { Snd.RoundWon,   (new[] { "manche_gagnee" }, 0.6f) },
            { Snd.RoundLost,  (new[] { "manche_perdue" }, 0.55f) },
            { Snd.ChestDrop,  (new[] { "chute_coffre" }, 0.9f) },
            { Snd.ChestKnock, (new[] { "toc_coffre" }, 0.75f) },
            { Snd.ChestBurst, (new[] { "coffre_bois", "coffre_eclat" }, 0.85f) },
            { Snd.CardReveal, (new[] { "carte" }, 0.65f) },
            { Snd.CardRare,   (new[] { "carte", "rare" }, 0.8f) },
            { Snd.Coin,       (new[] { "ecu" }, 0.5f) }
        };

        static AudioSource _source;
        static readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();
        /// <summary>
        /// Time of the last accepted play per sound, in unscaled seconds, used for the 45 ms
        /// throttle.
        /// </summary>
        static readonly Dictionary<Snd, float> LastTime = new Dictionary<Snd, float>();

        public static float Volume
        {
            // Defaults to 0.7 when nothing has been saved; the setter clamps to 0..1.
            get { return PlayerPrefs.GetFloat("mibera.volume", 0.7f); }
            set { PlayerPrefs.SetFloat("mibera.volume", Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        public static bool Muted
        {
            get { return PlayerPrefs.GetInt("mibera.mute", 0) == 1; }
            set { PlayerPrefs.SetInt("mibera.mute", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static void Init(Transform parent)
        {
            // Repeated calls are ignored, so the groups are loaded only once.
            if (_source != null) return;
            var go = new GameObject("Sons");
            go.transform.SetParent(parent, false);
            _source = go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0;      // 2D : ni panoramique, ni atténuation
            Load();
        }

        /// Joue un son de la table : une variante au hasard par groupe (jamais la même
        /// deux fois de suite), avec un léger écart de hauteur. Un même son rejoué à
        /// moins de 45 ms du précédent est ignoré.
        public static void Play(Snd s, float volume = 1, float pitch = 1)
        {
            if (_source == null || Muted) return;
            (string[] names, float gain) entry;
            if (!Map.TryGetValue(s, out entry)) return;
            float now = Time.unscaledTime;
            float last;
            // The throttle applies per sound, not globally: Hit and Cast may fire in the same
            // frame, but two Hits within 45 ms play once.
            if (LastTime.TryGetValue(s, out last) && now - last < 0.045f) return;
            LastTime[s] = now;
            // The pitch is set on the shared source, so it also applies to every group of this
            // call, with a random spread of ±4 %.
            _source.pitch = pitch * Random.Range(0.96f, 1.04f);
            // Chaque groupe nommé dans la table est joué ; PlayOneShot laisse les sons
            // se superposer.
            foreach (string name in entry.names)
            {
                // An unknown group or one without clips is skipped silently; Load has already
                // logged the missing names.
                if (!Groups.TryGetValue(name, out var g) || g.Clips.Count == 0) continue;
                int i = Random.Range(0, g.Clips.Count);
                // Stepping to the next index avoids repeating the last variant while keeping the
                // choice within range; with a single clip, a repeat is allowed.
                if (g.Clips.Count > 1 && i == g.Last) i = (i + 1) % g.Clips.Count;
                g.Last = i;
                // Example: normalising gain 2.5 × table 0.8 × volume 1 × setting 0.7 = 1.4; the
                // cap of 1.6 limits stacked boosts.
                _source.PlayOneShot(g.Clips[i], Mathf.Min(1.6f, g.Gains[i] * entry.gain * volume * Volume));
            }
        }

        /// Charge les clips et les range par groupe : un suffixe numérique (_0, _1…)
        /// marque une variante du même groupe. Signale les noms de la table sans clip.
        static void Load()
        {
            var clips = Resources.LoadAll<AudioClip>("Audio/Sfx");
            foreach (var c in clips)
            {
                string name = c.name;
                int u = name.LastIndexOf('_');
                // "coup_2" becomes the group "coup"; "gros_coup" keeps its full name because
                // "coup" is not a number. u > 0 leaves a name beginning with "_" unchanged.
                if (u > 0 && int.TryParse(name.Substring(u + 1), out _)) name = name.Substring(0, u);
                if (!Groups.TryGetValue(name, out var g)) Groups[name] = g = new Group();
                g.Clips.Add(c);
                g.Gains.Add(Gain(c));
            }
            int missing = 0;
            // The check runs after loading, so a group shared by several sounds (carte) counts as
            // missing once per sound that names it.
            foreach (var (names, _) in Map.Values)
                foreach (var name in names)
                    if (!Groups.ContainsKey(name)) { missing++; Debug.LogWarning("[Mibera] Son manquant : " + name); }
            Debug.Log($"[Mibera] Sons : {clips.Length} fichiers, {Groups.Count} groupes{(missing > 0 ? $", {missing} manquants" : "")}");
        }

        /// Gain qui ramène la crête du clip à 0.9, borné entre 0.3 et 3. Vaut 1 si le
        /// clip n'est pas décompressé au chargement, est vide ou presque muet.
        static float Gain(AudioClip clip)
        {
            // GetData reads samples only from a decompressed clip; for other clips the gain stays
            // at 1.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.samples == 0) return 1;
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0)) return 1;
            float peak = 0;
            foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
            // Example: a peak of 0.3 gives 0.9 / 0.3 = 3; a peak of 0.1 would give 9 and is capped
            // at 3. A peak at or below 0.01 is treated as silence.
            return peak > 0.01f ? Mathf.Clamp(0.9f / peak, 0.3f, 3f) : 1;
        }

        /// Les variantes portent le nom du groupe suivi d’un numéro (clic_0, clic_1).
        sealed class Group
        {
            public readonly List<AudioClip> Clips = new List<AudioClip>();
            public readonly List<float> Gains = new List<float>();
            /// <summary>
            /// -1 means no variant played yet, so the first random pick is never shifted.
            /// </summary>
            public int Last = -1;
        }
    }

    /// Les sons de la table, dans son ordre : CardRare suit CardReveal.
    public enum Snd
    {
        Click, Buy, Sell, Reroll, LevelUp, Ready, Hit, HitHeavy, Cast, Death,
        Win, Lose, RoundWon, RoundLost, ChestDrop, ChestKnock, ChestBurst, CardReveal, CardRare, Coin
    }
}
