/*
 * Builds the request used to add an RTSP stream as a video unit. BuildStreamUri forms an rtsp URI
 * from a fixed address, port 8554 and the escaped system and wearer ids. CreateAddVideoUnitInfo
 * then takes the registered product for the configured manufacturer and product type. It pairs
 * that product with an endpoint on the same fixed address, uses a port derived from the enrollment
 * key, sets the credentials and fills the product's special features.
 */
using Telvonex.LoggerRegistryConfig;
using SollaNex.Services.Models;
using Genetec.Sdk;
using Genetec.Sdk.Entities.Video;
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SollaNex.Services.Enrollment;

public class EnrollmentRequestBuilder
{
    private const string RtspScheme = "rtsp";
    private const int RtspServerPort = 8554;
    private const string HardCodedRtspAddress = "127.0.0.1";
    private const string ManufacturerName = "Generic Stream";
    private const string ProductTypeName = "RTSP";
    private const string StreamUriFeature = "StreamUri";
    private const string DefaultPassword = "password";

    private readonly IEngine engine;

    public EnrollmentRequestBuilder(IEngine engine)
    {
        this.engine = engine;
    }

    /// <summary>
    /// Maps a key deterministically to a port in 1024..65534. The first four SHA-256 bytes form a
    /// big-endian int, the sign bit is masked off, and the result is reduced modulo 64511. For
    /// example, bytes 80 00 00 05 give 0x80000005, which masks to 5, so the port is 5 + 1024 =
    /// 1029.
    /// </summary>
    public static int GenerateUniquePort(string enrollmentKey)
    {
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(enrollmentKey));
        }

        int combined = ((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]) & 0x7FFFFFFF;
        return (combined % 64511) + 1024;
    }

    /// <summary>
    /// Escaping keeps slashes or spaces in the ids from adding path segments; for example, an id
    /// "a/b" becomes "a%2Fb".
    /// </summary>
    public string BuildStreamUri(string systemId, string wearerId)
    {
        return $"{RtspScheme}://{HardCodedRtspAddress}:{RtspServerPort}/" +
               $"{Uri.EscapeDataString(systemId)}/" +
               $"{Uri.EscapeDataString(wearerId)}";
    }

    /// <summary>
    /// Returns null when the product is not registered, the address does not parse or a special
    /// feature the product requires has no value; callers must check for null.
    /// </summary>
    public AddVideoUnitInfo CreateAddVideoUnitInfo(UnitUser unitUser, string unitStreamUri, string displayName)
    {
        string enrollmentKey = unitUser.EnrollmentKey;
        // Only the first product of the manufacturer whose type matches is used.
        var product     = engine.VideoUnitManager.FindProductsByManufacturer(ManufacturerName)
                              .FirstOrDefault(x => x.ProductType == ProductTypeName);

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

        // The same key always gives the same port, so a unit re-created for a key gets the same
        // endpoint.
        int port        = GenerateUniquePort(enrollmentKey);
        var endpoint    = new IPEndPoint(address, port);

        var addInfo = new AddVideoUnitInfo(product, endpoint, false)
        {
            UserName = unitUser.UserNamePending,
            Password = CreateSecureString(DefaultPassword)
        };

        // Only StreamUri is filled here. Any other feature the product lists, or StreamUri with an
        // empty URI, makes the method return null unless the info already holds a value for it.
        foreach (var specialFeature in product.ProductCapability.SpecialFeatures)
        {
            if (specialFeature == StreamUriFeature && !string.IsNullOrEmpty(unitStreamUri))
            {
                Log.Debug($"[{displayName}] Add camera with Url {unitStreamUri} enrollmentKey {enrollmentKey} port {port}");
                addInfo.SpecialFeatures[specialFeature] = unitStreamUri;
            }
            else if (!addInfo.SpecialFeatures.ContainsKey(specialFeature))
            {
                Log.Debug($"[{displayName}] Missing required special feature value for: {specialFeature} enrollmentKey {enrollmentKey}");
                return null;
            }
        }

        return addInfo;
    }

    private static SecureString CreateSecureString(string str)
    {
        var secureString = new SecureString();
        if (!string.IsNullOrEmpty(str))
        {
            str.ToCharArray().ToList().ForEach(secureString.AppendChar);
        }

        return secureString;
    }

    private bool TryGetUnitAddress(out IPAddress address)
    {
        return IPAddress.TryParse(HardCodedRtspAddress, out address);
    }
}
