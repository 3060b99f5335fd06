/*
 * Audio codecs: None, Opus or Aac; None is the zero default.
 */
namespace Telvonex.BodyWornLive
{
    public enum AudioCodec
    {
        None,
        Opus,
        Aac,
    }
}
