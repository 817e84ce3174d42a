using System.Collections.Generic;
using Evolve.Sim;
using UnityEngine;

namespace Mibera
{
	/// <summary>
	/// Résout le modèle d'une créature : son apparence de base, et devant un monstre modifié
	/// sa silhouette de branche ou d'Éveil quand elle existe.
	/// </summary>
	public static class Models
	{
		/// <summary>Prefab d'une créature pour une branche et/ou un Éveil donnés.</summary>
		public static GameObject Prefab(string creature, string branch = "None", bool awakened = false)
		{
			CreatureDef def;
			// An unknown creature gives null instead of an exception, as the skill bench expects.
			try { def = Catalog.Get(creature); }
			catch (System.ArgumentException) { return null; }
			// Heroes have a single model; only monsters have variants.
			if (!def.Monster) return Resources.Load<GameObject>("Heroes/" + creature);
			// Awakening takes priority over the branch; any other branch value falls back to the
			// base model.
			string state = awakened ? "awakened" : branch == "A" ? "a" : branch == "B" ? "b" : "base";
			// A missing variant falls back to the _base model, which may itself be missing and
			// return null.
			return Resources.Load<GameObject>("Heroes/" + creature + "_" + state)
				?? Resources.Load<GameObject>("Heroes/" + creature + "_base");
		}

		/// <summary>Échelle du modèle selon ses étoiles et son Éveil.</summary>
		public static float Scale(int stars, bool awakened) =>
			(stars >= 3 ? 2.2f : stars == 2 ? 1.98f : 1.78f) * (awakened ? 1.06f : 1f);
	}

	/// <summary>
	/// Musique en deux pistes qui se fondent l'une dans l'autre.
	/// Les sources sont créées sur l'hôte, les niveaux viennent des réglages du joueur.
	/// </summary>
	public static class Music
	{
		static AudioSource _a, _b, _drums;
		static AudioClip _lobby, _planning, _combat, _combatDrums;
		static Track _current;
		static MonoBehaviour _host;
		static float _intensity;
		static Coroutine _fade;

		public static float Volume
		{
			get => PlayerPrefs.GetFloat("mibera.music", .5f);
			set { PlayerPrefs.SetFloat("mibera.music", Mathf.Clamp01(value)); PlayerPrefs.Save(); Apply(); }
		}

		public static void Init(MonoBehaviour host)
		{
			// Only the first host counts; later calls keep the existing sources.
			if (_host != null) return;
			_host = host;
			_a = Source("Musique A");
			_b = Source("Musique B");
			_drums = Source("Musique percussions");
			_lobby = Resources.Load<AudioClip>("Audio/Music/accueil");
			_planning = Resources.Load<AudioClip>("Audio/Music/preparation");
			_combat = Resources.Load<AudioClip>("Audio/Music/combat");
			_combatDrums = Resources.Load<AudioClip>("Audio/Music/combat_percussions");
			if (_lobby == null || _planning == null || _combat == null || _combatDrums == null)
				Debug.LogWarning("[Mibera] Musique incomplète dans Resources/Audio/Music");
			else
				Debug.Log($"[Mibera] Musique : accueil {_lobby.length:0.0} s, préparation "
					+ $"{_planning.length:0.0} s, combat {_combat.length:0.0} s");
		}

		public static void Play(Track t)
		{
			// Asking for the current track again does not restart the music.
			if (_host == null || t == _current) return;
			_current = t;
			// When neither source is playing, B is the outgoing source and A takes the new track.
			var from = _a.isPlaying ? _a : _b;
			var to = from == _a ? _b : _a;
			to.clip = t == Track.Combat ? _combat : t == Track.Planning ? _planning : t == Track.Lobby ? _lobby : null;
			// En phase, on lance les deux pistes ensemble ; calées par le temps audio,
			// les percussions restent dans la même mesure que la piste principale.
			double at = AudioSettings.dspTime + .08;
			if (to.clip != null)
			{
				// The new track starts silent; the fade brings it up.
				to.volume = 0f;
				to.timeSamples = 0;
				to.PlayScheduled(at);
			}
			if (t == Track.Combat && _combatDrums != null)
			{
				_drums.clip = _combatDrums;
				_drums.volume = 0f;
				_drums.timeSamples = 0;
				_drums.PlayScheduled(at);
			}
			// Only one fade runs at a time; stopping the old one leaves the volumes where they
			// were, and the new fade starts from them.
			if (_fade != null) _host.StopCoroutine(_fade);
			_fade = _host.StartCoroutine(Fade(from, to));
		}

		/// <summary>Part des percussions dans le mélange, de 0 à 1.</summary>
		public static float Intensity
		{
			get => _intensity;
			set { _intensity = Mathf.Clamp01(value); Apply(); }
		}

		/// <summary>Après un changement de volume, applique la piste active sans fondu ni arrêt.</summary>
		public static void Refresh() => Apply();

		static void Apply()
		{
			if (_drums != null && _current == Track.Combat) _drums.volume = DrumsTarget();
			// Volume changes reach only the source that is playing, so a stopped source is not
			// started again.
			var active = _a != null && _a.isPlaying ? _a : _b;
			if (active != null && active.isPlaying) active.volume = Target();
		}

		static float Target() => Sfx.Muted ? 0f : Volume * .75f;
		/// <summary>
		/// Even at zero intensity the drums keep 30% of the music level.
		/// </summary>
		static float DrumsTarget() => Target() * Mathf.Lerp(.3f, 1f, _intensity);

		static AudioSource Source(string name)
		{
			var go = new GameObject(name);
			go.transform.SetParent(_host.transform, false);
			var s = go.AddComponent<AudioSource>();
			s.loop = true; s.playOnAwake = false; s.spatialBlend = 0f;
			return s;
		}

		static System.Collections.IEnumerator Fade(AudioSource from, AudioSource to)
		{
			float start = from.volume, startDrums = _drums.volume;
			// Unscaled time keeps the 1.5 s fade running when the game is paused or time is
			// slowed.
			for (float k = 0f; k < 1f; k += Time.unscaledDeltaTime / 1.5f)
			{
				// If the same source plays both tracks, it is neither faded out nor stopped.
				if (from != to) from.volume = start * (1f - k);
				if (to.clip != null) to.volume = Target() * k;
				// Les percussions suivent la musique principale : elles montent avec le combat
				// et s'éteignent en dehors.
				_drums.volume = _current == Track.Combat ? DrumsTarget() * k : startDrums * (1f - k);
				yield return null;
			}
			if (from != to) from.Stop();
			// The drums keep playing during combat; outside combat they have faded to silence and
			// are stopped.
			if (_current != Track.Combat) _drums.Stop();
			_fade = null;
			// The loop ends just under k = 1, so Apply sets the exact final levels.
			Apply();
		}
	}

	/// <summary>Les pistes de Music ; None, la valeur de départ, est le silence.</summary>
	public enum Track { None, Lobby, Planning, Combat }
}
