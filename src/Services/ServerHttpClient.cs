/*
 * Creates the HttpClient used for server calls. When trust data from a connection file is present,
 * certificate validation is replaced with a pin check. Create normalizes the configured address
 * and requires it to equal the stored HTTPS origin and a 64-hex-digit pin. It then installs a
 * callback that runs IsTrusted on each server certificate presented. Redirects are disabled on the
 * handler in every case.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Builds a named-server HttpClient whose trust policy pins the recorded server
    /// TLS certificate. This is intentionally separate from the desktop application
    /// HTTPS validator; a server is trusted only after the administrator imports its
    /// connection file.
    /// </summary>
    public static class ServerHttpClient
    {
        /// <summary>
        /// Hashes the DER SubjectPublicKeyInfo, so a certificate reissued with the same key keeps
        /// the same pin. The output is 64 uppercase hex characters.
        /// </summary>
        public static string PublicKeyHash(X509Certificate2 certificate)
            => Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

        public static HttpClient Create(ServerSettings settings)
        {
            if (!ServerEndpointPolicy.TryNormalize(settings.BaseUrl, out var origin, out var error))
                throw new InvalidOperationException(error);

            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            var trust = settings.Trust;
            // Without trust data the handler keeps its default certificate validation.
            if (trust is not null)
            {
                if (!string.Equals(origin, trust.Origin, StringComparison.OrdinalIgnoreCase) || new Uri(origin).Scheme != Uri.UriSchemeHttps ||
                    trust.PublicKeySha256.Length != 64 || !trust.PublicKeySha256.All(Uri.IsHexDigit))
                    throw new InvalidOperationException("Import the connection file for this server address before connecting.");
                // Captured so the callback compares against the values already checked above.
                var pin = trust.PublicKeySha256;
                handler.ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
                    IsTrusted(request.RequestUri!, certificate, errors, origin, pin, DateTimeOffset.UtcNow);
            }
            return new HttpClient(handler) { BaseAddress = new Uri(origin) };
        }

        public static bool IsTrusted(Uri requestUri, X509Certificate2? certificate, SslPolicyErrors errors,
            string origin, string pin, DateTimeOffset now)
        {
            // Chain errors alone are tolerated because acceptance then rests on the pin. Any other
            // policy error rejects, as does a wrong scheme or origin, a host that only a wildcard
            // would match, or a time outside the validity window.
            if (certificate is null || requestUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(requestUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/", origin, StringComparison.OrdinalIgnoreCase) ||
                (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0 ||
                !certificate.MatchesHostname(requestUri.DnsSafeHost, allowWildcards: false) ||
                now.UtcDateTime < certificate.NotBefore.ToUniversalTime() || now.UtcDateTime >= certificate.NotAfter.ToUniversalTime())
                return false;

            // Only the first enhanced key usage extension is read. When present, it must list the
            // one OID checked below; a certificate without that extension passes this step.
            var enhancedUsage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            if (enhancedUsage is not null && !enhancedUsage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(oid => oid.Value == "1.3.6.1.5.5.7.3.1")) return false;
            // Case-insensitive, so a lowercase stored pin still matches the uppercase output of
            // PublicKeyHash.
            return string.Equals(PublicKeyHash(certificate), pin, StringComparison.OrdinalIgnoreCase);
        }
    }
}
