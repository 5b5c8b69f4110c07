/*
 * Models the published release manifest and checks it. Parse deserializes UTF-8 JSON with the web
 * defaults into a client and a server release, then throws InvalidDataException unless every
 * version string passes TryVersion.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// The published releases.json: the newest desktop and API versions and what each needs of the
/// other. Parse accepts only a manifest whose four versions all read as major.minor.patch.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>
    /// The web defaults match property names case-insensitively and write them in camelCase, so
    /// keys such as "minimumServerVersion" fill the properties below.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    public ClientRelease Client { get; set; } = new();
    public ServerRelease Server { get; set; } = new();

    public sealed class ClientRelease
    {
        public string Version { get; set; } = "";
        public string MinimumServerVersion { get; set; } = "";
    }

    public sealed class ServerRelease
    {
        public string Version { get; set; } = "";
        public string MinimumClientVersion { get; set; } = "";
    }

    public static ReleaseManifest Parse(byte[] utf8Json)
    {
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(utf8Json, JsonOptions)
            ?? throw new InvalidDataException("The release manifest is empty.");
        // An explicit null for client or server in the JSON replaces the default instances, so
        // both are checked before their versions are read.
        if (manifest.Client is null || manifest.Server is null
            || !TryVersion(manifest.Client.Version, out _) || !TryVersion(manifest.Client.MinimumServerVersion, out _)
            || !TryVersion(manifest.Server.Version, out _) || !TryVersion(manifest.Server.MinimumClientVersion, out _))
            throw new InvalidDataException("The release manifest is incomplete or holds an invalid version.");
        return manifest;
    }

    public static bool TryVersion(string? s, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        var parts = s?.Split('.');
        if (parts is not { Length: 3 } || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit))) return false;
        return Version.TryParse(s, out version);
    }
}
