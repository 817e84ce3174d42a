using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Mibera
{
	/// <summary>
	/// Trois finitions choisies selon la plateforme et la machine :
	/// post-process et anticrénelage réservés à la finition haute, particules réduites en dessous.
	/// </summary>
	public static class Quality
	{
		public enum Tier { Low, Medium, High }
		public static Tier Current { get; private set; } = Tier.High;

		/// <summary>Multiplicateur des particules et des effets d'impact.</summary>
		public static float FxDensity => Current == Tier.High ? 1f : Current == Tier.Medium ? .75f : .45f;
		public static bool PostFx => Current == Tier.High;
		public static bool Trails => Current != Tier.Low;

		public static Tier Detect()
		{
			// Every non-mobile platform gets the high tier without any hardware check.
			if (!Application.isMobilePlatform) return Tier.High;
			// Mobiles modestes en mémoire ou en cœurs : finition basse.
			if (SystemInfo.systemMemorySize < 3000 ||
				SystemInfo.graphicsMemorySize < 1024 || SystemInfo.processorCount < 6)
				return Tier.Low;
			return Tier.Medium;
		}

		/// <summary>Sélectionne le bon asset URP, le FPS cible et les options de qualité.</summary>
		public static void Apply(Tier tier)
		{
			Current = tier;
			var asset = Resources.Load<RenderPipelineAsset>(
				"Rendering/" + (tier == Tier.High ? "URP_High" : tier == Tier.Medium ? "URP_Medium" : "URP_Low"));
			if (asset != null) QualitySettings.renderPipeline = asset;
			// Sur ordinateur, on suit le vsync du moniteur ; la cadence cible tombe
			// à 30 fps en finition basse.
			QualitySettings.vSyncCount = Application.isMobilePlatform ? 0 : 1;
			Application.targetFrameRate = tier == Tier.Low ? 30 : 60;
			QualitySettings.skinWeights = tier == Tier.Low ? SkinWeights.TwoBones : SkinWeights.FourBones;
			// A limit of 1 drops the top mip level, halving texture resolution.
			QualitySettings.globalTextureMipmapLimit = tier == Tier.Low ? 1 : 0;
			var cam = Camera.main;
			if (cam != null)
			{
				// Only the main camera is set up; a camera created later keeps its own settings.
				var d = cam.GetUniversalAdditionalCameraData();
				d.renderPostProcessing = PostFx;
				d.antialiasing = tier == Tier.High ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : AntialiasingMode.None;
			}
		}

		public static Tier Next(Tier t) => t == Tier.Low ? Tier.Medium : t == Tier.Medium ? Tier.High : Tier.Low;
		public static string Key(Tier t) => t == Tier.Low ? "q_low" : t == Tier.Medium ? "q_medium" : "q_high";
	}
}
