// Stand-in for the game server's zone server (NPC dialogue and gathering): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using LiteNetLib;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    public sealed partial class ZoneServer
    {
        private sealed partial class Session
        {
            public string DialogueNpc; // null: no talk open
            public string DialogueLine;
            public int DialogueSequence;
        }

        private readonly Dictionary<int, long> _nodeReadyAtMs = new Dictionary<int, long>(); // by node id, while growing back

        partial void RegisterWorld()
        {
            _dispatcher
                .Register<NpcTalkRequest>(Opcode.NpcTalkRequest, OnTalk)
                .Register<DialogueChoiceRequest>(Opcode.DialogueChoiceRequest, OnDialogueChoice)
                .Register<DialogueCloseRequest>(Opcode.DialogueCloseRequest, (peer, close) =>
                {
                    if (_sessions.TryGetValue(peer.Id, out Session session) && session.DialogueNpc != null)
                        EndDialogue(session);
                })
                .Register<GatherRequest>(Opcode.GatherRequest, OnGather);
            Entered += (session, map, now) => session.DialogueNpc = null; // the client closes its window on a map change
        }

        private static int Distance(GridPoint cell, int x, int y) => Math.Max(Math.Abs(cell.X - x), Math.Abs(cell.Y - y));

        // ---- Dialogue ----

        private void OnTalk(NetPeer peer, NpcTalkRequest talk)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            NpcInfo npc = Array.Find(_maps[session.MapId].Npcs, candidate => candidate.NpcId == talk.NpcId);
            DialogueRejectReason reason = DialogueRejectReason.None;
            if (npc == null)
                reason = DialogueRejectReason.TargetMissing;
            else if (!ZoneWorld.Dialogues.TryGetValue(npc.NpcId, out NpcDialogue dialogue))
                reason = DialogueRejectReason.NothingToSay;
            else if (Distance(CellAt(session, NowMs()), npc.CellX, npc.CellY) > ZoneWorld.TalkRange)
                reason = DialogueRejectReason.OutOfRange;
            else
            {
                QuestInfo quest;
                lock (_state.Sync) quest = Array.Find(session.Character.Quests.Quests, candidate => candidate.QuestId == dialogue.QuestId);
                bool done = quest != null && (quest.State == QuestStatus.Completed || quest.StepIndex > dialogue.Step);
                session.DialogueNpc = npc.NpcId;
                ShowLine(session, npc, done ? dialogue.Done : dialogue.Start);
                return;
            }
            Send(peer, Opcode.DialogueRejected, new DialogueRejected { Reason = reason });
            Log($"dialogue refusé ({reason}) : {session.Character.Name} et {talk.NpcId}");
        }

        private void ShowLine(Session session, NpcInfo npc, string key)
        {
            DialogueLine line = ZoneWorld.Dialogues[npc.NpcId].Lines[key];
            session.DialogueLine = key;
            session.DialogueSequence++;
            var choices = new DialogueChoiceInfo[line.Answers.Length];
            for (int i = 0; i < choices.Length; i++)
                choices[i] = new DialogueChoiceInfo { Index = (byte)i, Text = line.Answers[i].Text };
            Send(session.Peer, Opcode.DialogueNode, new DialogueNode
            {
                Sequence = session.DialogueSequence, NpcId = npc.NpcId, NpcName = npc.Name, Text = line.Text, Choices = choices,
                Service = ZoneWorld.ServiceOf(npc.NpcId).Kind
            });
            if (line.Gives != null)
                GiveQuest(session, line.Gives);
        }

        /// <summary>Puts the quest in the character's log at its first step, unless it is there already.</summary>
        private void GiveQuest(Session session, string questId)
        {
            QuestInfo quest;
            lock (_state.Sync)
            {
                QuestSnapshot quests = session.Character.Quests;
                if (Array.Exists(quests.Quests, candidate => candidate.QuestId == questId))
                    return;
                quest = ZoneWorld.NewQuest(questId);
                quests.Quests = new List<QuestInfo>(quests.Quests) { quest }.ToArray();
                Send(session.Peer, Opcode.QuestEvent, new QuestEvent
                {
                    Kind = QuestEventKind.Accepted, QuestId = quest.QuestId, Title = quest.Title, Text = quest.Summary
                });
                Send(session.Peer, Opcode.QuestSnapshot, quests);
            }
            if (quest.Tracked)
                SendGuide(session);
            Log($"{session.Character.Name} reçoit la quête {questId}");
        }

        private void OnDialogueChoice(NetPeer peer, DialogueChoiceRequest choice)
        {
            // A choice for a line no longer shown, or not offered, is dropped.
            if (!_sessions.TryGetValue(peer.Id, out Session session) || session.DialogueNpc == null || choice.Sequence != session.DialogueSequence)
                return;
            NpcDialogue dialogue = ZoneWorld.Dialogues[session.DialogueNpc];
            DialogueAnswer[] answers = dialogue.Lines[session.DialogueLine].Answers;
            if (choice.Choice >= answers.Length)
                return;
            DialogueAnswer answer = answers[choice.Choice];
            if (answer.Advances)
                AdvanceQuest(session, dialogue);
            if (answer.Next == null)
                EndDialogue(session);
            else
                ShowLine(session, Array.Find(_maps[session.MapId].Npcs, npc => npc.NpcId == session.DialogueNpc), answer.Next);
        }

        private void EndDialogue(Session session)
        {
            session.DialogueNpc = null;
            Send(session.Peer, Opcode.DialogueClosed, new DialogueClosed());
        }

        /// <summary>Completes the quest step the NPC's answer stands for, if the character is on it.</summary>
        private void AdvanceQuest(Session session, NpcDialogue dialogue)
        {
            lock (_state.Sync)
            {
                QuestSnapshot quests = session.Character.Quests;
                QuestInfo quest = Array.Find(quests.Quests, candidate => candidate.QuestId == dialogue.QuestId);
                if (quest == null || quest.State != QuestStatus.Active || quest.StepIndex != dialogue.Step)
                    return;
                string doneStep = quest.StepText;
                quest.StepIndex++;
                quest.StepText = dialogue.NextStep;
                foreach (QuestMarkerInfo marker in quests.Markers)
                    if (marker.NpcId == session.DialogueNpc)
                        marker.Marker = NpcMarker.Busy;
                Send(session.Peer, Opcode.QuestEvent, new QuestEvent
                {
                    Kind = QuestEventKind.ObjectiveCompleted, QuestId = quest.QuestId, Title = quest.Title, Text = doneStep
                });
                Send(session.Peer, Opcode.QuestSnapshot, quests);
            }
            Log($"{session.Character.Name} avance la quête {dialogue.QuestId}");
        }

        // ---- Gathering ----

        private void OnGather(NetPeer peer, GatherRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            long now = NowMs();
            ResourceNodeInfo node = Array.Find(_maps[session.MapId].Nodes, candidate => candidate.NodeId == request.NodeId);
            var result = new GatherResult { NodeId = request.NodeId };
            if (node == null || !ZoneWorld.Loot.TryGetValue(node.Resource, out ResourceLoot loot))
                result.Reason = GatherRejectReason.NotThere;
            else if (Distance(CellAt(session, now), node.CellX, node.CellY) > ZoneWorld.GatherRange)
                result.Reason = GatherRejectReason.TooFar;
            else if (_nodeReadyAtMs.TryGetValue(node.NodeId, out long readyAtMs) && now < readyAtMs)
            {
                result.Reason = GatherRejectReason.NotRespawned;
                result.ReadyInSeconds = (int)((readyAtMs - now + 999) / 1000);
            }
            else
            {
                lock (_state.Sync)
                {
                    result.Reason = Gather(session.Character, node, loot, result);
                    if (result.Reason == GatherRejectReason.None)
                    {
                        _nodeReadyAtMs[node.NodeId] = now + loot.RespawnSeconds * 1000L;
                        result.ReadyInSeconds = loot.RespawnSeconds;
                        Send(peer, Opcode.GatherResult, result);
                        CountForQuests(session, node, result.Quantity);
                        Send(peer, Opcode.InventorySnapshot, session.Character.Inventory);
                        Send(peer, Opcode.CharacterSheet, session.Character.Sheet);
                        Log($"{session.Character.Name} récolte {result.Quantity} × {result.ItemName}");
                        return;
                    }
                }
            }
            Send(peer, Opcode.GatherResult, result);
        }

        /// <summary>
        /// Counts what was gathered toward each active quest whose goal is the node's cell; a quest whose goal is met ends,
        /// its reward in the sheet and the bag (sent after by the caller); under the state's lock.
        /// </summary>
        private void CountForQuests(Session session, ResourceNodeInfo node, int quantity)
        {
            Character character = session.Character;
            foreach (QuestInfo quest in character.Quests.Quests)
            {
                if (quest.State != QuestStatus.Active || !ZoneWorld.QuestGoals.TryGetValue(quest.QuestId, out var goal)
                    || (goal.MapId, goal.X, goal.Y) != (session.MapId, node.CellX, node.CellY))
                    continue;
                quest.Progress = Math.Min(quest.Goal, quest.Progress + quantity);
                if (quest.Progress >= quest.Goal)
                {
                    (long experience, long flouz) = ZoneWorld.QuestRewards[quest.QuestId];
                    quest.State = QuestStatus.Completed;
                    character.Quests.CompletedCount++;
                    character.Inventory.Flouz += flouz;
                    bool leveledUp = ZoneWorld.AddExperience(character, experience);
                    Send(session.Peer, Opcode.QuestEvent, new QuestEvent
                    {
                        Kind = QuestEventKind.Completed, QuestId = quest.QuestId, Title = quest.Title, Text = quest.StepText,
                        Experience = experience, Flouz = flouz, LeveledUp = leveledUp, Level = character.Level
                    });
                    if (leveledUp) Send(session.Peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
                    Log($"{character.Name} termine la quête {quest.QuestId}");
                }
                Send(session.Peer, Opcode.QuestSnapshot, character.Quests);
                SendGuide(session);
            }
        }

        /// <summary>Puts the node's loot in the bag and its experience on the profession; under the state's lock.</summary>
        private static GatherRejectReason Gather(Character character, ResourceNodeInfo node, ResourceLoot loot, GatherResult result)
        {
            ProfessionInfo profession = Array.Find(character.Sheet.Professions, candidate => candidate.Key == node.Profession);
            if (profession == null || profession.Level < node.RequiredLevel)
                return GatherRejectReason.LevelTooLow;
            int quantity = 1 + profession.Level / 3;
            if (!PutInBag(character, new InventoryItemInfo
                {
                    TemplateId = loot.TemplateId, Name = loot.ItemName, Quantity = quantity, Kind = (int)ItemKind.Material, RequiredLevel = 1
                }))
                return GatherRejectReason.BagFull;

            result.LeveledUp = ZoneWorld.AddProfessionExperience(profession, loot.Experience);
            result.ItemName = loot.ItemName;
            result.Quantity = quantity;
            result.ProfessionKey = profession.Key;
            result.ProfessionXp = loot.Experience;
            result.ProfessionLevel = profession.Level;
            return GatherRejectReason.None;
        }
    }
}
