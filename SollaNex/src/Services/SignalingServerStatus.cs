/*
 * Values are set explicitly, so reordering members does not change their integer values.
 */
namespace SollaNex.Services
{
    /// <summary>
    /// Reports the state of the plugin's connection to the signaling server.
    /// </summary>
    public enum SignalingServerStatus
    {
        Connecting = 0,
        Connected = 1,
        Reconnecting = 2
    }
}
