/*
 * Checks CertificateHelper against certificates made on the fly. A self-signed RSA certificate
 * with a chosen common name is turned into PEM and compared with the host of a signaling-server
 * address. Text that is not a certificate is checked for how it is shown and judged.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BwSDKHelper.Certificates;
using EllaRel.ConfigPageLive;
using Xunit;

namespace BackEnd.Tests
{
	public class CertificateHelperTests
	{
		/// <summary>
		/// Valid from a day before now to a day after, so the certificate is current whenever the
		/// test runs; only the CN changes between calls.
		/// </summary>
		private static string SelfSignedPem(string commonName)
		{
			using var key = RSA.Create(2048);
			var request = new CertificateRequest("CN=" + commonName + ", O=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
			return PemCertificateConverter.ToPem(cert);
		}

		[Fact]
		public void CommonNameMismatchFollowsTheAddressHost()
		{
			string pem = SelfSignedPem("bws.local");

			// The comparison ignores case, so BWS.local matches CN bws.local, and a match gives a
			// null message.
			Assert.False(CertificateHelper.HasCommonNameMismatch(pem, "https://BWS.local:8443"));
			Assert.Null(CertificateHelper.GetCommonNameMismatchMessage(pem, "https://bws.local:8443"));

			Assert.True(CertificateHelper.HasCommonNameMismatch(pem, "https://127.0.0.1:8443"));
			Assert.Contains("\"bws.local\" does not match server hostname \"127.0.0.1\"", CertificateHelper.GetCommonNameMismatchMessage(pem, "https://127.0.0.1:8443"));

			// No scheme gives no host, which always counts as a mismatch.
			Assert.True(CertificateHelper.HasCommonNameMismatch(pem, "bws.local:8443"));
			// No pending certificate: nothing to warn about.
			Assert.False(CertificateHelper.HasCommonNameMismatch(null, "https://bws.local:8443"));
		}

		[Fact]
		public void UnreadablePemIsShownRawAndCountsAsMismatch()
		{
			// Unparseable text is returned unchanged for display, and the mismatch check on it
			// reports true rather than throwing.
			Assert.Equal("not a pem", CertificateHelper.GetDisplayInfo("not a pem"));
			Assert.True(CertificateHelper.HasCommonNameMismatch("not a pem", "https://bws.local:8443"));
			Assert.Contains("Subject: CN=bws.local, O=Test", CertificateHelper.GetDisplayInfo(SelfSignedPem("bws.local")));
		}
	}
}
