/*
 * Keeps the app's forced theme in step with the system, choosing dark whenever the OS asks for
 * dark or battery saver is on, and light otherwise. Initialize stores the app and, on its first
 * call only, subscribes to requested-theme changes and registers a power-save broadcast receiver.
 * Both of those triggers funnel into Refresh, which recomputes the theme on the main thread.
 */
using Android.Content;
using Android.OS;
using MainApplication = Android.App.Application; // Alias to avoid confusion with MAUI Application

namespace pl.elmetix.MyDeskViewerA
{
    internal static class AppThemeManager
    {
        private static Microsoft.Maui.Controls.Application? application;
        private static bool initialized;
        private static PowerSaveModeReceiver? powerSaveModeReceiver;

        public static void Initialize(Microsoft.Maui.Controls.Application app)
        {
            // The stored app is replaced on every call, but the event subscription below stays on
            // the app passed in the first call.
            application = app;

            if (!initialized)
            {
                initialized = true;
                app.RequestedThemeChanged += OnRequestedThemeChanged;
                RegisterPowerSaveModeReceiver();
            }

            Refresh();
        }

        public static void Refresh()
        {
            // The work is posted to the main thread, so Refresh can be called from any thread and
            // returns before the theme is evaluated.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                var app = application ?? Microsoft.Maui.Controls.Application.Current;
                if (app is null)
                    return;

                // For example, a light system theme with battery saver on still yields Dark; Light
                // results only when both inputs are off.
                var desired = Microsoft.Maui.ApplicationModel.AppInfo.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark || IsPowerSaveModeEnabled()
                    ? Microsoft.Maui.ApplicationModel.AppTheme.Dark
                    : Microsoft.Maui.ApplicationModel.AppTheme.Light;

                if (app.UserAppTheme != desired)
                    app.UserAppTheme = desired;
            });
        }

        private static void OnRequestedThemeChanged(object? sender, Microsoft.Maui.Controls.AppThemeChangedEventArgs e)
        {
            Refresh();
        }

        private static bool IsPowerSaveModeEnabled()
        {
            return MainApplication.Context.GetSystemService(Context.PowerService) is PowerManager powerManager
                && powerManager.IsPowerSaveMode;
        }

        private static void RegisterPowerSaveModeReceiver()
        {
            // This guard keeps a single receiver, so one broadcast causes only one Refresh.
            if (powerSaveModeReceiver is not null)
                return;

            try
            {
                var context = MainApplication.Context;
                powerSaveModeReceiver = new PowerSaveModeReceiver();
                var filter = new IntentFilter(PowerManager.ActionPowerSaveModeChanged);

                // The overload taking ReceiverFlags exists from API 33, and NotExported limits the
                // receiver to broadcasts the system sends.
                if (OperatingSystem.IsAndroidVersionAtLeast(33))
                    context.RegisterReceiver(powerSaveModeReceiver, filter, ReceiverFlags.NotExported);
                else
                    context.RegisterReceiver(powerSaveModeReceiver, filter);
            }
            catch
            {
                // After a failure, power-save changes no longer trigger Refresh, while system
                // theme changes still do.
                powerSaveModeReceiver = null;
            }
        }

        private sealed class PowerSaveModeReceiver : BroadcastReceiver
        {
            public override void OnReceive(Context? context, Intent? intent)
            {
                Refresh();
            }
        }
    }
}
