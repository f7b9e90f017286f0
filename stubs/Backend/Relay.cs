// Stand-in for the maker's TLS control/relay server: clients register (viewers and senders), the
// live list, sessions between a viewer and a sender, forwarding of packets inside a session, and
// machine settings. Wire form: 4-byte big-endian length, a UTF-8 command line ending in "\n",
// then an optional binary body (the same as the app's eViewClientService).
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Backend;

public sealed class RelayServer(BackendState state, X509Certificate2 certificate, int port)
{
    private readonly Dictionary<int, Connection> _connections = new();
    private readonly Dictionary<int, (Connection Viewer, Connection Sender)> _sessions = new();
    private int _nextClientId;
    private int _nextSessionId;
    private TcpListener _listener;

    public sealed class Connection(Stream stream, string remote)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public Stream Stream { get; } = stream;
        public string Remote { get; } = remote;
        public LiveClient Client { get; set; }
        public int SessionId { get; set; }

        public async Task SendAsync(string line, byte[] body = null)
        {
            var head = Encoding.UTF8.GetBytes(line + "\n");
            var frame = new byte[4 + head.Length + (body?.Length ?? 0)];
            BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
            head.CopyTo(frame, 4);
            body?.CopyTo(frame, 4 + head.Length);
            await _sendLock.WaitAsync();
            try
            {
                await Stream.WriteAsync(frame);
                await Stream.FlushAsync();
            }
            catch
            {
                // The reader of this connection notices the loss and cleans up.
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }

    public void Start(CancellationToken ct)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var tcp = await _listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => ServeAsync(tcp, ct), ct);
            }
        }, ct);
    }

    public void Stop() => _listener?.Stop();

    public static async Task<(string[] Words, byte[] Body)?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await FillAsync(stream, header, ct)) return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > 32 * 1024 * 1024) throw new InvalidDataException("Bad frame length.");
        var data = new byte[length];
        if (!await FillAsync(stream, data, ct)) throw new EndOfStreamException();
        var newline = Array.IndexOf(data, (byte)'\n');
        if (newline <= 0) throw new InvalidDataException("Frame has no command.");
        return (Encoding.UTF8.GetString(data, 0, newline).Split(' ', StringSplitOptions.RemoveEmptyEntries), data[(newline + 1)..]);
    }

    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
            {
                if (read == 0) return false;
                throw new EndOfStreamException();
            }
            read += n;
        }
        return true;
    }

    private async Task ServeAsync(TcpClient tcp, CancellationToken ct)
    {
        Connection conn = null;
        try
        {
            using var ssl = new SslStream(tcp.GetStream(), false);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, ct);
            conn = new Connection(ssl, tcp.Client.RemoteEndPoint?.ToString() ?? "");
            while (!ct.IsCancellationRequested)
            {
                var frame = await ReadFrameAsync(ssl, ct);
                if (frame == null) break;
                if (conn.Client != null)
                    lock (state.Sync) conn.Client.LastSeenUtc = DateTime.UtcNow;
                await HandleAsync(conn, frame.Value.Words, frame.Value.Body);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
        {
        }
        finally
        {
            if (conn != null) await DropAsync(conn);
            tcp.Dispose();
        }
    }

    private static Dictionary<string, string> Options(string[] words)
        => words.Skip(1).Select(w => w.Split('=', 2)).Where(p => p.Length == 2).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);

    private async Task HandleAsync(Connection conn, string[] words, byte[] body)
    {
        var command = words[0];
        if (command == "REGISTER")
        {
            await RegisterAsync(conn, Options(words));
            return;
        }
        if (conn.Client == null)
        {
            await conn.SendAsync("ERROR Register first.");
            return;
        }

        switch (command)
        {
            case "LIST":
                List<object> list;
                lock (state.Sync)
                {
                    // The relay knows when it last heard from each client and what it registered with;
                    // it sends no pings, and every client reaches it over TCP ("no" UDP).
                    list = state.Live.Values.OrderBy(c => c.Id).Select(c => (object)new
                    {
                        c.Id, c.Role, Version = "", c.Name, c.Login, DeviceId = c.MachineId, Udp = "no", c.Remote,
                        SeenMs = new DateTimeOffset(c.LastSeenUtc).ToUnixTimeMilliseconds(), PingMs = 0L, PongMs = 0L, c.ScreenW, c.ScreenH
                    }).ToList();
                }
                await conn.SendAsync("LIST", JsonSerializer.SerializeToUtf8Bytes(list, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                break;
            case "CONNECT":
            case "CONNECT_DEVICEID":
                await ConnectAsync(conn, command, words.ElementAtOrDefault(1) ?? "");
                break;
            case "CLOSE":
                await EndSessionAsync(conn.SessionId, string.Join(' ', words.Skip(1)), notifyBoth: false, from: conn);
                break;
            case "SETTINGS_SET":
                if (conn.Client.Role != "sender")
                {
                    await conn.SendAsync("ERROR Only a sender has machine settings.");
                    break;
                }
                state.SetMachinePassword(conn.Client.MachineId, Encoding.UTF8.GetString(body));
                await conn.SendAsync("SETTINGS machinePasswordSet=" + (state.MachinePasswordOf(conn.Client.MachineId).Length > 0 ? 1 : 0));
                break;
            default:
                // Inside a session everything else goes to the other side unchanged.
                var peer = PeerOf(conn);
                if (peer != null) await peer.SendAsync(string.Join(' ', words), body);
                break;
        }
    }

    private async Task RegisterAsync(Connection conn, Dictionary<string, string> o)
    {
        var role = o.GetValueOrDefault("role", "viewer") == "sender" ? "sender" : "viewer";
        var machineId = o.GetValueOrDefault("id", "").ToLowerInvariant();
        if (role == "sender")
        {
            // A sender proves its machine ID with the secret it first registered with.
            var secret = o.GetValueOrDefault("secret", "");
            lock (state.Sync)
            {
                if (secret.Length > 0 && state.MachineSecrets.TryGetValue(machineId, out var known) && known != secret)
                    secret = null;
                else if (secret.Length > 0)
                    state.MachineSecrets[machineId] = secret;
            }
            if (secret == null)
            {
                await conn.SendAsync("ERROR Machine ID " + machineId + " belongs to another device.");
                return;
            }
        }

        var client = new LiveClient
        {
            Id = Interlocked.Increment(ref _nextClientId), Role = role, MachineId = machineId,
            Name = o.GetValueOrDefault("name", "").Replace('_', ' '), Login = o.GetValueOrDefault("login", ""),
            Remote = o.GetValueOrDefault("remote", conn.Remote),
            ScreenW = int.TryParse(o.GetValueOrDefault("w"), out var w) ? w : 0, ScreenH = int.TryParse(o.GetValueOrDefault("h"), out var h) ? h : 0
        };
        lock (state.Sync)
        {
            if (conn.Client != null) state.Live.Remove(conn.Client.Id);
            state.Live[client.Id] = client;
            _connections[client.Id] = conn;
        }
        conn.Client = client;
        await conn.SendAsync("REGISTERED " + client.Id);
    }

    private async Task ConnectAsync(Connection viewer, string command, string target)
    {
        Connection sender;
        lock (state.Sync)
        {
            sender = command == "CONNECT"
                ? (int.TryParse(target, out var id) && _connections.TryGetValue(id, out var byId) ? byId : null)
                : _connections.Values.Where(c => c.Client?.Role == "sender" && c.Client.MachineId == target.ToLowerInvariant()).OrderByDescending(c => c.Client.Id).FirstOrDefault();
        }
        if (sender?.Client == null || sender.Client.Role != "sender")
        {
            await viewer.SendAsync("ERROR Computer " + target + " is not online.");
            return;
        }

        var machineId = sender.Client.MachineId;
        if (state.MachinePasswordOf(machineId).Length > 0 && !state.HasPasswordGrant(viewer.Client.Id, machineId))
        {
            await viewer.SendAsync("PASSWORD_REQUIRED " + machineId);
            return;
        }

        // One session per side: an older one ends first.
        await EndSessionAsync(viewer.SessionId, "replaced", notifyBoth: true);
        await EndSessionAsync(sender.SessionId, "replaced by another viewer", notifyBoth: true);
        int sid;
        lock (state.Sync)
        {
            sid = Interlocked.Increment(ref _nextSessionId);
            _sessions[sid] = (viewer, sender);
            viewer.SessionId = sid;
            sender.SessionId = sid;
        }
        await sender.SendAsync($"SESSION {sid} {viewer.Client.Id}");
        await viewer.SendAsync("ACCEPTED " + sid);
    }

    private Connection PeerOf(Connection conn)
    {
        lock (state.Sync)
        {
            if (conn.SessionId <= 0 || !_sessions.TryGetValue(conn.SessionId, out var s)) return null;
            return ReferenceEquals(s.Viewer, conn) ? s.Sender : s.Viewer;
        }
    }

    private async Task EndSessionAsync(int sid, string reason, bool notifyBoth, Connection from = null)
    {
        (Connection Viewer, Connection Sender) session;
        lock (state.Sync)
        {
            if (sid <= 0 || !_sessions.Remove(sid, out session)) return;
            session.Viewer.SessionId = 0;
            session.Sender.SessionId = 0;
        }
        foreach (var side in new[] { session.Viewer, session.Sender })
            if (notifyBoth || !ReferenceEquals(side, from))
                await side.SendAsync("CLOSE " + (string.IsNullOrWhiteSpace(reason) ? "closed" : reason));
    }

    private async Task DropAsync(Connection conn)
    {
        await EndSessionAsync(conn.SessionId, "peer disconnected", notifyBoth: false, from: conn);
        if (conn.Client == null) return;
        lock (state.Sync)
        {
            state.Live.Remove(conn.Client.Id);
            _connections.Remove(conn.Client.Id);
        }
    }
}
