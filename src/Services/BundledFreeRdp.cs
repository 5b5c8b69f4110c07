/*
 * Prepares and checks the bundled SDL FreeRDP client before a connection is launched. One path
 * rewrites the user's SDL preferences so hotkeys use Right Ctrl, but yields to a machine-wide file
 * that turns user configuration off. Another returns the executable's path only when its SHA-256
 * matches the hash in an embedded JSON resource. The last builds the newline-separated argument
 * text. A process-wide semaphore serialises preference updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynovik.RemoteManager.Services;

public static class BundledFreeRdp
{
    private const string MetadataResource = "Cynovik.RemoteManager.FreeRdpPackage.json";
    /// <summary>
    /// Allows one holder, so concurrent calls in this process cannot interleave the temporary write
    /// and the move onto the same user file.
    /// </summary>
    private static readonly SemaphoreSlim KeyboardPreferencesLock = new(1, 1);
    public static Task ConfigureKeyboardAsync(CancellationToken ct) => EnsureKeyboardPreferencesAsync(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "freerdp", "sdl-freerdp.json"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FreeRDP", "sdl-freerdp.json"), ct);
    public static async Task EnsureKeyboardPreferencesAsync(string userFile, string? systemFile, CancellationToken ct)
    {
        // Starts as null so the finally block deletes a temporary file only once one has been
        // named.
        await KeyboardPreferencesLock.WaitAsync(ct); string? temporary = null;
        try
        {
            if (systemFile is not null && File.Exists(systemFile))
            {
                var machine = JsonNode.Parse(await File.ReadAllTextAsync(systemFile, ct)) as JsonObject;
                // A missing or non-boolean flag counts as user configuration being allowed, so
                // only an explicit false lets the machine file decide.
                if (machine?["isUserConfigEnabled"] is JsonValue enabledNode && enabledNode.TryGetValue<bool>(out var enabled) && !enabled)
                {
                    if (HotkeysUseRightControl(machine) || HotkeysDisabled(machine)) return;
                    // InvalidOperationException is outside the catch filter below, so this message
                    // reaches the caller unwrapped.
                    throw new InvalidOperationException("Your administrator manages the remote desktop keyboard shortcuts. Ask them to use Right Ctrl for SDL hotkeys, or disable them, so Right Shift typing reaches the remote computer.");
                }
            }
            // A root that is not an object, such as "[]" or "null", throws JsonException and is
            // then wrapped into the generic settings error.
            var preferences = File.Exists(userFile)
                ? JsonNode.Parse(await File.ReadAllTextAsync(userFile, ct)) as JsonObject ?? throw new JsonException("SDL preferences must be a JSON object.")
                : new JsonObject();
            // Returning here means an already compliant file is never rewritten.
            if (HotkeysUseRightControl(preferences)) return;
            // Replaces any existing mask and keeps other keys. For example,
            // ["SDL_KMOD_LCTRL","SDL_KMOD_LSHIFT"] becomes ["SDL_KMOD_RCTRL"].
            preferences["SDL_KeyModMask"] = new JsonArray((JsonNode)"SDL_KMOD_RCTRL");
            Directory.CreateDirectory(Path.GetDirectoryName(userFile)!);
            // Writes to a uniquely named sibling and then moves it over the target, so readers see
            // either the old file or the complete new one.
            temporary = userFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, preferences.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
            // Checking cancellation before the move leaves the original file untouched, and the
            // finally block removes the temporary file.
            ct.ThrowIfCancellationRequested(); File.Move(temporary, userFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { throw new InvalidOperationException("The remote desktop keyboard settings could not be updated. Ask your administrator to check your SDL FreeRDP preferences and Windows profile permissions.", ex); }
        finally { try { if (temporary is not null) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { System.Diagnostics.Trace.TraceWarning($"Temporary SDL keyboard settings cleanup failed ({ex.GetType().Name})."); } finally { KeyboardPreferencesLock.Release(); } }
    }
    /// <summary>
    /// Needs exactly one entry. ["SDL_KMOD_RCTRL","SDL_KMOD_LSHIFT"] fails, and both the
    /// SDL_-prefixed and unprefixed names are accepted.
    /// </summary>
    private static bool HotkeysUseRightControl(JsonObject preferences) => preferences["SDL_KeyModMask"] is JsonArray { Count: 1 } array && array[0] is JsonValue value && value.TryGetValue<string>(out var mask) && mask is "SDL_KMOD_RCTRL" or "KMOD_RCTRL";
    /// <summary>
    /// Any NONE entry counts, whatever other entries the array holds.
    /// </summary>
    private static bool HotkeysDisabled(JsonObject preferences) => preferences["SDL_KeyModMask"] is JsonArray array && array.Any(item => item is JsonValue value && value.TryGetValue<string>(out var mask) && mask is "SDL_KMOD_NONE" or "KMOD_NONE");

    public static async Task<string> GetVerifiedExecutableAsync(CancellationToken ct)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "RemoteClients", "FreeRdp", "sdl-freerdp.exe");
        if (!File.Exists(path)) throw new InvalidOperationException("Bundled FreeRDP is missing. Reinstall the client or select Microsoft Remote Desktop.");
        using var metadataStream = typeof(BundledFreeRdp).Assembly.GetManifestResourceStream(MetadataResource)
            ?? throw new InvalidOperationException("Bundled FreeRDP package information is missing.");
        using var metadata = await JsonDocument.ParseAsync(metadataStream, cancellationToken: ct);
        // A missing "sha256" property throws, and a null value never equals the computed hash, so
        // both end in an error.
        var expected = metadata.RootElement.GetProperty("sha256").GetString();
        await using var executable = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, so the comparison ignores case to accept a
        // lowercase hash in the metadata.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(executable, ct));
        return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)
            ? path
            : throw new InvalidOperationException("Bundled FreeRDP failed its integrity check. Reinstall the client.");
    }

    /// <summary>
    /// Each argument becomes one line ending in '\n'. For target "host1" the output starts
    /// "/v:host1\n/u:…". A CR, LF or NUL inside a value would split it into extra arguments, so
    /// those are rejected before the empty-host check.
    /// </summary>
    public static string BuildInput(string target, string username, string password)
    {
        if (new[] { target, username, password }.Any(value => value.IndexOfAny(['\r', '\n', '\0']) >= 0))
            throw new InvalidOperationException("FreeRDP cannot receive a host, username or password containing line breaks or null characters.");
        if (string.IsNullOrWhiteSpace(target)) throw new InvalidOperationException("Host is required.");
        return string.Join('\n', [
            $"/v:{target}", $"/u:{username}", $"/p:{password}",
            "/log-level:ERROR", "+clipboard", "+dynamic-resolution"]) + "\n";
    }
}
