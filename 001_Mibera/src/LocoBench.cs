/*
 * Two coroutine benches for hero models. Run walks each hero prefab that has a HeroRig along a
 * fixed hex path. Each frame it samples facing, foot contact and foot slip, then writes a
 * per-model summary to locobench.csv and raw foot positions to pieds.csv. Skills stages a caster,
 * an opponent and an ally for each catalog id, plays channel, release and effect, and captures
 * four screenshots. Every spawned unit is destroyed before the next id, so one model's state never
 * carries over to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evolve.Sim;
using UnityEngine;

namespace Mibera
{
	/// <summary>
	/// Banc de mesure de la locomotion et revue des compétences.
	/// Il échantillonne les pieds chaque image, car ce sont eux qui trahissent une animation
	/// qui bouge sur place ou des pas entrés dans le sol.
	/// </summary>
	public sealed class LocoBench : MonoBehaviour
	{
		/// <summary>
		/// Seconds between successive move orders; the bench lasts StepTime times (path.Count - 1)
		/// plus 1.2 s, which is 4.7 s for the 8-cell path.
		/// </summary>
		const float StepTime = .5f;

		/// <summary>Fait marcher chaque modèle le long d'un trajet et mesure ses pieds.</summary>
		public static IEnumerator Run(Transform parent, Camera cam, string folder, string only, bool strip)
		{
			Directory.CreateDirectory(folder);
			// With a non-empty only, names must match the comma-split entries exactly, with no
			// trimming, so "a, b" never selects b.
			var heroes = Resources.LoadAll<GameObject>("Heroes")
				.Where(p => p.GetComponent<HeroRig>() != null)
				.Where(p => string.IsNullOrEmpty(only) || only.Split(',').Contains(p.name))
				.OrderBy(p => p.name).ToList();

			// Invariant culture keeps the decimal point a dot, so numbers never add extra commas
			// to the CSV rows.
			var inv = CultureInfo.InvariantCulture;
			var trace = new StringBuilder("modele,t,vitesse,clip,pied,x,y,z\n");
			var report = new StringBuilder("modele,pieds,marche_ms,course_ms,vitesse_ms,clip,lecture,"
				+ "glissement_moyen_ms,glissement_p90_ms,regard_trajet_ok_pct,a_reculons_pct\n");
			// Trace of Up from (1,7): four alternating steps reach (2,6), (1,5), (2,4), (1,3),
			// then three right steps reach (2,2), (2,1) and (3,0), giving eight cells in all.
			int from = Hex.Index(1, 7);
			var path = new List<int> { from };
			for (int i = 0; i < 4; i++) path.Add(Up(path[path.Count - 1], i % 2 == 0));
			for (int i = 0; i < 3; i++) path.Add(Up(path[path.Count - 1], true));

			var dummy = new GameObject("Ennemi factice").transform;
			dummy.SetParent(parent, false);
			dummy.position = Board.CellToWorld(Hex.Index(5, 0));

			foreach (var prefab in heroes)
			{
				var unit = UnitView.Spawn(prefab, parent, 0, new Color(.62f, .85f, 1f));
				unit.Id = 1; unit.HeroId = prefab.name;
				// The same 1.78 factor converts the rig's walk and run speeds when the report row
				// is written.
				unit.transform.localScale = Vector3.one * 1.78f;
				unit.Place(Board.CellToWorld(path[0]), 0f);
				unit.Foe = dummy;
				yield return new WaitForSeconds(.4f);

				// Sans aucune hypothèse : on regarde où l'on a mis les repères de main et de tête
				{
					var t = unit.transform;
					var rig = unit.Rig;
					var hand = rig.HandR != null ? t.InverseTransformPoint(rig.HandR.position) : Vector3.zero;
					var head = rig.Head != null ? t.InverseTransformPoint(rig.Head.position) : Vector3.zero;
					Debug.Log($"[Mibera] Axes {prefab.name} : forward {t.forward}, main droite locale {hand}, "
						+ $"tête locale {head}, pieds {string.Join(",", rig.Feet.Select(f => f.name + t.InverseTransformPoint(f.position)))}");
				}
				var feet = unit.Rig.Feet;
				// last keeps each foot's position from the previous frame and down its previous
				// contact state, so slip is measured only across two consecutive grounded frames.
				var last = new Vector3[feet.Length];
				var down = new bool[feet.Length];
				for (int i = 0; i < feet.Length; i++) last[i] = feet[i].position;
				var contact = feet.Select(_ => new FootContact()).ToArray();
				// On ne mesure le glissement que pendant le déplacement.
				var slips = new List<float>();
				float moving = 0f, ok = 0f, back = 0f, clipSpeed = 0f; int clipN = 0; string clip = "";

				var lastPos = unit.transform.position;
				int shot = 0;
				float t0 = Time.time, nextAt = Time.time;
				int next = 1;
				while (Time.time - t0 < StepTime * (path.Count - 1) + 1.2f)
				{
					if (next < path.Count && Time.time >= nextAt)
					{
						// Intermediate cells get 0.5 s, true and the following cell; the last cell
						// gets 0.45 s, false and no next point.
						unit.MoveTo(Board.CellToWorld(path[next]), next < path.Count - 1 ? .5f : .45f,
							next < path.Count - 1,
							next < path.Count - 1 ? Board.CellToWorld(path[next + 1]) : (Vector3?)null);
						// nextAt advances by StepTime rather than being reset from Time.time, so
						// late frames do not push back the later orders.
						next++; nextAt += StepTime;
					}
					if (cam != null)
					{
						var p = unit.transform.position;
						cam.transform.position = p + new Vector3(4.2f, 1.6f, .4f);
						cam.transform.LookAt(p + Vector3.up * .7f);
					}
					// Sampling after the frame's rendering reads feet where the animation left
					// them for that frame.
					yield return new WaitForEndOfFrame();
					float dt = Time.deltaTime;
					{
						var p = unit.transform.position;
						// Horizontal speed, guarded against a zero dt; moving 0.01 m in 0.02 s
						// gives 0.5 m/s, which passes the 0.4 threshold.
						var vel = p - lastPos; vel /= Mathf.Max(dt, 1e-4f); vel.y = 0f;
						lastPos = p;
						if (vel.magnitude > .4f)
						{
							moving += dt;
							// Under 30° counts as facing the path, over 90° as walking backwards;
							// angles in between count toward neither share.
							float angle = Vector3.Angle(unit.transform.forward, vel);
							if (angle < 30f) ok += dt;
							if (angle > 90f) back += dt;
							clip = unit.Clip; clipSpeed += unit.ClipSpeed; clipN++;
							for (int i = 0; i < feet.Length; i++)
							{
								// Foot height is taken relative to the unit's root, so the contact
								// test does not depend on where the board sits.
								float d = feet[i].position.y - p.y;
								bool now = contact[i].Update(Time.time, d, dt,
									unit.transform.localScale.y, .015f);
								if (now && down[i])
								{
									var s = (feet[i].position - last[i]) / Mathf.Max(dt, 1e-4f);
									s.y = 0f;
									slips.Add(s.magnitude);
								}
								down[i] = now;
							}
						}
						// Trace rows cover 0.8 s to 3.2 s, one row per foot per frame, whether or
						// not the unit is moving.
						if (Time.time - t0 > .8f && Time.time - t0 < 3.2f)
							for (int i = 0; i < feet.Length; i++)
								trace.AppendLine(string.Format(inv, "{0},{1:0.000},{2:0.00},"
									+ "{3},{4},{5:0.000},{6:0.000},{7:0.000}", prefab.name, Time.time - t0, vel.magnitude,
									unit.Clip, i, feet[i].position.x, feet[i].position.y, feet[i].position.z));
					}
					// Refreshed every frame, including still frames, so the next slip sample
					// always spans a single frame.
					for (int i = 0; i < feet.Length; i++) last[i] = feet[i].position;
					// Frames are captured every other frame after 0.6 s, at most 30 per model.
					if (strip && shot < 30 && Time.time - t0 > .6f && Time.frameCount % 2 == 0)
						ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"{prefab.name}_{shot++:00}.png"));
				}
				slips.Sort();
				float average = slips.Count > 0 ? slips.Average() : -1f;
				// With 10 sorted slips the index is 9, the largest one; -1 marks a model that
				// never had two grounded frames while moving.
				float p90 = slips.Count > 0 ? slips[(int)(slips.Count * .9f)] : -1f;
				// clip is the last clip seen while moving, and lecture is the mean ClipSpeed over
				// those frames.
				report.AppendLine(string.Format(inv, "{0},{1},{2:0.00},"
					+ "{3:0.00},{4:0.00},{5},"
					+ "{6:0.00},{7:0.00},{8:0.00},"
					+ "{9:0.0},{10:0.0}", prefab.name, feet.Length, unit.Rig.WalkSpeed * 1.78f,
					unit.Rig.RunSpeed * 1.78f, 2.4f, clip,
					clipN > 0 ? clipSpeed / clipN : 0f, average, p90,
					moving > 0 ? 100f * ok / moving : 0f, moving > 0 ? 100f * back / moving : 0f));
				Destroy(unit.gameObject);
				yield return null;
			}
			Destroy(dummy.gameObject);
			File.WriteAllText(Path.Combine(folder, "locobench.csv"), report.ToString());
			File.WriteAllText(Path.Combine(folder, "pieds.csv"), trace.ToString());
			Debug.Log($"[Mibera] Banc de locomotion : {Path.Combine(folder, "locobench.csv")}");
		}

		/// <summary>Présente chaque aptitude, de dos, pour juger le geste et l'effet en vraie grandeur.</summary>
		public static IEnumerator Skills(Transform parent, Camera cam, CameraRig rig, string folder, string only)
		{
			Directory.CreateDirectory(folder);
			var ids = Catalog.All.Select(d => d.Id).Where(id => string.IsNullOrEmpty(only) || only.Split(',').Contains(id)).ToList();
			var casterPos = new Vector3(-1.4f, 0f, -1.2f);
			var foePos = new Vector3(1.4f, 0f, 1.6f);
			var allyPos = new Vector3(.4f, 0f, -2.2f);
			if (cam != null)
			{
				// Vue plongeante sur le plateau.
				cam.transform.position = new Vector3(-.6f, 6.2f, -7.4f);
				cam.transform.LookAt(new Vector3(0f, .6f, .2f));
			}
			foreach (var id in ids)
			{
				var def = Catalog.Get(id);
				var caster = Spawn(parent, id, 0, casterPos);
				// The opponent is tordin when the caster is grik and grik otherwise; the ally is
				// always tordin.
				var foe = Spawn(parent, id == "grik" ? "tordin" : "grik", 1, foePos);
				var ally = Spawn(parent, "tordin", 0, allyPos);
				// Opponent and ally are still spawned when the caster has no model, so they go at once.
				if (caster == null)
				{
					foreach (var u in new[] { foe, ally })
						if (u != null) Destroy(u.gameObject);
					continue;
				}
				var ability = def.Base.Ability;
				// Self abilities get no target, LowestHpAlly abilities target the ally, and every
				// other rule targets the opponent.
				var dst = ability.Target == TargetRule.Self ? null : ability.Target == TargetRule.LowestHpAlly ? ally : foe;
				caster.Foe = foe.transform;
				// Yaw is Atan2(dx, dz) in degrees, measured from +z; here dx = dz = 2.8, so the
				// caster faces 45° and the opponent −135°.
				caster.Place(casterPos, Mathf.Atan2(foePos.x - casterPos.x, foePos.z - casterPos.z) * Mathf.Rad2Deg);
				foe.Place(foePos, Mathf.Atan2(casterPos.x - foePos.x, casterPos.z - foePos.z) * Mathf.Rad2Deg);
				yield return new WaitForSeconds(.5f);
				// The release waits out the same 0.35 s given to the channel.
				caster.Channel(dst != null ? dst.transform : null, .35f);
				yield return new WaitForSeconds(.35f);
				caster.Release(dst != null ? dst.transform : null);
				Fx.Skill(id, caster, dst, rig);
				// Les instants de l'effet : lancement, déplacement, impact et retombée.
				float t0 = Time.time;
				int n = 0;
				// Capture times count from the release; each one waits whole frames until the time
				// passes, then the end of the frame, and is saved as id_0 to id_3.
				foreach (float at in new[] { .05f, .2f, .35f, .55f })
				{
					while (Time.time - t0 < at) yield return null;
					yield return new WaitForEndOfFrame();
					ScreenCapture.CaptureScreenshot(Path.Combine(folder, $"{id}_{n++}.png"));
					yield return null;
				}
				yield return new WaitForSeconds(.6f);
				foreach (var u in new[] { caster, foe, ally })
					if (u != null) Destroy(u.gameObject);
				yield return null;
			}
			Debug.Log($"[Mibera] Banc des compétences : {folder}");
		}

		/// <summary>
		/// Returns null when Models.Prefab finds no model, so Catalog.Get below runs only for ids
		/// that resolved. Team 0 gets the blue tint and faces 0°, team 1 gets the red tint and
		/// faces 180°.
		/// </summary>
		static UnitView Spawn(Transform parent, string id, int team, Vector3 pos)
		{
			var prefab = Models.Prefab(id);
			if (prefab == null) return null;
			var u = UnitView.Spawn(prefab, parent, team, team == 0 ? new Color(.62f, .85f, 1f) : new Color(1f, .6f, .5f));
			u.Id = id.GetHashCode(); u.HeroId = id; u.Team = team;
			u.Element = BattleDirector.OriginColor(Catalog.Get(id).Origin);
			u.transform.localScale = Vector3.one * 1.78f;
			u.Place(pos, team == 0 ? 0f : 180f);
			return u;
		}

		/// <summary>Case de la ligne du dessus, à la même colonne si possible.</summary>
		static int Up(int cell, bool right)
		{
			// Rows are offset: odd rows shift the target one column right. The column is clamped
			// to 0..6, so edge cells stay on the board by moving straight up.
			int col = cell % Hex.Cols, row = cell / Hex.Cols, odd = row % 2;
			return Hex.Index(Mathf.Clamp(right ? col + odd : col - 1 + odd, 0, 6), row - 1);
		}
	}
}
