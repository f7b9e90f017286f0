/*
 * Calls ApiSessionService directly in the test process instead of through the phone program. A
 * static field installs the phone's storage once, on a fresh data folder, before any test body
 * runs. The tests sign in against the backend fixture, then reach the error paths by clearing
 * server sessions or by pointing the server name at a host that cannot resolve.
 */
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerA;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The stored account session's error paths, with the phone's storage in this process.</summary>
[Collection("backend")]
public class ApiSessionServiceTests
{
    /// <summary>
    /// The static initializer runs once per test run, so both tests share one installed storage and
    /// one stored session slot.
    /// </summary>
    private static readonly object Installed = InstallPhoneStorage();

    private static object InstallPhoneStorage()
    {
        var ui = new Phone.UiThread();
        Phone.PhoneEssentials.Install(ui, PhoneRun.NewDataDir());
        return ui;
    }

    public ApiSessionServiceTests(BackendFixture backend)
    {
        // Reading the field forces the static initializer to run before the first test body uses
        // ApiSessionService.
        _ = Installed;
        Backend = backend;
    }

    private BackendFixture Backend { get; }

    [Fact]
    public async Task Sign_out_forgets_the_session_even_when_the_server_refuses_the_logout()
    {
        await ApiSessionService.CreatePasswordSessionAsync("bob@example.test", "bob-pass-1", CancellationToken.None);
        lock (Backend.Host.State.Sync) Backend.Host.State.Sessions.Clear();

        await ApiSessionService.SignOutAsync();

        Assert.Null(ApiSessionService.GetStoredSessionInfo());
        // With no stored token left, building an authenticated client fails with
        // InvalidOperationException rather than sending a request.
        await Assert.ThrowsAsync<InvalidOperationException>(ApiSessionService.CreateAuthenticatedApiAsync);
    }

    [Fact]
    public async Task Restore_keeps_the_session_while_the_server_cannot_be_reached_and_drops_it_once_refused()
    {
        await ApiSessionService.CreatePasswordSessionAsync("ann@example.test", "ann-pass-1", CancellationToken.None);
        var server = global::elmetix.secData.serverDNS;
        try
        {
            // Names under the reserved ".invalid" domain never resolve. The server is then
            // unreachable, and the stored session must be kept rather than dropped.
            global::elmetix.secData.serverDNS = "server.invalid";
            Assert.Equal("ann@example.test", (await ApiSessionService.TryRestoreSessionAsync())?.Email);
        }
        finally
        {
            // The real server name is put back in finally, so later restores and other tests in
            // the collection reach the backend again.
            global::elmetix.secData.serverDNS = server;
        }

        // With the server reachable again the session is confirmed. User id 2 is the seeded
        // account for ann, the same id SessionTests looks up.
        Assert.Equal(2, (await ApiSessionService.TryRestoreSessionAsync())?.UserId);
        lock (Backend.Host.State.Sync) Backend.Host.State.Sessions.Clear();
        // Once the server has refused the token, restore returns null and also removes the stored
        // session info.
        Assert.Null(await ApiSessionService.TryRestoreSessionAsync());
        Assert.Null(ApiSessionService.GetStoredSessionInfo());
    }
}
