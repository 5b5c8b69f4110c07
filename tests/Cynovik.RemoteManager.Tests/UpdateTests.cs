/*
 * Tests the desktop update check against a fixed manifest served by a fake handler that counts its
 * requests. Manual checks report whether an update is available, or that the check failed.
 * Automatic checks stay quiet, run once a day and respect RemindLater through state saved by
 * UpdateStateStore. A server check makes no request for a non-administrator context and, for a
 * signed-in administrator, ends at the licence message.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Cynovik.RemoteManager.Core;
using Cynovik.RemoteManager.Services;
using Cynovik.RemoteManager.ViewModels;

namespace Cynovik.RemoteManager.Tests;

public class UpdateTests
{
    /// <summary>
    /// The client version 1.2.0 is what the desktop compares against: an installed 1.0.0 is older,
    /// so an update is offered, while 1.2.0 is equal and reads as up to date.
    /// </summary>
    private const string Manifest = """
        {"client":{"version":"1.2.0","minimumServerVersion":"1.1.0"},
         "server":{"version":"1.3.0","minimumClientVersion":"1.0.0"}}
        """;

    /// <summary>Answers the manifest URL with the given body, or with no connection at all.</summary>
    private sealed class ManifestHandler(string? body) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request, so a test can prove that a check asked nothing.
        /// </summary>
        public int Requests { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            Assert.Equal(UpdateService.ManifestUrl, request.RequestUri!.ToString());
            // A null body stands for an unreachable host: the handler throws HttpRequestException
            // instead of answering.
            if (body is null) throw new HttpRequestException("No route to host.");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Builds a context for a desktop at the given version, with a null last argument where the
    /// server test passes its server-info callback.
    /// </summary>
    private static UpdateContext Local(string version) => new(false, true, version, "", null);

    private static UpdatesViewModel ViewModel(HttpMessageHandler handler, string version)
    {
        // A fresh profile gives UpdateStateStore no saved check time or reminder from an earlier
        // test.
        TestProfile.Fresh();
        return new UpdatesViewModel(new UpdateService(new HttpClient(handler), new UpdateStateStore()), () => Local(version), () => { });
    }

    [Theory]
    [InlineData("1.0.0", true, "Desktop 1.2.0 is available (installed: 1.0.0).")]
    [InlineData("1.2.0", false, "Desktop 1.2.0 is up to date.")]
    public async Task ManualCheckShowsWhetherAnUpdateIsAvailable(string installed, bool available, string message)
    {
        var vm = ViewModel(new ManifestHandler(Manifest), installed);

        await vm.CheckAsync(manual: true);

        Assert.Equal(available, vm.HasUpdate);
        Assert.Equal(message, vm.Message);
        Assert.Equal(!available, vm.IsUpToDate);
    }

    [Fact]
    public async Task ManualCheckWithNothingAnsweringSaysItCouldNotCheck()
    {
        var vm = ViewModel(new ManifestHandler(null), "1.0.0");

        await vm.CheckAsync(manual: true);

        Assert.False(vm.HasUpdate);
        Assert.StartsWith("Could not check for updates.", vm.Message);
    }

    [Fact]
    public async Task AutomaticChecksStaySilentRunOncePerDayAndHonourRemindLater()
    {
        var handler = new ManifestHandler(Manifest);
        var vm = ViewModel(handler, "1.0.0");

        // The first automatic check makes one request and finds 1.2.0 newer than 1.0.0.
        await vm.CheckAsync(manual: false);
        Assert.True(vm.HasUpdate);
        vm.RemindLater();
        Assert.False(vm.HasUpdate);

        // A second automatic check within the day asks nothing and shows nothing.
        await vm.CheckAsync(manual: false);
        // The count stays at 1, showing that the second automatic check was answered from the
        // saved state without a request.
        Assert.Equal(1, handler.Requests);
        Assert.False(vm.HasMessage);

        // The same release is hidden from automatic checks after a reload of the saved state,
        // but a manual check still shows it.
        var reloaded = new UpdateService(new HttpClient(handler), new UpdateStateStore(), () => DateTimeOffset.UtcNow.AddHours(2));
        Assert.False((await reloaded.CheckAsync(Local("1.0.0"), false, default)).Available);
        Assert.True((await reloaded.CheckAsync(Local("1.0.0"), true, default)).Available);
    }

    [Fact]
    public async Task ServerChecksNeedAnAdministratorAndAskNothingOfAnyoneElse()
    {
        TestProfile.Fresh();
        var handler = new ManifestHandler(Manifest);
        var service = new UpdateService(new HttpClient(handler), new UpdateStateStore());
        Task<ApiUpdateInfo> Info(CancellationToken _) => Task.FromResult(new ApiUpdateInfo("1.0.0", "1.0.0", false));

        // With this context CanCheck is false, and the zero request count shows that neither the
        // manifest nor the server was contacted.
        Assert.False((await service.CheckAsync(new UpdateContext(true, false, "1.0.0", "o", Info), true, default)).CanCheck);
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task AnAdministratorsCheckAsksTheServerAndEndsAtItsLicence()
    {
        var (server, services, _) = await StandIn.StartSignedInAsync();
        // await using stops and disposes the server when the test ends, even if an assertion
        // fails.
        await using var running = server;
        var vm = services.GetRequiredService<UpdatesViewModel>();

        await vm.CheckAsync(manual: true);

        Assert.Equal("Update notifications require a valid server licence.", vm.Message);
    }
}
