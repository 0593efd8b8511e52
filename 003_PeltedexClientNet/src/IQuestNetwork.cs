/*
 * Quest and dialogue contract: events bring dialogue nodes, closings, refusals, quest snapshots,
 * quest events and guides, and requests start an NPC talk, track a quest, pick a numbered choice
 * or close the dialogue.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Dialogues PNJ et quêtes autoritaires sur le flux temps réel.</summary>
    public interface IQuestNetwork
    {
        event Action<DialogueNode> DialogueShown;
        event Action<DialogueClosed> DialogueEnded;
        event Action<DialogueRejected> DialogueRefused;
        event Action<QuestSnapshot> QuestsChanged;
        event Action<QuestEvent> QuestEventReceived;
        event Action<QuestGuide> QuestGuideReceived;

        bool SendNpcTalk(string npcId);
        bool SendQuestTrack(string questId, bool tracked);
        bool SendDialogueChoice(int sequence, byte choice);
        bool SendDialogueClose();
    }
}
