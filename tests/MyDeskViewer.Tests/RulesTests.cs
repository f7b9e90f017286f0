/*
 * Checks the app's internal rules directly, without the phone program. Private static helpers on
 * MainPage and SessionPage are reached by reflection. The stream quality controller, the quality
 * profiles and PhoneRemoteRuntime are used through their own members. Each test feeds fixed inputs
 * and asserts exact outputs, so a change to a threshold, a mapping or a text shows up here.
 */
using System.Reflection;
using pl.elmetix.MyDeskViewerA;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The rules the app's jobs rest on: stream quality, live-list dedup, status texts, keys and screen mapping.</summary>
public class RulesTests
{
    /// <summary>
    /// Finds a non-public static method by name and invokes it. A renamed method makes GetMethod
    /// return null, and the call then fails.
    /// </summary>
    private static T Call<T>(Type type, string method, params object[] args)
        => (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>
    /// Builds a sample over a 5000 ms window. It passes half of maxAssemblyMs and maxAssemblyMs
    /// itself as the two assembly-time values, and zero for the unnamed positions.
    /// </summary>
    private static AndroidAdaptiveStreamSample Sample(long bytes, int frames, int dropped = 0, double maxAssemblyMs = 0, long sinceFrame = 100, long sinceInput = -1)
        => new(5000, bytes, frames, 0, dropped, maxAssemblyMs / 2, maxAssemblyMs, 0, 0, 0, sinceFrame, sinceInput);

    [Fact]
    public void Stream_quality_waits_out_the_warmup_then_steps_down_on_trouble_and_up_when_stable()
    {
        var controller = new AndroidAdaptiveStreamQualityController();
        controller.Reset(1);
        // 900 KiB arriving with no frames decoded is the trouble case used below.
        var frozen = Sample(900 * 1024, 0);

        // Trace: frozen samples at 5 s and 15 s change nothing, and the one at 20 s steps P5 down
        // to P4.
        Assert.False(controller.Evaluate(frozen, 5, 5_000).ChangeProfile);
        Assert.False(controller.Evaluate(frozen, 5, 15_000).ChangeProfile);
        var down = controller.Evaluate(frozen, 5, 20_000);
        Assert.Equal((true, 4), (down.ChangeProfile, down.ProfileId));
        Assert.Contains("down P5->P4", down.StatusText);

        // Below the automatic floor the profile goes straight back to P3, and P3 is never left downwards.
        Assert.Equal(3, controller.Evaluate(frozen, 1, 21_000).ProfileId);
        Assert.False(controller.Evaluate(frozen, 3, 60_000).ChangeProfile);
        Assert.False(controller.Evaluate(frozen, 3, 65_000).ChangeProfile);

        var stable = Sample(300 * 1024, 5);
        // Trace: 300 KiB and 5 frames per 5 s. The stable sample at 90 s alone changes nothing,
        // and the one at 95 s moves P3 up to P4.
        Assert.False(controller.Evaluate(stable, 3, 90_000).ChangeProfile);
        var up = controller.Evaluate(stable, 3, 95_000);
        Assert.Equal((true, 4), (up.ChangeProfile, up.ProfileId));

        // Out-of-range arguments give the end profiles: 0 gives id 1 and 11 gives id 10.
        Assert.Equal((1, 10), (AndroidStreamQualityProfiles.Get(0).Id, AndroidStreamQualityProfiles.Get(11).Id));
        // 250,000 bytes over 1000 ms is 2,000 bits per millisecond, which is 2.0 Mbit/s.
        Assert.Equal(2.0, new AndroidAdaptiveStreamSample(1000, 250_000, 1, 0, 0, 0, 0, 94, 10, 4, 0, -1).MegabitsPerSecond);
        Assert.Equal(6.0, new AndroidAdaptiveStreamSample(1000, 0, 0, 0, 0, 0, 0, 94, 10, 4, 0, -1).LossPercent);
    }

    [Fact]
    public void Live_list_keeps_the_freshest_entry_per_computer_and_login()
    {
        // A local factory for online sender entries that differ only in id, device, login and
        // last-seen time.
        MainPage.PeerInfo Live(int id, string device, string login, long seen) => new() { Id = id, DeviceId = device, Login = login, Name = "unknown", SeenMs = seen, Role = "sender", IsOnline = true };
        // Entries 1 and 2 differ only in letter case, and 2 is fresher (300 against 100), so 1 is
        // dropped. Entry 3 has another login and stays. Entries 4 and 5 have no device or login,
        // so they fall back to id keys and both stay.
        var peers = new List<MainPage.PeerInfo>
        {
            Live(1, "5E1F0A2B3C4D", "ann@PC", 100), Live(2, "5e1f0a2b3c4d", "ANN@pc", 300), Live(3, "5e1f0a2b3c4d", "bob@PC", 50),
            Live(4, "", "", 10), Live(5, "", "", 10)
        };

        var unique = Call<List<MainPage.PeerInfo>>(typeof(MainPage), "DeduplicateOnlinePeers", peers);

        Assert.Equal(new[] { 2, 3, 4, 5 }, unique.Select(p => p.Id).Order());
        // The key lowercases both the device and the login, which is why entries 1 and 2 collide.
        Assert.Equal("device-login:5e1f0a2b3c4d|ann@pc", Call<string>(typeof(MainPage), "GetLivePeerKey", peers[0]));
        Assert.Equal("id:4", Call<string>(typeof(MainPage), "GetLivePeerKey", peers[3]));
    }

    [Theory]
    [InlineData("Connected id=12", "Connected")]
    [InlineData("Session accepted sid=3", "Session connected")]
    [InlineData("CONNECT_DEVICEID 5e1f", "Connecting to computer")]
    [InlineData("Disconnected: reset", "Disconnected")]
    [InlineData("  Wrong machine password ", "Wrong machine password")]
    public void Service_status_texts_become_user_phrases(string text, string shown)
        => Assert.Equal(shown, Call<string>(typeof(SessionPage), "SanitizeUserStatus", text));

    [Fact]
    public void Bottom_bar_labels_normalize_the_control_transport_and_capture_modes()
    {
        // Trace: 1 rises to 5, 22 rounds down to 20, 23 rounds up to 25 and 250 is capped at 100.
        // A blank capture text shows WAIT.
        Assert.Equal("control", Call<string>(typeof(SessionPage), "NormalizeTransportForBottomStatus", "TLS control"));
        Assert.Equal("EcoDX", Call<string>(typeof(SessionPage), "NormalizeCaptureStatus", "ecodx 30fps"));
        Assert.Equal("FULL DX", Call<string>(typeof(SessionPage), "NormalizeCaptureStatus", "dx full"));
        Assert.Equal("WAIT", Call<string>(typeof(SessionPage), "NormalizeCaptureStatus", " "));
        Assert.Equal(new[] { 5, 20, 25, 100 }, new[] { 1, 22, 23, 250 }.Select(q => Call<int>(typeof(SessionPage), "NormalizeJpegQuality", q)));
    }

    [Fact]
    public void Hardware_keys_map_to_windows_keys_and_lock_screen_logins_are_recognised()
    {
        // Android key codes 29 (A), 7 (0) and 131 (F1) map to the Windows virtual keys 0x41, 0x30
        // and 0x70. An unknown code such as 500 maps to 0.
        Assert.Equal(new[] { 0x41, 0x30, 0x70, 0 }, new[] { 29, 7, 131, 500 }.Select(k => Call<int>(typeof(SessionPage), "AndroidKeyCodeToWindowsVirtualKey", k)));
        // NO-USER and a user name ending in "$" count as machine logins, while a real user or an
        // empty user part does not.
        Assert.True(Call<bool>(typeof(SessionPage), "IsMachineLoginIdentity", "NO-USER@OFFICE-PC"));
        Assert.True(Call<bool>(typeof(SessionPage), "IsMachineLoginIdentity", "office-pc$@OFFICE-PC"));
        Assert.False(Call<bool>(typeof(SessionPage), "IsMachineLoginIdentity", "ann@OFFICE-PC"));
        Assert.False(Call<bool>(typeof(SessionPage), "IsMachineLoginIdentity", "@OFFICE-PC"));
    }

    [Fact]
    public void Stream_coordinates_scale_to_the_phone_screen_and_stay_on_it()
    {
        // A 1080×2400 screen with a 540×1200 stream doubles each coordinate, so (100, 200) becomes
        // (200, 400). Out-of-range points clamp to the screen: 9999 becomes 1079, the last column,
        // and -5 becomes 0.
        PhoneRemoteRuntime.SetGeometry(1080, 2400, 540, 1200);
        Assert.Equal((200, 400), PhoneRemoteRuntime.MapToScreen(100, 200));
        Assert.Equal((1079, 0), PhoneRemoteRuntime.MapToScreen(9999, -5));
    }
}
