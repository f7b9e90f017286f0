/*
 * Starts the phone program with no backend, since this class is not in the backend collection. It
 * checks the main page, settings that persist in the data folder across runs, input checks on the
 * dialog pages, and the battery-saver theme. Tests that restart reuse one data folder, with one
 * PhoneRun.Run call per start.
 */
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The app started on the headless phone the way Android starts it, without a server.</summary>
public class StartTests
{
    [Fact]
    public void Main_page_opens_with_the_machine_id_that_survives_a_restart_and_copies_it()
    {
        var data = PhoneRun.NewDataDir();
        // Tapping the title copies the machine id, and the "clipboard" command prints what was
        // copied.
        var first = PhoneRun.Run(data, "tap MyDeskViewer (", "screen", "clipboard");

        // Captures a 12-character lower-case hex id followed by a dotted version number.
        var id = System.Text.RegularExpressions.Regex.Match(first, @"MyDeskViewer \(([0-9a-f]{12})\) \d+(\.\d+)+").Groups[1].Value;
        Assert.NotEmpty(id);
        Assert.Contains("Sign in to load saved computers.", first);
        Assert.Contains("Machine ID copied.", first);
        Assert.Contains("clipboard: " + id, first);
        Assert.Contains("[Remote OFF]", first);

        var second = PhoneRun.Run(data, "screen");
        // The same data folder must give the same id on the next start.
        Assert.Contains($"MyDeskViewer ({id})", second);
    }

    [Fact]
    public void Debug_setting_survives_a_restart_and_turns_on_the_log_file()
    {
        var data = PhoneRun.NewDataDir();
        // Debug takes effect only after a restart: the first run creates no log folder, and the
        // second writes "App: Started" to the log file.
        var first = PhoneRun.Run(data, "tap Debug OFF", "screen");
        Assert.Contains("DEBUG enabled. Restart app to apply.", first);
        Assert.Contains("[Debug ON]", first);
        Assert.False(Directory.Exists(Path.Combine(data, "log")));

        var second = PhoneRun.Run(data, "screen");
        Assert.Contains("[Debug ON]", second);
        Assert.Contains("App: Started", File.ReadAllText(Path.Combine(data, "log", "MyDeskViewerA.log")));
    }

    [Fact]
    public void Dialog_pages_check_their_input_and_close()
    {
        var output = PhoneRun.Run(PhoneRun.NewDataDir(),
            "tap Connect", "screen",
            "tap Sign in", "waitfor Sign in with password", "tap Cancel", "waitfor Sign in to load saved computers.",
            "tap Sign in", "waitfor Sign in with password", "back", "waitfor Sign in to load saved computers.", "screen",
            "tap Machine password", "waitfor Viewers must enter",
            "type New password abc", "tap Save", "screen",
            "type New password abcd", "type Confirm password abce", "tap Save", "screen", "tap Show password", "screen",
            "tap Cancel", "waitfor [MainPage]", "screen");

        Assert.Contains("Enter a Machine ID.", output);
        Assert.DoesNotContain("timeout waiting", output);
        Assert.Contains("Password must contain at least 4 characters.", output);
        Assert.Contains("Passwords do not match.", output);
        Assert.Contains("<New password: abcd>\n  <Confirm password: abce>", output.Replace("\r", ""));
        // The final Cancel must return to the main page, whose printed screen ends with the
        // Connect button and the sign-in hint.
        Assert.EndsWith("[Connect]\n  Sign in to load saved computers.", output.TrimEnd().Replace("\r", ""));
    }

    [Fact]
    public void Theme_turns_dark_while_the_battery_saver_is_on()
    {
        // Splitting on the echoed "> powersave" commands gives three pieces: the part before
        // battery saver is turned on, the part while it is on, and the part after it is off.
        var screens = PhoneRun.Run(PhoneRun.NewDataDir(), "powersave on", "screen", "powersave off", "screen").Split("> powersave");
        Assert.Contains("[MainPage] MyDeskViewer · theme Light", screens[0]);
        Assert.Contains("[MainPage] MyDeskViewer · theme Dark", screens[1]);
        Assert.Contains("[MainPage] MyDeskViewer · theme Light", screens[2]);
    }
}
