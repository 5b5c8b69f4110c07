/*
 * Compares a published release manifest with the installed desktop and, when connected to a
 * server, the installed API, and turns the result into an UpdateNotice. CheckAsync runs checks one
 * at a time behind a one-slot semaphore. It asks the server for its versions and licence if needed
 * and limits automatic checks to one attempt per 24 hours. It then downloads the manifest with
 * ETag revalidation and a 64 KiB cap, and passes the cached manifest to Evaluate. The throttle
 * time, ETag, manifest and reminder snoozes share one UpdateState, which is loaded at construction
 * and saved after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynovik.RemoteManager.Core;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// CanCheck is false only when the user may not run checks. An empty Message means nothing should
/// be shown. ReleaseKey identifies the release combination for snoozing, and ClientUpToDate is true
/// when no newer desktop was found.
/// </summary>
public sealed record UpdateNotice(
    bool CanCheck,
    bool Available,
    string Message,
    string? ReleaseKey = null,
    bool ClientUpToDate = false);

public sealed class UpdateService : IDisposable
{
    public const string ManifestUrl = "https://updates.example/assets/releases.json";
    public const string DownloadsUrl = "https://updates.example/downloads";
    private readonly HttpClient _http;
    private readonly IUpdateStateStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly UpdateState _state;
    /// <summary>
    /// Allows one CheckAsync at a time, so concurrent checks cannot interleave their reads and
    /// writes of the shared _state.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public UpdateService(HttpClient http, IUpdateStateStore store, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _store = store;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // State is read once here; later changes mutate this instance in memory and are written
        // back through _store.Save.
        _state = store.Load();
    }
    public async Task<UpdateNotice> CheckAsync(UpdateContext context, bool manual, CancellationToken ct)
    {
        // Server-connected non-admin users get CanCheck false before any network call or state
        // access.
        if (context.IsServer && !context.IsAdmin) return new(false, false, "");
        await _gate.WaitAsync(ct);
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A single 8-second budget covers both the server info call and the manifest download,
            // and the caller's token can still cancel earlier.
            linked.CancelAfter(TimeSpan.FromSeconds(8));
            ApiUpdateInfo? info = null;
            if (context.IsServer)
            {
                // Any failure here, including the timeout, ends the check; like every result
                // below, the message is only filled for manual checks.
                try { info = await context.GetServerInfo!(linked.Token); }
                catch { return new(true, false, manual ? "Could not check the server version and licence. Try again later." : ""); }
                // Both versions must parse, otherwise Evaluate could not compare against the
                // installed API.
                if (info is null || !ReleaseManifest.TryVersion(info.ServerVersion, out _) || !ReleaseManifest.TryVersion(info.MinimumClientVersion, out _))
                    return new(true, false, manual ? "The API did not provide valid version information." : "");
                if (!info.LicenseValid) return new(true, false, manual ? "Update notifications require a valid server licence." : "");
            }
            var now = _now();
            // Automatic checks are skipped within 24 hours of the last attempt. A last attempt
            // later than now does not block, so a last attempt at 10:00 with now at 09:00
            // proceeds.
            if (!manual && _state.LastAttemptUtc is { } last && last <= now && now - last < TimeSpan.FromHours(24))
                return new(true, false, "");
            // The attempt is recorded before the download, so a failing download still counts
            // toward the 24-hour throttle.
            _state.LastAttemptUtc = now; _store.Save(_state);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
                req.Headers.CacheControl = new() { NoCache = true };
                // The conditional header is sent only when a manifest is cached, because a 304
                // without one would leave nothing to evaluate.
                if (_state.Manifest is not null && EntityTagHeaderValue.TryParse(_state.ETag, out var etag)) req.Headers.IfNoneMatch.Add(etag);
                // Reading headers first lets the body be streamed and size-checked instead of
                // buffered whole.
                using var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                // A 304 keeps the cached manifest; any other status, or a 304 with no cache, must
                // be a success and carry a fresh body.
                if (response.StatusCode != HttpStatusCode.NotModified || _state.Manifest is null)
                {
                    response.EnsureSuccessStatusCode();
                    // A declared length over 65536 bytes is rejected up front.
                    if (response.Content.Headers.ContentLength > 65536) throw new InvalidDataException();
                    using var source = await response.Content.ReadAsStreamAsync(linked.Token); using var bounded = new MemoryStream();
                    var buf = new byte[4096]; int got;
                    // The loop enforces the same 65536-byte cap when Content-Length is missing or
                    // understated.
                    while ((got = await source.ReadAsync(buf, linked.Token)) > 0) { if (bounded.Length + got > 65536) throw new InvalidDataException(); bounded.Write(buf, 0, got); }
                    // The ETag is stored together with the manifest it belongs to, so the next
                    // If-None-Match matches this body.
                    _state.Manifest = ReleaseManifest.Parse(bounded.ToArray()); _state.ETag = response.Headers.ETag?.ToString();
                }
                _store.Save(_state);
            }
            catch { return new(true, false, manual ? "Could not check for updates. Your installed software can still be used normally." : ""); }
            var manifest = _state.Manifest;
            if (manifest is null) return new(true, false, manual ? "No release information is available yet." : "");
            var notice = Evaluate(manifest, context, info);
            // A RemindLater snooze hides automatic notices for the same ReleaseKey until it
            // expires; manual checks ignore snoozes.
            if (!manual && notice.ReleaseKey is { } key && _state.Reminders.TryGetValue(key, out var until) && until > now)
                return notice with { Available = false, Message = "" };
            // Automatic checks only carry a message when something is available; manual checks
            // always get the full text.
            return notice.Available || manual ? notice : notice with { Message = "" };
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Snoozes the key for 24 hours from now, replacing any earlier expiry, and first prunes
    /// expired entries so old keys do not pile up.
    /// </summary>
    public void RemindLater(string key)
    {
        var now = _now();
        // The keys are iterated over a copy so entries can be removed inside the loop.
        foreach (var old in new List<string>(_state.Reminders.Keys)) if (_state.Reminders[old] <= now) _state.Reminders.Remove(old);
        _state.Reminders[key] = now.AddHours(24);
        _store.Save(_state);
    }
    /// <summary>
    /// Static and independent of _state, so it can be called with any manifest and context.
    /// </summary>
    public static UpdateNotice Evaluate(ReleaseManifest manifest, UpdateContext context, ApiUpdateInfo? installedServer)
    {
        if (!ReleaseManifest.TryVersion(context.ClientVersion, out var installedClient))
            return new(true, false, "Installed client version is unknown.");
        // The return value is ignored; latestClient is used whatever TryVersion reports.
        ReleaseManifest.TryVersion(manifest.Client.Version, out var latestClient);
        var clientUpdate = latestClient > installedClient;

        if (!context.IsServer)
        {
            return new(true, clientUpdate,
                clientUpdate
                    ? $"Desktop {manifest.Client.Version} is available (installed: {context.ClientVersion})."
                    : $"Desktop {context.ClientVersion} is up to date.",
                $"local|{manifest.Client.Version}", !clientUpdate);
        }

        if (installedServer is null
            || !ReleaseManifest.TryVersion(installedServer.ServerVersion, out var installedApi)
            || !ReleaseManifest.TryVersion(installedServer.MinimumClientVersion, out var requiredClient))
            return new(true, false, "The installed API does not report compatible version information.");

        ReleaseManifest.TryVersion(manifest.Server.Version, out var latestApi);
        ReleaseManifest.TryVersion(manifest.Client.MinimumServerVersion, out var clientNeedsApi);
        ReleaseManifest.TryVersion(manifest.Server.MinimumClientVersion, out var apiNeedsClient);
        var apiUpdate = latestApi > installedApi;
        var message = $"Installed: desktop {context.ClientVersion}, API {installedServer.ServerVersion}.";
        if (clientUpdate) message += $" Desktop {manifest.Client.Version} is available.";
        if (apiUpdate) message += $" API {manifest.Server.Version} is available.";
        if (!clientUpdate && !apiUpdate) message += " No newer releases are available.";

        if (ReleaseManifest.TryVersion(context.MinimumServerVersion, out var thisRequiresApi) && installedApi < thisRequiresApi)
            message += $" This desktop requires API {context.MinimumServerVersion} or later.";
        if (installedClient < requiredClient)
            message += $" This API requires desktop {installedServer.MinimumClientVersion} or later.";

        // Only the first matching piece of advice is appended, so order matters. If both updates
        // exist, the installed API is below the desktop's requirement, and the installed desktop
        // is below the new API's requirement, the coordinated-upgrade text wins.
        if (clientUpdate && latestClient < requiredClient)
            message += " The advertised desktop release does not meet this API's minimum client requirement.";
        else if (clientUpdate && installedApi < clientNeedsApi && apiUpdate && installedClient < apiNeedsClient)
            message += " These releases require a coordinated desktop and server upgrade during a maintenance window.";
        else if (clientUpdate && installedApi < clientNeedsApi)
            message += $" Update the API to {manifest.Client.MinimumServerVersion} or later before deploying this desktop release.";
        else if (apiUpdate && installedClient < apiNeedsClient)
            message += $" Update desktops to {manifest.Server.MinimumClientVersion} or later before updating the API.";
        else if (apiUpdate)
            message += " The new API supports this desktop version. Schedule the server update; desktops can be updated separately.";
        else if (clientUpdate)
            message += " This desktop release supports your installed API.";
        // The backup reminder is added whenever an API update exists, regardless of which advice
        // branch ran.
        if (apiUpdate) message += " Back up the database and matching server configuration/secrets before running the server installer.";

        // The key combines the server origin with both advertised versions, so a snooze ends when
        // either release changes or another server is used.
        return new(true, clientUpdate || apiUpdate, message, context.ServerOrigin + "|" + manifest.Client.Version + "|" + manifest.Server.Version, !clientUpdate);
    }
    public void Dispose() { _http.Dispose(); _gate.Dispose(); }
}
