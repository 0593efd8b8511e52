/*
 * Declares the turn-based combat contract: events for fight start, event batches, refusals, fight
 * end, monster group changes or removal, and vitals, plus one request method taking a kind,
 * coordinates, a spell id and a sequence number.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Flux de combat au tour par tour, isolé du transport UDP.</summary>
    public interface ICombatNetwork
    {
        event Action<FightStarted> FightStarted;
        event Action<FightEvents> FightEventsReceived;
        event Action<FightRejected> FightRefused;
        event Action<FightEnded> FightFinished;
        event Action<MonsterGroupInfo> GroupChanged;
        event Action<string> GroupRemoved;
        event Action<EntityVitals> VitalsChanged;

        bool SendFightRequest(FightRequestKind kind, int x, int y, int spellId, uint sequence);
    }
}
