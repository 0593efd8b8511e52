// Stand-in for the game server's zone server (dialogue and loot data): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>A line an NPC says and the answers it offers; Gives: a quest that saying it gives the character, if its log has it not yet.</summary>
    public sealed class DialogueLine
    {
        public string Text;
        public string Gives;
        public DialogueAnswer[] Answers = Array.Empty<DialogueAnswer>();
    }

    /// <summary>An answer: the line it leads to (null ends the talk); Advances: it completes the NPC's quest step.</summary>
    public sealed class DialogueAnswer
    {
        public string Text;
        public string Next;
        public bool Advances;
    }

    /// <summary>
    /// What an NPC can say: its lines by key, opened at Start, or at Done once the character's quest QuestId
    /// is past step Step (the step an answer completes); NextStep is the text of the step that follows it.
    /// </summary>
    public sealed class NpcDialogue
    {
        public string QuestId;
        public int Step;
        public string NextStep;
        public string Start;
        public string Done;
        public Dictionary<string, DialogueLine> Lines;
    }

    /// <summary>What a resource gives when gathered and how long its node takes to grow back.</summary>
    public sealed class ResourceLoot
    {
        public int TemplateId;
        public string ItemName;
        public int Experience;
        public int RespawnSeconds;
    }

    public static partial class ZoneWorld
    {
        /// <summary>Cells (diagonals count) from which one talks to an NPC or gathers a node.</summary>
        public const int TalkRange = 2;
        public const int GatherRange = 1; // as the client's own NodesView

        /// <summary>A profession's experience to go from this level to the next.</summary>
        public static long ProfessionNext(int level) => 50L * level;

        /// <summary>Adds the experience to the profession, levelling it up as often as it passes the next level; true when it did.</summary>
        public static bool AddProfessionExperience(ProfessionInfo profession, long experience)
        {
            bool leveledUp = false;
            profession.Experience += experience;
            while (profession.Experience >= profession.Next)
            {
                profession.Experience -= profession.Next;
                profession.Level++;
                profession.Next = ProfessionNext(profession.Level);
                leveledUp = true;
            }
            return leveledUp;
        }

        /// <summary>The NPCs' dialogues, by NPC id.</summary>
        public static readonly Dictionary<string, NpcDialogue> Dialogues = new Dictionary<string, NpcDialogue>(StringComparer.Ordinal)
        {
            ["maelle"] = new NpcDialogue
            {
                QuestId = "premiers-pas", Step = 0, NextStep = "Retrouver les moutons de Maëlle dans le Bois d'Aubépine",
                Start = "accueil", Done = "attente",
                Lines = new Dictionary<string, DialogueLine>(StringComparer.Ordinal)
                {
                    ["accueil"] = new DialogueLine
                    {
                        Text = "Bonjour, voyageur ! Mes moutons ont filé pendant l'orage de cette nuit. Tu as l'air d'avoir de bonnes jambes…",
                        Gives = "premiers-pas",
                        Answers = new[]
                        {
                            new DialogueAnswer { Text = "Je vais t'aider à les retrouver.", Next = "piste", Advances = true },
                            new DialogueAnswer { Text = "Qui es-tu ?", Next = "bergere" },
                            new DialogueAnswer { Text = "Une autre fois." },
                        }
                    },
                    ["bergere"] = new DialogueLine
                    {
                        Text = "Maëlle, bergère de la Prairie des Saules. Mes bêtes connaissent chaque brin d'herbe d'ici… sauf quand le tonnerre gronde.",
                        Answers = new[]
                        {
                            new DialogueAnswer { Text = "Et tes moutons ?", Next = "accueil" },
                            new DialogueAnswer { Text = "Au revoir, Maëlle." },
                        }
                    },
                    ["piste"] = new DialogueLine
                    {
                        Text = "Merci ! Leurs traces partent vers l'est, vers le Bois d'Aubépine. Prends garde aux sangliers. Et cueille un peu d'aubépine là-bas : l'herboriste du hameau en manque pour ses tisanes.",
                        Gives = "q04",
                        Answers = new[] { new DialogueAnswer { Text = "J'y vais." } }
                    },
                    ["attente"] = new DialogueLine
                    {
                        Text = "Alors, tu as vu mes moutons ? Ils sont partis vers le Bois d'Aubépine, à l'est.",
                        Answers = new[] { new DialogueAnswer { Text = "Pas encore, j'y retourne." } }
                    },
                }
            }
        };

        /// <summary>What a quest finished pays, by quest id: experience and Flouz.</summary>
        public static readonly Dictionary<string, (long Experience, long Flouz)> QuestRewards = new Dictionary<string, (long, long)>(StringComparer.Ordinal)
        {
            ["q04"] = (60, 20),
        };

        /// <summary>What each resource gives, by resource key.</summary>
        public static readonly Dictionary<string, ResourceLoot> Loot = new Dictionary<string, ResourceLoot>(StringComparer.Ordinal)
        {
            ["saule"] = new ResourceLoot { TemplateId = 3001, ItemName = "Écorce de saule", Experience = 10, RespawnSeconds = 30 },
            ["aubepine"] = new ResourceLoot { TemplateId = 3002, ItemName = "Fleur d'aubépine", Experience = 10, RespawnSeconds = 30 },
            ["chene"] = new ResourceLoot { TemplateId = 3003, ItemName = "Bois de chêne", Experience = 25, RespawnSeconds = 60 },
        };
    }
}
