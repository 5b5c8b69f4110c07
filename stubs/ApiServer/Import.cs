// The API server's stand-in (see Program.cs): the RDM CSV import's preview and commit.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Models;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

/// <summary>
/// Import of a Devolutions RDM CSV export (POST /admin/import/rdm), as the client's import dialog
/// expects it: a preview of every row with a status, then a commit bound to that preview by its
/// review token. The export's header names its columns; Name and ConnectionType must be there.
/// Entries of type RDPConfigured (or RDP) become connections, Group (folder) entries groups, whose
/// backslash paths become flat names joined by " / ", and Credential entries shared credentials,
/// created once each when a connection is mapped to them. Other entry types are skipped.
/// </summary>
public static class Import
{
    /// <summary>The client sends at most 512 KiB, as Base64 inside JSON with its row choices.</summary>
    public const int MaxDocumentBytes = 512 * 1024;
    public const long MaxRequestBytes = 2 * 1024 * 1024;

    // Review tokens are signed with a key of this process; a restart asks for a new preview.
    private static readonly byte[] TokenKey = RandomNumberGenerator.GetBytes(32);
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);

    public static void MapImport(this WebApplication app, State state)
    {
        app.MapPost("/admin/import/rdm", (ApiRdmImportRequest? request, HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (state.Authorize(http, out var user, admin: true) is { } refused) return refused;
                return Results.Ok(Run(state, user, request));
            }
        }).WithMetadata(new RequestSizeLimitAttribute(MaxRequestBytes));
    }

    private sealed class Entry
    {
        public int Row;
        public string Type = "", Name = "", Host = "", Folder = "", Group = "", Id = "", CredentialId = "";
        public string Username = "", Domain = "", Password = "", Notes = "", Port = "";
        public string Status = "", Message = "";
        public bool Included = true;
        public Guid? SharedCredentialId;
        public bool Used;
    }

    private static ApiRdmImportResult Failure(string error, IReadOnlyList<ApiRdmImportRow>? rows = null)
        => new(false, error, false, 0, 0, 0, null, rows ?? [], null, 0, true, true);

    private static ApiRdmImportResult Run(State state, User user, ApiRdmImportRequest? request)
    {
        byte[] document;
        try { document = Convert.FromBase64String(request?.DocumentBase64 ?? ""); }
        catch (FormatException) { return Failure("The file could not be read. Choose an RDM CSV export."); }
        if (document.Length == 0) return Failure("The CSV file is empty.");
        if (document.Length > MaxDocumentBytes) return Failure("Choose an RDM CSV export no larger than 512 KiB.");

        var records = Csv(new UTF8Encoding(false, false).GetString(document).TrimStart('\uFEFF'));
        var header = records.Count > 0 ? records[0].Select(h => h.Trim()).ToList() : [];
        int Column(string name) => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (Column("Name") < 0 || Column("ConnectionType") < 0)
            return Failure("This file is not an RDM CSV export: its first line must name the columns, including Name and ConnectionType. Export the entries from Remote Desktop Manager as CSV and try again.");

        var entries = new List<Entry>();
        for (var i = 1; i < records.Count; i++)
        {
            var record = records[i];
            if (record.All(string.IsNullOrWhiteSpace)) continue;
            string Cell(string name) => Column(name) is var c and >= 0 && c < record.Count ? record[c].Trim() : "";
            var folder = Cell("Group");
            entries.Add(new Entry
            {
                Row = i + 1, Type = Cell("ConnectionType"), Name = Cell("Name"), Host = Cell("Host"), Folder = folder,
                Group = string.Join(" / ", folder.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                Id = Cell("ID"), CredentialId = Cell("CredentialConnectionID"), Username = Cell("Username"),
                Domain = Cell("Domain"), Password = Cell("Password"), Notes = Cell("Description"), Port = Cell("Port"),
            });
        }
        if (entries.Count == 0) return Failure("The RDM export has no entries.");

        bool IsConnection(Entry e) => e.Type is "RDPConfigured" or "RDP";
        bool IsFolder(Entry e) => e.Type is "Group" or "Folder";
        bool IsCredential(Entry e) => e.Type == "Credential";
        // A folder entry's Group is its own path; older exports give the parent path only.
        foreach (var e in entries.Where(IsFolder))
            if (!e.Folder.Split('\\').Last().Trim().Equals(e.Name, StringComparison.OrdinalIgnoreCase))
                e.Group = e.Group.Length == 0 ? e.Name : $"{e.Group} / {e.Name}";

        // Without a selection from the client, folders with no connection directly in them
        // (empty parents, credential-only folders) start unchecked.
        var known = entries.Select(e => e.Row).ToHashSet();
        HashSet<int> excluded = request!.ExcludedRows is { } chosen
            ? chosen.Where(known.Contains).ToHashSet()
            : entries.Where(f => IsFolder(f) && !entries.Any(c => IsConnection(c) && c.Group == f.Group)).Select(f => f.Row).ToHashSet();
        foreach (var e in entries) e.Included = !excluded.Contains(e.Row);
        var mappings = (request.CredentialMappings ?? []).GroupBy(m => m.ConnectionRow).ToDictionary(g => g.Key, g => g.Last());

        foreach (var e in entries.Where(IsCredential))
        {
            var existing = state.SharedCredentials.FirstOrDefault(s => s.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase));
            (e.Status, e.Message) = e.Name.Length == 0 || e.Username.Length == 0
                ? ("Invalid", "A credential entry needs a name and a username.")
                : ("Credential", existing is null ? $"Shared credential for {Login(e)}; created once when a connection uses it."
                    : "A shared credential of this name exists already; connections mapped to this row use it.");
            e.SharedCredentialId = existing?.Id;
        }
        var options = entries.Where(e => IsCredential(e) && e.Status == "Credential" && e.Included)
            .Select(e => new ApiRdmCredentialOption($"csv:{e.Row}", $"{e.Name} ({Login(e)}, CSV row {e.Row})", e.Row))
            .Concat(state.SharedCredentials.OrderBy(s => s.Name)
                .Select(s => new ApiRdmCredentialOption($"srm:{s.Id}", $"{s.Name} (existing shared credential)", null, s.Id)))
            .ToList();

        var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seen = new Dictionary<(string, string), int>();
        foreach (var e in entries)
        {
            if (IsFolder(e))
            {
                var exists = state.Groups.Any(g => g.Name.Equals(e.Group, StringComparison.OrdinalIgnoreCase));
                (e.Status, e.Message) = e.Group.Length == 0 ? ("Invalid", "The folder has no name.")
                    : exists ? ("Folder", $"The group \"{e.Group}\" exists already.")
                    : ("Folder", $"Creates the group \"{e.Group}\"" + (e.Included ? "." : " only if included; its connections still create it."));
                if (e.Included && e.Status == "Folder" && !exists) groupNames.Add(e.Group);
            }
            else if (IsCredential(e)) continue;
            else if (!IsConnection(e))
                (e.Status, e.Message) = e.Type.Length == 0 ? ("Invalid", "The entry has no ConnectionType.")
                    : ("Unsupported", $"{e.Type} entries are not imported; only RDP sessions are.");
            else
            {
                int? port = int.TryParse(e.Port, out var p) ? p : null;
                var error = e.Port.Length > 0 && port is null ? "Port must be a number."
                    : ApiInputPolicy.ValidateConnection(new ApiConnectionSaveRequest(Guid.Empty, null, e.Name, e.Host,
                        e.Domain, e.Username, e.Password, e.Notes, [], port, true));
                var groupId = state.Groups.FirstOrDefault(g => g.Name.Equals(e.Group, StringComparison.OrdinalIgnoreCase))?.Id;
                var key = (e.Group.ToLowerInvariant(), e.Name.ToLowerInvariant());
                if (error is not null) (e.Status, e.Message) = ("Invalid", error);
                else if (state.Connections.Any(c => c.GroupId == groupId && (groupId is not null || e.Group.Length == 0)
                             && c.Name.Equals(e.Name, StringComparison.OrdinalIgnoreCase)))
                    (e.Status, e.Message) = ("Duplicate", "A connection with this name exists in this group already; skipped.");
                else if (e.Included && seen.TryGetValue(key, out var first))
                    (e.Status, e.Message) = ("Duplicate", $"Row {first} has the same name in the same group; skipped.");
                else
                {
                    e.Status = "Ready";
                    e.Message = CredentialsMessage(e, entries, mappings, options, state);
                    if (!e.Included) e.Message = "Not included. " + e.Message;
                    else
                    {
                        seen[key] = e.Row;
                        if (e.Group.Length > 0 && groupId is null) groupNames.Add(e.Group);
                    }
                }
            }
        }

        var ready = entries.Where(e => e.Status == "Ready" && e.Included).ToList();
        var credentialRows = ready.Select(e => Mapped(e, mappings, options)?.CredentialRow).OfType<int>().ToHashSet();
        var newCredentials = entries.Count(e => credentialRows.Contains(e.Row) && e.SharedCredentialId is null);
        var skipped = entries.Count(e => e.Status is "Duplicate" or "Unsupported" or "Invalid");
        var excludedCount = entries.Count(e => !e.Included && e.Status is "Ready" or "Folder" or "Credential");
        var effective = string.Join(",", excluded.Order()) + "|" + string.Join(";", ready
            .Select(e => Mapped(e, mappings, options)).OfType<ApiRdmCredentialMapping>()
            .Select(m => $"{m.ConnectionRow}:{m.CredentialRow}:{m.SharedCredentialId}"));
        var binding = $"{user.Id}|{Convert.ToHexString(SHA256.HashData(document))}|{effective}";
        ApiRdmImportRow Wire(Entry e) => new(e.Row, e.Name, e.Host, e.Group.Length == 0 ? "Ungrouped" : e.Group, e.Status, e.Message, e.Included);

        if (!request.Commit)
            return new ApiRdmImportResult(true, null, false, ready.Count, groupNames.Count, skipped, Token(binding, DateTime.UtcNow + TokenLifetime),
                entries.Select(Wire).ToList(), options, newCredentials, true, true, excludedCount);
        if (!TokenMatches(request.ReviewToken, binding))
            return Failure("The import no longer matches its preview. Preview again before importing.", entries.Select(Wire).ToList());

        // The commit: groups first, then each mapped CSV credential once, then the connections.
        var now = DateTime.UtcNow;
        foreach (var name in groupNames)
        {
            var group = new Group { Name = name, RowVersion = NewVersion() };
            state.Groups.Add(group);
            state.Record("Group.Save", user.Id, user.Email, group.Id, nameof(Group), "Created by RDM import.");
            foreach (var e in entries.Where(e => IsFolder(e) && e.Group == name)) (e.Status, e.Message) = ("Imported", $"Group \"{name}\" created.");
        }
        foreach (var e in entries.Where(e => credentialRows.Contains(e.Row) && e.SharedCredentialId is null))
        {
            var credential = new SharedCredential { Name = e.Name, Domain = e.Domain.Length == 0 ? null : e.Domain, CreatedUtc = now, ModifiedUtc = now, RowVersion = NewVersion() };
            state.SharedCredentials.Add(credential);
            state.SharedCredentialSecrets[credential.Id] = (e.Username, e.Password);
            e.SharedCredentialId = credential.Id;
            (e.Status, e.Message) = ("Imported", "Shared credential created.");
            state.Record("SharedCredential.ImportRdm", user.Id, user.Email, credential.Id, nameof(SharedCredential), $"Created from RDM row {e.Row}.");
        }
        foreach (var e in ready)
        {
            var mapping = Mapped(e, mappings, options);
            var shared = mapping?.SharedCredentialId ?? entries.FirstOrDefault(c => c.Row == mapping?.CredentialRow)?.SharedCredentialId;
            var connection = new Connection
            {
                Name = e.Name, Host = e.Host, Port = int.TryParse(e.Port, out var port) ? port : null,
                Domain = e.Domain.Length == 0 ? null : e.Domain, Notes = e.Notes.Length == 0 ? null : e.Notes,
                // A mapped shared credential gives the login; the row's own is then not kept.
                Username = shared is null ? e.Username : "", Password = shared is null ? e.Password : "",
                SharedCredentialId = shared, CreatedUtc = now, ModifiedUtc = now, RowVersion = NewVersion(),
                GroupId = state.Groups.FirstOrDefault(g => g.Name.Equals(e.Group, StringComparison.OrdinalIgnoreCase))?.Id,
            };
            state.Connections.Add(connection);
            (e.Status, e.Message) = ("Imported", "Connection created.");
            state.Record("Connection.ImportRdm", user.Id, user.Email, connection.Id, nameof(Connection), $"Imported from RDM row {e.Row}.");
        }
        return new ApiRdmImportResult(true, null, true, ready.Count, groupNames.Count, skipped, null,
            entries.Select(Wire).ToList(), options, newCredentials, true, true, excludedCount);
    }

    private static string Login(Entry e) => e.Domain.Length > 0 ? $@"{e.Domain}\{e.Username}" : e.Username;

    /// <summary>The row's mapping when the import offers its credential; else the row's own login.</summary>
    private static ApiRdmCredentialMapping? Mapped(Entry e, Dictionary<int, ApiRdmCredentialMapping> mappings, List<ApiRdmCredentialOption> options)
        => mappings.TryGetValue(e.Row, out var m) && options.Any(o => m.CredentialRow is { } row
            ? o.CredentialRow == row : m.SharedCredentialId is { } id && o.SharedCredentialId == id) ? m : null;

    private static string CredentialsMessage(Entry e, List<Entry> entries, Dictionary<int, ApiRdmCredentialMapping> mappings,
        List<ApiRdmCredentialOption> options, State state)
    {
        if (Mapped(e, mappings, options) is { } m)
            return $"Uses the shared credential {options.First(o => m.CredentialRow is { } row ? o.CredentialRow == row : o.SharedCredentialId == m.SharedCredentialId).Name}.";
        var own = e.Username.Length == 0 ? "No login of its own." : $"Signs in as {Login(e)}" + (e.Password.Length > 0 ? " (password hidden)." : ".");
        if (mappings.ContainsKey(e.Row)) own = "The chosen credential is not available; " + own;
        if (e.CredentialId.Length == 0) return own;
        var vault = entries.FirstOrDefault(c => c.Type == "Credential" && c.Id.Length > 0 && c.Id.Equals(e.CredentialId, StringComparison.OrdinalIgnoreCase));
        return own + (vault is null
            ? " It uses a credential entry that is not in this export: choose shared credentials."
            : $" It uses the credential entry \"{vault.Name}\" (row {vault.Row}): choose it under Credentials.");
    }

    private static byte[] NewVersion() => Guid.NewGuid().ToByteArray()[..8];

    /// <summary>Signs the preview's document, choices, administrator and expiry.</summary>
    private static string Token(string binding, DateTime expires)
        => $"{expires.Ticks}.{Convert.ToHexString(HMACSHA256.HashData(TokenKey, Encoding.UTF8.GetBytes($"{expires.Ticks}|{binding}")))}";

    private static bool TokenMatches(string? token, string binding)
    {
        var parts = token?.Split('.') ?? [];
        if (parts.Length != 2 || !long.TryParse(parts[0], out var ticks) || ticks < DateTime.UtcNow.Ticks) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Token(binding, new DateTime(ticks, DateTimeKind.Utc))),
            Encoding.ASCII.GetBytes(token!));
    }

    /// <summary>RFC 4180 records: quoted cells may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> Csv(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { record.Add(cell.ToString()); cell.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(cell.ToString()); cell.Clear();
                records.Add(record); record = [];
            }
            else cell.Append(c);
        }
        if (cell.Length > 0 || record.Count > 0) { record.Add(cell.ToString()); records.Add(record); }
        return records;
    }
}
