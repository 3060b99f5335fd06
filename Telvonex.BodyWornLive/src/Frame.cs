/*
 * Holds one piece of media data with its key and timestamp. Only the data array is null-checked,
 * and frames can be created only inside this assembly.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public sealed class Frame
    {
        public MediaKey Key { get; }
        public ulong Timestamp { get; }
        public byte[] Data { get; }

        internal Frame(MediaKey key, ulong timestamp, byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            Key = key;
            Timestamp = timestamp;
            Data = data;
        }
    }
}
