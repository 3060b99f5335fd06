using System;

namespace SollaNex.Services.Models
{
    /// <summary>
    /// Parsed view of a video-unit username. The user login is
    /// <c>{SystemId},{WearerId},{WearerName}</c>, optionally with a
    /// <c>,toBeConfigured</c> suffix on the pending (next-sync) value.
    /// This is the single identity model used by enrollment, lookup and configuration.
    /// </summary>
    public class UnitUser
    {
        /// <summary>
        /// Appended after the wearer name; Parse removes it before splitting, so pending and
        /// configured usernames give the same identity.
        /// </summary>
        internal const string PendingSuffix = ",toBeConfigured";

        private const char Separator = ',';

        public UnitUser(string systemId, string wearerId, string wearerName)
        {
            SystemId = systemId ?? throw new ArgumentNullException(nameof(systemId));
            WearerId = wearerId ?? throw new ArgumentNullException(nameof(wearerId));
            // A null wearer name becomes empty, giving a configured username such as "S1,W7,".
            WearerName = wearerName ?? string.Empty;

            // Built from the raw arguments, so the wearer name never affects identity; e.g.
            // "S1","W7","Ann" gives key "S1,W7".
            EnrollmentKey = $"{systemId}{Separator}{wearerId}";
            UserNameConfigured = $"{systemId}{Separator}{wearerId}{Separator}{WearerName}";
        }

        /// <summary>The unit's SystemId - the first segment of the username.</summary>
        public string SystemId { get; }

        /// <summary>WearerId - separates same-model units so the identity is unique.</summary>
        public string WearerId { get; }

        public string WearerName { get; }

        /// <summary>Stable identity shared by the enroller, lookup and bookmark service.</summary>
        public string EnrollmentKey { get; }

        /// <summary>Current username value (saved at next sync).</summary>
        public string UserNamePending => UserNameConfigured + PendingSuffix;

        /// <summary>Current username value.</summary>
        public string UserNameConfigured { get; }

        /// <summary>Parses a username, or returns null if it is not a unit username.</summary>
        public static UnitUser Parse(string username)
        {
            // Null or empty gives null, and so does a value with no comma.
            if (string.IsNullOrEmpty(username))
                return null;

            var value = StripPendingSuffix(username);
            var first = value.IndexOf(Separator);
            if (first < 0)
                return null;

            // With only one comma everything after it is the WearerId; with two or more,
            // everything after the second comma is the WearerName, e.g. "S1,W7,Ann,B" gives name
            // "Ann,B".
            var second = value.IndexOf(Separator, first + 1);
            if (second < 0)
                return new UnitUser(value.Substring(0, first), value.Substring(first + 1), string.Empty);

            return new UnitUser(
                value.Substring(0, first),
                value.Substring(first + 1, second - first - 1),
                value.Substring(second + 1));
        }

        /// <summary>True if the username carries the pending-update marker.</summary>
        public static bool HasPendingSuffix(string username) =>
            !string.IsNullOrEmpty(username) &&
            username.EndsWith(PendingSuffix, StringComparison.OrdinalIgnoreCase);

        /// <summary>Removes the pending-update marker, if present.</summary>
        public static string StripPendingSuffix(string username) =>
            string.IsNullOrEmpty(username)
                ? string.Empty
                : HasPendingSuffix(username)
                    ? username.Substring(0, username.Length - PendingSuffix.Length)
                    : username;

        public override string ToString() => EnrollmentKey;
    }
}
