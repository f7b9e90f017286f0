// Stand-in for the Android device: Android.App, .OS, .Util, .Net, .Runtime and the Java types the
// app touches, only the members the app calls.
using Android.Content;

namespace Android.App
{
    /// <summary>
    /// Imitates the Android and Java types the app uses; an Activity gets its lifecycle calls only
    /// through its internal Create, Resume, Pause and DeliverResult, and stopping services or
    /// starting activities goes to Device.
    /// </summary>
    public class Application : ContextWrapper
    {
        /// <summary>The running application, set when the device starts it.</summary>
        public static Context Context { get; internal set; }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : ContextWrapper
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual bool DispatchKeyEvent(Android.Views.KeyEvent e) => false;

        /// <summary>The device answers the screen-capture consent through OnActivityResult.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivityForResult(this, intent, requestCode);

        internal void Create(Android.OS.Bundle state) => OnCreate(state);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public abstract class Service : ContextWrapper
    {
        public abstract Android.OS.IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Does nothing in this stub, whereas Android promotes the service to the foreground and
        /// shows the notification.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
        }

        public void StartForeground(int id, Notification notification, int foregroundServiceType) => StartForeground(id, notification);

        public void StopSelf() => Device.StopService(this);

        public void StopSelf(int startId) => Device.StopService(this);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public int ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    public enum Result
    {
        Ok = -1
    }

    public enum StartCommandResult
    {
        NotSticky = 2
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public sealed class Notification
    {
        public const string CategoryService = "service";

        public sealed class Builder
        {
            public Builder(Context context, string channelId)
            {
            }

            public Builder(Context context)
            {
            }

            /// <summary>
            /// Each setter ignores its argument, so Build returns an empty Notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentTitle(string title) => this;
            public Builder SetContentText(string text) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetOnlyAlertOnce(bool once) => this;
            public Builder SetCategory(string category) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Notification Build() => new();
        }
    }

    public sealed class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
        }

        public string Description { get; set; } = "";
    }

    public enum NotificationImportance
    {
        Low = 2
    }

    public sealed class NotificationManager
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }
    }

    public sealed class PendingIntent
    {
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new();
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 134217728,
        Immutable = 67108864
    }
}

namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API level 34 here, unlike a real device, which reports its own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public enum BuildVersionCodes
    {
        UpsideDownCake = 34
    }

    public sealed class Bundle
    {
    }

    public interface IBinder
    {
    }

    public sealed class Looper
    {
        public static Looper MainLooper { get; } = new();
    }

    public sealed class Handler(Looper looper)
    {
    }

    public sealed class PowerManager
    {
        public const string ActionPowerSaveModeChanged = "android.os.action.POWER_SAVE_MODE_CHANGED";

        public bool IsPowerSaveMode => Device.PowerSaveMode;

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new();

        public sealed class WakeLock : IDisposable
        {
            public bool IsHeld { get; private set; }
            /// <summary>
            /// Acquire and Release only flip IsHeld, so one Release undoes any number of Acquire
            /// calls, while an Android wake lock is reference counted by default.
            /// </summary>
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
            public void Dispose() => IsHeld = false;
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1
    }

    public static class Environment
    {
        /// <summary>Shared storage of the stand-in phone, a folder under its data folder.</summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                var dir = Path.Combine(Device.DataDir, "storage", "emulated", "0");
                Directory.CreateDirectory(dir);
                return new Java.IO.File(dir);
            }
        }

        /// <summary>All-files access, granted through the settings screen.</summary>
        public static bool IsExternalStorageManager => Device.AllFilesAccess;
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes nothing and returns 0 in this stub, unlike Android, which writes to the log and
        /// returns the number of bytes written.
        /// </summary>
        public static int Info(string tag, string message) => 0;
    }

    public sealed class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public DisplayMetricsDensity DensityDpi { get; set; } = DisplayMetricsDensity.Medium;
    }

    public enum DisplayMetricsDensity
    {
        Medium = 160,
        Xxhigh = 480
    }
}

namespace Android.Net
{
    public sealed class Uri
    {
        public static Uri Parse(string text) => new();
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }
}

namespace Java.IO
{
    public sealed class File(string path)
    {
        public string AbsolutePath { get; } = System.IO.Path.GetFullPath(path);
    }
}

namespace Java.Nio
{
    public sealed class ByteBuffer(byte[] bytes)
    {
        public byte[] Bytes { get; } = bytes;
    }
}
