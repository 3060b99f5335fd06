/*
 * Models events reported for a device: stream active, stream available, stream unavailable and
 * position updates. Each derives from LiveEvent, which requires a non-null device and records the
 * event time as given. The TryDeviceAsBodyWornCamera extension lets a handler check in one step
 * whether the event's device is a body-worn camera and get it typed as one.
 */
using System;

namespace Telvonex.BodyWornLive
{
    public abstract class LiveEvent
    {
        public Device Device { get; }
        public DateTime Time { get; }

        /// <summary>
        /// Time is stored with no conversion, so its DateTimeKind is whatever the caller passed.
        /// </summary>
        protected internal LiveEvent(Device device, DateTime time)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            Device = device;
            Time = time;
        }
    }

    public static class LiveEventExtensions
    {
        public static bool TryDeviceAsBodyWornCamera(this LiveEvent liveEvent, out BodyWornCamera bodyWornCamera)
        {
            if (liveEvent == null)
                throw new ArgumentNullException(nameof(liveEvent));

            // The as cast yields null for any other Device subclass, so the method returns false
            // and the out value is null.
            bodyWornCamera = liveEvent.Device as BodyWornCamera;
            return bodyWornCamera != null;
        }
    }

    public class StreamActiveEvent : LiveEvent
    {
        public string SessionId { get; }
        public string TriggerType { get; }

        public StreamActiveEvent(Device device, DateTime time, string sessionId, string triggerType) : base(device, time)
        {
            if (sessionId == null)
                throw new ArgumentNullException(nameof(sessionId));

            if (triggerType == null)
                throw new ArgumentNullException(nameof(triggerType));

            SessionId = sessionId;
            TriggerType = triggerType;
        }
    }

    public sealed class StreamAvailableEvent : LiveEvent
    {
        public StreamAvailableEvent(Device device, DateTime time) : base(device, time)
        {

        }
    }

    public class StreamUnavailableEvent : LiveEvent
    {
        public StreamUnavailableEvent(Device device, DateTime time) : base(device, time)
        {

        }
    }

    public class PositionEvent : LiveEvent
    {
        public double Latitude { get; }
        public double Longitude { get; }
        public double Eph { get; }

        /// <summary>
        /// No range checks are applied to the coordinates or to Eph, so any double, including NaN,
        /// is accepted.
        /// </summary>
        public PositionEvent(Device device, DateTime time, double latitude, double longitude, double eph) : base(device, time)
        {
            Latitude = latitude;
            Longitude = longitude;
            Eph = eph;
        }
    }
}
