// Stand-in for a Windows computer running the sender: it registers with the relay as a sender,
// draws its desktop with SkiaSharp (typed text, cursor, clicks, the left button held, input
// block), answers HELLO with its size, sends a full JPEG frame, then tiles for what changed (raw
// BGRA frames at quality 100), and carries out the viewer's input, refresh, quality and clipboard.
// It also takes direct connections from viewers at its Remote endpoint on loopback.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using pl.elmetix.eViewCore;
using SkiaSharp;

namespace Backend;

public sealed partial class SimulatedComputer(SimulatedComputerSeed seed, string host, int port, X509Certificate2 certificate, BackendState state)
{
    private const int RebootMilliseconds = 4000;
    private long _rebootUntilTick;
    private readonly object _lock = new();
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private readonly StringBuilder _text = new();
    private readonly List<(int X, int Y, bool Right)> _clicks = new();
    private RelayServer.Connection _connection;
    private RelayServer.Connection _direct;
    private TcpListener _directListener;
    private int _directSessions;
    private SKBitmap _lastSent;
    private int _sid;
    private int _cursorX;
    private int _cursorY;
    private bool _leftHeld;
    private bool _inputBlocked;
    private int _quality = 20;
    private int _refreshes;
    private string _clipboard = "";
    private string _status = "Ready";

    public string MachineId => seed.MachineId;
    public string TypedText { get { lock (_lock) return _text.ToString(); } }
    public bool InputBlocked { get { lock (_lock) return _inputBlocked; } }
    /// <summary>The computer's clipboard, as a user there would copy text.</summary>
    public string ClipboardText { get => _clipboard; set => _clipboard = value ?? ""; }
    public List<string> Log { get; } = new();

    public async Task RunAsync(CancellationToken ct)
    {
        PrepareDrives();
        _directListener = new TcpListener(IPAddress.Loopback, 0);
        _directListener.Start();
        _ = Task.Run(() => AcceptDirectAsync(ct), ct);
        while (!ct.IsCancellationRequested)
        {
            var rebooting = _rebootUntilTick - Environment.TickCount64;
            if (rebooting > 0)
                await Task.Delay((int)rebooting, ct);
            try
            {
                await RunOnceAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Note("connection ended: " + ex.Message);
            }
            _sid = 0;
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { }
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "localhost" }, ct);
        _connection = new RelayServer.Connection(ssl, "");
        var remote = "127.0.0.1:" + ((IPEndPoint)_directListener.LocalEndpoint).Port;
        await SendAsync($"REGISTER role=sender id={seed.MachineId} name={seed.Name} login={seed.Login} w={seed.Width} h={seed.Height} secret={_secret} remote={remote}");
        while (!ct.IsCancellationRequested)
        {
            var frame = await RelayServer.ReadFrameAsync(ssl, ct);
            if (frame == null) return;
            await HandleAsync(frame.Value.Words, frame.Value.Body);
        }
    }

    private async Task HandleAsync(string[] words, byte[] body)
    {
        int Int(int i) => int.TryParse(words.ElementAtOrDefault(i), out var v) ? v : 0;
        switch (words[0])
        {
            case "REGISTERED":
                if (Interlocked.Exchange(ref _rebootUntilTick, 0) > 0)
                    SetStatus("Restarted, user signed in again");
                Note("online as server id " + Int(1));
                break;
            case "SESSION":
                _sid = Int(1);
                Note($"session {_sid} opened by viewer {Int(2)}");
                break;
            case "CLOSE":
                _sid = 0;
                lock (_lock) _inputBlocked = false;
                Note("session closed: " + string.Join(' ', words.Skip(1)));
                break;
            case "HELLO":
                await SendAsync($"HELLO {seed.Width} {seed.Height}");
                await SendAsync("CAPTURE DX");
                await SendAsync($"CURSOR {_cursorX} {_cursorY} 1");
                await SendFullFrameAsync();
                break;
            case "REFRESH":
                _quality = Math.Clamp(Int(1), 5, 100);
                _refreshes++;
                SetStatus($"Full refresh #{_refreshes} at quality {_quality}");
                await SendFullFrameAsync();
                break;
            case "QUALITY":
                _quality = Math.Clamp(Int(1), 5, 100);
                SetStatus("JPEG quality " + _quality);
                await SendChangesAsync();
                break;
            case "PROFILE":
                if (body.Length >= 2) SetStatus("Stream profile P" + body[1]);
                await SendChangesAsync();
                break;
            case "CLIPBOARD":
                _clipboard = Encoding.UTF8.GetString(body);
                SetStatus("Clipboard received: " + _clipboard);
                await SendChangesAsync();
                break;
            case "CLIPBOARD_GET":
                await SendAsync("CLIPBOARD", Encoding.UTF8.GetBytes(_clipboard));
                break;
            case RemoteAdminProtocol.ReliableRelayCommand:
                if (body.Length >= 2 && body[0] == RemoteAdminProtocol.SystemActionPacketType && RemoteAdminProtocol.TryReadSystemAction(body, 1, out var action))
                    await RunSystemActionAsync(action);
                else
                    await HandleControlPacketAsync(body);
                break;
            case "FM":
                await HandleFileManagerAsync(body);
                break;
        }
    }

    private async Task HandleControlPacketAsync(byte[] p)
    {
        if (!RemoteAdminProtocol.IsReliableControlPacket(p)) return;
        int At(int offset) => p.Length >= offset + 4 ? BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(offset, 4)) : 0;
        bool cursorMoved = false;
        lock (_lock)
        {
            if (p[0] == RemoteAdminProtocol.InputBlockPacketType && p.Length >= 2)
            {
                _inputBlocked = p[1] != 0;
                _status = _inputBlocked ? "Input blocked by viewer" : "Input unblocked";
            }
            else if (_inputBlocked)
            {
                return;
            }
            else if (p[0] is RemoteAdminProtocol.MouseMovePacketType or RemoteAdminProtocol.MouseButtonPacketType && p.Length >= 9)
            {
                _cursorX = Math.Clamp(At(1), 0, seed.Width - 1);
                _cursorY = Math.Clamp(At(5), 0, seed.Height - 1);
                cursorMoved = true;
                if (p[0] == RemoteAdminProtocol.MouseButtonPacketType && p.Length >= 11)
                {
                    var right = p[9] == 2;
                    var down = p[10] != 0;
                    if (!right) _leftHeld = down;
                    if (!down)
                    {
                        _clicks.Add((_cursorX, _cursorY, right));
                        if (_clicks.Count > 6) _clicks.RemoveAt(0);
                        _status = $"{(right ? "Right" : "Left")} click at {_cursorX},{_cursorY}";
                    }
                    else if (!right)
                    {
                        _status = $"Left button down at {_cursorX},{_cursorY}";
                    }
                }
            }
            else if (p[0] == RemoteAdminProtocol.TextPacketType)
            {
                _text.Append(Encoding.UTF8.GetString(p, 1, p.Length - 1));
                _status = "Typed text";
            }
            else if (p[0] == RemoteAdminProtocol.KeyPacketType && p.Length >= 6 && p[5] != 0)
            {
                var vk = At(1);
                if (vk == 0x08 && _text.Length > 0) _text.Length--;
                else if (vk == 0x0D) _text.Append('\n');
                else if (vk is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A) _text.Append((char)vk);
                else if (vk == 0x20) _text.Append(' ');
                _status = "Key " + vk;
            }
        }

        Note(_status);
        if (cursorMoved) await SendAsync($"CURSOR {_cursorX} {_cursorY} 1");
        await SendChangesAsync();
    }

    private void SetStatus(string text)
    {
        lock (_lock) _status = text;
        Note(text);
    }

    private void Note(string text)
    {
        lock (Log) Log.Add(text);
        Console.WriteLine($"[{seed.Name}] {text}");
    }

    private SKBitmap Render()
    {
        var bitmap = new SKBitmap(seed.Width, seed.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 18);
        lock (_lock)
        {
            canvas.Clear(new SKColor(0x0B, 0x5C, 0x7A));
            paint.Color = new SKColor(0x20, 0x20, 0x20);
            canvas.DrawRect(0, seed.Height - 40, seed.Width, 40, paint);
            paint.Color = SKColors.White;
            canvas.DrawText($"{seed.Name}  {seed.Login}", 12, seed.Height - 14, font, paint);

            var window = SKRect.Create(40, 40, seed.Width * 0.6f, seed.Height * 0.6f);
            canvas.DrawRect(window, paint);
            paint.Color = new SKColor(0x33, 0x33, 0x99);
            canvas.DrawRect(window.Left, window.Top, window.Width, 28, paint);
            paint.Color = SKColors.White;
            canvas.DrawText("Notepad", window.Left + 8, window.Top + 20, font, paint);
            paint.Color = SKColors.Black;
            var y = window.Top + 54;
            foreach (var line in (_text.ToString() + "|").Split('\n'))
            {
                canvas.DrawText(line, window.Left + 10, y, font, paint);
                y += 24;
            }

            paint.Color = SKColors.White;
            canvas.DrawText(_status, seed.Width * 0.65f + 20, 60, font, paint);
            canvas.DrawText($"Quality {_quality}, refreshes {_refreshes}", seed.Width * 0.65f + 20, 90, font, paint);
            if (_leftHeld) canvas.DrawText("Left button held", seed.Width * 0.65f + 20, 120, font, paint);
            foreach (var (x, cy, right) in _clicks)
            {
                paint.Color = right ? SKColors.OrangeRed : SKColors.Yellow;
                canvas.DrawCircle(x, cy, 9, paint);
            }

            if (_inputBlocked)
            {
                paint.Color = new SKColor(0xA0, 0x10, 0x10);
                canvas.DrawRect(0, 0, seed.Width, 30, paint);
                paint.Color = SKColors.White;
                canvas.DrawText("INPUT BLOCKED", 12, 22, font, paint);
            }

            paint.Color = SKColors.White;
            using var arrow = new SKPath();
            arrow.MoveTo(_cursorX, _cursorY);
            arrow.LineTo(_cursorX, _cursorY + 18);
            arrow.LineTo(_cursorX + 12, _cursorY + 13);
            arrow.Close();
            canvas.DrawPath(arrow, paint);
        }
        return bitmap;
    }

    private async Task SendFullFrameAsync()
    {
        if (_sid <= 0) return;
        var frame = Render();
        if (_quality >= 100)
            await SendAsync($"RAW {frame.Width} {frame.Height}", frame.Bytes);
        else
            await SendAsync("FRAME", Encode(frame, SKRectI.Create(0, 0, frame.Width, frame.Height)));
        Interlocked.Exchange(ref _lastSent, frame)?.Dispose();
    }

    /// <summary>Sends the part of the desktop that changed since the last frame, as one tile.</summary>
    private async Task SendChangesAsync()
    {
        if (_sid <= 0) return;
        if (_lastSent == null || _quality >= 100)
        {
            await SendFullFrameAsync();
            return;
        }

        var frame = Render();
        var changed = ChangedArea(_lastSent, frame);
        if (!changed.IsEmpty)
            await SendAsync($"TILE {changed.Left} {changed.Top} {changed.Width} {changed.Height}", Encode(frame, changed));
        Interlocked.Exchange(ref _lastSent, frame)?.Dispose();
    }

    private static SKRectI ChangedArea(SKBitmap before, SKBitmap after)
    {
        var a = before.GetPixelSpan();
        var b = after.GetPixelSpan();
        int width = after.Width, rowBytes = after.RowBytes;
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        for (var y = 0; y < after.Height; y++)
        {
            var row = y * rowBytes;
            if (a.Slice(row, rowBytes).SequenceEqual(b.Slice(row, rowBytes))) continue;
            top = Math.Min(top, y);
            bottom = y;
            for (var x = 0; x < width; x++)
            {
                if (a.Slice(row + x * 4, 4).SequenceEqual(b.Slice(row + x * 4, 4))) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
            }
        }
        return bottom < 0 ? SKRectI.Empty : new SKRectI(left, top, right + 1, bottom + 1);
    }

    private byte[] Encode(SKBitmap frame, SKRectI area)
    {
        using var part = new SKBitmap();
        frame.ExtractSubset(part, area);
        using var image = SKImage.FromBitmap(part);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(_quality, 5, 99));
        return data.ToArray();
    }

    private Task SendAsync(string line, byte[] body = null) => (_direct ?? _connection)?.SendAsync(line, body) ?? Task.CompletedTask;

    /// <summary>
    /// Direct viewers: PROBE is answered DIRECT_OK; DIRECT &lt;viewer id&gt; opens a session on this
    /// connection when the machine password, if any, was verified for that viewer.
    /// </summary>
    private async Task AcceptDirectAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var tcp = await _directListener.AcceptTcpClientAsync(ct);
            _ = Task.Run(async () =>
            {
                using var _ = tcp;
                RelayServer.Connection connection = null;
                try
                {
                    await using var ssl = new SslStream(tcp.GetStream(), false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);
                    connection = new RelayServer.Connection(ssl, tcp.Client.RemoteEndPoint?.ToString() ?? "");
                    var first = await RelayServer.ReadFrameAsync(ssl, ct);
                    if (first?.Words is ["PROBE", ..])
                    {
                        await connection.SendAsync("DIRECT_OK");
                        return;
                    }
                    var viewer = first?.Words is ["DIRECT", var id, ..] && int.TryParse(id, out var v) ? v : 0;
                    if (state.MachinePasswordOf(seed.MachineId).Length > 0 && !state.HasPasswordGrant(viewer, seed.MachineId))
                    {
                        await connection.SendAsync("PASSWORD_REQUIRED " + seed.MachineId);
                        return;
                    }

                    _direct = connection;
                    _sid = 100000 + Interlocked.Increment(ref _directSessions);
                    Note($"direct session {_sid} opened by viewer {viewer}");
                    await connection.SendAsync("ACCEPTED " + _sid);
                    while (await RelayServer.ReadFrameAsync(ssl, ct) is { } frame)
                        await HandleAsync(frame.Words, frame.Body);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or System.Security.Authentication.AuthenticationException or OperationCanceledException)
                {
                }
                finally
                {
                    if (connection != null && Interlocked.CompareExchange(ref _direct, null, connection) == connection)
                    {
                        _sid = 0;
                        lock (_lock) _inputBlocked = false;
                        Note("direct session closed");
                    }
                }
            }, ct);
        }
    }
}
