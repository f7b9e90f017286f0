/*
 * Keeps the phone registered as a sender on the control server and serves relayed sessions over
 * that one TLS connection. RunAsync loops RunOnceAsync, which connects, sends REGISTER and hands
 * incoming frames to HandleAsync until the stream ends; after each loss the session ID is reset
 * and a retry follows after a delay. The session ID and the stream size are shared between the
 * read loop and callers, and every write goes through SendAsync under one lock.
 * SetMachinePasswordAsync waits until a REGISTERED has been seen, then matches the SETTINGS reply
 * through a single pending slot.
 */
using System.Buffers.Binary;
using System.Text;
using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// The phone's sender connection to the control server, in the wire form of eViewClientService.
///   sender -> server  REGISTER role=sender id=&lt;machine id&gt; name=&lt;n&gt; login=&lt;l&gt; w=&lt;w&gt; h=&lt;h&gt; secret=&lt;s&gt;
///   server -> sender  REGISTERED &lt;server id&gt; | ERROR &lt;text&gt;
///   server -> sender  SESSION &lt;sid&gt; &lt;viewer id&gt; when a viewer opens a session; CLOSE when it ends
///   sender -> server  SETTINGS_SET + UTF-8 machine password; server -> SETTINGS machinePasswordSet=0|1
/// In a session it answers HELLO with the stream size and sends the JPEG frames it is given.
/// </summary>
internal sealed class PhoneRemoteProtocolClient : IAsyncDisposable
{
    private const string LogPrefix = "PhoneRemoteProtocolClient.cs";
    private const int ControlPort = 35901;
    private const int RetryDelayMs = 3000;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly object _replyLock = new();
    private SecureTransportConnection? _conn;
    /// <summary>
    /// Completed by the first REGISTERED and not recreated on reconnect, so once the sender has
    /// registered, later waits on it finish at once.
    /// </summary>
    private TaskCompletionSource<bool> _registered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<MachineSettingsSnapshot>? _settings;
    /// <summary>
    /// Relay session ID set by the read loop; zero means no session, and frames are sent only while
    /// it is positive.
    /// </summary>
    private int _sid;
    private int _streamWidth;
    private int _streamHeight;

    public sealed class MachineSettingsSnapshot
    {
        public bool MachinePasswordSet { get; init; }
    }

    /// <summary>
    /// Read with Volatile because the read loop writes the ID while other threads check it.
    /// </summary>
    public bool HasRelaySession => Volatile.Read(ref _sid) > 0;

    public void SetStreamSize(int width, int height)
    {
        var changed = width != _streamWidth || height != _streamHeight;
        _streamWidth = width;
        _streamHeight = height;
        // A new size is announced only when it differs and a session is open; send failures are
        // ignored, and the stored size still goes out with the next REGISTER or HELLO reply.
        if (changed && HasRelaySession)
            _ = SendQuietAsync(ControlFrame.Line("HELLO", width.ToString(), height.ToString()));
    }

    /// <summary>
    /// Keeps the phone registered as a sender until cancelled, connecting again after a loss.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Linked so that either the caller's token or DisposeAsync stops the loop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        var ct = linked.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                await elog.log(LogPrefix, nameof(RunAsync), "Sender connection ended: " + ex.Message);
            }

            // A lost connection ends any relay session, so no frame is sent until the server opens
            // a new one.
            Volatile.Write(ref _sid, 0);
            // Three seconds pass before the next attempt; a cancellation during this delay leaves
            // RunAsync as an OperationCanceledException, since the delay is outside the try.
            await Task.Delay(RetryDelayMs, ct);
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        // Each attempt opens a fresh connection and publishes it in _conn, where SendAsync finds
        // it.
        var conn = await SecureTransport.ConnectWithFallbackAsync(secData.serverIP, ControlPort, ct);
        _conn = conn;
        try
        {
            // The login is the signed-in account's email, or empty when no session is stored.
            var login = ApiSessionService.GetStoredSessionInfo()?.Email ?? "";
            var secret = await AndroidMachineSecretStore.GetOrCreateAsync(ct);
            await SendAsync(ControlFrame.Line("REGISTER", "role=sender", "id=" + PhoneMachineId.GetOrCreate(), "name=Android_phone",
                "login=" + login, "w=" + _streamWidth, "h=" + _streamHeight, "secret=" + secret));

            while (!ct.IsCancellationRequested)
            {
                var frame = await ControlFrame.ReadAsync(conn.Stream, ct);
                // Null means the server closed the stream between frames; returning lets RunAsync
                // wait and reconnect.
                if (frame == null)
                    return;
                await HandleAsync(frame.Value.Words, frame.Value.Body);
            }
        }
        finally
        {
            // Cleared before disposal, so later SendAsync calls throw instead of using the closed
            // connection.
            _conn = null;
            try { await conn.SslStream.DisposeAsync(); } catch { }
            try { conn.Tcp.Dispose(); } catch { }
        }
    }

    private async Task HandleAsync(string[] words, byte[] body)
    {
        // Commands not listed here are ignored.
        switch (words[0])
        {
            case "REGISTERED":
                _registered.TrySetResult(true);
                await elog.log(LogPrefix, nameof(HandleAsync), "Phone sender registered, id=" + words.ElementAtOrDefault(1));
                break;
            case "ERROR":
                await elog.log(LogPrefix, nameof(HandleAsync), "Server refused: " + string.Join(' ', words.Skip(1)));
                break;
            case "SESSION":
                // An unparsable session ID is stored as 0, which leaves the sender without a
                // session.
                Volatile.Write(ref _sid, int.TryParse(words.ElementAtOrDefault(1), out var sid) ? sid : 0);
                break;
            case "CLOSE":
                Volatile.Write(ref _sid, 0);
                break;
            // A viewer's HELLO is answered with the current stream size and the capture mode; this
            // reply does not depend on HasRelaySession.
            case "HELLO":
                await SendAsync(ControlFrame.Line("HELLO", _streamWidth.ToString(), _streamHeight.ToString()));
                await SendAsync(ControlFrame.Line("CAPTURE", "MediaProjection"));
                break;
            case "SETTINGS":
                lock (_replyLock)
                {
                    // Resolves the pending SetMachinePasswordAsync call if there is one; a
                    // SETTINGS with no waiter is dropped.
                    _settings?.TrySetResult(new MachineSettingsSnapshot { MachinePasswordSet = words.Contains("machinePasswordSet=1") });
                    _settings = null;
                }
                break;
            case "ADMINBIN":
                await LogInputAsync(body);
                break;
        }
    }

    /// <summary>
    /// A phone cannot be driven without an accessibility service, so input is mapped to screen
    /// pixels and logged.
    /// </summary>
    private async Task LogInputAsync(byte[] packet)
    {
        // Only move and button packets of at least 9 bytes (type plus two 4-byte coordinates) are
        // mapped; bytes 00 00 01 00 and 00 00 00 80 read as x=256, y=128 before mapping.
        if (packet.Length >= 9 && packet[0] is RemoteAdminProtocol.MouseMovePacketType or RemoteAdminProtocol.MouseButtonPacketType)
        {
            var (x, y) = PhoneRemoteRuntime.MapToScreen(
                BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(1, 4)),
                BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(5, 4)));
            await elog.log(LogPrefix, nameof(LogInputAsync), $"Input type={packet[0]} at screen {x},{y}");
        }
    }

    public async Task SendFrameAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        // Frames given outside a relay session are dropped silently.
        if (HasRelaySession)
            await SendAsync(ControlFrame.Line("FRAME"), jpeg);
    }

    public async Task<MachineSettingsSnapshot> SetMachinePasswordAsync(string password)
    {
        // Throws TimeoutException when no REGISTERED has arrived within 15 seconds.
        await _registered.Task.WaitAsync(TimeSpan.FromSeconds(15));
        var reply = new TaskCompletionSource<MachineSettingsSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_replyLock)
        {
            // A newer request cancels the older one's reply, so only the latest caller receives
            // the SETTINGS answer.
            _settings?.TrySetCanceled();
            _settings = reply;
        }
        // A null password is sent as an empty body.
        await SendAsync(ControlFrame.Line("SETTINGS_SET"), Encoding.UTF8.GetBytes(password ?? ""));
        // Throws TimeoutException when the server sends no SETTINGS within 15 seconds.
        return await reply.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    private async Task SendQuietAsync(string line)
    {
        // Every send error is swallowed, including the one thrown when there is no connection.
        try { await SendAsync(line); } catch { }
    }

    private async Task SendAsync(string line, byte[]? body = null)
    {
        // _conn is read once, so the write uses one connection even if the read loop clears the
        // field meanwhile.
        var conn = _conn ?? throw new InvalidOperationException("Sender is not connected.");
        // Frame sends, HELLO replies and settings requests come from different threads onto one
        // stream; the lock keeps their frames from interleaving.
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

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes RunAsync stop instead of reconnecting once the stream is torn
        // down below.
        try { _disposeCts.Cancel(); } catch { }
        // Exchange takes the connection out of the shared field; RunOnceAsync's finally may
        // dispose the same connection again, and the empty catches absorb that.
        var conn = Interlocked.Exchange(ref _conn, null);
        if (conn != null)
        {
            try { await conn.SslStream.DisposeAsync(); } catch { }
            try { conn.Tcp.Dispose(); } catch { }
        }
        _disposeCts.Dispose();
    }
}
