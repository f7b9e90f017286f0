/*
 * Runs the viewer side of remote sessions for the phone: one TLS control connection to the server
 * and, when the sender allows it, a direct connection to it. ConnectControlAsync opens and
 * registers the control link and starts ReadLoopAsync; request methods park a TaskCompletionSource
 * in a reply slot that HandleAsync completes when the matching answer arrives.
 * ConnectAndStartAsync picks the route: a direct attempt for targets known to answer directly,
 * otherwise a CONNECT through the server followed by a background probe. Once a session is
 * accepted, session traffic prefers the direct link and a timer samples received frames to adjust
 * the stream profile; CloseConnectionAsync resets this shared state and fails pending replies.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// The viewer's connection to the control server (TLS through SecureTransport).
///
/// Wire form, both directions: a 4-byte big-endian length N, then N bytes made of one UTF-8
/// command line ending in "\n" and an optional binary body.
///   viewer  -> server  REGISTER role=viewer id=&lt;machine id&gt; name=&lt;n&gt; login=&lt;l&gt; w=&lt;w&gt; h=&lt;h&gt;
///   server  -> client  REGISTERED &lt;server id&gt;
///   viewer  -> server  LIST                      server -> LIST + JSON array of PeerInfoDto
///   viewer  -> server  CONNECT &lt;server id&gt; | CONNECT_DEVICEID &lt;machine id&gt;
///   server  -> viewer  ACCEPTED &lt;sid&gt; | PASSWORD_REQUIRED | ERROR &lt;text&gt;
///   either  -> server  CLOSE &lt;reason&gt;             server -> other side: CLOSE &lt;reason&gt;
/// Inside a session the server forwards these between viewer and sender unchanged:
///   HELLO w h, FRAME + JPEG, TILE x y w h + JPEG, RAW w h + BGRA, CURSOR x y v, CAPTURE &lt;mode&gt;,
///   CLIPBOARD + UTF-8 text, CLIPBOARD_GET, REFRESH &lt;quality&gt;, QUALITY &lt;quality&gt;,
///   PROFILE + stream-profile packet, DESKTOP_SWITCH &lt;login&gt;,
///   ADMINBIN + RemoteAdminProtocol packet, FM + FileManagerProtocol transport envelope.
/// Direct route: a sender may also listen at its Remote endpoint; there a viewer sends
/// DIRECT &lt;viewer id&gt; and gets ACCEPTED &lt;sid&gt; or PASSWORD_REQUIRED, then the session runs over that
/// connection; PROBE answers DIRECT_OK. A target once reached directly is tried directly first.
/// Input packets (ADMINBIN): mouse move [20, x, y], mouse button [21, x, y, button, down],
/// key [41, vk, down], text [40, UTF-8]; x, y and vk are 4-byte big-endian, button 1 left 2 right.
/// </summary>
public sealed class eViewClientService
{
    private const string LogPrefix = "eViewClientService.cs";
    /// <summary>
    /// Wait limit for REGISTERED, LIST and CONNECT replies.
    /// </summary>
    private const int ReplyTimeoutMs = 12000;
    /// <summary>
    /// Budget for a whole direct attempt or probe: connect, request and reply together.
    /// </summary>
    private const int DirectTimeoutMs = 3000;

    /// <summary>
    /// One lock for writes on both connections, so frames never interleave on a stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Keeps concurrent ConnectControlAsync calls from opening two control connections.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Guards the reply slots against the read loop completing them while a caller replaces them.
    /// </summary>
    private readonly object _replyLock = new();
    private readonly AndroidAdaptiveStreamQualityController _quality = new();

    private SecureTransportConnection? _conn;
    /// <summary>
    /// Direct session connection, or null when the session runs through the relay; SendSessionAsync
    /// passes it as the preferred route.
    /// </summary>
    private SecureTransportConnection? _direct;
    /// <summary>
    /// Cancels DirectReadLoopAsync when the direct link is closed on purpose.
    /// </summary>
    private CancellationTokenSource? _directCts;
    private SessionRouteMode _route;
    private CancellationTokenSource? _readCts;
    private TaskCompletionSource<int>? _registered;
    private TaskCompletionSource<List<PeerInfoDto>>? _list;
    private TaskCompletionSource<string>? _connectReply;
    private Timer? _qualityTimer;

    private string _host = "";
    private int _port;
    private string _clientName = "";
    /// <summary>
    /// Target of the last ConnectAndStartAsync, kept so RetryCurrentConnectAsync can repeat it.
    /// </summary>
    private int _lastTargetId;
    private string _lastTargetDeviceId = "";
    /// <summary>
    /// Profile last requested from the sender; the quality controller decides relative to it.
    /// </summary>
    private int _profileId = AndroidAdaptiveStreamQualityController.StartProfileId;
    /// <summary>
    /// Bytes and frames received since _windowStartTick; the read loop adds to them and the
    /// sampling timer swaps them back to zero.
    /// </summary>
    private long _windowBytes;
    private int _windowFrames;
    private long _windowStartTick;
    /// <summary>
    /// Time of the last input sent, given to the quality controller; 0 means no input yet.
    /// </summary>
    private long _lastInputTick;

    public sealed class PeerInfoDto
    {
        public int Id { get; set; }
        public string Role { get; set; } = "";
        public string Version { get; set; } = "";
        public string Name { get; set; } = "";
        public string Login { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Udp { get; set; } = "";
        public string Remote { get; set; } = "";
        public long SeenMs { get; set; }
        public long PingMs { get; set; }
        public long PongMs { get; set; }
        public int ScreenW { get; set; }
        public int ScreenH { get; set; }
    }

    public int MyId { get; private set; }
    public int CurrentSid { get; private set; }
    /// <summary>
    /// True as soon as a connection object is held, before registration has finished.
    /// </summary>
    public bool IsConnected => _conn != null;
    public int RemoteW { get; private set; }
    public int RemoteH { get; private set; }
    public long LastActivityTick { get; private set; }
    public long LastFrameTick { get; private set; }
    public string SecurityStatusShort { get; private set; } = "-";

    public event Action<string>? OnStatus;
    public event Action<string>? OnDisconnected;
    public event Func<Task>? OnMachinePasswordRequired;
    public event Action<string>? OnDesktopSwitchState;
    public event Action<string>? OnCaptureStatus;
    public event Action<string>? OnTransportStatus;
    public event Action<int, int>? OnHello;
    public event Action<int>? OnSessionAccepted;
    public event Action<int, int, int, int, byte[]>? OnTileImage;
    public event Action<byte[]>? OnFrameImage;
    public event Action<int, int, byte[]>? OnRawBgraFrame;
    public event Action<int, int, bool>? OnCursor;
    public event Action<string>? OnClipboardText;
    public event Action<RemoteSystemAction, bool, string>? OnRemoteSystemActionResult;
    public event Action<string>? OnSessionClosed;
    public event Func<byte[], Task>? OnFileManagerPacket;

    /// <summary>
    /// Opens the control connection and registers as a viewer; an open connection to the same
    /// server is kept.
    /// </summary>
    public async Task ConnectControlAsync(string host, int port, string clientName, int screenW, int screenH, string from)
    {
        await _connectLock.WaitAsync();
        try
        {
            // The connection is reused only when host and port both match; any other target closes
            // it first.
            if (_conn != null && _host == host && _port == port)
                return;

            await CloseConnectionAsync();
            _host = host;
            _port = port;
            _clientName = clientName;

            var conn = await SecureTransport.ConnectWithFallbackAsync(host, port, CancellationToken.None);
            _conn = conn;
            // Maps the negotiated protocol to a short label, e.g. Tls12 gives "TLS1.2"; any other
            // protocol gives "TLS".
            SecurityStatusShort = conn.SslStream.SslProtocol switch
            {
                System.Security.Authentication.SslProtocols.Tls13 => "TLS1.3",
                System.Security.Authentication.SslProtocols.Tls12 => "TLS1.2",
                _ => "TLS"
            };
            _readCts = new CancellationTokenSource();
            // The reply slot exists before the read loop starts and before REGISTER is sent, so an
            // early REGISTERED always finds a waiter.
            var registered = NewReply(ref _registered);
            // The read loop gets this connection, which lets it tell later whether it has been
            // replaced.
            _ = Task.Run(() => ReadLoopAsync(conn, _readCts.Token));

            // A client name with spaces such as "My Phone" goes out as "My_Phone", since
            // ControlFrame.Line keeps each value one word; the name is sent as the login too.
            await SendAsync(ControlFrame.Line("REGISTER", "role=viewer", "id=" + PhoneMachineId.GetOrCreate(), "name=" + clientName,
                "login=" + clientName, "w=" + screenW, "h=" + screenH));
            // Throws TimeoutException after 12 seconds, which the catch below turns into a full
            // close before rethrowing.
            MyId = await registered.Task.WaitAsync(TimeSpan.FromMilliseconds(ReplyTimeoutMs));
            OnStatus?.Invoke($"Connected id={MyId}");
            OnTransportStatus?.Invoke("TLS control");
            await elog.log(LogPrefix, from, $"Control connected to {host}:{port}, id={MyId}, {SecurityStatusShort}");
        }
        catch
        {
            // Any failure, a timeout included, leaves no connection behind, so the next call
            // starts from scratch.
            await CloseConnectionAsync();
            throw;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task<List<PeerInfoDto>> RequestListAsync()
    {
        // A second LIST while one is pending cancels the first waiter.
        var list = NewReply(ref _list);
        await SendAsync(ControlFrame.Line("LIST"));
        return await list.Task.WaitAsync(TimeSpan.FromMilliseconds(ReplyTimeoutMs));
    }

    /// <summary>
    /// Opens a session to a computer by its machine ID, or by its server ID when no machine ID is
    /// known. The server's answer arrives as events (session accepted, password required, or a
    /// status text).
    /// </summary>
    public async Task ConnectAndStartAsync(string host, int port, string clientName, int targetId, string targetDeviceId, string from = "")
    {
        // Stored before anything can fail, so a retry repeats this target even after an error.
        _lastTargetId = targetId;
        _lastTargetDeviceId = targetDeviceId ?? "";
        // The display size in pixels is what REGISTER reports.
        var display = DeviceDisplay.Current.MainDisplayInfo;
        await ConnectControlAsync(host, port, clientName, (int)display.Width, (int)display.Height, from);
        // A direct link left from a previous session is closed before a route is chosen.
        await CloseDirectAsync();
        _route = SessionRouteMode.Pending;

        // A target reached directly before is tried directly first; the relay is the fallback.
        var routeKey = _lastTargetDeviceId.Trim().Length > 0 ? _lastTargetDeviceId.Trim() : targetId.ToString();
        // The endpoint is looked up on every connect, one LIST round trip; a LIST timeout here
        // fails the whole call.
        var endpoint = await FindDirectEndpointAsync(targetId, _lastTargetDeviceId.Trim());
        // Both an advertised endpoint and a known-direct route key are needed; the key is the
        // trimmed machine ID, else the server ID, e.g. " ab12 " gives "ab12" and no ID with target
        // 17 gives "17".
        if (endpoint.Length > 0 && SessionRouteHistory.IsKnownDirect(routeKey) && await TryDirectAsync(endpoint, routeKey))
            return;

        // The machine ID stays the same when the computer registers again (after a reboot or a
        // desktop switch), so it is preferred to the server ID whenever it is known.
        var byMachineId = _lastTargetDeviceId.Trim().Length > 0 || targetId <= 0;
        // The machine ID is sent lower-cased, e.g. "AB12" as "ab12"; with no machine ID and a
        // server ID of 0 or less, CONNECT_DEVICEID goes out with an empty ID.
        var command = byMachineId
            ? ControlFrame.Line("CONNECT_DEVICEID", _lastTargetDeviceId.Trim().ToLowerInvariant())
            : ControlFrame.Line("CONNECT", targetId.ToString());
        OnStatus?.Invoke(byMachineId ? $"CONNECT_DEVICEID {_lastTargetDeviceId}" : $"CONNECT {targetId}");
        // The slot is set before CONNECT goes out, so the reply cannot arrive ahead of its waiter.
        var reply = NewReply(ref _connectReply);
        await SendAsync(command);
        // The reply is "ACCEPTED", "PASSWORD_REQUIRED" or the full ERROR line; HandleAsync starts
        // an accepted session itself.
        var answer = await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(ReplyTimeoutMs));
        // Only ERROR throws, with the text after "ERROR ", e.g. "ERROR target offline" gives
        // "target offline"; PASSWORD_REQUIRED returns normally and goes through
        // OnMachinePasswordRequired.
        if (answer.StartsWith("ERROR ", StringComparison.Ordinal))
            throw new InvalidOperationException(answer[6..]);
        // The probe runs in the background only for targets not yet known direct; when it
        // succeeds, the next connect tries the direct route first.
        if (answer == "ACCEPTED" && endpoint.Length > 0 && !SessionRouteHistory.IsKnownDirect(routeKey))
            _ = ProbeDirectAsync(endpoint, routeKey);
    }

    /// <summary>
    /// The sender's own endpoint from the live list, where it may take direct connections.
    /// </summary>
    private async Task<string> FindDirectEndpointAsync(int targetId, string targetDeviceId)
    {
        var peers = await RequestListAsync();
        // Only senders count; they are matched by machine ID ignoring case when one is given,
        // otherwise by server ID, and an empty result means no direct endpoint.
        var target = peers.FirstOrDefault(p => p.Role == "sender" &&
            (targetDeviceId.Length > 0 ? string.Equals(p.DeviceId, targetDeviceId, StringComparison.OrdinalIgnoreCase) : p.Id == targetId));
        return target?.Remote ?? "";
    }

    private static async Task<SecureTransportConnection> ConnectDirectAsync(string endpoint, CancellationToken ct)
    {
        // Splits at the last colon, so "host:5000" gives "host" and 5000; an endpoint with no
        // colon or no valid port throws, and both callers catch that.
        var colon = endpoint.LastIndexOf(':');
        return await SecureTransport.ConnectWithFallbackAsync(endpoint[..colon], int.Parse(endpoint[(colon + 1)..]), ct);
    }

    private async Task<bool> TryDirectAsync(string endpoint, string routeKey)
    {
        using var timeout = new CancellationTokenSource(DirectTimeoutMs);
        SecureTransportConnection? conn = null;
        try
        {
            conn = await ConnectDirectAsync(endpoint, timeout.Token);
            // The viewer identifies itself with the ID from REGISTERED, so the control
            // registration has to come first, as ConnectAndStartAsync ensures.
            await ControlFrame.WriteAsync(conn.Stream, ControlFrame.Line("DIRECT", MyId.ToString()), null, timeout.Token);
            var reply = await ControlFrame.ReadAsync(conn.Stream, timeout.Token);
            // Anything but "ACCEPTED <sid>", including PASSWORD_REQUIRED, end of stream or
            // timeout, falls back to the relay.
            if (reply?.Words is not ["ACCEPTED", var sid, ..])
                throw new IOException("Direct route refused: " + string.Join(' ', reply?.Words ?? []));

            // Published before the session starts, so the HELLO sent by AcceptSessionAsync already
            // travels over the direct link.
            _direct = conn;
            _directCts = new CancellationTokenSource();
            var token = _directCts.Token;
            _ = Task.Run(() => DirectReadLoopAsync(conn, token));
            await AcceptSessionAsync(int.Parse(sid), SessionRouteMode.Direct, "P2P direct " + endpoint);
            return true;
        }
        catch (Exception ex)
        {
            // A connection already handed over as _direct belongs to its read loop and is not
            // disposed here.
            if (conn != null && !ReferenceEquals(conn, _direct))
                await DisposeAsync(conn);
            await elog.log(LogPrefix, nameof(TryDirectAsync), $"Direct route to {endpoint} failed, using the relay: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// After a relayed session starts, checks whether the target can be reached directly next time.
    /// </summary>
    private static async Task ProbeDirectAsync(string endpoint, string routeKey)
    {
        try
        {
            using var timeout = new CancellationTokenSource(DirectTimeoutMs);
            var conn = await ConnectDirectAsync(endpoint, timeout.Token);
            try
            {
                await ControlFrame.WriteAsync(conn.Stream, ControlFrame.Line("PROBE"), null, timeout.Token);
                // Only DIRECT_OK as the first word marks the route; any other reply leaves the
                // history unchanged.
                if ((await ControlFrame.ReadAsync(conn.Stream, timeout.Token))?.Words[0] == "DIRECT_OK")
                    SessionRouteHistory.MarkKnownDirect(routeKey);
            }
            finally
            {
                // The probe connection is closed in every case; it never carries the session.
                await DisposeAsync(conn);
            }
        }
        catch (Exception ex)
        {
            await elog.log(LogPrefix, nameof(ProbeDirectAsync), $"{endpoint} is not reachable directly: {ex.Message}");
        }
    }

    private async Task DirectReadLoopAsync(SecureTransportConnection conn, CancellationToken ct)
    {
        var reason = await PumpAsync(conn, "direct connection closed", ct);
        // Ends quietly when cancelled or when this connection is no longer the direct link; the
        // CompareExchange clears _direct only if it still holds this connection.
        if (reason == null || ct.IsCancellationRequested || !ReferenceEquals(Interlocked.CompareExchange(ref _direct, null, conn), conn))
            return;
        await DisposeAsync(conn);
        // A lost direct link ends the session but leaves the control connection open.
        if (CurrentSid > 0)
        {
            CurrentSid = 0;
            StopQualitySampling();
            OnSessionClosed?.Invoke(reason);
        }
    }

    private static async Task DisposeAsync(SecureTransportConnection conn)
    {
        try { await conn.SslStream.DisposeAsync(); } catch { }
        try { conn.Tcp.Dispose(); } catch { }
    }

    /// <summary>
    /// Repeats the last ConnectAndStartAsync with its stored host, port, client name and target.
    /// </summary>
    public Task RetryCurrentConnectAsync(string from)
        => ConnectAndStartAsync(_host, _port, _clientName, _lastTargetId, _lastTargetDeviceId, from);

    public async Task DisconnectAsync(string from)
    {
        // Returns at once when no control connection is held.
        if (_conn == null)
            return;

        await elog.log(LogPrefix, from, $"Disconnect requested, sid={CurrentSid}");
        if (CurrentSid > 0)
        {
            // CLOSE goes over the direct link when there is one, otherwise through the server; a
            // failed send does not stop the teardown.
            try { await SendAsync(ControlFrame.Line("CLOSE", from), null, _direct); } catch { }
        }

        await CloseConnectionAsync();
    }

    public Task SendMouseMoveAsync(int x, int y, bool reliable, string from)
        => SendInputAsync(Packet(RemoteAdminProtocol.MouseMovePacketType, x, y));

    /// <summary>
    /// Button packet: type, x, y, then one byte each for button and down; a left press at (100, 50)
    /// gives 11 bytes.
    /// </summary>
    public Task SendMouseButtonAsync(int x, int y, int button, bool down, string from)
        => SendInputAsync([.. Packet(RemoteAdminProtocol.MouseButtonPacketType, x, y), (byte)button, (byte)(down ? 1 : 0)]);

    /// <summary>
    /// Key packet: type, 4-byte key code and a down byte, 6 bytes in all.
    /// </summary>
    public Task SendKeyAsync(int virtualKey, bool down, string from)
        => SendInputAsync([.. Packet(RemoteAdminProtocol.KeyPacketType, virtualKey), (byte)(down ? 1 : 0)]);

    /// <summary>
    /// Text packet: type byte followed by the UTF-8 bytes; null text sends the type byte alone.
    /// </summary>
    public Task SendTextAsync(string text, string from)
        => SendInputAsync([RemoteAdminProtocol.TextPacketType, .. Encoding.UTF8.GetBytes(text ?? "")]);

    public Task SendInputBlockAsync(bool blocked, string from)
        => SendInputAsync(RemoteAdminProtocol.CreateInputBlockPacket(blocked));

    public Task SendRemoteSystemActionAsync(RemoteSystemAction action, string from)
        => SendInputAsync(RemoteAdminProtocol.CreateSystemActionPacket(action));

    public Task SendClipboardTextAsync(string text, string from)
        => SendSessionAsync(ControlFrame.Line("CLIPBOARD"), Encoding.UTF8.GetBytes(text ?? ""));

    public Task RequestRemoteClipboardTextAsync(string from)
        => SendSessionAsync(ControlFrame.Line("CLIPBOARD_GET"));

    public Task RequestFullRefreshAsync(int quality, string from)
        => SendSessionAsync(ControlFrame.Line("REFRESH", quality.ToString()));

    public Task SendJpegQualityAsync(int quality, string from)
        => SendSessionAsync(ControlFrame.Line("QUALITY", quality.ToString()));

    public Task SendFileManagerPacketAsync(byte[] packet, string from)
        => SendSessionAsync(ControlFrame.Line("FM"), FileManagerProtocol.BuildTransportEnvelope(packet));

    private Task SendInputAsync(byte[] packet)
    {
        // Stamped even when no session exists and nothing is sent.
        _lastInputTick = Environment.TickCount64;
        return SendSessionAsync(ControlFrame.Line(RemoteAdminProtocol.ReliableRelayCommand), packet);
    }

    private static byte[] Packet(byte type, params int[] values)
    {
        // One type byte plus 4 bytes per value, e.g. two values give 9 bytes; x=300 is written as
        // 00 00 01 2C.
        var packet = new byte[1 + 4 * values.Length];
        packet[0] = type;
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(1 + 4 * i, 4), values[i]);
        return packet;
    }

    private async Task SendSessionAsync(string line, byte[]? body = null)
    {
        // Without a session there is no one to receive it; callers check CurrentSid themselves.
        if (CurrentSid <= 0 || _conn == null)
            return;
        // With no direct link the route is null and SendAsync falls back to the control
        // connection.
        await SendAsync(line, body, _direct);
    }

    private async Task SendAsync(string line, byte[]? body = null, SecureTransportConnection? route = null)
    {
        // Throws InvalidOperationException only when neither a route nor a control connection
        // exists.
        var conn = route ?? _conn ?? throw new InvalidOperationException("Control connection is not open.");
        await _sendLock.WaitAsync();
        try
        {
            // The write is never cancelled partway, so the peer never receives half a frame.
            await ControlFrame.WriteAsync(conn.Stream, line, body, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reads and handles frames until the connection ends; returns why it ended, or null when it
    /// was cancelled.
    /// </summary>
    private async Task<string?> PumpAsync(SecureTransportConnection conn, string endReason, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await ControlFrame.ReadAsync(conn.Stream, ct);
                // A clean end of stream is reported with the caller's reason.
                if (frame == null) return endReason;
                // Updated for every frame, not only image frames.
                LastActivityTick = Environment.TickCount64;
                await HandleAsync(frame.Value.Words, frame.Value.Body);
            }
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Errors while not cancelled become the end reason, such as an invalid frame length or
            // a handler failure.
            return ex.Message;
        }
        catch
        {
            // Errors after cancellation count as a deliberate stop and give null.
            return null;
        }
    }

    private async Task ReadLoopAsync(SecureTransportConnection conn, CancellationToken ct)
    {
        var reason = await PumpAsync(conn, "connection closed", ct);
        // Loops that were cancelled or whose connection has been replaced exit without touching
        // the current state.
        if (reason == null || ct.IsCancellationRequested || !ReferenceEquals(conn, _conn))
            return;

        await elog.log(LogPrefix, nameof(ReadLoopAsync), "Control connection lost: " + reason);
        // Read before CloseConnectionAsync sets CurrentSid to 0.
        var hadSession = CurrentSid > 0;
        await CloseConnectionAsync();
        if (hadSession)
            OnSessionClosed?.Invoke(reason);
        OnDisconnected?.Invoke("Disconnected: " + reason);
    }

    private async Task HandleAsync(string[] words, byte[] body)
    {
        // Missing or non-numeric arguments read as "" and 0, e.g. "HELLO 1920" gives RemoteW 1920
        // and RemoteH 0.
        string Arg(int i) => words.Length > i ? words[i] : "";
        int Int(int i) => int.TryParse(Arg(i), out var v) ? v : 0;

        switch (words[0])
        {
            case "REGISTERED":
                Complete(ref _registered, Int(1));
                break;
            case "LIST":
                // A JSON null gives an empty list; invalid JSON throws out of HandleAsync, and the
                // pump then ends with the parse error as its reason.
                Complete(ref _list, JsonSerializer.Deserialize<List<PeerInfoDto>>(body, ControlFrame.Json) ?? new());
                break;
            case "ACCEPTED":
                // The CONNECT waiter is released first, then the session starts on the relay
                // route.
                Complete(ref _connectReply, "ACCEPTED");
                await AcceptSessionAsync(Int(1), SessionRouteMode.Relay, "TLS / RELAY");
                break;
            case "PASSWORD_REQUIRED":
                Complete(ref _connectReply, "PASSWORD_REQUIRED");
                OnStatus?.Invoke("Machine password required");
                // The handler runs on the thread pool, so the read loop is not held while it runs.
                if (OnMachinePasswordRequired is { } passwordHandler)
                    _ = Task.Run(passwordHandler);
                break;
            case "ERROR":
                OnStatus?.Invoke(string.Join(' ', words.Skip(1)));
                // The full line, starting with "ERROR ", is what makes ConnectAndStartAsync throw.
                Complete(ref _connectReply, string.Join(' ', words));
                break;
            case "CLOSE":
                // The session ends but the control connection stays open for another CONNECT.
                CurrentSid = 0;
                StopQualitySampling();
                OnSessionClosed?.Invoke(string.Join(' ', words.Skip(1)));
                break;
            case "HELLO":
                RemoteW = Int(1);
                RemoteH = Int(2);
                OnHello?.Invoke(RemoteW, RemoteH);
                OnStatus?.Invoke($"Session sid={CurrentSid} {RemoteW}x{RemoteH}");
                break;
            case "FRAME":
                CountFrame(body.Length);
                OnFrameImage?.Invoke(body);
                break;
            case "TILE":
                CountFrame(body.Length);
                OnTileImage?.Invoke(Int(1), Int(2), Int(3), Int(4), body);
                break;
            case "RAW":
                CountFrame(body.Length);
                OnRawBgraFrame?.Invoke(Int(1), Int(2), body);
                break;
            case "CURSOR":
                // Visible for any third word but "0", a missing one included.
                OnCursor?.Invoke(Int(1), Int(2), Arg(3) != "0");
                break;
            case "CAPTURE":
                OnCaptureStatus?.Invoke(string.Join(' ', words.Skip(1)));
                break;
            case "CLIPBOARD":
                OnClipboardText?.Invoke(Encoding.UTF8.GetString(body));
                break;
            case "DESKTOP_SWITCH":
                OnDesktopSwitchState?.Invoke(Arg(1));
                break;
            case "ADMINBIN":
                // Only system-action results are handled, read from after the type byte; other
                // ADMINBIN packets are ignored.
                if (body.Length > 0 && body[0] == RemoteAdminProtocol.SystemActionResultPacketType &&
                    RemoteAdminProtocol.TryReadSystemActionResult(body, 1, out var action, out var ok, out var text))
                    OnRemoteSystemActionResult?.Invoke(action, ok, text);
                break;
            case "FM":
                if (FileManagerProtocol.TryUnwrapTransportEnvelope(body, out var packet) && OnFileManagerPacket is { } fileHandler)
                    await fileHandler(packet);
                break;
        }
    }

    private async Task AcceptSessionAsync(int sid, SessionRouteMode route, string transport)
    {
        // CurrentSid is set before the HELLO below, since SendSessionAsync drops everything while
        // it is 0.
        CurrentSid = sid;
        _route = route;
        StartQualitySampling();
        OnStatus?.Invoke($"Session accepted sid={CurrentSid}");
        OnTransportStatus?.Invoke(transport);
        OnSessionAccepted?.Invoke(CurrentSid);
        await elog.log(LogPrefix, nameof(AcceptSessionAsync), $"Session {sid} accepted, route={_route}, {transport}");
        var display = DeviceDisplay.Current.MainDisplayInfo;
        // Tells the sender the phone's display size in pixels.
        await SendSessionAsync(ControlFrame.Line("HELLO", ((int)display.Width).ToString(), ((int)display.Height).ToString()));
    }

    private async Task CloseDirectAsync()
    {
        var direct = Interlocked.Exchange(ref _direct, null);
        // Cancelling stops the direct read loop before its connection is disposed, so the loop
        // exits quietly instead of reporting a closed session.
        try { _directCts?.Cancel(); } catch { }
        if (direct != null)
            await DisposeAsync(direct);
    }

    private void CountFrame(int bytes)
    {
        LastFrameTick = Environment.TickCount64;
        // Interlocked, because the read loop adds here while the timer swaps the counters back to
        // zero.
        Interlocked.Add(ref _windowBytes, bytes);
        Interlocked.Increment(ref _windowFrames);
    }

    /// <summary>
    /// Every evaluation interval the received stream is sampled; when the controller decides on
    /// another profile, the profile packet goes to the sender.
    /// </summary>
    private void StartQualitySampling()
    {
        // Restarting resets the controller and the window, so each session starts with empty
        // counters.
        StopQualitySampling();
        var now = Environment.TickCount64;
        _quality.Reset(now);
        _windowStartTick = now;
        Interlocked.Exchange(ref _windowBytes, 0);
        Interlocked.Exchange(ref _windowFrames, 0);
        // The first sample comes one interval after the session starts, then one every interval.
        _qualityTimer = new Timer(_ => _ = SampleQualityAsync(), null,
            AndroidAdaptiveStreamQualityController.EvaluationIntervalMilliseconds,
            AndroidAdaptiveStreamQualityController.EvaluationIntervalMilliseconds);
    }

    private void StopQualitySampling()
    {
        Interlocked.Exchange(ref _qualityTimer, null)?.Dispose();
    }

    private async Task SampleQualityAsync()
    {
        try
        {
            var now = Environment.TickCount64;
            // The sample holds the window's length, bytes and frames (swapped to zero atomically),
            // zeros for the fields not measured here, time since the last frame (or since the
            // window start when none arrived) and time since the last input (-1 when none).
            var sample = new AndroidAdaptiveStreamSample(
                now - _windowStartTick,
                Interlocked.Exchange(ref _windowBytes, 0),
                Interlocked.Exchange(ref _windowFrames, 0),
                0, 0, 0, 0, 0, 0, 0,
                LastFrameTick > 0 ? now - LastFrameTick : now - _windowStartTick,
                _lastInputTick > 0 ? now - _lastInputTick : -1);
            // The next window starts now, whatever the decision.
            _windowStartTick = now;

            var decision = _quality.Evaluate(sample, _profileId, now);
            if (!decision.ChangeProfile)
                return;

            _profileId = decision.ProfileId;
            // The profile packet is two bytes, packet type then profile ID, and goes out only in a
            // session.
            await SendSessionAsync(ControlFrame.Line("PROFILE"), [AndroidStreamQualityProfiles.PacketType, (byte)_profileId]);
            OnStatus?.Invoke(decision.StatusText);
            await elog.log(LogPrefix, nameof(SampleQualityAsync), $"Stream profile P{_profileId}: {decision.Reason}");
        }
        catch (Exception ex)
        {
            // Exceptions are logged here, so the timer callback never throws.
            await elog.log(LogPrefix, nameof(SampleQualityAsync), ex.Message);
        }
    }

    private TaskCompletionSource<T> NewReply<T>(ref TaskCompletionSource<T>? slot)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_replyLock)
        {
            // A pending waiter that is replaced gets cancelled, and its WaitAsync throws
            // TaskCanceledException.
            slot?.TrySetCanceled();
            slot = tcs;
        }
        return tcs;
    }

    private void Complete<T>(ref TaskCompletionSource<T>? slot, T value)
    {
        lock (_replyLock)
        {
            slot?.TrySetResult(value);
            // Clearing the slot makes a duplicate answer do nothing.
            slot = null;
        }
    }

    private async Task CloseConnectionAsync()
    {
        // Taken first, so IsConnected turns false and the read loop sees its connection is no
        // longer current.
        var conn = Interlocked.Exchange(ref _conn, null);
        try { _readCts?.Cancel(); } catch { }
        await CloseDirectAsync();
        StopQualitySampling();
        CurrentSid = 0;
        MyId = 0;
        SecurityStatusShort = "-";
        lock (_replyLock)
        {
            // Pending waiters fail at once with IOException instead of running into their
            // timeouts.
            _registered?.TrySetException(new IOException("Control connection closed."));
            _list?.TrySetException(new IOException("Control connection closed."));
            _connectReply?.TrySetException(new IOException("Control connection closed."));
            _registered = null;
            _list = null;
            _connectReply = null;
        }

        if (conn != null)
            await DisposeAsync(conn);
    }
}

/// <summary>
/// Length-prefixed frames of the control protocol: a command line and an optional binary body.
/// </summary>
internal static class ControlFrame
{
    /// <summary>
    /// 32 MiB cap; a length prefix above it, or of zero or less, is rejected before any buffer is
    /// allocated.
    /// </summary>
    public const int MaxFrameBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Web defaults match camelCase JSON names case-insensitively to the PeerInfoDto properties.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Joins the words with spaces; spaces inside a word become underscores so each stays one word.
    /// </summary>
    public static string Line(string command, params string[] words)
        => string.Join(' ', new[] { command }.Concat(words.Select(w => (w ?? "").Replace(' ', '_').Replace('\n', '_'))));

    public static async Task WriteAsync(Stream stream, string line, byte[]? body, CancellationToken ct)
    {
        // "LIST" becomes the 5 bytes "LIST\n"; with no body the frame is 9 bytes and the prefix
        // holds 5.
        var head = Encoding.UTF8.GetBytes(line + "\n");
        var frame = new byte[4 + head.Length + (body?.Length ?? 0)];
        // The length prefix counts the line and body but not its own 4 bytes.
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        head.CopyTo(frame, 4);
        body?.CopyTo(frame, 4 + head.Length);
        // The whole frame goes out in one write and is flushed, so TLS sends it without waiting
        // for more data.
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// The next frame split into its command words and body, or null at the end of the stream.
    /// </summary>
    public static async Task<(string[] Words, byte[] Body)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        // A close before any header byte gives null; a close partway through the header throws.
        if (!await FillAsync(stream, header, ct))
            return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > MaxFrameBytes)
            throw new InvalidDataException("Control frame length is invalid.");

        var data = new byte[length];
        if (!await FillAsync(stream, data, ct))
            throw new EndOfStreamException("Control frame was cut short.");

        // The first newline ends the command, so the body may itself contain newline bytes.
        var newline = Array.IndexOf(data, (byte)'\n');
        if (newline < 0)
            throw new InvalidDataException("Control frame has no command line.");
        // Runs of spaces are collapsed, e.g. "CURSOR  10 20 1" gives four words.
        var words = Encoding.UTF8.GetString(data, 0, newline).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            throw new InvalidDataException("Control frame has an empty command.");
        // The body is everything after the newline, empty when the frame is just a line.
        return (words, data[(newline + 1)..]);
    }

    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
            {
                // Zero bytes read means a clean end between frames; a stop after some bytes means
                // a cut frame.
                if (read == 0) return false;
                throw new EndOfStreamException("Connection closed inside a frame.");
            }
            read += n;
        }
        return true;
    }
}
