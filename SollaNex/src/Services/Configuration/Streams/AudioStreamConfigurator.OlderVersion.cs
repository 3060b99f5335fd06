namespace SollaNex.Services.Configuration.Streams;

using System;
using System.Reflection;

using Genetec.Sdk;
using Genetec.Sdk.Entities;

using global::Telvonex.LoggerRegistryConfig;

/// <summary>
/// Handles setting the ConfiguredConnection property on audio streams via
/// reflection. The property lives on the nested IBOStream instance.
/// </summary>
internal static class AudioStreamConfigurator
{
    /// <summary>
    /// Matched by type name so the SDK's internal type need not be referenced at compile time.
    /// </summary>
    private const string BoStreamInterfaceName = "IBOStream";
    private const string ConfiguredConnectionProperty  = "ConfiguredConnection";

    /// <summary>
    /// Reads the ConfiguredConnection value from an audio stream via reflection.
    /// Returns null if the property is unavailable.
    /// </summary>
    public static object? TryGetConfiguredConnection(Stream stream)
    {
        // Any reflection failure yields null, which ConfiguredConnectionEquals treats as a
        // mismatch.
        try
        {
            var prop = GetBoStreamConfiguredConnectionProperty(stream, out var boStream);
            return prop?.GetValue(boStream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares an actual ConfiguredConnection value to an expected one.
    /// Handles both direct equality and numeric equality for enum types.
    /// </summary>
    public static bool ConfiguredConnectionEquals(object? actual, object expected)
    {
        // Null on either side is never equal, so an unreadable value always fails verification.
        if (actual == null || expected == null)
        {
            return false;
        }

        // Covers the case where both sides are the same type.
        if (actual.Equals(expected))
        {
            return true;
        }

        // Enum types loaded by reflection may not match the SDK assembly type exactly.
        return actual.GetType().IsEnum
            && expected.GetType().IsEnum
            && Convert.ToInt64(actual) == Convert.ToInt64(expected);
    }

    public static void TrySetRtspOverTcp(Stream stream, string enrollmentKey, string displayName)
    {
        try
        {
            // boStream is set only when a property can be found; it is null on every early return.
            var prop = GetBoStreamConfiguredConnectionProperty(stream, out var boStream);

            // A missing or read-only property is logged and skipped without throwing, so the
            // remaining streams are still handled.
            if (prop == null || !prop.CanWrite)
            {
                Log.Debug($"[" + displayName + "] SetRtspOverTcp (reflection): ConfiguredConnection not settable " +
                          $"on '{stream.Name}' for '{enrollmentKey}'.");
                return;
            }

            // Boxed as the SDK enum; if the internal property uses another enum type, SetValue
            // throws and the catch below logs it.
            object value = StreamConnectionType.RtspStreamOverTcp;
            prop.SetValue(boStream, value);
            // Description is written after the value so the stream entity is also marked as
            // changed.
            MarkStreamDirty(stream, displayName);
            Log.Debug("[" + displayName + $"] Set RtspStreamOverTcp (reflection) on '{stream.Name}' (audio) " +
                      $"for '{enrollmentKey}'.");
        }
        catch (Exception ex)
        {
            Log.Debug("[" + displayName + $"] SetRtspOverTcp (reflection) failed on '{stream.Name}' " +
                      $"for '{enrollmentKey}': {ex.Message}");
        }
    }

    private static void MarkStreamDirty(Stream stream, string name)
    {
        // The name parameter is not used.
        stream.Description = $"Configured {DateTime.UtcNow:s}Z";
    }

    /// <summary>
    /// Finds the nested IBOStream instance and its ConfiguredConnection property via reflection.
    /// Sets <paramref name="boStream"/> to the boStream object instance, or null if not found.
    /// </summary>
    private static PropertyInfo? GetBoStreamConfiguredConnectionProperty(Stream stream, out object? boStream)
    {
        boStream = null;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;

        // Walk the type hierarchy to find the field holding the IBOStream instance.
        FieldInfo? boStreamField = null;
        var         type         = stream.GetType();
        // Stops at the first match; the walk goes from the most derived type up to object.
        while (type != null && boStreamField == null)
        {
            foreach (var field in type.GetFields(flags))
            {
                var interfaces = field.FieldType.GetInterface(BoStreamInterfaceName);
                // Matches either a field whose type implements the interface or a field typed as
                // the interface itself.
                if (interfaces != null || field.FieldType.Name == BoStreamInterfaceName)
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

        // The field may exist but still hold null; in that case no property is returned.
        boStream = boStreamField.GetValue(stream);
        if (boStream == null)
        {
            return null;
        }

        // Only a public instance property on the runtime type of the nested object is found.
        return boStream.GetType()
                       .GetProperty(ConfiguredConnectionProperty,
                                    BindingFlags.Public | BindingFlags.Instance);
    }
}
