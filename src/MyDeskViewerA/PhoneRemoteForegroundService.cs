/*
 * Runs phone screen capture as a foreground media-projection service and turns the screen into a
 * stream of JPEG frames. OnStartCommand promotes the service to foreground and starts
 * RunServiceAsync once. RunServiceAsync takes the stored projection grant and builds a
 * MediaProjection, an ImageReader and a VirtualDisplay capped at 1280 px on the long edge. It then
 * starts the sender host and runs the capture loop. The loop rechecks display geometry at most
 * once a second and only drains images while no relay session exists. Otherwise it encodes the
 * latest image and sends it, then waits 280 ms. Every exit path calls StopSelf, and OnDestroy
 * releases the display, reader, projection and wake lock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Hardware.Display;
using Android.Media;
using Android.Media.Projection;
using Android.OS;
using Android.Util;
using elmetix;
using Environment = System.Environment;
using Image = Android.Media.Image;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Exported = false keeps other apps from starting the service; the media-projection type matches
/// the type passed to StartForeground on API 29 and later.
/// </summary>
[Service(Name = "pl.elmetix.MyDeskViewerA.PhoneRemoteForegroundService", Exported = false, ForegroundServiceType = ForegroundService.TypeMediaProjection)]
public sealed class PhoneRemoteForegroundService : Service
{
    private const string LogPrefix = nameof(PhoneRemoteForegroundService) + ".cs";
    private const string NotificationChannelId = "eview-phone-remote";
    private const int NotificationId = 35901;

    // Do not record at the physical Android resolution. Stream up to 720p by default.
    private const int MaxStreamLongEdge = 1280;
    /// <summary>
    /// Fixed pause after each loop pass, so the loop sends at most about 3.5 frames per second
    /// (1000 / 280), fewer when encoding and sending take time.
    /// </summary>
    private const int FrameDelayMs = 280;
    /// <summary>
    /// Quality on the 0–100 scale taken by Bitmap.Compress.
    /// </summary>
    private const int JpegQuality = 42;

    /// <summary>
    /// Created in OnStartCommand and cancelled in OnDestroy; its token ends the capture loop at its
    /// next check or delay.
    /// </summary>
    private CancellationTokenSource serviceCts;
    private MediaProjection mediaProjection;
    private MediaProjection.Callback projectionCallback;
    private VirtualDisplay virtualDisplay;
    private ImageReader imageReader;
    private PowerManager.WakeLock wakeLock;
    /// <summary>
    /// 0/1 flag flipped by Interlocked.Exchange so only the first start launches the pipeline; it
    /// is never reset, so a later start on the same instance is ignored.
    /// </summary>
    private int startActive;

    /// <summary>
    /// actual* hold the physical display size clamped to at least 1; stream* hold the scaled, even
    /// size used for the ImageReader and VirtualDisplay.
    /// </summary>
    private int actualWidth;
    private int actualHeight;
    private int streamWidth;
    private int streamHeight;
    private long capturedFrameCount;
    private long emptyImageCount;
    /// <summary>
    /// One-shot log flags: each stays 1 after its message is written once. captureErrorLogged and
    /// firstImageLogged are shared by DrainLatestImage and CaptureLatestJpeg, so whichever path
    /// hits the event first logs it.
    /// </summary>
    private int captureErrorLogged;
    private int emptyImageLogged;
    private int firstImageLogged;
    /// <summary>
    /// Tick time before which geometry checks are skipped; it starts at 0, so the first check
    /// always runs.
    /// </summary>
    private long nextGeometryCheckAtMs;
    /// <summary>
    /// Last size ReadScreenSize logged, so the physical size is logged only when it changes.
    /// </summary>
    private int lastLoggedPhysicalWidth;
    private int lastLoggedPhysicalHeight;

    /// <summary>
    /// The service is only started, never bound, so no binder is returned.
    /// </summary>
    public override IBinder OnBind(Intent intent)
    {
        return null;
    }

    /// <summary>
    /// Foreground promotion runs before the duplicate check, so every start call re-posts the
    /// notification. If promotion fails, the state is reported and only this startId is stopped.
    /// </summary>
    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
        try
        {
            Android.App.Notification notification = this.BuildNotification();
            if (OperatingSystem.IsAndroidVersionAtLeast(29))
            {
                this.StartForeground(PhoneRemoteForegroundService.NotificationId, notification, ForegroundService.TypeMediaProjection);
            }
            else
            {
                this.StartForeground(PhoneRemoteForegroundService.NotificationId, notification);
            }

            elog.log(LogPrefix, nameof(OnStartCommand),
                $"Foreground projection service promoted. startId={startId}, sdk={(int)Android.OS.Build.VERSION.SdkInt}, type=mediaProjection");
        }
        catch (Exception ex)
        {
            elog.log(LogPrefix, nameof(OnStartCommand), "StartForeground(mediaProjection) failed: " + ex);
            PhoneRemoteController.SetState(false, "Screen sharing service could not be started");
            this.StopSelf(startId);
            return StartCommandResult.NotSticky;
        }

        // Exchange returns the previous value, so a second start sees 1 and returns without
        // creating a second pipeline.
        if (Interlocked.Exchange(ref this.startActive, 1) == 1)
        {
            elog.log(LogPrefix, nameof(OnStartCommand),
                "Duplicate foreground service start ignored.");
            return StartCommandResult.NotSticky;
        }

        this.serviceCts = new CancellationTokenSource();
        // Fire-and-forget: RunServiceAsync catches its own exceptions and calls StopSelf in its
        // finally block.
        _ = this.RunServiceAsync(this.serviceCts.Token);
        // NotSticky means Android does not recreate the service after the process is killed.
        return StartCommandResult.NotSticky;
    }

    /// <summary>
    /// Cancel comes first so the capture loop stops before the display, reader and projection it
    /// uses are released.
    /// </summary>
    public override void OnDestroy()
    {
        try { this.serviceCts?.Cancel(); } catch { }
        this.CleanupProjection();
        this.ReleaseWakeLock();
        MainActivity.MarkPhoneRemoteProjectionStopped();
        elog.log(LogPrefix, nameof(OnDestroy),
            $"Projection service destroyed. frames={Interlocked.Read(ref this.capturedFrameCount)}, emptyImages={Interlocked.Read(ref this.emptyImageCount)}");
        PhoneRemoteController.SetState(false, "Screen sharing stopped; phone sender remains online");
        base.OnDestroy();
    }

    private async Task RunServiceAsync(CancellationToken cancellationToken)
    {
        Intent projectionData = null;
        try
        {
            // The grant is taken out of shared storage, so it can be used only once. A missing
            // grant throws into the catch below, which reports the error state.
            if (!PhoneRemoteProjectionGrant.TryTake(out global::Android.App.Result resultCode, out projectionData) || projectionData == null)
                throw new InvalidOperationException("Screen sharing permission is missing");

            // A partial wake lock keeps the CPU running while the screen is off.
            this.AcquireWakeLock();

            var manager = (MediaProjectionManager)this.GetSystemService(MediaProjectionService);
            this.mediaProjection = manager.GetMediaProjection((int)resultCode, projectionData);
            if (this.mediaProjection == null)
                throw new InvalidOperationException("MediaProjection could not be created");

            elog.log(LogPrefix, nameof(RunServiceAsync), "MediaProjection token created; registering callback.");

            this.projectionCallback = new ProjectionStoppedCallback(this);
            // The callback runs on the main looper, so OnStop arrives on the main thread.
            this.mediaProjection.RegisterCallback(this.projectionCallback, new Handler(Looper.MainLooper));

            elog.log(LogPrefix, nameof(RunServiceAsync), "Creating ImageReader and VirtualDisplay.");
            this.RecreateCaptureSurface();
            if (this.imageReader == null)
                throw new InvalidOperationException("ImageReader was not created");
            if (this.virtualDisplay == null)
                throw new InvalidOperationException("CreateVirtualDisplay returned null");
            // Once the display exists the intent is no longer needed. Nulling it keeps the finally
            // block from disposing it again.
            projectionData.Dispose();
            projectionData = null;

            await elog.log(LogPrefix, nameof(RunServiceAsync),
                $"Virtual display created. screen={this.actualWidth}x{this.actualHeight}, stream={this.streamWidth}x{this.streamHeight}, imageReader=True, virtualDisplay=True");

            // The sender is told the stream size before any frame is produced.
            await PhoneRemoteSenderHost.EnsureStartedAsync(nameof(RunServiceAsync), this.streamWidth, this.streamHeight);
            PhoneRemoteController.SetState(true, "Phone screen sharing active");
            await this.CaptureLoopAsync(cancellationToken);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            await elog.log(LogPrefix, nameof(RunServiceAsync), "Projection pipeline failed: " + ex);
            PhoneRemoteController.SetState(false, "Screen sharing stopped because of an internal error");
        }
        finally
        {
            try { projectionData?.Dispose(); } catch { }
            // StopSelf on every path leads to OnDestroy, which performs all cleanup.
            this.StopSelf();
        }
    }

    private async Task CaptureLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            this.EnsureCaptureGeometry();

            // With no relay session, images are still pulled and closed so the reader does not
            // hold stale frames. This branch polls every 100 ms.
            if (PhoneRemoteSenderHost.HasRelaySession is false)
            {
                this.DrainLatestImage();
                await Task.Delay(100, cancellationToken);
                continue;
            }

            // A null result (no image yet or a conversion error) skips sending but still waits the
            // frame delay.
            var jpeg = this.CaptureLatestJpeg();
            if (jpeg != null)
            {
                PhoneRemoteSenderHost.SetStreamSize(this.streamWidth, this.streamHeight);
                await PhoneRemoteSenderHost.SendFrameAsync(jpeg, cancellationToken);
                var frame = Interlocked.Increment(ref this.capturedFrameCount);
                // Logs the first frame and every 1000th after it.
                if (frame == 1 || frame % 1000 == 0)
                {
                    await elog.log(LogPrefix, nameof(CaptureLoopAsync),
                        $"JPEG frame sent. frame={frame}, bytes={jpeg.Length}, stream={this.streamWidth}x{this.streamHeight}");
                }
            }

            // On cancellation the delay throws OperationCanceledException, which RunServiceAsync
            // treats as a normal exit.
            await Task.Delay(PhoneRemoteForegroundService.FrameDelayMs, cancellationToken);
        }
    }

    /// <summary>
    /// Acquires the newest image and closes it at once, discarding it.
    /// </summary>
    private void DrainLatestImage()
    {
        Image image = null;
        try
        {
            image = this.imageReader?.AcquireLatestImage();
            if (image != null && Interlocked.Exchange(ref this.firstImageLogged, 1) == 0)
            {
                elog.log(LogPrefix, nameof(DrainLatestImage),
                    $"First MediaProjection image received. stream={this.streamWidth}x{this.streamHeight}, relay={PhoneRemoteSenderHost.HasRelaySession}");
            }
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref this.captureErrorLogged, 1) == 0)
            {
                elog.log(LogPrefix, nameof(DrainLatestImage), "Initial ImageReader drain failed: " + ex);
            }
        }
        finally
        {
            // Closing returns the buffer to the reader. An unclosed image counts against the
            // reader's three-image limit, and once the limit is reached acquiring fails.
            try { image?.Close(); } catch { }
            try { image?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Throttles size checks to once per second. For example, with now = 5000 and next = 0 the size
    /// is read and next becomes 6000, so calls at 5280 and 5560 return early.
    /// </summary>
    private void EnsureCaptureGeometry()
    {
        var now = Environment.TickCount64;
        var next = Volatile.Read(ref this.nextGeometryCheckAtMs);
        if (now < next)
            return;

        Volatile.Write(ref this.nextGeometryCheckAtMs, now + 1000);

        var (width, height) = this.ReadScreenSize();
        // Both sides are clamped to at least 1, so an unchanged size compares equal and nothing is
        // rebuilt.
        if (width == this.actualWidth && height == this.actualHeight)
            return;

        elog.log(LogPrefix, nameof(EnsureCaptureGeometry),
            $"Display geometry changed: {this.actualWidth}x{this.actualHeight} -> {width}x{height}");

        // Fires when, for example, width and height swap from 1080x2400 to 2400x1080.
        this.UpdateCaptureSurface(width, height);
    }

    /// <summary>
    /// Dimensions are set first because CreateImageReader reads streamWidth and streamHeight. If
    /// density metrics are missing, dpi falls back to medium density (160).
    /// </summary>
    private void RecreateCaptureSurface()
    {
        var (width, height) = this.ReadScreenSize();
        this.UpdateCaptureDimensions(width, height);
        this.imageReader = this.CreateImageReader();
        var dpi = (int)(this.Resources?.DisplayMetrics?.DensityDpi ?? DisplayMetricsDensity.Medium);
        var displayFlags = Android.Views.DisplayFlags.Round;
        this.virtualDisplay = this.mediaProjection?.CreateVirtualDisplay(
            "MyDeskViewerPhone",
            this.streamWidth,
            this.streamHeight,
            dpi,
            displayFlags,
            this.imageReader.Surface,
            null,
            null);
    }

    /// <summary>
    /// Does nothing before the first display exists. A new reader is built before the switch, and
    /// the display's surface is moved to it before the old reader is closed.
    /// </summary>
    private void UpdateCaptureSurface(int width, int height)
    {
        if (this.virtualDisplay == null)
            return;

        var oldReader = this.imageReader;
        this.UpdateCaptureDimensions(width, height);
        var newReader = this.CreateImageReader();

        var dpi = (int)(this.Resources?.DisplayMetrics?.DensityDpi ?? DisplayMetricsDensity.Medium);
        this.virtualDisplay.Resize(this.streamWidth, this.streamHeight, dpi);
        this.virtualDisplay.Surface = newReader.Surface;
        // The capture loop calls this method itself, between captures, so the swap does not
        // overlap a CaptureLatestJpeg call.
        this.imageReader = newReader;

        try { oldReader?.Close(); } catch { }
        try { oldReader?.Dispose(); } catch { }

        PhoneRemoteSenderHost.SetStreamSize(this.streamWidth, this.streamHeight);
    }

    /// <summary>
    /// Example: 1080x2400 gives scale = 1280 / 2400 ≈ 0.533, so the stream is 576x1280. A 721x1280
    /// screen keeps scale 1 and its odd width is rounded down to 720.
    /// </summary>
    private void UpdateCaptureDimensions(int width, int height)
    {
        this.actualWidth = Math.Max(1, width);
        this.actualHeight = Math.Max(1, height);

        var scale = Math.Min(1d, (double)MaxStreamLongEdge / Math.Max(this.actualWidth, this.actualHeight));
        this.streamWidth = Math.Max(2, (int)Math.Round(this.actualWidth * scale));
        this.streamHeight = Math.Max(2, (int)Math.Round(this.actualHeight * scale));

        if ((streamWidth & 1) != 0) streamWidth--;
        if ((streamHeight & 1) != 0) streamHeight--;

        PhoneRemoteRuntime.SetGeometry(actualWidth, actualHeight, streamWidth, streamHeight);
    }

    /// <summary>
    /// RGBA_8888 gives four bytes per pixel, which matches the ARGB_8888 bitmap that
    /// CaptureLatestJpeg copies the pixels into.
    /// </summary>
    private ImageReader CreateImageReader()
    {
        // Retain three buffers because they are converted to JPEG away from the GPU callback path.
        return ImageReader.NewInstance(this.streamWidth, this.streamHeight, (ImageFormatType)Android.Graphics.Format.Rgba8888,3);
    }

    /// <summary>
    /// Reads the default display's real metrics, logs the size when it changes and falls back to
    /// resource metrics. If those are missing too, it uses 1080x1920.
    /// </summary>
    private (int Width, int Height) ReadScreenSize()
    {
        var width = 0;
        var height = 0;

        try
        {
            var display = (this.GetSystemService(DisplayService) as DisplayManager)?.GetDisplay(Android.Views.Display.DefaultDisplay);
            if (display != null)
            {
                var metrics = new DisplayMetrics();
                display.GetRealMetrics(metrics);
                width = metrics.WidthPixels;
                height = metrics.HeightPixels;

                if (width != Volatile.Read(ref this.lastLoggedPhysicalWidth) ||
                    height != Volatile.Read(ref this.lastLoggedPhysicalHeight))
                {
                    Volatile.Write(ref this.lastLoggedPhysicalWidth, width);
                    Volatile.Write(ref this.lastLoggedPhysicalHeight, height);
                    elog.log(LogPrefix, nameof(ReadScreenSize), $"Physical display size: {width}x{height}");
                }
            }
        }
        catch (Exception ex)
        {
            elog.log(LogPrefix, nameof(ReadScreenSize), "DisplayManager size read failed; using resource metrics. " + ex.Message);
        }

        if (width <= 0 || height <= 0)
        {
            var metrics = this.Resources?.DisplayMetrics;
            width = metrics?.WidthPixels ?? 1080;
            height = metrics?.HeightPixels ?? 1920;
            elog.log(LogPrefix, nameof(ReadScreenSize), $"Resource display size fallback: {width}x{height}");
        }

        return (Math.Max(1, width), Math.Max(1, height));
    }

    /// <summary>
    /// Returns null when no image is ready, the plane or buffer is missing, or conversion throws;
    /// in each case the loop skips that frame.
    /// </summary>
    private byte[] CaptureLatestJpeg()
    {
        Image image = null;
        Bitmap bitmap = null;
        Bitmap cropped = null;
        try
        {
            image = this.imageReader?.AcquireLatestImage();
            if (image == null)
            {
                // Misses are counted over the whole service lifetime. The message is logged once,
                // at the 20th miss.
                var attempts = Interlocked.Increment(ref this.emptyImageCount);
                if (attempts >= 20 && Interlocked.Exchange(ref this.emptyImageLogged, 1) == 0)
                {
                    elog.log(LogPrefix, nameof(CaptureLatestJpeg),
                        $"ImageReader has not produced an image yet. attempts={attempts}, reader={this.imageReader != null}, display={this.virtualDisplay != null}, projection={this.mediaProjection != null}");
                }
                return null;
            }
            if (Interlocked.Exchange(ref this.firstImageLogged, 1) == 0)
            {
                elog.log(LogPrefix, nameof(CaptureLatestJpeg),
                    $"First MediaProjection image received. stream={this.streamWidth}x{this.streamHeight}, relay={PhoneRemoteSenderHost.HasRelaySession}");
            }

            var planes = image.GetPlanes();
            var plane = planes?.FirstOrDefault();
            if (plane == null)
                return null;

            var buffer = plane.Buffer;
            var pixelStride = plane.PixelStride;
            var rowStride = plane.RowStride;
            // Rows may be padded. For example, width 576, pixelStride 4 and rowStride 2368 give
            // padding 64, so the bitmap is 576 + 16 = 592 px wide and holds whole rows.
            var rowPadding = rowStride - pixelStride * this.streamWidth;
            var bitmapWidth = this.streamWidth + rowPadding / Math.Max(1, pixelStride);

            var config = Bitmap.Config.Argb8888 ?? throw new InvalidOperationException("ARGB_8888 bitmap configuration is unavailable");
            bitmap = Bitmap.CreateBitmap(bitmapWidth, this.streamHeight, config);
            if (buffer == null)
                return null;

            bitmap.CopyPixelsFromBuffer(buffer);
            // Crops the padded bitmap back to the real stream width before encoding.
            cropped = Bitmap.CreateBitmap(bitmap, 0, 0, this.streamWidth, this.streamHeight);

            using var stream = new System.IO.MemoryStream();
            var format = Bitmap.CompressFormat.Jpeg ?? throw new InvalidOperationException("JPEG compression format is unavailable");
            cropped.Compress(format, JpegQuality, stream);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref this.captureErrorLogged, 1) == 0)
            {
                elog.log(LogPrefix, nameof(CaptureLatestJpeg), "First frame conversion error: " + ex);
            }
            return null;
        }
        finally
        {
            // The image is closed on every path so the reader can keep producing. Both bitmaps are
            // recycled to free their pixel memory.
            try { image?.Close(); } catch { }
            try { image?.Dispose(); } catch { }
            try { cropped?.Recycle(); } catch { }
            try { cropped?.Dispose(); } catch { }
            try { bitmap?.Recycle(); } catch { }
            try { bitmap?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// On API 26 and later a low-importance channel is created before building; creating an
    /// existing channel again has no effect.
    /// </summary>
    private Android.App.Notification BuildNotification()
    {
        var notificationManager = (NotificationManager)this.GetSystemService(NotificationService);

        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            var channel = new NotificationChannel(PhoneRemoteForegroundService.NotificationChannelId,
                "MyDeskViewer remote access",
                NotificationImportance.Low)
            {
                Description = "Keeps phone screen sharing and remote control active"
            };
            notificationManager.CreateNotificationChannel(channel);
        }

        var packageName = this.PackageName ?? this.ApplicationInfo?.PackageName ?? "pl.elmetix.MyDeskViewerA";
        var launchIntent = this.PackageManager?.GetLaunchIntentForPackage(packageName);
        PendingIntent contentIntent = null;
        if (launchIntent != null)
        {
            // Tapping the notification opens the app's launch activity. The intent is immutable,
            // and with request code 0 it is reused and updated.
            contentIntent = PendingIntent.GetActivity(
                this,
                requestCode: 0,
                intent: launchIntent,
                flags: PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }

        var builder = OperatingSystem.IsAndroidVersionAtLeast(26)
            ? new Android.App.Notification.Builder(this, PhoneRemoteForegroundService.NotificationChannelId)
            : new Android.App.Notification.Builder(this);

        var icon = this.ApplicationInfo?.Icon ?? 0;
        if (icon == 0)
            icon = 17301591;

        builder
            .SetSmallIcon(icon)
            .SetContentTitle("MyDeskViewer remote access")
            .SetContentText("Phone screen sharing is active")
            .SetOngoing(true)
            .SetOnlyAlertOnce(true)
            .SetCategory(Android.App.Notification.CategoryService);

        if (contentIntent != null)
            builder.SetContentIntent(contentIntent);

        return builder.Build();
    }

    /// <summary>
    /// Failures are swallowed, so capture continues without a wake lock.
    /// </summary>
    private void AcquireWakeLock()
    {
        try
        {
            var powerManager = (PowerManager)this.GetSystemService(PowerService);
            this.wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, "MyDeskViewerA:PhoneRemote");
            this.wakeLock?.Acquire();
        }
        catch { }
    }

    /// <summary>
    /// Release runs only while the lock is held. Dispose and nulling run in any case, so repeated
    /// calls are harmless.
    /// </summary>
    private void ReleaseWakeLock()
    {
        try
        {
            if (this.wakeLock?.IsHeld == true)
                this.wakeLock.Release();
        }
        catch { }
        this.wakeLock?.Dispose();
        this.wakeLock = null;
    }

    /// <summary>
    /// The display is released before its target reader is closed. The callback is unregistered
    /// before Stop, so stopping here does not run OnStop and call StopSelf again. The fields are
    /// nulled, so a second call does nothing.
    /// </summary>
    private void CleanupProjection()
    {
        try { this.virtualDisplay?.Release(); } catch { }
        try { this.virtualDisplay?.Dispose(); } catch { }
        try { this.imageReader?.Close(); } catch { }
        try { this.imageReader?.Dispose(); } catch { }
        if (this.mediaProjection != null && this.projectionCallback != null)
        {
            try { this.mediaProjection.UnregisterCallback(this.projectionCallback); } catch { }
        }
        try { this.mediaProjection?.Stop(); } catch { }
        try { this.mediaProjection?.Dispose(); } catch { }
        this.virtualDisplay = null;
        this.imageReader = null;
        this.projectionCallback = null;
        this.mediaProjection = null;
    }

    /// <summary>
    /// Holds the service through a weak reference, so the callback does not keep it reachable. When
    /// Android ends the projection, OnStop calls StopSelf, which leads to OnDestroy.
    /// </summary>
    private sealed class ProjectionStoppedCallback : MediaProjection.Callback
    {
        private readonly System.WeakReference<PhoneRemoteForegroundService> owner;

        public ProjectionStoppedCallback(PhoneRemoteForegroundService service)
        {
            this.owner = new(service);
        }

        public override void OnStop()
        {
            base.OnStop();
            elog.log(LogPrefix, nameof(ProjectionStoppedCallback), "Android stopped MediaProjection.");
            if (this.owner.TryGetTarget(out var service))
                service.StopSelf();
        }
    }
}
