namespace MMO.Shared.Net
{
    using System;
    using System.Collections.Generic;
    using MemoryPack;
    using MMO.Shared.Protocol;

    public enum DispatchResult : byte
    {
        Ok = 0,
        /// <summary>Le datagramme ne contient pas un en-tête complet.</summary>
        TooShort = 1,
        /// <summary>Aucun gestionnaire n'est inscrit pour cet opcode.</summary>
        UnknownOpcode = 2,
        /// <summary>La charge utile ne se désérialise pas, vaut null ou laisse des octets non lus.</summary>
        Malformed = 3,
    }

    /// <summary>
    /// Table opcode → (désérialisation MemoryPack, gestionnaire). Dispatch ne lève jamais sur une
    /// entrée invalide ; seule une exception du gestionnaire lui-même remonte à l'appelant.
    /// Inscription au démarrage, puis lecture seule : pas de verrou.
    /// </summary>
    public sealed class MessageDispatcher<TCtx>
    {
        readonly Dictionary<Opcode, Route> _routes = new();

        public IReadOnlyCollection<Opcode> RegisteredOpcodes => _routes.Keys;

        /// <summary>Inscrit le gestionnaire d'un opcode ; chaque opcode ne s'inscrit qu'une fois.</summary>
        public MessageDispatcher<TCtx> Register<TMsg>(Opcode opcode, Action<TCtx, TMsg> handler)
        {
            if (handler is null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            if (!Enum.IsDefined(typeof(Opcode), opcode))
            {
                throw new ArgumentOutOfRangeException(nameof(opcode), opcode, "Unknown opcode.");
            }
            if (_routes.ContainsKey(opcode))
            {
                throw new ArgumentException($"Opcode {opcode} is already registered.", nameof(opcode));
            }
            _routes.Add(opcode, new Route<TMsg>(handler));
            return this;
        }

        /// <summary>
        /// Lit l'en-tête, désérialise et appelle le gestionnaire. opcode reçoit la valeur lue dès que
        /// l'en-tête est complet, même si la suite échoue.
        /// </summary>
        public DispatchResult Dispatch(TCtx context, ReadOnlySpan<byte> data, out Opcode opcode)
        {
            if (!Envelope.TryRead(data, out opcode, out ReadOnlySpan<byte> payload))
            {
                return DispatchResult.TooShort;
            }
            if (!_routes.TryGetValue(opcode, out Route route))
            {
                return DispatchResult.UnknownOpcode;
            }
            return route.Dispatch(context, payload);
        }

        abstract class Route
        {
            public abstract DispatchResult Dispatch(TCtx context, ReadOnlySpan<byte> payload);
        }

        sealed class Route<TMsg> : Route
        {
            readonly Action<TCtx, TMsg> _handler;

            public Route(Action<TCtx, TMsg> handler) => _handler = handler;

            public override DispatchResult Dispatch(TCtx context, ReadOnlySpan<byte> payload)
            {
                TMsg message = default;
                int consumed;
                try
                {
                    consumed = MemoryPackSerializer.Deserialize(payload, ref message);
                }
                catch (Exception)
                {
                    // Only the deserialization of bytes from the wire is guarded here. Garbage
                    // can surface as MemoryPackSerializationException but also as Overflow or
                    // Argument exceptions (negative lengths, bad enum or string data), so all of
                    // them mean "malformed". The handler runs below, outside this block, and its
                    // exceptions reach the caller.
                    return DispatchResult.Malformed;
                }

                if (message is null || consumed != payload.Length)
                {
                    return DispatchResult.Malformed;
                }

                _handler(context, message);
                return DispatchResult.Ok;
            }
        }
    }
}
