using System.IO;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Settings of an events connection: where the connector's diagnostics go and what is called
    /// when the connection is (re)established or lost.
    /// </summary>
    public class EventsOptions
    {
        public Stream DebugOutput { get; set; }

        public System.Action OnEventsConnected { get; set; }

        public System.Action OnEventsReconnecting { get; set; }
    }
}
