/*
 * Represents which audio codec, if any, a caller asks to receive. The choice is fixed at creation
 * through the shared None instance or the WithOpus and WithAac factories, since the constructor is
 * private. ToString turns the choice into a readable sentence. ToSelfHostedAudioRxMap turns it
 * into a one-entry property map keyed "codec", or returns null when no audio is wanted.
 */
using System;
using System.Collections.Generic;

namespace Telvonex.BodyWornLive
{
    public class AudioOptions
    {
        private readonly AudioCodec _receiveCodec;

        private AudioOptions(AudioCodec receiveCodec)
        {
            _receiveCodec = receiveCodec;
        }

        /// <summary>
        /// Created once and shared, so every read returns the same instance, while WithOpus and
        /// WithAac build a new object on each call.
        /// </summary>
        public static AudioOptions None { get; } = new AudioOptions(AudioCodec.None);

        public static AudioOptions WithOpus()
        {
            return new AudioOptions(AudioCodec.Opus);
        }

        public static AudioOptions WithAac()
        {
            return new AudioOptions(AudioCodec.Aac);
        }

        public override string ToString()
        {
            switch (_receiveCodec)
            {
                case AudioCodec.None:
                    return "No audio requested";
                case AudioCodec.Opus:
                    return "Opus audio requested";
                case AudioCodec.Aac:
                    return "AAC audio requested";
                // Reached only when the stored codec matches none of the three listed cases.
                default:
                    throw new InvalidOperationException("Unknown audio codec option");
            }
        }

        internal Dictionary<string, object> ToSelfHostedAudioRxMap()
        {
            switch (_receiveCodec)
            {
                case AudioCodec.Opus:
                    return GetPropertyMap("opus");
                case AudioCodec.Aac:
                    return GetPropertyMap("aac");
                // None and any unlisted value yield null rather than an empty map, so callers must
                // treat null as meaning no audio entry.
                default:
                    return null;
            }
        }

        private static Dictionary<string, object> GetPropertyMap(string codecName)
        {
            return new Dictionary<string, object>
            {
                ["codec"] = codecName
            };
        }
    }
}
