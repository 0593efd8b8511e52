using UnityEngine;

namespace Peltedex.Client.Gameplay
{
	/// <summary>
	/// Look de la grille de combat : une zone à remplir (Incarnam), la teinte des cases.
	/// Calés par test.
	/// </summary>
	public static class CombatGridLook
	{
		/// <summary>Transparence des cases du sol — le décor affleure à travers.</summary>
		public const float TileAlpha = 0.2f;
		/// <summary>Espace ajouté sous une case pour cacher l'arête du patron du sol (l'arête dépasse de
		/// ~0,015 case, la mesure du modèle) ; assez peu pour que le voile ne déborde pas la tuile.</summary>
		public const float Lift = 0.012f;

		/// <summary>La grille se remplit entièrement jusqu'à ce nombre de joueurs, effacée d'autant
		/// au-delà (arène incarnam).</summary>
		public const int ZoneComfortCount = 60;

		/// <summary>Le remplissage ne descend jamais sous cette part.</summary>
		public const float ZoneMinFill = 0.45f;

		/// <summary>Part du zoom de combat qui reste lisible (entre ZoneMinFill et 1).</summary>
		public static float ZoneFill(int count)
		{
			if (count <= ZoneComfortCount)
				return 1f;
			// Linear between the two counts: 140 players gives t = 0.5, so the fill is 0.725; at
			// 220 or more it stays at ZoneMinFill.
			float t = Mathf.Clamp01((count - ZoneComfortCount) / (float)(ZoneDenseCount - ZoneComfortCount));
			return Mathf.Lerp(1f, ZoneMinFill, t);
		}

		/// <summary>Effectif où le remplissage atteint son minimum.</summary>
		public const int ZoneDenseCount = 220;

		/// <summary>Couleur du voile d'une case jouable : la teinte de sous-zone du sol, éclaircie et
		/// désaturée (on reconnaît sa zone), opaque — leur transparence est uniforme (TileAlpha).</summary>
		public static Color Veil(Color tile)
		{
			// Halfway to white, which lightens and desaturates while keeping the hue; alpha is
			// forced to 1 because the transparency comes from TileAlpha alone.
			Color veil = Color.Lerp(tile, Color.white, 0.5f);
			veil.a = 1f;
			return veil;
		}
	}
}
