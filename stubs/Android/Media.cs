// Stand-in for the Android device: MediaProjection, VirtualDisplay, ImageReader, Bitmap and the
// display types, only the members the app calls. The virtual display shows the stand-in phone
// screen (Device.RenderScreen); Bitmap encodes JPEG with SkiaSharp.
using Android.Content;
using SkiaSharp;

namespace Android.Media
{
    public enum ImageFormatType
    {
        Rgba8888 = 1
    }

    public sealed class ImageReader : IDisposable
    {
        private ImageReader(int width, int height) => Surface = new Android.Views.Surface(width, height);

        public Android.Views.Surface Surface { get; }

        /// <summary>
        /// Format and maxImages are ignored here, and Close on an image does nothing. On Android,
        /// maxImages caps how many acquired images may be open at once.
        /// </summary>
        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages) => new(width, height);

        /// <summary>The newest frame of the virtual display drawing into this reader, or null before one is attached.</summary>
        public Image AcquireLatestImage()
        {
            if (Surface.Display == null || Surface.Display.Released) return null;
            // A new frame is drawn on every call here, while Android gives null when no new frame
            // has arrived. The row stride is exactly width times four, while a device may pad its
            // rows.
            return new Image(Device.RenderScreen(Surface.Width, Surface.Height), Surface.Width * 4);
        }

        public void Close() => Surface.Display = null;

        public void Dispose() => Close();
    }

    public sealed class Image(byte[] rgba, int rowStride) : IDisposable
    {
        public Plane[] GetPlanes() => [new Plane(new Java.Nio.ByteBuffer(rgba), 4, rowStride)];

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        public sealed class Plane(Java.Nio.ByteBuffer buffer, int pixelStride, int rowStride)
        {
            public Java.Nio.ByteBuffer Buffer { get; } = buffer;
            public int PixelStride { get; } = pixelStride;
            public int RowStride { get; } = rowStride;
        }
    }
}

namespace Android.Media.Projection
{
    public sealed class MediaProjectionManager
    {
        public const string ScreenCaptureAction = "android.media.projection.SCREEN_CAPTURE_CONSENT";
        public const string ScreenCaptureGrantAction = "android.media.projection.SCREEN_CAPTURE_GRANT";

        public Intent CreateScreenCaptureIntent() => new(ScreenCaptureAction);

        /// <summary>Only the grant that the consent screen answered with Ok yields a projection.</summary>
        public MediaProjection GetMediaProjection(int resultCode, Intent resultData)
            => resultCode == (int)Android.App.Result.Ok && resultData?.Action == ScreenCaptureGrantAction ? new MediaProjection() : null;
    }

    public sealed class MediaProjection : IDisposable
    {
        private readonly List<Callback> callbacks = new();
        private bool stopped;

        public void RegisterCallback(Callback callback, Android.OS.Handler handler) => callbacks.Add(callback);

        public void UnregisterCallback(Callback callback) => callbacks.Remove(callback);

        public Android.Hardware.Display.VirtualDisplay CreateVirtualDisplay(string name, int width, int height, int dpi,
            Android.Views.DisplayFlags flags, Android.Views.Surface surface, Android.Hardware.Display.VirtualDisplay.Callback callback, Android.OS.Handler handler)
            => stopped ? null : new Android.Hardware.Display.VirtualDisplay(surface);

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            // Callbacks run at once on the calling thread here, and the handler given at
            // registration is ignored. Android posts them to that handler.
            foreach (var callback in callbacks.ToArray()) callback.OnStop();
        }

        public void Dispose()
        {
        }

        public abstract class Callback
        {
            public virtual void OnStop()
            {
            }
        }
    }
}

namespace Android.Hardware.Display
{
    public sealed class DisplayManager
    {
        public Android.Views.Display GetDisplay(int displayId) => displayId == Android.Views.Display.DefaultDisplay ? new Android.Views.Display() : null;
    }

    public sealed class VirtualDisplay : IDisposable
    {
        private Android.Views.Surface surface;

        internal VirtualDisplay(Android.Views.Surface surface) => Surface = surface;

        internal bool Released { get; private set; }

        public Android.Views.Surface Surface
        {
            get => surface;
            set
            {
                if (surface != null) surface.Display = null;
                surface = value;
                if (surface != null) surface.Display = this;
            }
        }

        /// <summary>
        /// Resizing does nothing here, unlike Android. Frames keep the size of the reader's
        /// surface.
        /// </summary>
        public void Resize(int width, int height, int densityDpi)
        {
        }

        public void Release()
        {
            Released = true;
            Surface = null;
        }

        public void Dispose() => Release();

        public abstract class Callback
        {
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum DisplayFlags
    {
        Round = 16
    }

    public sealed class Display
    {
        public const int DefaultDisplay = 0;

        public void GetRealMetrics(Android.Util.DisplayMetrics metrics)
        {
            // Only width and height are set here, while Android also fills the density fields.
            metrics.WidthPixels = Device.ScreenWidth;
            metrics.HeightPixels = Device.ScreenHeight;
        }
    }

    public sealed class Surface(int width, int height)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        internal Android.Hardware.Display.VirtualDisplay Display { get; set; }
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1
    }

    public sealed class KeyEvent(KeyEventActions action, int keyCode)
    {
        public KeyEventActions Action { get; } = action;
        public int KeyCode { get; } = keyCode;
    }
}

namespace Android.Graphics
{
    public enum Format
    {
        Rgba8888 = 1
    }

    public sealed class Bitmap : IDisposable
    {
        private SKBitmap pixels;

        private Bitmap(SKBitmap pixels) => this.pixels = pixels;

        public static Bitmap CreateBitmap(int width, int height, Config config)
            => new(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            var cropped = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            source.pixels.ExtractSubset(cropped, SKRectI.Create(x, y, width, height));
            return new(cropped.Copy());
        }

        public void CopyPixelsFromBuffer(Java.Nio.ByteBuffer buffer)
        {
            // A short buffer is copied in part here. Android throws when the buffer holds fewer
            // bytes than the bitmap needs.
            var count = Math.Min(buffer.Bytes.Length, pixels.ByteCount);
            System.Runtime.InteropServices.Marshal.Copy(buffer.Bytes, 0, pixels.GetPixels(), count);
            pixels.NotifyPixelsChanged();
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var image = SKImage.FromBitmap(pixels);
            using var data = image.Encode(format.Format, quality);
            data.SaveTo(stream);
            return true;
        }

        public void Recycle()
        {
            pixels?.Dispose();
            pixels = null;
        }

        public void Dispose() => Recycle();

        public sealed class Config
        {
            public static Config Argb8888 { get; } = new();
        }

        public sealed class CompressFormat
        {
            private CompressFormat(SKEncodedImageFormat format) => Format = format;
            internal SKEncodedImageFormat Format { get; }
            public static CompressFormat Jpeg { get; } = new(SKEncodedImageFormat.Jpeg);
        }
    }
}
