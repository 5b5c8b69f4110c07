/*
 * Reads a small JSON connection descriptor holding a version, a server address and a Base64 DER
 * certificate, and turns it into a ServerTrust made of a normalized origin and a public-key
 * SHA-256 pin. ReadAsync caps the input size, rejects unknown JSON members and limits nesting
 * depth. It then calls GetTrust once, so a bad file fails at load time rather than at first
 * connection.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Portable, non-secret description of one enterprise server.
    /// </summary>
    public sealed class ServerConnectionFile
    {
        public const string Extension = ".cynovik-connection";
        /// <summary>
        /// 32 KiB; ReadAsync throws once the accumulated bytes would pass this.
        /// </summary>
        public const int MaxBytes = 32 * 1024;
        public int Version { get; set; }
        public string ServerUrl { get; set; } = "";
        public string Certificate { get; set; } = "";
        public static async Task<ServerConnectionFile> ReadAsync(Stream stream, CancellationToken ct = default)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[4096]; int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before writing, so a stream of exactly 32768 bytes is accepted and one
                // more byte is rejected.
                if (buffer.Length + read > MaxBytes) throw new InvalidDataException("The server connection file is too large.");
                buffer.Write(chunk, 0, read);
            }
            var file = JsonSerializer.Deserialize<ServerConnectionFile>(buffer.ToArray(),
                new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 4 });
            if (file is null) throw new InvalidDataException("Invalid server connection file.");
            // The returned trust is discarded here; the call only validates and throws on a bad
            // file.
            file.GetTrust(); return file;
        }
        public ServerTrust GetTrust()
        {
            if (Version != 1 || !ServerEndpointPolicy.TryNormalize(ServerUrl, out var origin, out _) || new Uri(origin).Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("The connection file must contain a supported version and an HTTPS server address.");
            // Invalid Base64 throws FormatException here rather than InvalidDataException.
            var der = Convert.FromBase64String(Certificate);
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            // The decoded bytes must equal the certificate's own DER exactly. A certificate
            // carrying a private key is refused. The host must match the origin with wildcards
            // disabled.
            if (!der.AsSpan().SequenceEqual(certificate.RawData) || certificate.HasPrivateKey ||
                !certificate.MatchesHostname(new Uri(origin).DnsSafeHost, allowWildcards: false))
                throw new InvalidDataException("The connection file certificate does not match its server address.");
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is null || rsa.KeySize < 2048) throw new InvalidDataException("The connection file requires an RSA server identity of at least 2048 bits.");
            // The pin is the hex SHA-256 of the SubjectPublicKeyInfo, the same value
            // ServerHttpClient.IsTrusted compares against.
            return new ServerTrust { Origin = origin, PublicKeySha256 = ServerHttpClient.PublicKeyHash(certificate) };
        }
    }
}
