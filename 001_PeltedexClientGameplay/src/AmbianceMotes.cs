using Peltedex.Client.Gameplay.Art;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
	/// <summary>
	/// Particules d'ambiance d'une zone : pollen d'un pré, poussière d'un couloir, cendres d'un village
	/// brûlé, lucioles d'un bois… Chaque zone porte les siennes (`KindOf`), à capacité fixe — autant qu'à
	/// l'écran, quelle que soit la taille de la zone — et leur nombre s'accorde à `EffectsQuality` ; un
	/// réglage plancher les coupe.
	/// </summary>
	public sealed class AmbianceMotes : MonoBehaviour
	{
		Transform _root;
		string _region = string.Empty;
		Vector3 _center;
		float _radius;

		/// <summary>
		/// Subscribed only while enabled, so a disabled object does not rebuild its particles when
		/// the effects level changes.
		/// </summary>
		void OnEnable() => EffectsQuality.Changed += OnLevelChanged;
		void OnDisable() => EffectsQuality.Changed -= OnLevelChanged;
		/// <summary>
		/// Clear runs on destroy too: the particle root is a separate object parented here and is
		/// destroyed explicitly.
		/// </summary>
		void OnDestroy() => Clear();

		/// <summary>Pose les particules d'ambiance d'une zone — sans effet si sa Région n'en a pas.</summary>
		public void Build(string region, Vector3 center, float radius)
			{ _region = region ?? string.Empty; _center = center; _radius = Mathf.Max(2f, radius); Rebuild(); }

		void OnLevelChanged(EffectsLevel level) => Rebuild();

		void Clear()
		{
			if (_root != null)
			{
				Destroy(_root.gameObject);
				_root = null;
			}
		}

		void Rebuild()
		{
			// Clear comes first: every rebuild replaces the whole particle root, so a level change
			// never leaves an old system running beside the new one.
			Clear();
			int cap = Ambiance.MoteCapOf(EffectsQuality.Level);
			var kind = Ambiance.MotesOf(_region);
			// A zero cap (the floor setting) or a region without particles leaves nothing behind,
			// because Clear has already run.
			if (cap <= 0 || kind == MoteKind.None)
				return;

			_root = new GameObject("Ambiance (particules)").transform;
			_root.SetParent(transform, false);
			var spec = SpecOf(kind, cap, _radius);
			// Cendres : des débris qui retombent lentement — haut dans le ciel ; le reste flotte en l'air.
			float height = kind == MoteKind.Ash ? 4.5f : 0.15f;
			var ps = VfxParticles.Make(_root, "Particules d'ambiance", _center + new Vector3(0f, height, 0f),
				Quaternion.Euler(-90f, 0f, 0f), spec);
			if (ps != null)
				ps.transform.localScale = Vector3.one;
		}

		/// <summary>Particules visibles à l'instant t (taux × vie) — pour les tests de la capacité.</summary>
		public static float PresentOf(MoteKind kind, int cap)
		{
			var spec = SpecOf(kind, cap, 6f);
			// Rate times the longest life gives the steady population: cap 70 gives 10 per second
			// × 7 s = 70, so the count matches the cap.
			return spec.Rate * spec.Life1;
		}

		/// <summary>Un specimen qui ne boucle pas cesserait d'exister un cycle après le changement de zone.</summary>
		public static bool LoopsOf(MoteKind kind) => SpecOf(kind, 1, 6f).Loop;

		internal static PartSpec SpecOf(MoteKind kind, int cap, float radius)
		{
			const float Cycle = 7f;
			var spec = new PartSpec
			{
				Tex = VfxTex.Soft, Count = cap, Rate = cap / Cycle, Life0 = Cycle * 0.8f, Life1 = Cycle,
				Speed0 = 0.1f, Speed1 = 0.3f, Size0 = 0.08f, Size1 = 0.16f,
				From = new Color(1f, 1f, 0.85f, 0.55f), To = new Color(1f, 1f, 0.85f, 0f),
				Gravity = -0.02f, Additive = true, Shape = VfxShape.Disc, Radius = radius,
				Loop = true, Duration = Cycle, Intensity = 1.2f, Noise = 0.35f, World = true,
			};
			switch (kind)
			{
				case MoteKind.Pollen:       // un pré : doré, flottant, soutenu
					spec.From = new Color(1f, 0.96f, 0.66f, 0.6f);
					spec.To = new Color(1f, 0.96f, 0.66f, 0f);
					break;
				case MoteKind.Dust:         // un couloir : plus fin, plus discret
					spec.From = new Color(1f, 0.9f, 0.7f, 0.4f);
					spec.To = new Color(1f, 0.9f, 0.7f, 0f);
					spec.Size0 = 0.06f; spec.Size1 = 0.12f;
					break;
				case MoteKind.Ash:          // un endroit brûlé : de la fumée qui retombe, du gris
					spec.Tex = VfxTex.Smoke;
					spec.Additive = false;
					spec.From = new Color(0.55f, 0.5f, 0.48f, 0.45f);
					spec.To = new Color(0.35f, 0.32f, 0.32f, 0f);
					spec.Speed0 = 0.02f; spec.Speed1 = 0.08f; spec.Gravity = 0.05f;
					spec.Life0 = 6f; spec.Life1 = 9f;
					// With a life of up to 9 s, a rate of cap / 7.5 holds the population near the
					// cap; cap 60 gives 8 per second × 9 s = 72 at most.
					spec.Rate = cap / 7.5f;           // la vie s'allonge : même population permanente
					break;
				case MoteKind.Fireflies:    // un bois la nuit : voltigent, scintillent
					spec.From = new Color(0.78f, 1f, 0.45f, 0.85f);
					spec.To = new Color(0.78f, 1f, 0.45f, 0f);
					spec.Size0 = 0.1f; spec.Size1 = 0.18f;
					spec.Noise = 0.7f;                // dérive aléatoire : elles ne filent pas droit
					spec.Intensity = 1.8f;            // elles brillent, même en plein jour
					break;
				case MoteKind.Embers:       // une forge : des étincelles qui s'élèvent, du feu
					spec.From = new Color(1f, 0.58f, 0.22f, 0.8f);
					spec.To = new Color(0.8f, 0.2f, 0.1f, 0f);
					spec.Speed0 = 0.25f; spec.Speed1 = 0.6f;
					spec.Life0 = 3f; spec.Life1 = 5f;
					// With a life of up to 5 s, a rate of cap / 4 gives cap 40 → 10 per second × 5
					// s = 50 at most, renewed quickly.
					spec.Rate = cap / 4f;             // la vie raccourcit : des braises qui se renouvellent
					spec.Size0 = 0.06f; spec.Size1 = 0.12f;
					spec.Intensity = 1.8f;
					break;
				case MoteKind.Spray:        // les Brisants : une bruine qui retombe sur l'arène
					spec.From = new Color(0.85f, 0.95f, 1f, 0.45f);
					spec.To = new Color(0.85f, 0.95f, 1f, 0f);
					spec.Speed0 = 0.2f; spec.Speed1 = 0.5f;
					break;
				case MoteKind.Spores:       // la Forêt interdite : celles qui brillent, en bleu
					spec.From = new Color(0.55f, 1f, 0.85f, 0.7f);
					spec.To = new Color(0.4f, 0.85f, 0.95f, 0f);
					spec.Size0 = 0.09f; spec.Size1 = 0.17f;
					spec.Intensity = 1.7f;
					break;
			}
			return spec;
		}
	}
}
