namespace MMO.Shared.Net
{
    using System;
    using System.Buffers.Binary;
    using MemoryPack;
    using MMO.Shared.Protocol;

    /// <summary>
    /// Format d'un datagramme : l'opcode en ushort little-endian (2 octets), puis le message
    /// sérialisé par MemoryPack, sans rien d'autre.
    /// </summary>
    public static class Envelope
    {
        public const int HeaderSize = sizeof(ushort);

        /// <summary>
        /// Remet le tampon à zéro et y écrit un datagramme complet. Le span rendu vit jusqu'à la
        /// prochaine écriture dans ce tampon.
        /// </summary>
        public static ReadOnlySpan<byte> Write<T>(ReusableBufferWriter writer, Opcode opcode, T message)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            if (message is null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            writer.Reset();
            BinaryPrimitives.WriteUInt16LittleEndian(writer.GetSpan(HeaderSize), (ushort)opcode);
            writer.Advance(HeaderSize);
            MemoryPackSerializer.Serialize(writer, message);
            return writer.WrittenSpan;
        }

        /// <summary>Lit l'opcode d'en-tête ; faux si le datagramme est plus court que l'en-tête.</summary>
        public static bool TryReadOpcode(ReadOnlySpan<byte> data, out Opcode opcode)
        {
            if (data.Length < HeaderSize)
            {
                opcode = default;
                return false;
            }
            opcode = (Opcode)BinaryPrimitives.ReadUInt16LittleEndian(data);
            return true;
        }

        /// <summary>Sépare l'en-tête et la charge utile ; faux si l'en-tête est incomplet.</summary>
        public static bool TryRead(ReadOnlySpan<byte> data, out Opcode opcode, out ReadOnlySpan<byte> payload)
        {
            if (!TryReadOpcode(data, out opcode))
            {
                payload = default;
                return false;
            }
            payload = data.Slice(HeaderSize);
            return true;
        }
    }
}
