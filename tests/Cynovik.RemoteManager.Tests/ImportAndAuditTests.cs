/*
 * Runs the RDM CSV import and the audit log view models against the StandIn server with an
 * administrator already signed in, through the program's own admin service. Admin bundles that
 * server with the admin and auth services from its container and disposes the server when the test
 * ends. The import tests preview a file, change inclusions and credential mappings, preview again
 * and import, then inspect the server's state and audit trail. They also cover refused files and
 * the file size limit. The audit tests cover filters, paging over one snapshot, CSV export and its
 * limit, and date checks made before a request is sent.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Tests;

/// <summary>The administrator's RDM import and audit log, against the API stand-in.</summary>
public class ImportAndAuditTests
{
    /// <summary>
    /// Counting this header as row 1, the first data row is row 2; row numbers in later asserts,
    /// such as row 4 for the credential entry, follow that count.
    /// </summary>
    private const string Header = "Name,ConnectionType,Group,Host,Port,Username,Domain,Password,Description,ID,CredentialConnectionID";

    /// <summary>
    /// Rows 2-10: two folders (Vault holds only a credential), a credential entry, two connections
    /// (the second uses the credential entry), a duplicate of the first, an SSH entry and one with
    /// no host.
    /// </summary>
    private static readonly string Export = string.Join("\r\n", Header,
        "Servers,Group,Servers,,,,,,,g1,",
        "Vault,Group,Vault,,,,,,,g2,",
        "Domain admin,Credential,Vault,,,administrator,CORP,S3cret!,,c1,",
        "web01,RDPConfigured,Servers,web01.corp.test,3390,alice,CORP,pw1,\"Front end, \"\"blue\"\"\",r1,",
        "web02,RDPConfigured,Servers,web02.corp.test,,,,,,r2,c1",
        "web01,RDPConfigured,Servers,web01b.corp.test,,,,,,r3,",
        "jump,SSHShell,Servers,jump.corp.test,22,,,,,r4,",
        "nohost,RDPConfigured,Servers,,,,,,,r5,") + "\r\n";

    [Fact]
    public async Task AnAdministratorPreviewsAnRdmExportMapsACredentialLeavesARowOutAndImports()
    {
        await using var admin = await Admin.StartAsync();
        // The admin service's import method is passed as the delegate, so preview and import both
        // go through it.
        using var import = await RdmImportViewModel.FromStreamAsync(Stream(Export), admin.Service.ImportRdmAsync);

        await import.PreviewAsync();
        Assert.True(import.CanImport, import.Status);
        // The eight statuses follow the eight data rows in file order.
        Assert.Equal(["Folder", "Folder", "Credential", "Ready", "Ready", "Duplicate", "Unsupported", "Invalid"],
            import.Rows.Select(r => r.Status));
        // Two connections are web01 and web02, the new group is Servers, and the three skipped
        // rows are the duplicate, the SSH entry and the row without a host; the excluded row is
        // Vault.
        Assert.Equal("Ready to import: 2 connections, 1 new groups, 0 new shared credentials. 3 rows skipped, 1 excluded.", import.Status);
        Assert.False(import.Rows.Single(r => r.Name == "Vault").IsIncluded);

        // web02 takes the CSV credential; the first web01 is left out, so the second one is ready.
        var web02 = import.Rows.Single(r => r.Name == "web02");
        Assert.Contains("\"Domain admin\" (row 4)", web02.Message);
        // The option key names the credential entry by its row number, 4, matching the message
        // above.
        web02.SelectedCredential = web02.CredentialOptions.Single(o => o.Key == "csv:4");
        import.Rows.Single(r => r.Row == 5).IsIncluded = false;
        // Changing an inclusion or a mapping leaves the preview stale, so importing waits for a
        // new preview.
        Assert.False(import.CanImport);
        await import.PreviewAsync();
        // Mapping the CSV credential adds one shared credential, and leaving row 5 out turns the
        // duplicate at row 7 into a ready row. That moves skipped from 3 to 2 and excluded from 1
        // to 2.
        Assert.Equal("Ready to import: 2 connections, 1 new groups, 1 new shared credentials. 2 rows skipped, 2 excluded.", import.Status);
        Assert.Equal("Ready", import.Rows.Single(r => r.Row == 7).Status);

        await import.ImportAsync();
        Assert.True(import.Imported && import.ChangesMayHaveBeenSaved, import.Status);
        var state = admin.Server.State;
        var servers = Assert.Single(state.Groups);
        Assert.Equal("Servers", servers.Name);
        var credential = Assert.Single(state.SharedCredentials);
        Assert.Equal(("administrator", "S3cret!"), state.SharedCredentialSecrets[credential.Id]);
        // Order sorts the hosts so the order the server stores connections in does not matter.
        Assert.Equal(["web01b.corp.test", "web02.corp.test"], state.Connections.Select(c => c.Host).Order());
        Assert.All(state.Connections, c => Assert.Equal(servers.Id, c.GroupId));
        Assert.Equal(credential.Id, state.Connections.Single(c => c.Name == "web02").SharedCredentialId);
        // Auth entries from signing in are filtered out, leaving one ImportRdm entry per imported
        // connection plus one for the group and one for the credential.
        Assert.Equal(["Connection.ImportRdm", "Connection.ImportRdm", "Group.Save", "SharedCredential.ImportRdm"],
            state.Audit.Select(e => e.Action).Where(a => !a.StartsWith("Auth.")).Order());
    }

    [Fact]
    public async Task TheAuditPageFiltersPagesOverOneSnapshotAndExportsCsv()
    {
        await using var admin = await Admin.StartAsync();
        // 55 failed sign-ins are one more page than the first holds: page 1 of 2 below implies 50
        // rows per page.
        for (var i = 0; i < 55; i++) Assert.False((await admin.Auth.BeginSignInAsync("admin@example.test", $"wrong-{i}", default)).Success);
        using var audit = new AuditViewModel(admin.Service) { Category = "Authentication", Outcome = "Failure", User = "admin@" };

        await audit.RefreshAsync();
        Assert.Equal("Filters applied. Refresh to include new activity.", audit.Status);
        Assert.Equal("Page 1 of 2 · 55 events · Local time", audit.PageSummary);
        Assert.All(audit.Events, e => Assert.Equal("Sign-in failed", e.Action));
        audit.Selected = audit.Events[0];
        Assert.Contains("Details: Invalid email or password.", audit.SelectedDetails);

        // Events after the snapshot stay out of later pages and the export.
        await admin.Auth.BeginSignInAsync("admin@example.test", "late", default);
        await audit.NextAsync();
        Assert.Equal(5, audit.Events.Count);
        Assert.False(audit.CanNext);
        var export = await audit.ExportAsync();
        // The export also reads the snapshot: 55 events, and 56 lines once the header row is
        // counted.
        Assert.Equal(55, export!.Count);
        var lines = export.Csv.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("Timestamp UTC,User,User ID,Action,Outcome", lines[0]);
        Assert.Equal(56, lines.Length);
        Assert.All(lines.Skip(1), l => Assert.Contains("\"Auth.Failed\",\"Failure\"", l));
        Assert.Contains(admin.Server.State.Audit, e => e.Action == "Audit.Export");

        // A new refresh takes a new snapshot, which now includes the late sign-in.
        await audit.RefreshAsync();
        Assert.Equal("Page 1 of 2 · 56 events · Local time", audit.PageSummary);
    }

    [Fact]
    public async Task AFileThatIsNotAnRdmExportIsRefusedWithItsReason()
    {
        await using var admin = await Admin.StartAsync();
        foreach (var text in new[] { "hello,world\r\n1,2\r\n", Header + "\r\n" })
        {
            using var import = await RdmImportViewModel.FromStreamAsync(Stream(text), admin.Service.ImportRdmAsync);
            await import.PreviewAsync();
            Assert.False(import.CanImport);
            Assert.Contains(text == Header + "\r\n" ? "no entries" : "not an RDM CSV export", import.Status);
        }
        Assert.Empty(admin.Server.State.Connections);
    }

    [Fact]
    public async Task TheLargestFileTheClientSendsIsAdmittedAndOneLargerIsRefusedByTheClient()
    {
        await using var admin = await Admin.StartAsync();
        var text = new StringBuilder(Header + "\r\n");
        // Rows are added until the text is within 200 characters of 524,288; each row is about 100
        // ASCII characters, so the file stays just under 512 KiB.
        for (var i = 0; text.Length < 512 * 1024 - 200; i++) text.Append($"pc{i},RDPConfigured,Bulk,pc{i}.corp.test,,,,,{new string('x', 60)},,\r\n");
        using var import = await RdmImportViewModel.FromStreamAsync(Stream(text.ToString()), admin.Service.ImportRdmAsync);
        await import.PreviewAsync();
        Assert.True(import.CanImport, import.Status);

        // The loop stopped at 524,088 characters or more, so 400 more gives at least 524,488, past
        // 512 KiB.
        text.Append(new string('x', 400));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => RdmImportViewModel.FromStreamAsync(Stream(text.ToString()), admin.Service.ImportRdmAsync));
        // The failure policy turns the read-file stage and its exception into the text the user
        // sees.
        Assert.Equal("Choose an RDM CSV export no larger than 512 KiB.", RdmImportFailurePolicy.Message(RdmImportStage.ReadFile, error));
    }

    /// <summary>
    /// Covers an end date before the start, a date in the wrong format, and a valid single day that
    /// matches nothing.
    /// </summary>
    [Theory]
    [InlineData("2026-05-10", "2026-05-01", "The end date must follow the start date.")]
    [InlineData("10/05/2026", "", "Enter dates as YYYY-MM-DD.")]
    [InlineData("2026-05-01", "2026-05-01", "No activity matches these filters.")]
    public async Task TheAuditDateRangeIsCheckedBeforeItIsSent(string from, string to, string status)
    {
        await using var admin = await Admin.StartAsync();
        using var audit = new AuditViewModel(admin.Service) { FromDate = from, ToDate = to };
        await audit.RefreshAsync();
        Assert.Equal(status, audit.Status);
    }

    [Fact]
    public async Task AnAuditPastTheExportLimitIsNotOfferedForExportAndSaysToNarrowTheFilters()
    {
        await using var admin = await Admin.StartAsync();
        // Record changes state the server also reads, so the loop holds the state's Gate; 10,001
        // is one event past the export limit.
        lock (admin.Server.State.Gate)
            for (var i = 0; i < 10_001; i++) admin.Server.State.Record("Connection.AdminView", null, null);
        using var audit = new AuditViewModel(admin.Service);
        await audit.RefreshAsync();
        Assert.Equal("Narrow the filters to 10,000 events or fewer to export.", audit.Status);
        Assert.False(audit.CanExport);
    }

    /// <summary>
    /// GetBytes writes no byte order mark, so the file starts directly with the header text.
    /// </summary>
    private static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>A stand-in with a signed-in administrator and the program's own admin service.</summary>
    private sealed class Admin : IAsyncDisposable
    {
        public required StandIn Server { get; init; }
        public required IAdminService Service { get; init; }
        public required IAuthService Auth { get; init; }

        public static async Task<Admin> StartAsync()
        {
            // The third value from StartSignedInAsync is not needed here and is discarded.
            var (server, services, _) = await StandIn.StartSignedInAsync();
            return new Admin { Server = server, Service = services.GetRequiredService<IAdminService>(), Auth = services.GetRequiredService<IAuthService>() };
        }

        /// <summary>
        /// Only the server is disposed; the services come from its container.
        /// </summary>
        public ValueTask DisposeAsync() => Server.DisposeAsync();
    }
}
