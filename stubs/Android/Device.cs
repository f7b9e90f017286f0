// Stand-in for the Android device itself: its settings, screen, system services, and how it runs
// services and activities (StartForegroundService creates the service and calls OnStartCommand,
// StopSelf leads to OnDestroy, the screen-capture consent answers Ok through OnActivityResult, the
// all-files-access settings screen grants access and resumes the activity, a broadcast reaches the
// receivers registered for its action).
using Android.App;
using Android.Content;
using Microsoft.Maui.ApplicationModel;
using SkiaSharp;

namespace Android;

public static class Device
{
    public const string PackageName = "pl.elmetix.MyDeskViewerA";
    public const int ScreenWidth = 1080;
    public const int ScreenHeight = 2400;

    private static readonly Dictionary<Type, Service> RunningServices = new();
    private static int startId;
    private static long screenFrames;

    /// <summary>The phone's data folder (setting MYDESK_DATA_DIR), shared with the app's own files.</summary>
    public static string DataDir
    {
        get
        {
            var dir = System.Environment.GetEnvironmentVariable("MYDESK_DATA_DIR");
            dir = string.IsNullOrWhiteSpace(dir) ? Path.Combine(Path.GetTempPath(), "mydeskviewer") : dir;
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>A line the stand-in phone screen shows, so two phones can be told apart.</summary>
    public static string ScreenLabel { get; set; } = "";

    public static Type MainActivityType { get; set; }
    public static Activity CurrentActivity { get; internal set; }
    public static bool AllFilesAccess { get; internal set; }
    public static List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers { get; } = new();

    /// <summary>The battery saver; it starts as the setting PHONE_POWER_SAVE=1 says.</summary>
    public static bool PowerSaveMode { get; set; } = System.Environment.GetEnvironmentVariable("PHONE_POWER_SAVE") == "1";

    public static void StartApplication(Android.App.Application application)
    {
        Android.App.Application.Context = application;
        application.OnCreate();
    }

    public static void CreateActivity(Activity activity)
    {
        CurrentActivity = activity;
        activity.Create(null);
    }

    public static void ResumeActivity() => CurrentActivity?.Resume();

    /// <summary>Delivers a broadcast to each receiver registered for its action, as the device does.</summary>
    public static void SendBroadcast(Intent intent)
    {
        foreach (var (receiver, _) in Receivers.Where(r => r.Filter.Action == intent.Action).ToList())
            receiver.OnReceive(Android.App.Application.Context, intent);
    }

    public static void PauseActivity() => CurrentActivity?.Pause();

    internal static object GetSystemService(string name) => name switch
    {
        Context.PowerService => new Android.OS.PowerManager(),
        Context.DisplayService => new Android.Hardware.Display.DisplayManager(),
        Context.MediaProjectionService => new Android.Media.Projection.MediaProjectionManager(),
        Context.NotificationService => new NotificationManager(),
        _ => null
    };

    internal static ComponentName StartService(Context context, Intent intent)
    {
        var type = intent.ComponentType ?? throw new ArgumentException("The intent names no service.");
        Service service;
        lock (RunningServices)
        {
            if (!RunningServices.TryGetValue(type, out service))
            {
                service = (Service)Activator.CreateInstance(type);
                RunningServices[type] = service;
            }
        }
        var id = Interlocked.Increment(ref startId);
        MainThread.BeginInvokeOnMainThread(() => service.OnStartCommand(intent, 0, id));
        return new ComponentName();
    }

    internal static bool StopService(Intent intent)
    {
        Service service;
        lock (RunningServices)
        {
            if (intent.ComponentType == null || !RunningServices.TryGetValue(intent.ComponentType, out service)) return false;
        }
        StopService(service);
        return true;
    }

    internal static void StopService(Service service)
    {
        lock (RunningServices)
        {
            if (!RunningServices.TryGetValue(service.GetType(), out var running) || running != service) return;
            RunningServices.Remove(service.GetType());
        }
        MainThread.BeginInvokeOnMainThread(service.OnDestroy);
    }

    internal static void StartActivity(Context context, Intent intent)
    {
        if (intent.Action is "android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION" or "android.settings.MANAGE_ALL_FILES_ACCESS_PERMISSION")
        {
            // The settings screen opens over the app, the user grants access and returns.
            PauseActivity();
            AllFilesAccess = true;
            MainThread.BeginInvokeOnMainThread(ResumeActivity);
        }
    }

    internal static void StartActivityForResult(Activity activity, Intent intent, int requestCode)
    {
        if (intent.Action == Android.Media.Projection.MediaProjectionManager.ScreenCaptureAction)
        {
            // The consent dialog: the user taps "Start now".
            MainThread.BeginInvokeOnMainThread(() =>
                activity.DeliverResult(requestCode, Result.Ok, new Intent(Android.Media.Projection.MediaProjectionManager.ScreenCaptureGrantAction)));
        }
    }

    /// <summary>Draws the phone's screen at the given size and returns its RGBA pixels.</summary>
    internal static byte[] RenderScreen(int width, int height)
    {
        var frame = Interlocked.Increment(ref screenFrames);
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(0x1B, 0x2A, 0x41));
            using var font = new SKFont(SKTypeface.Default, height / 24f);
            using var paint = new SKPaint { Color = SKColors.White, IsAntialias = true };
            canvas.DrawText("Android phone", width * 0.08f, height * 0.15f, font, paint);
            canvas.DrawText(ScreenLabel, width * 0.08f, height * 0.25f, font, paint);
            canvas.DrawText(DateTime.Now.ToString("HH:mm:ss"), width * 0.08f, height * 0.35f, font, paint);
            paint.Color = new SKColor(0x27, 0xBF, 0x49);
            canvas.DrawRect(width * 0.08f, height * 0.45f, (frame % 10 + 1) * width * 0.084f, height * 0.03f, paint);
        }
        return bitmap.Bytes;
    }
}
