using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// One small teaching note. Every id mirrors the server catalog
    /// (OnboardingCatalog) so the per-character memory stays coherent.
    /// </summary>
    public sealed class OnboardingTip
    {
        public OnboardingTip(string key, string title, string text)
        {
            Key = key;
            Title = title;
            Text = text;
        }

        public string Key { get; }
        public string Title { get; }
        public string Text { get; }
    }

    /// <summary>
    /// First-launch prologue, 3 short plain-language pages (sober French,
    /// no lore dumping). Skippable, shown once per character; the choice
    /// is client-local like the rest of the guide memory.
    /// </summary>
    public static class OnboardingContent
    {
        public const string Move = "deplacement";
        public const string Guide = "trace";
        public const string Placement = "placement";
        public const string Turn = "tour";
        public const string Equipment = "equipement";
        public const string LevelUp = "niveau";
        public const string Gather = "recolte";
        public const string LowHealth = "sante";
        public const string Defeat = "defaite";
        public const string Players = "joueurs";
        public const string Notebook = "carnet";
        public const string WorldMap = "carte";
        // The quest whose acceptance opens the gather tip. Kept beside the
        // catalog keys so OnQuestAccepted reads as a table.
        public const string GatherQuest = "q04";
        public const string OpeningQuest = "q04";
        // Level 4 marks the capitale this Île unlocks, so its placement tip
        // rides the level rule like every other progression hint.
        public const int WorldMapLevel = 4;

        /// <summary>The tip with this key, or null if the catalog has none.</summary>
        public static OnboardingTip Find(string key)
        {
            return Tips.FirstOrDefault(tip => string.Equals(tip.Key, key, StringComparison.Ordinal));
        }

        public static readonly string[] Prologue =
        {
            "La Grande Aube, le soleil-cristal d'Aurélia, s'est brisée il y a douze ans.\nSes Éclats sont tombés sur l'archipel. Depuis, la lumière décline.",
            "Les Veilleurs, qui savaient la tenir, se font rares.\nToi, tu as reçu une lettre à moitié effacée, scellée d'un soleil fendu.",
            "Elle t'a fait venir jusqu'à l'Île de l'Aube, au hameau de Brisevent.\nCe qui t'y attend, personne ne le sait encore. Pas même toi.",
        };

        public static readonly IReadOnlyList<OnboardingTip> Tips = new[]
        {
            new OnboardingTip(Move, "Se déplacer", "Clique sur le sol pour marcher. Un « ! » au-dessus d'un personnage : il a quelque chose pour toi. Clique dessus pour lui parler."),
            // Mentioned only when there is actually something to follow: the
            // arrow and the mini-map trace both carry the quest tab, and the
            // tip returns on the next accepted quest after that.
            new OnboardingTip(Guide, "Ta quête", "La quête suivie s'affiche à gauche ; un tracé rouge sur la mini-carte te montre le chemin. Le journal complet s'ouvre avec J."),
            new OnboardingTip(Placement, "Le placement", "Avant le combat, clique sur une case bleue pour t'y placer, puis sur « Prêt » (ou Espace)."),
            new OnboardingTip(Turn, "À toi de jouer", "Touches 1 à 0 : choisis un sort, puis clique sur la cible. Les PA paient les sorts, les PM les pas. Espace termine ton tour."),
            new OnboardingTip(Equipment, "Nouvel équipement", "Tu as trouvé une pièce d'équipement ! Ouvre ton sac (I), choisis-la, puis « Équiper ». Survole un objet pour voir ce qu'il apporte."),
            new OnboardingTip(LevelUp, "Niveau supérieur", "Tu as des points de caractéristique à répartir (C) et un nouveau sort à découvrir (S). Chaque niveau te rend plus fort."),
            new OnboardingTip(Gather, "La récolte", "Les plantes et les pierres qui brillent se récoltent : clique dessus. Tout le monde peut cueillir, et ça rapporte aussi de l'expérience de métier."),
            new OnboardingTip(LowHealth, "Tes points de vie", "Hors combat, tes PV remontent seuls. Pour aller plus vite, bois une potion depuis ton sac (I)."),
            new OnboardingTip(Defeat, "Une défaite", "Tu repars d'un point de réapparition, avec quelques PV. Rien n'est perdu : ni objet, ni expérience. Change de placement, ou reviens avec un ami."),
            new OnboardingTip(Players, "D'autres Veilleurs", "D'autres Veilleurs jouent ici avec toi. Clique sur un joueur pour lui écrire, l'inviter en groupe ou l'ajouter en ami. À plusieurs, les combats vont plus vite."),
            new OnboardingTip(Notebook, "Reviens demain", "Le bouton « Carnet » propose 3 défis par jour et 2 par semaine, avec Flouz et Clés Spirale. Un bonus du jour change chaque matin."),
            // Level 4 unlocks the capitale: the beginner's first look at the map.
            new OnboardingTip(WorldMap, "La carte", "La Prairie s'ouvre : M affiche la carte de la zone, avec les niveaux des monstres. Les cartes que tu visites s'y dévoilent."),
        };
    }

    /// <summary>
    /// Which advice is pending and which tip is showing now. Pure decision
    /// logic (no UI): <em>Request</em> joins the queue, <em>MarkShown</em>
    /// notes the tip on screen, <em>Dismiss</em> closes it.
    /// </summary>
    public sealed class OnboardingGuide
    {
        private const string SeenPrefix = "peltedex.conseils.vus.";
        private const string ProloguePrefix = "peltedex.prologue.vu.";
        private const string EnabledKey = "peltedex.conseils.actifs";
        private const string ProfilePrefix = "peltedex.conseils.profil.";

        /// <summary>Fresh characters read the whole guide; veterans never get it.</summary>
        private const string Beginner = "debutant";
        private const string Veteran = "ancien";

        /// <summary>
        /// The <c>new_character</c> mission's upper edge: a character who has
        /// never been levelled above this was made on this server during this
        /// playtest (accounts and characters survive a resume). A PlayerPrefs
        /// seen-list cannot tell "never played before" from "played before,
        /// never opened a tip" — this can.
        /// </summary>
        public const int BeginnerMaxLevel = 3;

        private readonly long _characterId;
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
        private readonly List<string> _queue = new();
        private string _displayed;

        public OnboardingGuide(long characterId)
        {
            _characterId = characterId;
            // Missing or empty memory gives an empty seen set; RemoveEmptyEntries drops the blank
            // left by an empty string.
            foreach (var key in (Load(SeenPrefix + characterId) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
                _seen.Add(key);
        }

        /// <summary>Global off switch from the panel's settings.</summary>
        public static bool Enabled
        {
            // Anything other than an explicit "non", including an unset key, counts as enabled.
            get => !string.Equals(Load(EnabledKey), "non", StringComparison.Ordinal);
            set => Save(EnabledKey, value ? "oui" : "non");
        }

        /// <summary>
        /// The tip at the head of the queue, or null when nothing is pending
        /// or the guide is switched off.
        /// </summary>
        public OnboardingTip Current => Enabled && _queue.Count > 0 ? OnboardingContent.Find(_queue[0]) : null;

        /// <summary>Whether this character still reads the guide at all.</summary>
        public bool IsBeginner => string.Equals(Load(ProfilePrefix + _characterId), Beginner, StringComparison.Ordinal);

        /// Fixes the profile on first sight of the character; once set, leveling
        /// past <see cref="BeginnerMaxLevel"/> does not change it — this player
        /// already learned how the server works.
        public void DecideProfile(int level)
        {
            // Written only once per character: a later call at a higher level never turns a
            // beginner into a veteran.
            if (string.IsNullOrEmpty(Load(ProfilePrefix + _characterId)))
                Save(ProfilePrefix + _characterId, level <= BeginnerMaxLevel ? Beginner : Veteran);
        }

        /// <summary>The tip at the head of the queue is now on screen.</summary>
        public void MarkShown()
        {
            _displayed = _queue.Count > 0 ? _queue[0] : null;
        }

        /// Drops a pending tip its event has resolved: showing it afterwards
        /// would explain something already taken care of. A tip that is
        /// already on screen counts as read.
        /// <param name="key">The pending tip's key.</param>
        public bool Expire(string key)
        {
            // Expire and Done act only on queued keys; an unqueued key returns false and is never
            // marked seen.
            var index = _queue.IndexOf(key);
            if (index < 0)
                return false;
            _queue.RemoveAt(index);
            // Expiring a tip that is not on screen leaves it unseen, so a later Request can queue
            // it again.
            if (string.Equals(_displayed, key, StringComparison.Ordinal))
            {
                _displayed = null;
                _seen.Add(key);
                SaveSeen();
            }
            return true;
        }

        /// <summary>Whether this character has already read a given tip; see <see cref="Request"/>.</summary>
        /// <param name="key">The tip's key.</param>
        public bool HasSeen(string key) => _seen.Contains(key);

        /// <summary>
        /// An event that would trigger a tip arrived (the panel asks to open an
        /// opening, the player walks into a capitale…). Queued unless already
        /// seen, already pending, or the guide is off — the only way to make the
        /// bubbles shut up entirely is the settings toggle.
        /// </summary>
        /// <param name="key">The tip's key.</param>
        public bool Request(string key)
        {
            // A placement/turn prompt that arrives while another tip is on
            // stage jumps the queue: the fight cannot wait for a bubble.
            if (Enabled && IsBeginner && OnboardingContent.Find(key) != null && !_seen.Contains(key) && !_queue.Contains(key))
            {
                if (IsCombatTip(key))
                {
                    // Combat tips go after any combat tips already queued but before every other
                    // tip, keeping placement and turn in arrival order.
                    var ahead = _queue.FindIndex(pending => !IsCombatTip(pending));
                    _queue.Insert(ahead < 0 ? _queue.Count : ahead, key);
                    // The interrupted tip was shown, not marked seen: it comes
                    // back as soon as the fight is settled.
                    _displayed = null;
                }
                else
                {
                    _queue.Add(key);
                }
                return true;
            }
            return false;
        }

        private static bool IsCombatTip(string key) => key == OnboardingContent.Placement || key == OnboardingContent.Turn;

        public bool Done(string key)
        {
            var index = _queue.IndexOf(key);
            if (index < 0)
                return false;
            _queue.RemoveAt(index);
            if (string.Equals(_displayed, key, StringComparison.Ordinal))
                _displayed = null;
            // Unlike Expire, Done marks the tip seen even if it was never displayed.
            _seen.Add(key);
            SaveSeen();
            return true;
        }

        /// <summary>Reads the current tip in full and closes it.</summary>
        public void Dismiss()
        {
            if (_queue.Count == 0)
                return;
            // Dismiss always closes the head of the queue, whichever tip was marked shown.
            _seen.Add(_queue[0]);
            _queue.RemoveAt(0);
            _displayed = null;
            SaveSeen();
        }

        /// <summary>
        /// Saved sorted and comma-joined so the stored value is stable whatever the insertion
        /// order; keys must therefore never contain a comma.
        /// </summary>
        private void SaveSeen() => Save(SeenPrefix + _characterId, string.Join(",", _seen.OrderBy(key => key, StringComparer.Ordinal)));

        /// <summary>One tap on the call's own close button: nothing more, ever.</summary>
        public void DisableAll()
        {
            // Only the global switch and the in-memory queue are touched; seen keys and profile
            // survive, so turning the guide back on resumes where it left off.
            Enabled = false;
            _queue.Clear();
            _displayed = null;
        }

        /// <summary>Settles the character's guide memory to the fresh-player state.</summary>
        public void Reset()
        {
            _seen.Clear();
            _queue.Clear();
            _displayed = null;
            Save(SeenPrefix + _characterId, string.Empty);
            Save(ProloguePrefix + _characterId, string.Empty);
            // Reset also forces the beginner profile, which DecideProfile will then never
            // overwrite.
            Save(ProfilePrefix + _characterId, Beginner);
            Enabled = true;
        }

        /// <summary>
        /// The prologue shows exactly once: at a level-1 character who reached
        /// the world without having learned a single quest; a skip counts as
        /// read. Level-1 characters that already know quests are exactly the
        /// ones the backfill grants them.
        /// </summary>
        public bool ShouldShowPrologue(int level, int questsKnown) =>
            level <= 1 && questsKnown == 0 && !string.Equals(Load(ProloguePrefix + _characterId), "oui", StringComparison.Ordinal);

        /// <summary>The prologue was skipped or finished: it never comes back.</summary>
        public void MarkPrologueSeen() => Save(ProloguePrefix + _characterId, "oui");

        // Teaching rules, called by WorldController on the matching events:
        // entering the world calls <see cref="OnWorldEntered"/> (Request queues,
        // <see cref="MarkShown"/> notes the bubble), each quest transition calls
        // its own hook.

        /// <summary>Entering the world for the first time: teach movement, once.</summary>
        /// <param name="level">The character's level at the moment of the visit.</param>
        public void OnWorldEntered(int level)
        {
            // Levels 1 and 2 only; characters entering the world higher never get the movement
            // tip.
            if (level <= 2)
                Request(OnboardingContent.Move);
        }

        // Any accepted quest teaches the quest trace; the gather quest also
        // teaches gathering.
        public void OnQuestAccepted(string questId)
        {
            Request(OnboardingContent.Guide);
            if (string.Equals(questId, OnboardingContent.GatherQuest, StringComparison.Ordinal))
                Request(OnboardingContent.Gather);
        }

        public void OnQuestCompleted(string questId)
        {
            // Finishing the opening quest introduces the Carnet.
            if (string.Equals(questId, OnboardingContent.OpeningQuest, StringComparison.Ordinal))
                Request(OnboardingContent.Notebook);
        }

        public void OnPlacement() => Request(OnboardingContent.Placement);
        public void OnMyTurn() => Request(OnboardingContent.Turn);
        public void OnEquipmentLooted() => Request(OnboardingContent.Equipment);

        public void OnLevelReached(int level)
        {
            // Each later level still calls Request, but HasSeen and the pending check keep the tip
            // to a single queueing.
            if (level >= 2)
                Request(OnboardingContent.LevelUp);
            if (level >= OnboardingContent.WorldMapLevel)
                Request(OnboardingContent.WorldMap);
        }

        public void OnVitals(int hp, int maxHp, bool inFight)
        {
            // Integer percentage test: below 35 % of max HP, e.g. 34 of 100 triggers, 35 of 100
            // does not; zero HP and zero max are ignored.
            if (!inFight && maxHp > 0 && hp > 0 && hp * 100 < maxHp * 35)
                Request(OnboardingContent.LowHealth);
        }

        public void OnDefeat() => Request(OnboardingContent.Defeat);

        // Showing is not teaching: the tip is marked seen when the player acts.
        public void OnTalked() => Done(OnboardingContent.Move);
        public void OnGathered() => Done(OnboardingContent.Gather);
        public void OnEquipped() => Done(OnboardingContent.Equipment);

        // First look at another player: the tip teaches chat, group and friends.
        public void OnOtherPlayerSeen() => Request(OnboardingContent.Players);

        /// <summary>
        /// The character's persistent memory, injectable so the decision logic
        /// stays testable without PlayerPrefs.
        /// </summary>
        public static Func<string, string> Load { get; set; } = key => PlayerPrefs.GetString(key, string.Empty);

        /// <summary>
        /// PlayerPrefs.Save after every write so guide memory survives a crash; replace both
        /// delegates together in tests.
        /// </summary>
        public static Action<string, string> Save { get; set; } = (key, value) =>
        {
            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
        };
    }
}
