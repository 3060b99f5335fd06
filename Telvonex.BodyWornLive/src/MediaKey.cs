namespace Telvonex.BodyWornLive
{
    /// <summary>Media kind of a frame or source, as its key byte on the wire.</summary>
    public enum MediaKey : byte
    {
        Video = 0,
        Audio = 1,
    }
}
