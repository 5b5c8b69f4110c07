/*
 * Checks a typed server address and reduces it to a bare origin ending in one slash.
 * ServerHttpClient compares that form case-insensitively against stored trust data.
 */
using System;
using System.Net;

namespace Cynovik.RemoteManager.Services
{
    /// <summary>
    /// Normalizes only a server origin. The application-fixed API routes remain
    /// owned by each typed client instead of becoming configurable proxy paths.
    /// </summary>
    public static class ServerEndpointPolicy
    {
        public static bool TryNormalize(string? value, out string normalized, out string error)
        {
            normalized = string.Empty; error = string.Empty;
            var text = value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) { error = "Enter the API server URL."; return false; }
            if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
            // AbsolutePath must be exactly "/", so any path segment, query, fragment or user info
            // is rejected.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            { error = "Enter a valid API server origin without a path, query, credentials, or fragment."; return false; }
            var https = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            // Plain HTTP passes only for localhost or a loopback IP literal; IPv6 brackets are
            // stripped before parsing.
            var local = uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && IsLoopback(uri.Host);
            if (!https && !local) { error = "Server mode requires HTTPS. Plain HTTP is allowed only for localhost development."; return false; }
            normalized = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/";
            return true;
        }
        private static bool IsLoopback(string host)
            => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
    }
}
