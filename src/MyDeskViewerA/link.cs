/*
 * Opens a TLS connection over TCP and draws remote frames in a canvas that can be zoomed and
 * panned. SecureTransport gives the TCP connect and the TLS handshake separate time limits and
 * returns the streams wrapped in SecureTransportConnection, disposing them if any step fails.
 * SessionCanvas holds one BGRA bitmap under a lock; the frame setters and BlitTile replace or draw
 * into it and post a repaint to the main thread. The paint handler copies that bitmap, fits it to
 * the view, applies zoom, pan and the keyboard inset, and saves the scale and offset that
 * TryMapRemoteToView and FollowRemoteCursor reuse. Single-finger touches go out through OnTouch,
 * while two fingers become pinch zoom and pan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace pl.elmetix.MyDeskViewerA
{
    /// <summary>
    /// Holds the connected TcpClient together with its network and SSL streams; callers read and
    /// write through Stream, which is the SslStream.
    /// </summary>
    internal sealed class SecureTransportConnection
    {
        public SecureTransportConnection(
            TcpClient tcp,
            NetworkStream networkStream,
            SslStream sslStream)
        {
            Tcp = tcp;
            NetworkStream = networkStream;
            SslStream = sslStream;
        }

        public TcpClient Tcp { get; }
        public NetworkStream NetworkStream { get; }
        public SslStream SslStream { get; }
        public Stream Stream => SslStream;
        public bool Encrypted => true;
        public string TlsFailure => "";
    }

    internal static class SecureTransport
    {
        public const int EncryptedFallbackAfterMs = 15000;
        private const int ConnectTimeoutMs = 12000;
        private const int TlsTimeoutMs = 12000;
        private const string TlsServerName = "api.remote-service.example";

        /// <summary>
        /// The connect and the handshake each get their own linked source, so ct cancels either
        /// stage and each stage has its own 12-second limit.
        /// </summary>
        public static async Task<SecureTransportConnection> ConnectWithFallbackAsync(
            string host,
            int port,
            CancellationToken ct)
        {
            TcpClient tcp = new();
            NetworkStream? networkStream = null;
            SslStream? sslStream = null;

            try
            {
                using CancellationTokenSource connectCts =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);

                connectCts.CancelAfter(ConnectTimeoutMs);

                await tcp.ConnectAsync(host, port, connectCts.Token);
                // NoDelay turns off Nagle batching so small messages are sent at once.
                tcp.NoDelay = true;

                try
                {
                    // Keep-alive is optional; if the platform rejects the option, the connection
                    // still goes ahead.
                    tcp.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        true);
                }
                catch
                {
                }

                networkStream = tcp.GetStream();
                // With leaveInnerStreamOpen false, disposing the SslStream also closes the network
                // stream.
                sslStream = new SslStream(networkStream, leaveInnerStreamOpen: false);

                // The certificate name is matched against the fixed TlsServerName, not against the
                // host that was dialled, and only TLS 1.2 or 1.3 is offered.
                SslClientAuthenticationOptions options =
                    new()
                    {
                        TargetHost = TlsServerName,

                        EnabledSslProtocols =
                            SslProtocols.Tls12 |
                            SslProtocols.Tls13,

                        CertificateRevocationCheckMode =
                            X509RevocationMode.NoCheck
                    };

                using CancellationTokenSource tlsCts =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);

                tlsCts.CancelAfter(TlsTimeoutMs);

                await sslStream.AuthenticateAsClientAsync(
                    options,
                    tlsCts.Token);

                return new SecureTransportConnection(
                    tcp,
                    networkStream,
                    sslStream);
            }
            catch
            {
                // Everything created so far is disposed before the original exception is rethrown,
                // so a failed attempt leaves no socket open.
                try { sslStream?.Dispose(); } catch { }
                try { networkStream?.Dispose(); } catch { }
                try { tcp.Dispose(); } catch { }
                throw;
            }
        }
    }

    public sealed class SessionCanvas : ContentView
    {
        /// <summary>
        /// Guards the frame, its size, and the zoom and pan values written by ResetZoom and
        /// SetKeyboardViewport. The paint handler holds it only while copying the bitmap.
        /// </summary>
        private readonly object _lock = new();
        private readonly SKCanvasView _view;
        /// <summary>
        /// Current finger positions by touch id; two or more entries mean a pinch.
        /// </summary>
        private readonly Dictionary<long, SKPoint> _touches = new();

        /// <summary>
        /// Latest remote image, stored as premultiplied BGRA; _w and _h hold its size.
        /// </summary>
        private SKBitmap? _frame;
        private int _w;
        private int _h;
        /// <summary>
        /// _lastScale, _lastLeft, _lastTop, _lastInfoW and _lastInfoH are saved by each paint so
        /// that mapping and cursor following use the geometry last drawn.
        /// </summary>
        private float _lastScale = 1f;
        private float _lastLeft;
        private float _lastTop;
        private int _lastInfoW;
        private int _lastInfoH;
        private const float ZoomMin = 1.0f;
        private const float ZoomMax = 6.0f;
        /// <summary>
        /// Exponent applied to the finger-distance ratio to slow zoom: doubling the distance gives
        /// sqrt(2), about 1.41 times.
        /// </summary>
        private const float PinchPower = 0.5f;
        private float _zoom = 1f;
        private float _panXpx;
        private float _panYpx;
        /// <summary>
        /// False makes the next paint reset zoom and pan; it is cleared whenever the frame size
        /// changes.
        /// </summary>
        private bool _zoomInitialized;
        /// <summary>
        /// Set when a pinch starts and kept until every finger lifts, so fingers left down after a
        /// pinch are not sent as remote touches.
        /// </summary>
        private bool _suppressRemoteTouch;
        private bool _pinchInProgress;
        /// <summary>
        /// The _pinchStart values form the baseline captured when a pinch begins; later moves are
        /// measured against them.
        /// </summary>
        private float _pinchStartDist = 1f;
        private float _pinchStartZoom = 1f;
        private SKPoint _pinchStartCenter;
        private float _pinchStartPanX;
        private float _pinchStartPanY;
        private bool _keyboardViewportActive;
        /// <summary>
        /// Keyboard height in pixels, taken off the bottom of the drawing area.
        /// </summary>
        private float _bottomInsetPx;

        /// <summary>
        /// Raised for single-finger touches outside a pinch, with the raw touch location.
        /// </summary>
        public event Action<float, float, CanvasTouchKind>? OnTouch;

        public SessionCanvas()
        {
            _view = new SKCanvasView
            {
                EnableTouchEvents = true
            };

            _view.PaintSurface += View_PaintSurface;
            _view.Touch += View_Touch;

            Content = _view;
        }

        /// <summary>
        /// Allocates a blank bitmap of the given size and leaves an existing bitmap of the same
        /// size untouched. A size change also resets zoom on the next paint.
        /// </summary>
        public void EnsureFrame(int w, int h)
        {
            if (w <= 0 || h <= 0)
                return;

            lock (_lock)
            {
                if (_frame != null && _w == w && _h == h)
                    return;

                _w = w;
                _h = h;
                _zoomInitialized = false;
                // The old bitmap is disposed inside the lock, so the paint handler never copies a
                // disposed one.
                _frame?.Dispose();
                _frame = new SKBitmap(
                    _w,
                    _h,
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul);
            }

            // The repaint is posted to the main thread because callers may run on other threads.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Decodes a compressed image and replaces the whole frame with a BGRA copy. Empty or
        /// undecodable data leaves the current frame in place, and zoom resets only when the size
        /// changes.
        /// </summary>
        public void SetImageFrame(byte[] imageBytes)
        {
            if (imageBytes.Length == 0)
                return;

            using SKBitmap? decoded = SKBitmap.Decode(imageBytes);
            if (decoded == null)
                return;

            lock (_lock)
            {
                bool sameSize = _frame != null &&
                                _w == decoded.Width &&
                                _h == decoded.Height;

                _w = decoded.Width;
                _h = decoded.Height;
                if (!sameSize)
                    _zoomInitialized = false;
                _frame?.Dispose();
                // Copying to Bgra8888 keeps one pixel format for every stored frame; the decoded
                // bitmap is disposed when the method returns.
                _frame = decoded.Copy(SKColorType.Bgra8888);
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Copies raw BGRA bytes straight into the bitmap's pixel memory, reusing the bitmap when
        /// the size matches. A shorter array is ignored; 640x480 needs at least 640*480*4 =
        /// 1,228,800 bytes.
        /// </summary>
        public void SetRawBgraFrame(int w, int h, byte[] bgra)
        {
            if (w <= 0 || h <= 0)
                return;

            if (bgra.Length < w * h * 4)
                return;

            lock (_lock)
            {
                if (_frame == null ||
                    _w != w ||
                    _h != h)
                {
                    _w = w;
                    _h = h;
                    _zoomInitialized = false;

                    _frame?.Dispose();
                    _frame = new SKBitmap(
                        w,
                        h,
                        SKColorType.Bgra8888,
                        SKAlphaType.Premul);
                }

                IntPtr dst = _frame.GetPixels();
                // GetPixels can return zero when no pixel memory is available; the copy is then
                // skipped.
                if (dst != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.Copy(
                        bgra,
                        0,
                        dst,
                        w * h * 4);
                }
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Draws a decoded tile into the w by h rectangle at x,y, scaling it if the decoded size
        /// differs. With no frame yet, a bitmap just large enough is created: a 200x100 tile at
        /// (100,50) gives a 300x150 frame.
        /// </summary>
        public void BlitTile(int x, int y, int w, int h, byte[] imageBytes)
        {
            if (imageBytes.Length == 0)
                return;

            using SKBitmap? decoded = SKBitmap.Decode(imageBytes);
            if (decoded == null)
                return;

            lock (_lock)
            {
                if (_frame == null)
                {
                    _w = Math.Max(x + w, decoded.Width);
                    _h = Math.Max(y + h, decoded.Height);
                    _zoomInitialized = false;

                    _frame = new SKBitmap(
                        _w,
                        _h,
                        SKColorType.Bgra8888,
                        SKAlphaType.Premul);
                }

                using SKCanvas c = new(_frame);
                c.DrawBitmap(
                    decoded,
                    new SKRect(x, y, x + w, y + h),
                    null);
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Converts a remote pixel to view units using the scale and offset from the last paint,
        /// then divides by display density. remoteW and remoteH are only checked for being
        /// positive. Example: scale 0.5, left 40 and density 2 put rx=200 at (40+100)/2 = 70.
        /// </summary>
        public bool TryMapRemoteToView(
            int rx,
            int ry,
            int remoteW,
            int remoteH,
            out float vxDip,
            out float vyDip)
        {
            vxDip = 0;
            vyDip = 0;

            if (remoteW <= 0 || remoteH <= 0)
                return false;

            if (_lastScale <= 0)
                return false;

            float viewX = _lastLeft + (rx * _lastScale);
            float viewY = _lastTop + (ry * _lastScale);

            float density = GetDensity();
            vxDip = viewX / density;
            vyDip = viewY / density;

            return true;
        }

        /// <summary>
        /// Pans so the remote point stays inside the middle 30% of the last painted viewport. In a
        /// 1000-pixel-wide view the band runs from 350 to 650, so a point drawn at 800 adds -150 to
        /// _panXpx. The next paint clamps the pan, so the view may move less than that.
        /// </summary>
        public void FollowRemoteCursor(
            int rx,
            int ry,
            int remoteW,
            int remoteH)
        {
            if (remoteW <= 0 || remoteH <= 0)
                return;

            if (_lastInfoW <= 0 || _lastInfoH <= 0)
                return;

            if (_lastScale <= 0)
                return;

            float viewX = _lastLeft + (rx * _lastScale);
            float viewY = _lastTop + (ry * _lastScale);
            float left = _lastInfoW * 0.35f;
            float right = _lastInfoW * 0.65f;
            float top = _lastInfoH * 0.35f;
            float bottom = _lastInfoH * 0.65f;
            float dx = 0;
            float dy = 0;

            if (viewX < left) dx = left - viewX;
            else if (viewX > right) dx = right - viewX;

            if (viewY < top) dy = top - viewY;
            else if (viewY > bottom) dy = bottom - viewY;

            // No repaint is needed when the point is already inside the band.
            if (dx == 0 && dy == 0)
                return;

            _panXpx += dx;
            _panYpx += dy;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Marks zoom as initialized so the next paint keeps this reset instead of repeating it.
        /// </summary>
        public void ResetZoom()
        {
            lock (_lock)
            {
                _zoom = 1f;
                _panXpx = 0f;
                _panYpx = 0f;
                _zoomInitialized = true;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        public void SetKeyboardViewport(bool active, double bottomInsetDip)
        {
            // The inset arrives in device-independent units and is converted to pixels; it is zero
            // while inactive.
            float inset = active
                ? Math.Max(0f, (float)bottomInsetDip * GetDensity())
                : 0f;

            lock (_lock)
            {
                bool changed = _keyboardViewportActive != active;
                _keyboardViewportActive = active;
                _bottomInsetPx = inset;

                if (changed)
                {
                    // Preserve user zoom. Only clear vertical pan carried over
                    // from the normal full-height viewport.
                    _panYpx = 0f;
                }
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _view.InvalidateSurface();
            });
        }

        /// <summary>
        /// Falls back to 1 when the density is unknown or not positive, so callers can always
        /// divide by it.
        /// </summary>
        private static float GetDensity()
        {
            try
            {
                float density =
                    (float)Microsoft.Maui.Devices.DeviceDisplay
                        .MainDisplayInfo
                        .Density;

                return density <= 0 ? 1f : density;
            }
            catch
            {
                return 1f;
            }
        }

        private static float Dist(SKPoint a, SKPoint b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static SKPoint Center(SKPoint a, SKPoint b)
        {
            return new SKPoint(
                (a.X + b.X) * 0.5f,
                (a.Y + b.Y) * 0.5f);
        }

        /// <summary>
        /// Tracks each finger by id and removes released or cancelled fingers first, so the
        /// remaining count decides between a pinch and a remote touch.
        /// </summary>
        private void View_Touch(
            object? sender,
            SKTouchEventArgs e)
        {
            if (e.ActionType == SKTouchAction.Pressed ||
                e.ActionType == SKTouchAction.Moved)
            {
                _touches[e.Id] = e.Location;
            }
            else
            {
                _touches.Remove(e.Id);
            }

            if (_touches.Count >= 2)
            {
                _suppressRemoteTouch = true;

                // The first two dictionary entries are taken as the pinch fingers.
                SKPoint p0 = _touches.Values.ElementAt(0);
                SKPoint p1 = _touches.Values.ElementAt(1);
                // The distance is floored at 1 pixel so the ratio below never divides by zero.
                float dist = Math.Max(1f, Dist(p0, p1));
                SKPoint center = Center(p0, p1);

                // The first event with two fingers only records the baseline; zoom changes start
                // with the next move.
                if (!_pinchInProgress)
                {
                    _pinchInProgress = true;
                    _pinchStartDist = dist;
                    _pinchStartZoom = _zoom;
                    _pinchStartCenter = center;
                    _pinchStartPanX = _panXpx;
                    _pinchStartPanY = _panYpx;
                }
                else
                {
                    if (e.ActionType == SKTouchAction.Moved)
                    {
                        // Example: fingers moving from 200 to 800 pixels apart give ratio 4 and
                        // scale 4^0.5 = 2, so zoom 1 becomes 2. The 0.1 floor and the clamp keep
                        // zoom between 1 and 6.
                        float scale = MathF.Pow(
                            Math.Max(0.1f, dist / _pinchStartDist),
                            PinchPower);

                        _zoom = Math.Clamp(
                            _pinchStartZoom * scale,
                            ZoomMin,
                            ZoomMax);

                        // Pan follows how far the midpoint between the fingers has moved since the
                        // pinch began.
                        _panXpx = _pinchStartPanX + (center.X - _pinchStartCenter.X);
                        _panYpx = _pinchStartPanY + (center.Y - _pinchStartCenter.Y);

                        MainThread.BeginInvokeOnMainThread(() => _view.InvalidateSurface());
                    }
                }
                e.Handled = true;
                return;
            }

            // Lifting the last finger after a pinch ends suppression, and that release is not
            // forwarded either.
            if (_touches.Count == 0 && _suppressRemoteTouch)
            {
                _suppressRemoteTouch = false;
                _pinchInProgress = false;
                e.Handled = true;
                return;
            }

            // With fewer than two fingers down the pinch is over, so a finger placed again starts
            // a new baseline.
            if (_touches.Count < 2)
                _pinchInProgress = false;

            // A finger still down after a pinch stays suppressed until every finger lifts.
            if (_suppressRemoteTouch)
            {
                e.Handled = true;
                return;
            }

            // Any action other than press, move or release, such as a cancel, is forwarded as
            // Cancelled.
            CanvasTouchKind kind = e.ActionType switch
            {
                SKTouchAction.Pressed => CanvasTouchKind.Pressed,
                SKTouchAction.Moved => CanvasTouchKind.Moved,
                SKTouchAction.Released => CanvasTouchKind.Released,
                _ => CanvasTouchKind.Cancelled
            };

            OnTouch?.Invoke(
                e.Location.X,
                e.Location.Y,
                kind);

            e.Handled = true;
        }

        /// <summary>
        /// Copies the frame under the lock and draws outside it, so drawing does not block frame
        /// updates.
        /// </summary>
        private void View_PaintSurface(
            object? sender,
            SKPaintSurfaceEventArgs e)
        {
            e.Surface.Canvas.Clear(SKColors.Black);

            SKBitmap? snapshot = null;

            lock (_lock)
            {
                if (_frame != null)
                {
                    snapshot = _frame.Copy();
                }
            }

            if (snapshot == null)
                return;

            using (snapshot)
            {
                // The inset is kept below the surface height so at least one pixel row stays
                // visible.
                float bottomInset = Math.Clamp(
                    _bottomInsetPx,
                    0f,
                    Math.Max(0f, e.Info.Height - 1f));

                float viewportBottom = Math.Max(
                    1f,
                    e.Info.Height - bottomInset);

                // _lastInfoH holds the visible height above the keyboard, which FollowRemoteCursor
                // uses for its band.
                _lastInfoW = e.Info.Width;
                _lastInfoH = (int)viewportBottom;

                // fit is the largest scale that shows the whole frame, and zoom multiplies it.
                // Example: a 1080x2000 surface and a 720x1280 frame give 1.5 and 1.5625, so fit is
                // 1.5 and the frame is drawn at 1080x1920.
                float scaleX = (float)e.Info.Width / snapshot.Width;
                float scaleY = viewportBottom / snapshot.Height;
                float fit = Math.Min(scaleX, scaleY);

                if (!_zoomInitialized)
                {
                    _zoom = 1f;
                    _panXpx = 0f;
                    _panYpx = 0f;
                    _zoomInitialized = true;
                }

                _zoom = Math.Clamp(_zoom, ZoomMin, ZoomMax);
                float scale = fit * _zoom;

                float scaledW = snapshot.Width * scale;
                float scaledH = snapshot.Height * scale;

                float left0 = (e.Info.Width - scaledW) / 2f;
                // With the keyboard up and an image short enough to fit, the image sits at the
                // bottom of the viewport instead of the middle.
                float top0 = _keyboardViewportActive && scaledH <= viewportBottom
                    ? viewportBottom - scaledH
                    : (viewportBottom - scaledH) / 2f;

                float left = left0 + _panXpx;
                float top = top0 + _panYpx;

                // An image narrower than the view is centered and its pan dropped. A wider one is
                // clamped so no gap shows at either side, and the pan is written back to match
                // what was drawn.
                if (scaledW <= e.Info.Width)
                {
                    left = left0;
                    _panXpx = 0;
                }
                else
                {
                    left = Math.Clamp(left, e.Info.Width - scaledW, 0f);
                    _panXpx = left - left0;
                }

                // A shorter image may move only within the free space; a taller one must always
                // cover the viewport.
                if (scaledH <= viewportBottom)
                {
                    float availableTop = Math.Max(0f, viewportBottom - scaledH);
                    top = Math.Clamp(top, 0f, availableTop);
                    _panYpx = top - top0;
                }
                else
                {
                    top = Math.Clamp(top, viewportBottom - scaledH, 0f);
                    _panYpx = top - top0;
                }

                // Saved for TryMapRemoteToView and FollowRemoteCursor.
                _lastScale = scale;
                _lastLeft = left;
                _lastTop = top;

                e.Surface.Canvas.Save();
                // Clipping keeps the image out of the area reserved for the keyboard.
                e.Surface.Canvas.ClipRect(
                    new SKRect(0, 0, e.Info.Width, viewportBottom),
                    SKClipOperation.Intersect,
                    false);
                e.Surface.Canvas.DrawBitmap(
                    snapshot,
                    new SKRect(left, top, left + scaledW, top + scaledH));
                e.Surface.Canvas.Restore();
            }
        }
    }
}
