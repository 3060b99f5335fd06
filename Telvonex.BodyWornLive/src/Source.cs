/*
 * Pairs a media key with an encoding name. It can be created only within this assembly, and only
 * the encoding is checked for null.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public sealed class Source
    {
        public MediaKey Key { get; }
        public string Encoding { get; }

        internal Source(MediaKey key, string encoding)
        {
            if (encoding == null)
                throw new ArgumentNullException(nameof(encoding));

            Key = key;
            Encoding = encoding;
        }
    }
}
