using System;
using System.Runtime.InteropServices;
using System.Security;
using Genetec.Sdk.Entities;

namespace BwSDKHelper.Config;

/// <summary>
/// Helper methods for managing the signaling server password in a role's
/// restricted configuration.
/// </summary>
public static class BwLiveRestrictedConfiguration
{
    /// <summary>
    /// The restricted configuration key used to store the signaling server password.
    /// </summary>
    private const string SignalingServerPasswordKey = "SignalingServerPassword";

    /// <summary>
    /// Reads the signaling server password from the given Role's
    /// restricted configuration. Returns null when the key has not
    /// yet been set.
    /// </summary>
    public static string ReadPassword(Role role)
    {
        // A missing role or restricted configuration reads the same as a password never set.
        if (role?.RestrictedConfiguration == null)
        {
            return null;
        }

        if (role.RestrictedConfiguration.TryGetPrivateValue(SignalingServerPasswordKey, out SecureString secureString))
        {
            // The password leaves the SecureString here and stays in managed memory as a plain
            // string afterwards.
            return ConvertSecureStringToString(secureString);
        }
        return null;
    }

    /// <summary>
    /// Writes the signaling server password to the given Role's
    /// restricted configuration.
    /// </summary>
    /// <param name="role">The Security Center Role entity.</param>
    /// <param name="password">The credential to store securely.</param>
    public static void WritePassword(Role role, SecureString password)
    {
        if (role == null)
        {
            throw new ArgumentNullException(nameof(role));
        }

        // Throws NullReferenceException instead of ArgumentNullException if
        // RestrictedConfiguration is null.
        role.RestrictedConfiguration.SetPrivateValue(SignalingServerPasswordKey, password);
    }

    /// <summary>
    /// Creates a <see cref="RestrictedConfigurationValueChanged"/> notification
    /// for the signaling server password key.
    /// </summary>
    public static RestrictedConfigurationValueChanged CreatePasswordChangedNotification()
    {
        return new RestrictedConfigurationValueChanged(SignalingServerPasswordKey);
    }

    /// <summary>
    /// Returns true if the given <see cref="RestrictedConfigurationValueChanged"/>
    /// was raised for the signaling server password key.
    /// </summary>
    public static bool IsPasswordChangeNotification(RestrictedConfigurationValueChanged request)
    {
        // Exact, case-sensitive comparison with the stored key.
        return request != null && request.Key == SignalingServerPasswordKey;
    }

    internal static string ConvertSecureStringToString(SecureString secureString)
    {
        IntPtr ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            return Marshal.PtrToStringUni(ptr);
        }
        finally
        {
            // Runs even when the allocation failed, with ptr still IntPtr.Zero; the buffer is
            // zeroed before being freed so the plain text does not stay in unmanaged memory.
            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
        }
    }
}
