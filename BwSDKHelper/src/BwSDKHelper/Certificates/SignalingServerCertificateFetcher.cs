/*
 * Connects to a signaling server over TLS, captures the certificate it presents during the
 * handshake and returns it as PEM, and also offers checks on PEM certificates.
 * VerifyCertificateMatch fetches the live certificate and compares its thumbprint with a stored
 * PEM, IsMachineTrusted builds a chain for a PEM certificate, and GetCertificateSummary formats
 * its fields. Each of them parses PEM through PemCertificateConverter.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BwSDKHelper.Certificates;

public static class SignalingServerCertificateFetcher
{
    public static string FetchPem(string signalingServerAddress)
    {
        if (!Uri.TryCreate(signalingServerAddress, UriKind.Absolute, out var uri))
        {
            throw new ArgumentException("Invalid signaling server address: " + signalingServerAddress);
        }

        // This sets a process-wide static value, so it also affects other
        // ServicePointManager-based connections in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        string host = uri.Host;
        int port = uri.IsDefaultPort ? 443 : uri.Port;

        X509Certificate2 serverCert = null;

        using (var tcpClient = new TcpClient())
        {
            tcpClient.Connect(host, port);

            // The callback runs during AuthenticateAsClient and copies the presented certificate
            // into serverCert, which is read after the using block has disposed the stream.
            using var sslStream = new SslStream(tcpClient.GetStream(), false,
                (sender, cert, chain, errors) =>
                {
                    if (cert != null)
                    {
                        serverCert = new X509Certificate2(cert);
                    }

                    return true;
                });

            // Handshake
            sslStream.AuthenticateAsClient(host, null, SslProtocols.Tls12 | SslProtocols.Tls13, false);
        }

        if (serverCert == null)
        {
            throw new InvalidOperationException("No certificate was presented by the signaling server.");
        }

        return PemCertificateConverter.ToPem(serverCert);
    }

    public static bool VerifyCertificateMatch(string signalingServerAddress, string trustedPem, out string currentPem)
    {
        currentPem = FetchPem(signalingServerAddress);
        var expectedThumbprint = GetThumbprint(trustedPem);
        var currentThumbprint = GetThumbprint(currentPem);
        // Thumbprints are hex strings, so case is ignored; currentPem is set even when the
        // thumbprints differ.
        return string.Equals(expectedThumbprint, currentThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMachineTrusted(string pem)
    {
        using var cert = PemCertificateConverter.FromPem(pem);
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        return chain.Build(cert);
    }
    
    public static string GetCertificateSummary(string pem)
    {
        using var cert = PemCertificateConverter.FromPem(pem);
        var info = new StringBuilder();
        info.AppendLine($"Subject: {cert.Subject}");
        info.AppendLine($"Issuer: {cert.Issuer}");
        info.AppendLine($"Valid from: {cert.NotBefore:yyyy-MM-dd} to {cert.NotAfter:yyyy-MM-dd}");
        info.AppendLine($"Thumbprint: {cert.Thumbprint}");
        info.AppendLine($"Serial: {cert.SerialNumber}");
        return info.ToString();
    }

    private static string GetThumbprint(string pem)
    {
        using var cert = PemCertificateConverter.FromPem(pem);
        return cert.Thumbprint;
    }
}
