/*
 * Reads, writes and compares a stream's connection transport through reflection on an inner object
 * held in a non-public field. GetBoStreamConfiguredConnectionProperty locates that object and its
 * public ConfiguredConnection property. TryGetConfiguredConnection reads the property for logging,
 * TrySetRtspOverTcp writes RTSP over TCP and then changes the stream description, and
 * ConfiguredConnectionEquals compares reflected values. The read and write paths return null or
 * record an error instead of throwing.
 */
using System;
using System.Reflection;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SollaNex.Services.Configuration.Streams
{
    /// <summary>
    /// Configures a stream's connection type to RTSP-over-TCP via reflection.
    /// </summary>
    internal static class AudioStreamConfigurator
    {
        // Reflection target for the audio stream's RTSP/UDP vs RTSP/TCP transport flag.
        private const string BoStreamInterfaceName = "IBOStream";
        private const string ConfiguredConnectionProperty = "ConfiguredConnection";

        /// <summary>
        /// Reads the stream's ConfiguredConnection via reflection, or null if not exposed.
        /// </summary>
        public static object TryGetConfiguredConnection(Genetec.Sdk.Entities.Stream stream)
        {
            try
            {
                PropertyInfo property =
                    GetBoStreamConfiguredConnectionProperty(stream, out object boStream);
                // Returns null when the field, the object or the property is missing. Any
                // reflection exception also becomes null, so the two cases look the same to
                // callers.
                return property?.GetValue(boStream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Whether two reflected ConfiguredConnection values denote the same mode
        /// (uses enum numeric value so differing underlying enum types still match).
        /// </summary>
        public static bool ConfiguredConnectionEquals(object actual, object expected)
        {
            // Two nulls also compare false, so a missing value never counts as a match.
            if (actual == null || expected == null)
            {
                return false;
            }
            if (actual.Equals(expected))
            {
                return true;
            }
            // Example: two values of different enum types that both hold 2 fail Equals but convert
            // to the same Int64 and match. A non-enum pair that fails Equals does not match.
            return actual.GetType().IsEnum &&
                   expected.GetType().IsEnum &&
                   Convert.ToInt64(actual) == Convert.ToInt64(expected);
        }

        /// <summary>
        /// Sets the stream's ConfiguredConnection to RTSP-over-TCP via reflection.
        /// Logs-and-swallows (does not throw) on failure.
        /// </summary>
        /// <param name="stream">The audio stream to configure.</param>
        /// <param name="enrollmentKey">The unit's enrollment key.</param>
        /// <param name="displayName">Tracker context.</param>
        public static void TrySetRtspOverTcp(
            Genetec.Sdk.Entities.Stream stream,
            string enrollmentKey,
            string displayName)
        {
            try
            {
                PropertyInfo configuredConnectionProperty =
                    GetBoStreamConfiguredConnectionProperty(stream, out object boStream);
                // A missing field, a missing property or a read-only property all end here with no
                // write and no description change.
                if (configuredConnectionProperty == null || !configuredConnectionProperty.CanWrite)
                {
                    Tracker.Instance.TrackError(
                        "Audio RTSP Over TCP Not Settable",
                        null,
                        "{0} not settable via reflection on stream '{1}'",
                        ConfiguredConnectionProperty,
                        stream.Name);
                    return;
                }

                // Boxed as the public StreamConnectionType. If the reflected property has an
                // incompatible type, SetValue throws ArgumentException and the catch below records
                // it.
                configuredConnectionProperty.SetValue(boStream, StreamConnectionType.RtspStreamOverTcp);
                // The description is changed only after the transport write succeeds.
                MarkStreamDirty(stream);
                Log.Debug(
                    $"[{displayName}] Set RtspStreamOverTcp (reflection) on " +
                    $"'{stream.Name}' (audio) for '{enrollmentKey}'.");
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackError(
                    "Audio RTSP Over TCP Set Failed",
                    ex,
                    "Stream '{0}'",
                    stream.Name);
            }
        }

        /// <summary>
        /// Applies a distinct static content value to the stream Description so the stream is fingerprinted as changed.
        /// </summary>
        private static void MarkStreamDirty(Genetec.Sdk.Entities.Stream stream)
        {
            // The round-trip 'o' format includes sub-second digits, so calls a moment apart still
            // write different text.
            stream.Description = $"Configured {DateTime.UtcNow:o}";
        }

        /// <summary>
        /// Resolves the audio stream's private IBOStream instance and the
        /// ConfiguredConnection property on it.
        /// </summary>
        private static PropertyInfo GetBoStreamConfiguredConnectionProperty(
            Genetec.Sdk.Entities.Stream stream,
            out object boStream)
        {
            boStream = null;

            const BindingFlags privateInstance = BindingFlags.Instance | BindingFlags.NonPublic;

            FieldInfo boStreamField = null;
            Type type = stream.GetType();
            // GetFields with NonPublic omits private fields declared on base classes, so each base
            // type is searched in turn. The first match, most-derived type first, wins.
            while (type != null && boStreamField == null)
            {
                foreach (FieldInfo field in type.GetFields(privateInstance))
                {
                    // GetInterface matches by interface name, so a field typed as the interface
                    // itself or as any type implementing it is accepted.
                    if (field.FieldType.GetInterface(BoStreamInterfaceName) != null ||
                        field.FieldType.Name == BoStreamInterfaceName)
                    {
                        boStreamField = field;
                        break;
                    }
                }

                type = type.BaseType;
            }

            if (boStreamField == null)
            {
                return null;
            }

            boStream = boStreamField.GetValue(stream);
            if (boStream == null)
            {
                return null;
            }

            // Looked up on the runtime type of the inner object, not on the field's declared type,
            // and only a public instance property is found.
            return boStream.GetType().GetProperty(
                ConfiguredConnectionProperty,
                BindingFlags.Instance | BindingFlags.Public);
        }
    }
}
