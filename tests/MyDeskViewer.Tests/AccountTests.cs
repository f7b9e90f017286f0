/*
 * Drives the headless phone program through password sign-in, restart and sign-out, reusing one
 * data folder so the stored session carries over from one run to the next. Each PhoneRun.Run call
 * starts a new process on that folder and returns its printed transcript, which the assertions
 * search for page text. The shared backend fixture is also read directly, to count server sessions
 * or to clear them so the phone's stored token becomes unknown.
 */
using pl.elmetix.MyDeskViewerA;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>Sign-in, the stored session and sign-out, on the phone against the backend stand-in.</summary>
[Collection("backend")]
public class AccountTests(BackendFixture backend)
{
    /// <summary>
    /// The script ends with "screen" so the signed-in page is printed into the transcript that the
    /// assertions read.
    /// </summary>
    private static readonly string[] SignInAsAnn =
    [
        "tap Sign in", "waitfor Sign in with password",
        "type Email ann@example.test", "type Password ann-pass-1", "tap Sign in with password",
        "waitfor Signed in successfully.", "waitfor Sign out", "waitfor Groups:", "screen"
    ];

    [Fact]
    public void Password_sign_in_is_kept_across_a_restart_until_sign_out()
    {
        var data = PhoneRun.NewDataDir();
        // A stale built-in control server address: the list follows the address the name resolves to.
        var signIn = PhoneRun.Run(new() { ["MYDESK_SERVER_IP"] = "127.0.0.2" }, data, SignInAsAnn);
        // The assertions treat "timeout waiting" in a transcript as a waitfor step that never saw
        // its text.
        Assert.DoesNotContain("timeout waiting", signIn);
        // Carriage returns are stripped so this two-line match works whatever line endings the
        // process printed.
        Assert.Contains("ann@example.test\n  [Sign out]", signIn.Replace("\r", ""));

        var restarted = PhoneRun.Run(data, "waitfor Groups:", "screen");
        Assert.Contains("[Sign out]", restarted);

        var signOut = PhoneRun.Run(data, "waitfor Groups:", "tap Sign out", "waitfor Signed out.", "screen");
        Assert.DoesNotContain("timeout waiting", signOut);
        // Only the text after "Signed out." is checked, because screens printed earlier in the
        // same run may still list the saved computers.
        Assert.DoesNotContain("Office PC", signOut.Split("Signed out.").Last());

        var afterSignOut = PhoneRun.Run(data, "screen");
        Assert.Contains("Sign in to load saved computers.", afterSignOut);
    }

    [Fact]
    public void Refused_sign_ins_show_a_readable_reason_on_the_sign_in_page()
    {
        // The count is taken first, so the refused attempts below must leave the number of server
        // sessions unchanged.
        var sessions = backend.Host.State.Sessions.Count;
        var output = PhoneRun.Run(PhoneRun.NewDataDir(),
            "tap Sign in", "waitfor Sign in with password",
            "tap Sign in with password", "waitfor Sign-in failed.", "screen",
            "type Email ann@example.test", "type Password wrong-password", "tap Sign in with password", "waitfor Wrong email or password.",
            "tap Continue with Google", "waitfor Google sign-in is not available on this device", "screen");

        Assert.DoesNotContain("timeout waiting", output);
        Assert.Contains("An unexpected error occurred while signing in. Please try again.", output);
        Assert.Equal(sessions, backend.Host.State.Sessions.Count);
    }

    [Fact]
    public void A_session_the_server_no_longer_knows_is_cleared_on_the_next_start()
    {
        var data = PhoneRun.NewDataDir();
        PhoneRun.Run(data, SignInAsAnn);
        // Server sessions are cleared under the state's lock, so the token stored in the phone's
        // data folder no longer matches any session.
        lock (backend.Host.State.Sync) backend.Host.State.Sessions.Clear();

        // The one-second wait gives the start-up restore time to be refused before the screen is
        // printed.
        var restarted = PhoneRun.Run(data, "wait 1000", "screen");

        Assert.Contains("Sign in to load saved computers.", restarted);
        Assert.Contains("[Sign in]", restarted);
    }
}
