using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Audio
{
    /// <summary>
    /// Un son du catalogue `Resources/Audio/catalog.json` : un cue auquel le jeu s'adresse,
    /// un ou plusieurs clips (tirés au sort pour varier les coups répétés) et la
    /// retenue anti-mitraille en millisecondes.
    /// </summary>
    [Serializable]
    public sealed class AudioEntry
    {
        /// <summary>
        /// These are public fields because JsonUtility only reads public fields, and their names
        /// must match the keys in the JSON.
        /// </summary>
        public string cue = string.Empty;
        public string[] clips = new string[0];
        public float volume = 1f;
        public float pitchVar;
        public int cooldownMs;
    }

    [Serializable]
    public sealed class AudioCatalogFile
    {
        public AudioEntry[] entries = new AudioEntry[0];
    }

    /// <summary>
    /// Catalogue cue → clips du jeu. Un son manquant, un clip absent ou un catalogue
    /// illisible se rabattent sur le silence, jamais sur une erreur remontée à l'appelant.
    /// </summary>
    public sealed class AudioCatalog
    {
        public const string ResourcePath = "Audio/catalog";

        /// <summary>
        /// Lookup is ordinal and case-sensitive, so "UI.click" does not match "ui.click".
        /// </summary>
        private readonly Dictionary<string, AudioEntry> _entries = new Dictionary<string, AudioEntry>(StringComparer.Ordinal);

        public IReadOnlyCollection<AudioEntry> Entries => _entries.Values;

        /// <summary>
        /// Lit un catalogue JSON : volumes et variations pincés, cooldowns négatifs ramenés
        /// à zéro, clips vides admis (cue déclaré, son à venir). Texte blanc ou erroné :
        /// catalogue vide. Un cue déclaré deux fois garde la dernière ligne lue.
        /// </summary>
        public static AudioCatalog Parse(string json)
        {
            var catalog = new AudioCatalog();
            if (string.IsNullOrWhiteSpace(json))
            {
                return catalog;
            }

            AudioCatalogFile file;
            try
            {
                // A malformed text can throw during parsing. Any exception is turned into an empty
                // catalogue so loading never fails.
                file = JsonUtility.FromJson<AudioCatalogFile>(json);
            }
            catch (Exception)
            {
                return catalog;
            }

            // A JSON without an "entries" key still gives an empty catalogue.
            if (file == null || file.entries == null)
            {
                return catalog;
            }

            foreach (var entry in file.entries)
            {
                // Entries with no cue can never be looked up, so they are dropped.
                if (entry == null || string.IsNullOrEmpty(entry.cue))
                {
                    continue;
                }

                // Volume is kept in [0, 1] and pitch variation in [0, 0.3]. For example, 1.4
                // becomes 1 and 0.5 becomes 0.3.
                entry.volume = Mathf.Clamp01(entry.volume);
                entry.pitchVar = Mathf.Clamp(entry.pitchVar, 0f, 0.3f);
                entry.cooldownMs = Mathf.Max(0, entry.cooldownMs);
                // A missing clips array becomes empty, so a cue that is declared but has no sound
                // yet stays silent.
                entry.clips = entry.clips ?? new string[0];
                // Writing by key means a later duplicate cue replaces the earlier one.
                catalog._entries[entry.cue] = entry;
            }

            return catalog;
        }

        /// <summary>Charge le texte de ressource du catalogue ; absent à l'exécution : catalogue vide.</summary>
        public static AudioCatalog LoadDefault()
        {
            // Resources.Load takes the path without its extension and returns null when the asset
            // is absent.
            var text = Resources.Load<TextAsset>(ResourcePath);
            return Parse(text != null ? text.text : string.Empty);
        }

        public bool TryGet(string cue, out AudioEntry entry)
        {
            entry = null;
            // A null or empty cue returns false before the dictionary is touched, because a null
            // key would throw there.
            return !string.IsNullOrEmpty(cue) && _entries.TryGetValue(cue, out entry);
        }

        /// <summary>Tire un clip de l'entrée avec une valeur de hasard en [0 ; 1] ; l'entrée sans clip rend une chaîne vide.</summary>
        public static string PickClip(AudioEntry entry, float random01)
        {
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            {
                return string.Empty;
            }

            // Scales the value into an index; the clamp covers random01 = 1. With 3 clips, 0.5
            // gives 1 and 1.0 gives 2.
            var index = Mathf.Clamp((int)(Mathf.Clamp01(random01) * entry.clips.Length), 0, entry.clips.Length - 1);
            // A null slot inside clips is turned into an empty string, which LoadClip treats as no
            // clip.
            return entry.clips[index] ?? string.Empty;
        }
    }

    /// <summary>
    /// Noms des cues — le contrat figé entre code et catalogue : un son ne s'appelle pas
    /// autrement selon l'appelant.
    /// </summary>
    public static class AudioCues
    {
        public const string UiClick = "ui.click";
        public const string UiHover = "ui.hover";
        public const string UiOpen = "ui.open";
        public const string UiClose = "ui.close";
        public const string UiError = "ui.error";
        public const string UiNotify = "ui.notify";

        public const string CombatStart = "combat.start";
        public const string CombatMyTurn = "combat.myturn";
        public const string CombatMelee = "combat.melee";
        public const string CombatRanged = "combat.ranged";
        public const string CombatSpell = "combat.spell";
        public const string CombatSpellFire = "combat.spell.feu";
        public const string CombatSpellWater = "combat.spell.eau";
        public const string CombatSpellEarth = "combat.spell.terre";
        public const string CombatSpellAir = "combat.spell.air";
        public const string CombatSpellLight = "combat.spell.lumiere";
        public const string CombatCritical = "combat.critical";
        public const string CombatHeal = "combat.heal";
        public const string CombatMonsterDies = "combat.monster.die";
        public const string CombatPlayerDies = "combat.player.die";
        public const string CombatVictory = "combat.victory";
        public const string CombatDefeat = "combat.defeat";

        public const string WorldStep = "world.step";
        public const string WorldGather = "world.gather";
        public const string WorldPickup = "world.pickup";
        public const string WorldCoins = "world.coins";
        public const string WorldLevelUp = "world.levelup";
        public const string QuestAccepted = "quest.accepted";
        public const string QuestStep = "quest.step";
        public const string QuestDone = "quest.done";
        public const string WorldDialogue = "world.dialogue";
        public const string WorldTrade = "world.trade";

        public const string MusicMenu = "music.menu";
        public const string MusicHameau = "music.hameau";
        public const string MusicPrairie = "music.prairie";
        public const string MusicSylve = "music.sylve";
        public const string MusicMarais = "music.marais";
        public const string MusicGrotte = "music.grotte";
        public const string MusicBraise = "music.braise";
        public const string MusicVerriers = "music.verriers";
        public const string MusicCorail = "music.corail";
        public const string MusicDonjon = "music.donjon";
        public const string MusicCombat = "music.combat";

        /// <summary>
        /// IsMusic relies on every music cue starting with this prefix, so new music cues must keep
        /// it.
        /// </summary>
        public const string MusicPrefix = "music.";

        public static bool IsMusic(string cue)
        {
            return cue != null && cue.StartsWith(MusicPrefix, StringComparison.Ordinal);
        }

        /// <summary>Cue musical d'une zone (region du ZoneView) ; rendu vide quand la zone n'a pas de musique.</summary>
        public static string MusicFor(string region)
        {
            // Several region names map to the same music: "echos" uses the dungeon music and
            // "verrerie" the glassworks one. Any other region returns an empty string.
            switch (region)
            {
                case "hameau": return MusicHameau;
                case "prairie": return MusicPrairie;
                case "sylve": return MusicSylve;
                case "marais": return MusicMarais;
                case "grotte": return MusicGrotte;
                case "donjon":
                case "echos": return MusicDonjon;
                case "braise": return MusicBraise;
                case "verriers":
                case "verrerie": return MusicVerriers;
                case "corail": return MusicCorail;
                default: return string.Empty;
            }
        }

        /// <summary>Son d'un sort magique selon son élément ; le son générique pour un sort sans élément connu.</summary>
        public static string SpellFor(string element)
        {
            // Null or an unknown element falls back to the generic spell sound, so a spell is
            // never silent.
            switch (element)
            {
                case "feu": return CombatSpellFire;
                case "eau": return CombatSpellWater;
                case "terre": return CombatSpellEarth;
                case "air": return CombatSpellAir;
                case "lumiere": return CombatSpellLight;
                default: return CombatSpell;
            }
        }

        /// <summary>Les 43 cues connus.</summary>
        public static readonly string[] All =
        {
            UiClick, UiHover, UiOpen, UiClose, UiError, UiNotify,
            CombatStart, CombatMyTurn, CombatMelee, CombatRanged, CombatSpell, CombatSpellFire, CombatSpellWater, CombatSpellEarth, CombatSpellAir, CombatSpellLight, CombatCritical, CombatHeal, CombatMonsterDies, CombatPlayerDies, CombatVictory, CombatDefeat,
            WorldStep, WorldGather, WorldPickup, WorldCoins, WorldLevelUp, QuestAccepted, QuestStep, QuestDone, WorldDialogue, WorldTrade,
            MusicMenu, MusicHameau, MusicPrairie, MusicSylve, MusicMarais, MusicGrotte, MusicBraise, MusicVerriers, MusicCorail, MusicDonjon, MusicCombat
        };
    }
}
