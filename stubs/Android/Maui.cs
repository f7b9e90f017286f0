// Stand-in for MAUI's Android layer (MauiApplication, MauiAppCompatActivity,
// Platform.CurrentActivity), the generated resource designer base, and the SkiaSharp MAUI canvas
// view, which draws off screen with real SkiaSharp so a frame can be saved as PNG.
using Android.Content;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace Microsoft.Maui
{
    /// <summary>Builds the MAUI app when the device creates the application.</summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        {
        }

        public IServiceProvider Services { get; private set; }
        public IApplication Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            var app = CreateMauiApp();
            Services = app.Services;
            Application = (IApplication)Services.GetService(typeof(IApplication));
            base.OnCreate();
        }
    }

    /// <summary>Creates the app's window when the activity is created, and passes on its lifecycle.</summary>
    public class MauiAppCompatActivity : Android.App.Activity
    {
        public static IWindow CurrentWindow { get; private set; }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var window = IPlatformApplication.Current.Application.CreateWindow(null);
            CurrentWindow = window;
            window.Created();
            window.Activated();
        }

        protected override void OnResume()
        {
            base.OnResume();
            CurrentWindow?.Resumed();
        }

        protected override void OnPause()
        {
            CurrentWindow?.Deactivated();
            base.OnPause();
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformCurrentActivity
    {
        extension(Platform)
        {
            public static Android.App.Activity CurrentActivity => Android.Device.CurrentActivity;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public partial class ResourceConstant
    {
    }
}

namespace SkiaSharp.Views.Maui
{
    public enum SKTouchAction
    {
        Pressed,
        Moved,
        Released,
        Cancelled
    }

    public sealed class SKTouchEventArgs(long id, SKTouchAction type, SKPoint location) : EventArgs
    {
        public long Id { get; } = id;
        public SKTouchAction ActionType { get; } = type;
        public SKPoint Location { get; } = location;
        public bool Handled { get; set; }
    }

    public sealed class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
    {
        public SKSurface Surface { get; } = surface;
        public SKImageInfo Info { get; } = info;
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    /// <summary>Draws into an off-screen surface the size of the phone screen (or of the view once laid out).</summary>
    public class SKCanvasView : Microsoft.Maui.Controls.View
    {
        private readonly object surfaceLock = new();
        private SKImage lastFrame;

        public bool EnableTouchEvents { get; set; }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public void InvalidateSurface()
        {
            var density = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.Density;
            var width = Width > 0 ? (int)(Width * density) : Android.Device.ScreenWidth;
            var height = Height > 0 ? (int)(Height * density) : Android.Device.ScreenHeight;
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            lock (surfaceLock)
            {
                lastFrame?.Dispose();
                lastFrame = surface.Snapshot();
            }
        }

        /// <summary>A finger on the screen, in surface pixels; returns whether the view handled it.</summary>
        public bool SendTouch(long id, SKTouchAction action, float x, float y)
        {
            if (!EnableTouchEvents) return false;
            var args = new SKTouchEventArgs(id, action, new SKPoint(x, y));
            Touch?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>Saves what the view drew last as PNG.</summary>
        public bool SavePng(string path)
        {
            lock (surfaceLock)
            {
                if (lastFrame == null) return false;
                using var data = lastFrame.Encode(SKEncodedImageFormat.Png, 100);
                using var file = File.Create(path);
                data.SaveTo(file);
                return true;
            }
        }
    }
}
