using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// ordre de la barre de sorts : la liste des sorts connus peut être
    /// triée par le joueur. Le choix est propre à chaque personnage et gardé en mémoire ;
    /// un sort appris depuis est simplement ajouté à la suite.
    /// <para>
    /// Le tri ne touche pas le serveur : c'est une préférence d'affichage de la barre.
    /// </para>
    /// </summary>
    public sealed class SpellBarOrder
    {
        /// <summary>
        /// Holds the ranked spell ids, each id at most once, in display order.
        /// </summary>
        private readonly List<int> _ids = new List<int>();

        public SpellBarOrder()
        {
        }

        /// <summary>
        /// Duplicates are dropped and the first occurrence keeps its rank: 5,3,5 becomes 5,3.
        /// </summary>
        public SpellBarOrder(IEnumerable<int> ids)
        {
            if (ids == null)
            {
                return;
            }

            foreach (var id in ids)
            {
                if (!_ids.Contains(id))
                {
                    _ids.Add(id);
                }
            }
        }

        public IReadOnlyList<int> Ids => _ids;

        /// <summary>
        /// Cléf PlayerPrefs de ce personnage : chaque personnage a la sienne. Sans cléf
        /// enregistrée, l'ordre du serveur s'applique.
        /// </summary>
        public static string KeyFor(long characterId)
        {
            // The id is formatted with the invariant culture, so a saved key stays the same across
            // locales.
            return "peltedex.spellbar." + characterId.ToString(CultureInfo.InvariantCulture);
        }

        public static SpellBarOrder Read(long characterId)
        {
            // With no saved text, Load returns an empty string, which parses to an empty order;
            // Arrange then keeps the server order unchanged.
            return Parse(Load(KeyFor(characterId)));
        }

        public void Write(long characterId)
        {
            // Saves first and then raises Changed, so a handler that reads the order back sees the
            // new value.
            Save(KeyFor(characterId), ToText());
            Changed?.Invoke();
        }

        /// <summary>Quelques spellId séparés par des virgules, entiers positifs seulement.</summary>
        public static SpellBarOrder Parse(string text)
        {
            var ids = new List<int>();
            if (!string.IsNullOrEmpty(text))
            {
                foreach (var part in text.Split(','))
                {
                    // Empty, non-numeric, zero and negative parts are skipped rather than failing:
                    // "4,,x,-2,7" gives 4,7.
                    if (int.TryParse(part, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
                    {
                        ids.Add(id);
                    }
                }
            }

            return new SpellBarOrder(ids);
        }

        public string ToText()
        {
            var parts = new string[_ids.Count];
            for (var i = 0; i < _ids.Count; i++)
            {
                parts[i] = _ids[i].ToString(CultureInfo.InvariantCulture);
            }

            // Gives the format Parse reads back, e.g. 4,7,12 becomes "4,7,12".
            return string.Join(",", parts);
        }

        /// <summary>
        /// Applique l'ordre voulu : d'abord les sorts classés, dans cet ordre, puis tout ce
        /// qui n'a pas de rang (appris depuis le dernier tri) à la suite, dans l'ordre du
        /// serveur. Le total ne bouge pas.
        /// </summary>
        public List<T> Arrange<T>(IReadOnlyList<T> items, Func<T, int> idOf)
        {
            var result = new List<T>();
            if (items == null)
            {
                return result;
            }

            // If several items share an id, only the first is ranked, and the later ones are
            // dropped by the placed set.
            var byId = new Dictionary<int, T>();
            foreach (var item in items)
            {
                var id = idOf(item);
                if (!byId.ContainsKey(id))
                {
                    byId[id] = item;
                }
            }

            var placed = new HashSet<int>();
            foreach (var id in _ids)
            {
                if (byId.TryGetValue(id, out var item) && placed.Add(id))
                {
                    result.Add(item);
                }
            }

            // Items that have no rank, such as spells learned after the last sort, follow in
            // server order. Saved ids the player no longer knows are ignored.
            foreach (var item in items)
            {
                if (placed.Add(idOf(item)))
                {
                    result.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Monte (delta = -1) ou descend (delta = +1) un sort d'un cran. Rien s'il est déjà
        /// au bord, s'il est inconnu ou si le delta est nul. Vrai quand l'ordre a changé.
        /// </summary>
        public bool Move(IReadOnlyList<int> current, int spellId, int delta)
        {
            // Works on the list passed in, usually the arranged display order, and not on _ids, so
            // spells without a rank can also be moved. On success that whole list replaces the
            // saved ranks.
            var ids = new List<int>(current ?? System.Array.Empty<int>());
            var index = ids.IndexOf(spellId);
            // Only the sign of delta counts, so a move is always one step: delta 5 acts like 1.
            var to = index + Math.Sign(delta);
            if (index < 0 || delta == 0 || to < 0 || to >= ids.Count)
            {
                return false;
            }

            (ids[index], ids[to]) = (ids[to], ids[index]);
            // The order changes only in memory; Write must be called to save it and raise Changed.
            _ids.Clear();
            _ids.AddRange(ids);
            return true;
        }

        /// <summary>
        /// Déclenché à chaque enregistrement de l'ordre : une fenêtre ouverte peut se
        /// redessiner sans refermer-rouvrir. Statique, commun à tous les objets.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Load and Save can be replaced, for example so the logic runs without PlayerPrefs.
        /// </summary>
        public static Func<string, string> Load { get; set; } = key => UnityEngine.PlayerPrefs.GetString(key, string.Empty);

        public static Action<string, string> Save { get; set; } = (key, value) =>
        {
            UnityEngine.PlayerPrefs.SetString(key, value);
            UnityEngine.PlayerPrefs.Save();
        };
    }
}
