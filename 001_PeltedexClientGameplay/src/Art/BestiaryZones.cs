using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
	/// <summary>
	/// Every monster of the bestiary, by the ground it walks: Prairie, Sylve et
	/// Marais, Verriers, Braise and Brisants.
	/// </summary>
	public static class BestiaryZones
	{
		/// <summary>
		/// Indices line up with Monsters; adding a zone needs an entry in both arrays.
		/// </summary>
		public static readonly string[] Names =
		{
			"Prairie",
			"Sylve et Marais",
			"Verriers",
			"Braise",
			"Brisants",
		};

		/// <summary>One list of monster keys per zone, in the order of <see cref="Names"/>.</summary>
		public static readonly string[][] Monsters =
		{
			new[] { "gloutine", "sanglouf", "pique_racine", "corbeau_fripon", "gobelin_ferrailleur",
				"gloutine_moussue", "gobelin_chef", "roi_moussu" },
			new[] { "braisillon", "grisard", "truffard", "hulotte_brulee", "ronceux", "aieul_de_cendre",
				"vasard", "anguillon", "heron_have", "crapaud_cloche", "souche_noyee", "reine_des_vases",
				"roi_ronceux" },
			new[] { "scarabee_de_verre", "sablard", "chacal_de_dune", "cactus_piqueur", "souffleur_de_verre",
				"mirage_chatoyant", "scorpion_de_cristal", "tourbillon_de_sable", "golem_de_sel",
				"gardien_d_obsidienne", "colosse_de_dune", "soleil_de_verre" },
			new[] { "salamandre_de_cendre", "scorie_rampante", "esprit_de_vapeur", "crabe_de_basalte",
				"chien_de_braise", "fumerolle_hurlante", "forgeron_d_ombre", "elementaire_de_lave",
				"chauve_souris_ardente", "golem_de_scories", "bombe_volcanique", "maitre_fondeur",
				"titan_de_magma", "fondeur_ancestral", "fondeur_ancestral_2", "fondeur_ancestral_3",
				"fondeur_ancestral_4", "fondeur_ancestral_5" },
			new[] { "voix_engloutie", "crabe_lanterne", "mouette_chapardeuse", "meduse_derivante",
				"corsaire_noye", "anemone_sanguine", "mere_corail", "harpie_d_orage", "feu_follet_de_foudre",
				"golem_de_corail", "naiade_des_brisants", "roi_tempete" },
		};

		public static IEnumerable<string> All()
		{
			// Zones are walked in the order of Names, so keys come out zone by zone with no
			// reordering or deduplication.
			foreach (var zone in Monsters)
				foreach (var key in zone)
					yield return key;
		}

		/// <summary>Where monster <paramref name="index"/> of <paramref name="count"/>
		/// stands: rows of <paramref name="columns"/>, centred on the origin.</summary>
		public static Vector3 SlotPosition(int index, int count, int columns, float spacing)
		{
			// Ceiling division: 13 monsters in rows of 6 give 3 rows, the last one partly filled.
			var rows = (count + columns - 1) / columns;
			var row = index / columns;
			return new Vector3(
				(index % columns - (columns - 1) * 0.5f) * spacing,
				0f,
				((rows - 1) * 0.5f - row) * spacing);
		}
	}
}
