/*
 * Drives the phone-as-sender feature: the sender host is brought online after sign-in or on a
 * later start, and screen sharing is switched by asking MainActivity for capture consent.
 * IsRunning and PermissionFlowRequested are static state shared with the rest of the app, and
 * listeners follow every change through StatusChanged. The enabled preference remembers whether
 * sharing was on, so TryContinueAutoStartAsync can ask for consent again after a restart.
 */
using elmetix;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// "Remote ON/OFF": the phone as a sender. After sign-in the sender is online; the toggle asks for
/// the screen-capture consent and starts or stops the projection service.
/// </summary>
internal static class PhoneRemoteController
{
    private const string LogPrefix = "PhoneRemoteController.cs";
    private const string EnabledPreferenceKey = "phone-remote-enabled-v1";

    public static event Action<string>? StatusChanged;

    public static bool IsRunning { get; private set; }
    public static bool PermissionFlowRequested { get; private set; }

    public static async Task StartAfterLoginAsync(string from)
    {
        await PhoneRemoteSenderHost.EnsureStartedAsync(from);
    }

    /// <summary>
    /// On a later start: the sender comes online again, and screen sharing is asked for again when
    /// it was on.
    /// </summary>
    public static async Task TryContinueAutoStartAsync(string from)
    {
        if (ApiSessionService.GetStoredSessionInfo() == null)
            return;

        await PhoneRemoteSenderHost.EnsureStartedAsync(from);
        // Consent is asked for again only when sharing was left on and this process has not marked
        // itself running.
        if (Preferences.Default.Get(EnabledPreferenceKey, false) && !IsRunning)
            await StartProjectionAsync(from);
    }

    public static async Task ToggleAsync()
    {
        // Either flag counts as running, since a granted projection makes MainActivity's flag true
        // while IsRunning stays false; stopping clears the preference so no auto-start follows.
        if (IsRunning || MainActivity.IsPhoneRemoteProjectionActive)
        {
            Preferences.Default.Set(EnabledPreferenceKey, false);
            MainActivity.StopPhoneRemoteProjection();
            SetState(false, "Screen sharing stopped; phone sender remains online");
            return;
        }

        await PhoneRemoteSenderHost.EnsureStartedAsync(nameof(ToggleAsync));
        await StartProjectionAsync(nameof(ToggleAsync));
    }

    /// <summary>
    /// Unlike the toggle, this also takes the sender host offline, not just the screen sharing.
    /// </summary>
    public static async Task StopAsync()
    {
        MainActivity.StopPhoneRemoteProjection();
        await PhoneRemoteSenderHost.StopAsync(nameof(StopAsync));
        SetState(false, "Remote access stopped");
    }

    public static Task<bool> SetMachinePasswordAsync(string password)
        => PhoneRemoteSenderHost.SetMachinePasswordAsync(password, nameof(SetMachinePasswordAsync));

    public static void SetState(bool running, string status)
    {
        IsRunning = running;
        PermissionFlowRequested = false;
        _ = elog.log(LogPrefix, nameof(SetState), $"running={running}, {status}");
        StatusChanged?.Invoke(status);
    }

    private static async Task StartProjectionAsync(string from)
    {
        // Set before the consent dialog opens and cleared in finally, so it is true only while the
        // request is outstanding.
        PermissionFlowRequested = true;
        StatusChanged?.Invoke("Waiting for screen sharing permission...");
        try
        {
            var granted = await MainActivity.RequestPhoneRemoteProjectionAsync();
            // The preference follows the answer: a refusal turns auto-start off, a grant keeps it
            // on for the next start.
            Preferences.Default.Set(EnabledPreferenceKey, granted);
            if (!granted)
                SetState(false, "Screen sharing permission was not granted");
        }
        finally
        {
            PermissionFlowRequested = false;
            await elog.log(LogPrefix, from, "Screen sharing permission flow finished.");
        }
    }
}
