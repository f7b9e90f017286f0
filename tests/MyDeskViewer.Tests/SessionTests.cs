/*
 * Drives the phone program against the backend's simulated computers. It covers the grouped
 * computer list, sessions that carry touch and keyboard input, tools, clipboard, reboot and
 * machine-password prompts. Scripts print screens and take screenshots, and the tests check both
 * the transcript and the simulated computer's log and state. Wait is used where events reach the
 * computer after the phone run ends. Office and Lab are two seeded machine ids.
 */
using SkiaSharp;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The computer list and remote sessions, on the phone against the backend's simulated computers.</summary>
[Collection("backend")]
public class SessionTests(BackendFixture backend)
{
    private const string Office = "5e1f0a2b3c4d";
    private const string Lab = "7a7a7a7a7a7a";

    /// <summary>
    /// The shared sign-in prefix, also used by the other test classes. It ends once the list's
    /// "Groups:" header appears.
    /// </summary>
    internal static string[] SignIn(string email, string password) =>
    [
        "tap Sign in", "waitfor Sign in with password",
        $"type Email {email}", $"type Password {password}", "tap Sign in with password", "waitfor Groups:"
    ];

    [Fact]
    public void List_matches_live_computers_to_saved_ones_and_a_session_carries_input_both_ways()
    {
        var office = backend.Computer(Office);
        // Lab's last-seen time is moved back ten minutes under the lock, so its PING age lands
        // between 600 and 660 seconds.
        lock (backend.Host.State.Sync) backend.Host.State.LiveSender(Lab).LastSeenUtc = DateTime.UtcNow.AddMinutes(-10);
        var data = PhoneRun.NewDataDir();
        var shot = Path.Combine(data, "desktop.png");
        // Tapping the Office group header twice collapses it and opens it again. The touches are a
        // drag, a short tap and a 900 ms hold. On the keyboard, key 67 (Android DEL) removes the
        // "o" of "hallo" and key 66 (ENTER) adds a line break before "W".
        var output = PhoneRun.Run(data, [.. SignIn("ann@example.test", "ann-pass-1"),
            "screen", "tap Office (2)", "screen", "tap Office (2)",
            "tap Connect#4", "waitfor DX |", "wait 500", "shot " + shot,
            "touch down 200 400", "touch move 240 440", "touch move 280 480", "touch up 280 480", "wait 600",
            "touch down 200 400", "touch up 200 400", "wait 600",
            "touch down 300 600", "wait 900", "touch up 300 600", "wait 300",
            "tap Keyboard", "type hallo", "wait 300", "key 67", "key 66", "type W", "wait 300",
            "tap Refresh screen", "tap Q20", "waitfor DIALOG sheet", "answer 40", "waitfor JPEG quality set to 40",
            "tap X", "waitfor Groups:", "screen"]);

        Assert.DoesNotContain("timeout waiting", output);
        // Each printed main page starts with "[MainPage]", so splitting on it gives one piece per
        // screen.
        var screens = output.Replace("\r", "").Split("[MainPage]");
        var list = screens.First(s => s.Contains("Groups: 2, computers: 3, online: 2, offline: 1"));
        Assert.Contains("Home PC\n    offline, ann@HOME-PC\n    0badc0ffee00 | OFFLINE\n    [Connect] (disabled)", list);
        Assert.Contains("Office PC\n    ann@OFFICE-PC • sender: tcp", list);
        // Each computer's PING text is the relay's record of when it last heard from it.
        int Age(string id) => int.Parse(System.Text.RegularExpressions.Regex.Match(list, id + @" \| PING: (\d+)s ago").Groups[1].Value);
        // The upper bound of 660 leaves a minute for the run between the backdating and the screen
        // print.
        Assert.InRange(Age(Lab), 600, 660);
        Assert.True(Age(Office) < 600);
        // The screen printed after the first header tap has the Office group collapsed, and the
        // final screen shows it open again.
        var collapsed = screens.First(s => s.Contains("Show"));
        Assert.DoesNotContain("Office PC", collapsed);
        Assert.Contains("Office PC", screens.Last());

        using (var png = SKBitmap.Decode(shot))
            Assert.Contains(Enumerable.Range(0, png.Height).Select(y => png.GetPixel(png.Width / 2, y)),
                c => Math.Abs(c.Red - 0x0B) < 12 && Math.Abs(c.Green - 0x5C) < 12 && Math.Abs(c.Blue - 0x7A) < 12);

        Assert.True(Wait.Logged(office, "Left click at"));
        Assert.True(Wait.Logged(office, "Right click at"));
        // Only the end is checked, because the simulated computer is shared by the tests in the
        // collection and may already hold typed text.
        Assert.EndsWith("hall\nW", office.TypedText);
        Assert.True(Wait.Logged(office, "Full refresh #"));
        Assert.True(Wait.Logged(office, "JPEG quality 40"));
        Assert.True(Wait.Logged(office, "session closed: CloseButton"));
    }

    [Fact]
    public void Typed_machine_ids_connect_directly_once_reached_and_unknown_ones_end_in_a_readable_status()
    {
        // No sign-in is done here. The first connect goes through the relay. The second connect to
        // the same id shows "P2P direct", and the computer logs a direct session. An unknown id
        // ends in "Connection error".
        var output = PhoneRun.Run(PhoneRun.NewDataDir(),
            "type Machine ID 5E1F0A2B3C4D", "tap Connect#1", "waitfor DX |", "wait 500", "screen", "tap X", "waitfor [MainPage]",
            "tap Connect#1", "waitfor P2P direct", "touch down 100 100", "touch up 100 100", "tap X", "waitfor [MainPage]",
            "type Machine ID ffffffffffff", "tap Connect#1", "waitfor Connection error", "screen");

        Assert.DoesNotContain("timeout waiting", output);
        // The id typed in upper case is shown lower-cased in the status bar.
        Assert.Contains("DX | ENC:TLS1.3 | RELAY | IP:127.0.0.1 | ID:5e1f0a2b3c4d", output);
        Assert.True(Wait.Logged(backend.Computer(Office), "direct session 1"));
        Assert.Contains("ID:ffffffffffff", output);
    }

    [Fact]
    public void Remote_tools_input_block_clipboard_and_reboot_reach_the_computer()
    {
        var office = backend.Computer(Office);
        // A leftover temp file that the Clean TMP tool must delete.
        File.WriteAllText(Path.Combine(office.TempFolder, "left-over.tmp"), "x");
        office.ClipboardText = "from the computer";
        // Sessions opened earlier are counted first. This run must add at least two: its own
        // session and the one reopened after the restart.
        var sessionsBefore = office.Log.Count(l => l.Contains("opened by viewer"));
        var data = PhoneRun.NewDataDir();
        // The 9-second wait gives the reboot and reconnection time before input is blocked again
        // and the session is closed.
        var output = PhoneRun.Run(data, [.. SignIn("ann@example.test", "ann-pass-1"),
            "tap Connect#4", "waitfor DX |",
            "tap Tools", "waitfor DIALOG sheet", "answer Clean TMP", "waitfor Clean TMP result", "answer OK",
            "tap Block input", "waitfor Unblock input",
            "tap Get clipboard", "waitfor Clipboard: copied from Windows", "clipboard",
            "clipboard from the phone", "wait 2000",
            "tap Reboot", "waitfor DIALOG alert", "answer Reboot", "wait 9000", "screen",
            "tap Block input", "waitfor Unblock input", "tap X", "waitfor Groups:"]);

        Assert.DoesNotContain("timeout waiting", output);
        Assert.Empty(Directory.GetFiles(office.TempFolder));
        Assert.True(Wait.Logged(office, "Input blocked by viewer"));
        Assert.Equal("from the phone", office.ClipboardText);
        Assert.Contains("clipboard: from the computer", output);
        Assert.True(Wait.Logged(office, "is restarting"));
        Assert.True(Wait.Logged(office, "Restarted"));
        Assert.True(office.Log.Count(l => l.Contains("opened by viewer")) >= sessionsBefore + 2);
        // Leaving the session unblocks the computer's input.
        Assert.True(Wait.Until(() => !office.InputBlocked));
    }

    [Fact]
    public void Machine_password_is_asked_until_verified_and_then_saved_to_the_account()
    {
        // Lab needs a machine password. The wrong answer keeps the prompt open, and the right one
        // connects.
        var output = PhoneRun.Run(PhoneRun.NewDataDir(), [.. SignIn("ann@example.test", "ann-pass-1"),
            "tap Connect#3", "waitfor DIALOG prompt", "answer wrong-password", "waitfor Wrong machine password",
            "answer open-sesame", "waitfor Session connected", "screen", "tap X", "waitfor Groups:"]);

        Assert.DoesNotContain("timeout waiting", output);
        // The verified password is stored in the backend's seed on the peer record for user 2 and
        // Lab.
        Assert.Equal("open-sesame", backend.Host.State.Seed.Peers.Single(p => p.UserId == 2 && p.MachineId == Lab).AccessPassword);
        Assert.True(Wait.Logged(backend.Computer(Lab), "opened by viewer"));
    }
}
