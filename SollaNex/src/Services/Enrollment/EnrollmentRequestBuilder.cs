using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Video;

using Telvonex.LoggerRegistryConfig;

using SollaNex.Services.Models;

namespace SollaNex.Services.Enrollment
{
	/// <summary>
	/// Builds the RTSP stream URI and device enrollment request (<see cref="AddVideoUnitInfo"/>) for a unit user.
	/// </summary>
	public class EnrollmentRequestBuilder
	{
		internal const string UnitAddress = "127.0.0.1";

		private const string RtspScheme = "rtsp";
		private const int RtspServerPort = 8554;

		// RTSP device product type and key.
		private const string ManufacturerName = "Generic Stream";
		private const string ProductTypeName = "RTSP";
		private const string StreamUriFeature = "StreamUri";

		private const string DefaultPassword = "password";

		private readonly IEngine engine;

		public EnrollmentRequestBuilder(IEngine engine)
		{
			this.engine = engine;
		}

		public string BuildStreamUri(string systemId, string wearerId)
			=> $"{RtspScheme}://{UnitAddress}:{RtspServerPort}/" + $"{Uri.EscapeDataString(systemId)}/{Uri.EscapeDataString(wearerId)}";

		/// <summary>
		/// Builds <see cref="AddVideoUnitInfo"/> for a new enrollment: RTSP product,
		/// <c>StreamUri</c> special feature, one password per unit.
		/// </summary>
		public AddVideoUnitInfo CreateAddVideoUnitInfo(UnitUser unitUser, string unitStreamUri, string displayName)
		{
			// Find RTSP video unit product
			var product = this.engine.VideoUnitManager
				.FindProductsByManufacturer(ManufacturerName)
				.FirstOrDefault(x =>x.ProductType == ProductTypeName);

			if (product == null)
			{
				Log.Debug($"[{displayName}] No {ProductTypeName} product found for manufacturer {ManufacturerName}.");
				return null;
			}

			if (!TryGetUnitAddress(out var address))
			{
				Log.Debug($"[{displayName}] Invalid RtspServerAddress address.");
				return null;
			}

			// All units share the loopback address, so the port is what tells them apart; the same
			// key always gives the same port, but two different keys can collide.
			int unitPort = GenerateUniquePort(unitUser.EnrollmentKey);

			var unitEndPoint = new IPEndPoint(address, unitPort);

			var unitInfo = new AddVideoUnitInfo(product, unitEndPoint, false)
			{
				// Pending form on purpose; UnitUser.Parse accepts it with or without the suffix.
				UserName = unitUser.UserNamePending,
				Password = CreateSecureString(DefaultPassword)
			};

			// Populate special features.
			foreach (var featureName in product.ProductCapability.SpecialFeatures)
			{
				// Only StreamUri is filled, and only when a URI was supplied; an empty URI falls
				// through to the check below.
				if (featureName == StreamUriFeature && !string.IsNullOrEmpty(unitStreamUri))
				{
					Log.Debug($"[{displayName}] Add camera with Url {unitStreamUri} enrollmentKey {unitUser.EnrollmentKey} " +
						$"port {unitPort}");
					unitInfo.SpecialFeatures[featureName] = unitStreamUri;
					continue;
				}

				// Any other feature the product lists must already have a value, and since none is
				// set here, such a product makes the request null.
				if (!unitInfo.SpecialFeatures.ContainsKey(featureName))
				{
					Log.Debug($"[{displayName}] Missing required special feature value for: " +
						$"{featureName} enrollmentKey {unitUser.EnrollmentKey}");
					return null;
				}
			}

			return unitInfo;
		}

		/// <summary>
		/// Stable port in 1024-65534 derived from the enrollment key.
		/// </summary>
		public static int GenerateUniquePort(string enrollmentKey)
		{
			byte[] hash;
			using (var sha = SHA256.Create())
			{
				hash = sha.ComputeHash(Encoding.UTF8.GetBytes(enrollmentKey));
			}

			// The first four hash bytes form a big-endian integer, and the mask clears the sign
			// bit so the value is never negative.
			int value = ((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]) & int.MaxValue;
			// The remainder lies in 0 to 64510, giving 1024 to 65534: a value of 64511 maps to
			// 1024, and 64510 maps to 65534.
			return (value % 64511) + 1024;
		}

		private static SecureString CreateSecureString(string str)
		{
			var secureString = new SecureString();

			if (!string.IsNullOrEmpty(str))
			{
				// Each character is appended in turn, so the SecureString holds the full password.
				str.ToCharArray().ToList().ForEach(c => secureString.AppendChar(c));
			}

			return secureString;
		}

		private bool TryGetUnitAddress(out IPAddress address) => IPAddress.TryParse(UnitAddress, out address);
	}
}
