/*
 * Android host activity for the MAUI app that also brokers the screen-capture consent.
 * RequestPhoneRemoteProjectionAsync launches the system capture dialog and returns a task that
 * OnActivityResult completes; on Ok the grant is stored in PhoneRemoteProjectionGrant and the
 * foreground projection service is started. Current, IsPhoneRemoteProjectionActive and the pending
 * consent are static state shared with the rest of the app, and DispatchKeyEvent lets a registered
 * handler take hardware keys first.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media.Projection;
using Android.OS;
using Android.Views;
using elmetix;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// SingleTop and the listed configuration changes keep one activity instance that handles rotation,
/// density and UI-mode changes itself rather than being recreated.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    private const string LogPrefix = "MainActivity.cs";
    /// <summary>
    /// Identifies the capture dialog's result among other results arriving in OnActivityResult.
    /// </summary>
    private const int ScreenCaptureRequestCode = 35902;
    /// <summary>
    /// At most one consent request is pending at a time.
    /// </summary>
    private static TaskCompletionSource<bool>? projectionConsent;

    /// <summary>
    /// The running activity, for the parts that need one (storage settings, screen capture).
    /// </summary>
    public static MainActivity? Current { get; private set; }

    /// <summary>
    /// While a session page has the keyboard, hardware keys go to it first (Android key code,
    /// down); returning true consumes the key.
    /// </summary>
    public static Func<int, bool, bool>? RemoteHardwareKeyHandler { get; set; }

    public static bool IsPhoneRemoteProjectionActive { get; private set; }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // Set before base.OnCreate, so Current is already available to anything that runs during
        // it.
        Current = this;
        base.OnCreate(savedInstanceState);
    }

    protected override void OnResume()
    {
        // Refreshed on each resume, so Current points at the activity that is in front again.
        Current = this;
        base.OnResume();
        // Returning from the all-files-access settings screen.
        DeviceFileStorage.NotifyPermissionStateChanged();
    }

    /// <summary>
    /// Asks the user for the screen-capture consent; on Ok the grant is kept and the projection
    /// service is started. Returns whether the user agreed.
    /// </summary>
    public static Task<bool> RequestPhoneRemoteProjectionAsync()
    {
        var activity = Current ?? throw new InvalidOperationException("The Android activity is not available.");
        var consent = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The atomic swap means a second request while the dialog is open resolves the first
        // caller with false instead of leaving it waiting.
        Interlocked.Exchange(ref projectionConsent, consent)?.TrySetResult(false);
        var manager = (MediaProjectionManager)activity.GetSystemService(MediaProjectionService);
        // The answer comes back through OnActivityResult; the returned task stays pending until
        // then.
        activity.StartActivityForResult(manager.CreateScreenCaptureIntent(), ScreenCaptureRequestCode);
        return consent.Task;
    }

    public static void StopPhoneRemoteProjection()
    {
        var activity = Current;
        // The service is stopped only when the flag says it was started; the flag is cleared
        // either way.
        if (activity != null && IsPhoneRemoteProjectionActive)
            activity.StopService(new Intent(activity, typeof(PhoneRemoteForegroundService)));
        MarkPhoneRemoteProjectionStopped();
    }

    public static void MarkPhoneRemoteProjectionStopped()
    {
        IsPhoneRemoteProjectionActive = false;
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // File-storage permission results are handled first and end the callback.
        if (DeviceFileStorage.TryHandleActivityResult(requestCode, resultCode, data))
            return;

        if (requestCode != ScreenCaptureRequestCode)
            return;

        // Taken on refusal too, so the slot is empty for the next request.
        var consent = Interlocked.Exchange(ref projectionConsent, null);
        if (resultCode != Result.Ok || data == null)
        {
            _ = elog.log(LogPrefix, nameof(OnActivityResult), "Screen capture consent refused.");
            consent?.TrySetResult(false);
            return;
        }

        // The grant is stored before the service starts, because the service takes it from
        // PhoneRemoteProjectionGrant.
        PhoneRemoteProjectionGrant.Store(resultCode, data);
        IsPhoneRemoteProjectionActive = true;
        StartForegroundService(new Intent(this, typeof(PhoneRemoteForegroundService)));
        _ = elog.log(LogPrefix, nameof(OnActivityResult), "Screen capture consent granted; projection service started.");
        consent?.TrySetResult(true);
    }

    public override bool DispatchKeyEvent(KeyEvent e)
    {
        var handler = RemoteHardwareKeyHandler;
        // Only down and up actions reach the handler; any other action and any key the handler
        // declines go to the base dispatch.
        if (handler != null && e.Action is KeyEventActions.Down or KeyEventActions.Up &&
            handler(e.KeyCode, e.Action == KeyEventActions.Down))
            return true;

        return base.DispatchKeyEvent(e);
    }
}
