/*
 * Builds the plain-text lines of the quest log from a server QuestSnapshot and its QuestInfo
 * entries. Every number is formatted with the invariant culture, so digits do not change with the
 * player's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// wording du journal de quêtes en pur texte : simple en-tête (compteur),
    /// une ligne par quête et une ligne d'étape par quête.
    /// </summary>
    public static class QuestLogText
    {
        /// <summary>
        /// A null snapshot means none has arrived yet, and the header shows the waiting line.
        /// </summary>
        public static string Header(QuestSnapshot snapshot)
            => snapshot == null
                ? "Journal : en attente du serveur…"
                : "Journal · " + snapshot.CompletedCount.ToString(CultureInfo.InvariantCulture) + "/"
                  + snapshot.TotalCount.ToString(CultureInfo.InvariantCulture) + " quêtes terminées";

        public static string Title(QuestInfo quest)
            => quest.Title + " (niv. " + quest.Level.ToString(CultureInfo.InvariantCulture) + ")";

        public static string Step(QuestInfo quest)
        {
            // A Goal of 0 drops the counter. Example: StepIndex 1, StepCount 3, Progress 2, Goal 5
            // and Ready give "Étape 2/3 : text (2/5) — à rendre"; StepIndex counts from zero,
            // hence the +1.
            var progress = quest.Goal > 0
                ? " (" + quest.Progress.ToString(CultureInfo.InvariantCulture) + "/" + quest.Goal.ToString(CultureInfo.InvariantCulture) + ")"
                : string.Empty;
            var ready = quest.Ready ? " — à rendre" : string.Empty;
            return "Étape " + (quest.StepIndex + 1).ToString(CultureInfo.InvariantCulture) + "/"
                   + quest.StepCount.ToString(CultureInfo.InvariantCulture) + " : " + quest.StepText + progress + ready;
        }

        public static IReadOnlyList<QuestInfo> WithState(QuestSnapshot snapshot, QuestStatus state)
        {
            // Keeps the snapshot's order and builds a new list on every call, empty when the
            // snapshot is null.
            var result = new List<QuestInfo>();
            if (snapshot != null)
            {
                foreach (var quest in snapshot.Quests)
                {
                    if (quest.State == state)
                    {
                        result.Add(quest);
                    }
                }
            }

            return result;
        }
    }
}
