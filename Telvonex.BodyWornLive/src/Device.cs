/*
 * Defines the identity that every device shares, a system id and a serial, and BodyWornCamera adds
 * the wearer's id and name. Both constructors throw ArgumentNullException for any null argument,
 * so every property of a constructed device is non-null, though empty strings are accepted.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public abstract class Device
    {
        public string SystemId { get; }
        public string Serial { get; }

        protected Device(string systemId, string serial)
        {
            if (systemId == null)
                throw new ArgumentNullException(nameof(systemId));

            if (serial == null)
                throw new ArgumentNullException(nameof(serial));

            SystemId = systemId;
            Serial = serial;
        }
    }

    public class BodyWornCamera : Device
    {
        public string WearerId { get; }
        public string WearerName { get; }
        
        /// <summary>
        /// The base constructor runs first, so a null systemId or serial is reported before any
        /// wearer argument is checked.
        /// </summary>
        public BodyWornCamera(string systemId, string serial, string wearerId, string wearerName) : base(systemId, serial)
        {
            if (wearerId == null)
                throw new ArgumentNullException(nameof(wearerId));

            if (wearerName == null)
                throw new ArgumentNullException(nameof(wearerName));

            WearerId = wearerId;
            WearerName = wearerName;
        }
    }
}
