// Stand-in for the Android device: Android.Content, .Content.PM and .Content.Res, only the members
// the app calls. Services and activities behave as the device runs them (see Device.cs).
using Android.App;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public abstract class Context
    {
        public const string PowerService = "power";
        public const string DisplayService = "display";
        public const string MediaProjectionService = "media_projection";
        public const string NotificationService = "notification";

        public virtual string PackageName => Device.PackageName;
        public virtual ApplicationInfo ApplicationInfo { get; } = new() { PackageName = Device.PackageName };
        public virtual PackageManager PackageManager { get; } = new();
        public virtual Resources Resources { get; } = new();

        public virtual object GetSystemService(string name) => Device.GetSystemService(name);

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Receivers.Add((receiver, filter));
            return null;
        }

        /// <summary>
        /// Flags are ignored here. On Android they decide whether other apps may send to the
        /// receiver.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags)
            => RegisterReceiver(receiver, filter);

        /// <summary>Creates the service named by the intent and starts it, as the device does.</summary>
        public ComponentName StartForegroundService(Intent intent) => Device.StartService(this, intent);

        public bool StopService(Intent intent) => Device.StopService(intent);

        public virtual void StartActivity(Intent intent) => Device.StartActivity(this, intent);

        /// <summary>The app's external files folders; the first lies under the primary storage.</summary>
        public Java.IO.File[] GetExternalFilesDirs(string type)
        {
            // The type argument is ignored and only one folder comes back here. Android appends
            // the type as a subfolder and returns one folder per shared storage volume.
            var dir = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Android", "data", PackageName, "files");
            Directory.CreateDirectory(dir);
            return [new Java.IO.File(dir)];
        }
    }

    public class ContextWrapper : Context
    {
    }

    public sealed class ComponentName
    {
    }

    public class Intent : IDisposable
    {
        public Intent(string action) => Action = action;

        public Intent(Context context, Type type) => ComponentType = type;

        public string Action { get; }
        public Type ComponentType { get; }

        /// <summary>
        /// The URI is dropped and the intent is returned unchanged here. Android's SetData stores
        /// the URI on the intent.
        /// </summary>
        public Intent SetData(Android.Net.Uri data) => this;

        public void Dispose()
        {
        }
    }

    public sealed class IntentFilter(string action)
    {
        public string Action { get; } = action;
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [Flags]
    public enum ReceiverFlags
    {
        NotExported = 4
    }
}

namespace Android.Content.PM
{
    public static class ForegroundService
    {
        public const int TypeMediaProjection = 32;
    }

    public sealed class ApplicationInfo
    {
        public string PackageName { get; set; } = "";
        public int Icon { get; set; }
    }

    public sealed class PackageManager
    {
        public Intent GetLaunchIntentForPackage(string packageName)
            => Device.MainActivityType == null ? null : new Intent(null, Device.MainActivityType);
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024,
        UiMode = 512,
        ScreenLayout = 256,
        SmallestScreenSize = 2048,
        Density = 4096
    }

    public enum LaunchMode
    {
        SingleTop = 1
    }
}

namespace Android.Content.Res
{
    public sealed class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics => new()
        {
            WidthPixels = Device.ScreenWidth,
            HeightPixels = Device.ScreenHeight,
            DensityDpi = Android.Util.DisplayMetricsDensity.Xxhigh
        };
    }
}
