namespace MMO.Shared.Net
{
    using MMO.Shared.Protocol;

    /// <summary>Garantie de livraison d'un message, traduite par chaque côté vers son transport.</summary>
    public enum DeliveryKind : byte
    {
        ReliableOrdered = 0,
        Unreliable = 1,
        Sequenced = 2,
    }

    /// <summary>Canal et mode de livraison d'un opcode.</summary>
    public readonly struct OpcodeInfo
    {
        public OpcodeInfo(byte channel, DeliveryKind delivery)
        {
            Channel = channel;
            Delivery = delivery;
        }

        public byte Channel { get; }

        public DeliveryKind Delivery { get; }
    }

    /// <summary>
    /// Table des opcodes. Canaux : 0 connexion, 1 monde et déplacement, 2 combat, 3 tout le reste.
    /// Tout est fiable et ordonné sauf Ping/Pong. L'ordre n'est garanti qu'à l'intérieur d'un canal :
    /// WorldEntered reste donc sur le canal 0, derrière HandshakeAccepted, et les groupes de monstres
    /// sur le canal 1, derrière MapChanged.
    /// </summary>
    public static class Opcodes
    {
        public const byte ConnectionChannel = 0;
        public const byte WorldChannel = 1;
        public const byte CombatChannel = 2;
        public const byte GeneralChannel = 3;

        public static OpcodeInfo Get(Opcode opcode)
        {
            const DeliveryKind Reliable = DeliveryKind.ReliableOrdered;

            switch (opcode)
            {
                // Connexion.
                case Opcode.HandshakeRequest: return new OpcodeInfo(ConnectionChannel, Reliable);
                case Opcode.HandshakeAccepted: return new OpcodeInfo(ConnectionChannel, Reliable);
                case Opcode.HandshakeRejected: return new OpcodeInfo(ConnectionChannel, Reliable);
                case Opcode.Ping: return new OpcodeInfo(ConnectionChannel, DeliveryKind.Unreliable);
                case Opcode.Pong: return new OpcodeInfo(ConnectionChannel, DeliveryKind.Unreliable);
                case Opcode.WorldEntered: return new OpcodeInfo(ConnectionChannel, Reliable);

                // Monde et déplacement.
                case Opcode.MoveRequest: return new OpcodeInfo(WorldChannel, Reliable);
                case Opcode.EntitySpawned:
                case Opcode.EntityDespawned:
                case Opcode.MapChanged:
                case Opcode.EntityPathStarted:
                case Opcode.MoveRejected:
                case Opcode.MonsterGroupChanged:
                case Opcode.MonsterGroupRemoved:
                    return new OpcodeInfo(WorldChannel, Reliable);

                // Combat.
                case Opcode.FightPlaceRequest:
                case Opcode.FightReadyRequest:
                case Opcode.FightMoveRequest:
                case Opcode.FightCastRequest:
                case Opcode.FightEndTurnRequest:
                case Opcode.FightForfeitRequest:
                    return new OpcodeInfo(CombatChannel, Reliable);
                case Opcode.FightStarted:
                case Opcode.FightEvents:
                case Opcode.FightRejected:
                case Opcode.FightEnded:
                case Opcode.EntityVitals:
                    return new OpcodeInfo(CombatChannel, Reliable);

                // Inventaire, dialogues, quêtes, social, services, économie, personnage.
                default:
                    return new OpcodeInfo(GeneralChannel, Reliable);
            }
        }
    }
}
