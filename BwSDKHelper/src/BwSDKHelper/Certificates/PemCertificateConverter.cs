/*
 * Converts between PEM text and X509Certificate2: FromPem strips the BEGIN/END CERTIFICATE markers
 * and decodes the remaining Base64 as DER, and ToPem exports the DER bytes and wraps them in those
 * same markers.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BwSDKHelper.Certificates;

public static class PemCertificateConverter
{
    private const string PemHeader = "-----BEGIN CERTIFICATE-----";
    private const string PemFooter = "-----END CERTIFICATE-----";

    public static X509Certificate2 FromPem(string pem)
    {
        var base64 = pem.Replace(PemHeader, string.Empty)
                        .Replace(PemFooter, string.Empty)
                        .Trim();
                    
        // Convert.FromBase64String skips the line breaks between Base64 lines, so only the markers
        // and outer whitespace need removing first.
        byte[] certBytes = Convert.FromBase64String(base64);
        return new X509Certificate2(certBytes);
    }

    public static string ToPem(X509Certificate2 cert)
    {
        byte[] der = cert.Export(X509ContentType.Cert);
        
        
        var builder = new StringBuilder();
        builder.AppendLine(PemHeader);
        builder.AppendLine(Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks));
        builder.AppendLine(PemFooter);
        return builder.ToString();
    }
}
