namespace MMO.Shared.Net
{
    using System;
    using System.Buffers;

    /// <summary>
    /// Tampon d'écriture réutilisé d'un envoi à l'autre : Reset() remet le compteur à zéro sans
    /// libérer le tableau, qui grandit au besoin. Pas thread-safe.
    /// </summary>
    public sealed class ReusableBufferWriter : IBufferWriter<byte>
    {
        // Plus grande taille de tableau d'octets autorisée par le runtime.
        const int MaxArrayLength = 0x7FFFFFC7;

        byte[] _buffer;
        int _written;

        public ReusableBufferWriter(int capacity)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "The capacity must be at least 1.");
            }
            _buffer = new byte[capacity];
        }

        public int WrittenCount => _written;

        /// <summary>Octets écrits depuis le dernier Reset ; valable jusqu'à la prochaine écriture.</summary>
        public ReadOnlySpan<byte> WrittenSpan => new(_buffer, 0, _written);

        public void Reset() => _written = 0;

        public void Advance(int count)
        {
            if (count < 0 || count > _buffer.Length - _written)
            {
                throw new ArgumentOutOfRangeException(nameof(count), count, "Cannot advance past the end of the buffer.");
            }
            _written += count;
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            EnsureFree(sizeHint);
            return new Memory<byte>(_buffer, _written, _buffer.Length - _written);
        }

        public Span<byte> GetSpan(int sizeHint = 0)
        {
            EnsureFree(sizeHint);
            return new Span<byte>(_buffer, _written, _buffer.Length - _written);
        }

        void EnsureFree(int sizeHint)
        {
            if (sizeHint < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sizeHint), sizeHint, "The size hint cannot be negative.");
            }
            if (sizeHint == 0)
            {
                sizeHint = 1;
            }
            if (sizeHint <= _buffer.Length - _written)
            {
                return;
            }

            long needed = (long)_written + sizeHint;
            if (needed > MaxArrayLength)
            {
                throw new OutOfMemoryException("The message does not fit in a single buffer.");
            }
            // Doubling keeps the number of copies logarithmic in the final size.
            long doubled = Math.Min((long)_buffer.Length * 2, MaxArrayLength);
            Array.Resize(ref _buffer, (int)Math.Max(needed, doubled));
        }
    }
}
