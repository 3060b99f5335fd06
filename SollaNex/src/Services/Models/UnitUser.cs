/*
 * Splits a comma-separated unit username into system id, wearer id and wearer name, and rebuilds
 * from those parts the enrollment key and the two username forms. Parse strips a trailing
 * ",toBeConfigured" (matched ignoring case) before splitting, so the pending and configured forms
 * of a username yield the same key. The key holds only the first two fields, so a different wearer
 * name does not change the identity used for lookup and port derivation.
 */
using System;

namespace SollaNex.Services.Models
{
	/// <summary>
	/// Parsed representation of a Device username containing the enrollment information
	/// for the VideoUnit.
	/// </summary>
	/// <remarks>
	/// Usernames pushed when a scenario is loaded carry the <see cref="PendingSuffix"/>
	/// suffix; <see cref="Parse"/> accepts them with or without it.
	/// </remarks>
	public class UnitUser
	{
		/// <summary>
		/// Suffix the configuration application appends to every username
		/// it pushes when a scenario is loaded
		/// </summary>
		internal const string PendingSuffix = ",toBeConfigured";

		private const char Separator = ',';

		public UnitUser(string systemId, string wearerId, string wearerName)
		{
			this.SystemId = systemId ?? throw new ArgumentNullException(nameof(systemId));
			this.WearerId = wearerId ?? throw new ArgumentNullException(nameof(wearerId));
			// A null name becomes empty, so the configured form ends with a comma:
			// ("S1","W7",null) gives "S1,W7,".
			this.WearerName = wearerName ?? string.Empty;

			// For ("S1","W7","Ann") the key is "S1,W7" and the configured username is "S1,W7,Ann".
			this.EnrollmentKey = $"{systemId}{Separator}{wearerId}";
			this.UserNameConfigured = $"{systemId}{Separator}{wearerId}{Separator}{this.WearerName}";
		}

		public string SystemId { get; }
		public string WearerId { get; }
		public string WearerName { get; }

		/// <summary>
		/// Key we persist, lookup in entity config and compare.
		/// </summary>
		public string EnrollmentKey { get; }

		/// <summary>
		/// Username as pushed by the configuration application during a scenario
		/// load: "&lt;systemId&gt;,&lt;wearerId&gt;,&lt;wearerName&gt;,toBeConfigured".
		/// </summary>
		public string UserNamePending => UserNameConfigured + PendingSuffix;

		/// <summary>
		/// Username with the suffix stripped: "&lt;systemId&gt;,&lt;wearerId&gt;,&lt;wearerName&gt;".
		/// </summary>
		public string UserNameConfigured { get; }

		/// <summary>
		/// Parse a Username. Accepts all three forms:
		/// - "&lt;systemId&gt;,&lt;wearerId&gt;,&lt;wearerName&gt;" — clean
		/// - "&lt;systemId&gt;,&lt;wearerId&gt;,&lt;wearerName&gt;,toBeConfigured" — pending
		/// - "&lt;systemId&gt;,&lt;wearerId&gt;" — short (wearer name optional)
		/// </summary>
		public static UnitUser Parse(string username)
		{
			if (string.IsNullOrEmpty(username))
			{
				return null;
			}

			string stripped = StripPendingSuffix(username);
			// A username without any comma, such as "admin", is not a unit username, so Parse
			// returns null.
			int first = stripped.IndexOf(Separator);
			if (first < 0)
			{
				return null;
			}

			// The search starts after the first comma, so "S1,W7" finds no second separator and
			// takes the short-form branch.
			int second = stripped.IndexOf(Separator, first + 1);
			if (second < 0)
			{
				// Short form: "<systemId>,<wearerId>" - the wearer name is empty.
				string shortSystemId = stripped.Substring(0, first);
				string shortWearerId = stripped.Substring(first + 1);
				return new UnitUser(shortSystemId, shortWearerId, string.Empty);
			}

			// Empty fields are accepted because the constructor rejects only null: ",W7,Ann" gives
			// an empty system id.
			string systemId = stripped.Substring(0, first);
			string wearerId = stripped.Substring(first + 1, second - first - 1);
			// Everything after the second comma is the name, so commas inside it are kept:
			// "S1,W7,Doe, Ann" gives the name "Doe, Ann".
			string wearerName = stripped.Substring(second + 1);
			return new UnitUser(systemId, wearerId, wearerName);
		}

		/// <summary>
		/// True when <paramref name="username"/> carries the
		/// <see cref="PendingSuffix"/> the configuration application appends on
		/// scenario-load pushes.
		/// </summary>
		public static bool HasPendingSuffix(string username)
		{
			return !string.IsNullOrEmpty(username)
				&& username.EndsWith(PendingSuffix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Strips <see cref="PendingSuffix"/> if present; returns the input
		/// unchanged otherwise. Null or empty input returns an empty string.
		/// </summary>
		public static string StripPendingSuffix(string username)
		{
			if (string.IsNullOrEmpty(username))
			{
				return string.Empty;
			}

			if (!HasPendingSuffix(username))
			{
				return username;
			}

			// Removing by length works because the suffix check ignores only case, and a match has
			// the same length whatever its case.
			return username.Substring(0, username.Length - PendingSuffix.Length);
		}

		/// <summary>
		/// String representation suitable for logging.
		/// </summary>
		public override string ToString() => this.EnrollmentKey;
	}
}
