/*
 * Runs two phone programs signed in to one account. Phone A turns Remote ON and sets a machine
 * password, and phone B opens a session to A's machine id. Phone A runs on a background task with
 * long waits, so it keeps sharing while the test polls the backend's live list for A. The test
 * then runs phone B and finally awaits A's transcript. Both transcripts, B's screenshot and the
 * live list after A signs out are checked.
 */
using SkiaSharp;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>"Remote ON": one phone shares its screen, another phone of the same account opens a session to it.</summary>
[Collection("backend")]
public class PhoneSenderTests(BackendFixture backend)
{
    /// <summary>
    /// Looks up phone A in the relay's live list by role, login and device name, under the state
    /// lock. It returns null while A is not registered.
    /// </summary>
    private Backend.LiveClient LivePhone(string email)
    {
        lock (backend.Host.State.Sync)
            return backend.Host.State.Live.Values.FirstOrDefault(c => c.Role == "sender" && c.Login == email && c.Name == "Android phone");
    }

    [Fact]
    public async Task A_phone_shares_its_screen_with_a_machine_password_until_it_stops()
    {
        var dataA = PhoneRun.NewDataDir();
        var dataB = PhoneRun.NewDataDir();
        // The 2-second and 35-second waits keep A sharing long enough for B to sign in, connect
        // and take its screenshot before A turns sharing off and signs out.
        var phoneA = Task.Run(() => PhoneRun.Run(dataA, [.. SessionTests.SignIn("admin@example.test", "admin-pass-1"),
            "tap Remote OFF", "waitfor Remote ON", "screen",
            "tap Machine password", "waitfor Viewers must enter", "type New password phone-pass", "type Confirm password phone-pass",
            "tap Save", "wait 2000",
            "wait 35000", "tap Remote ON", "waitfor Remote OFF", "screen", "tap Sign out", "waitfor Signed out.", "wait 3000"]));

        // B is not started until A is live and its saved machine password has reached the backend,
        // waiting up to 30 seconds.
        Assert.True(Wait.Until(() => LivePhone("admin@example.test") != null && backend.Host.State.MachinePasswordOf(LivePhone("admin@example.test").MachineId).Length > 0, 30000));
        var idA = LivePhone("admin@example.test").MachineId;
        var shot = Path.Combine(dataB, "phone-a.png");
        // The first answer is wrong on purpose. The prompt must report it and ask again, and the
        // second answer opens the session.
        var viewer = PhoneRun.Run(dataB, [.. SessionTests.SignIn("admin@example.test", "admin-pass-1"),
            "waitfor " + idA, "screen",
            $"type Machine ID {idA}", "tap Connect#1", "waitfor DIALOG prompt", "answer not-it", "waitfor Wrong machine password",
            "answer phone-pass", "waitfor MediaProjection", "wait 1500", "shot " + shot, "tap X", "waitfor Groups:"]);

        var outputA = await phoneA;
        Assert.DoesNotContain("timeout waiting", viewer);
        Assert.Contains($"{idA} | PING", viewer);
        Assert.Contains("Phone screen sharing active", outputA);
        Assert.Contains("Screen sharing stopped", outputA);
        Assert.DoesNotContain("timeout waiting", outputA);
        // Scans the screenshot's centre column for one pixel within 12 of the expected colour in
        // each channel, so image compression noise cannot fail the check.
        using (var png = SKBitmap.Decode(shot))
            Assert.Contains(Enumerable.Range(0, png.Height).Select(y => png.GetPixel(png.Width / 2, y)),
                c => Math.Abs(c.Red - 0x1B) < 12 && Math.Abs(c.Green - 0x2A) < 12 && Math.Abs(c.Blue - 0x41) < 12);

        // Signed out, phone A is no longer in B's list.
        Assert.True(Wait.Until(() => LivePhone("admin@example.test") == null || LivePhone("admin@example.test").MachineId != idA));
        // A fresh run of B with its stored session must no longer list A's id after the "Groups:"
        // header.
        var after = PhoneRun.Run(dataB, "waitfor Groups:", "screen");
        Assert.DoesNotContain(idA, after.Split("Groups:").Last());
    }

    [Fact]
    public void Screen_sharing_that_was_on_comes_back_on_a_restart_with_the_button_on()
    {
        var data = PhoneRun.NewDataDir();
        // Turning sharing on and then quitting leaves the setting stored in the data folder.
        PhoneRun.Run(data, [.. SessionTests.SignIn("bob@example.test", "bob-pass-1"), "tap Remote OFF", "waitfor [Remote ON]"]);

        // On restart the button must already read Remote ON without a tap. Turning it off must
        // then stop sharing.
        var restart = PhoneRun.Run(data, "waitfor [Remote ON]", "tap Remote ON", "waitfor [Remote OFF]", "waitfor Screen sharing stopped");
        Assert.DoesNotContain("timeout waiting", restart);
    }
}
