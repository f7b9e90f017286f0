// Stand-in for the maker's shared library "elmetix": logging (elog), app paths and server
// addresses (tools, secData) and the UDP log target (UdpSenderQueued). Only the members the
// project calls. Addresses come from settings (environment variables) that point at this machine:
//   MYDESK_DATA_DIR      the app's data folder (the log file is written under it)
//   MYDESK_SERVER_DNS    server name, default "localhost"
//   MYDESK_SERVER_IP     server address, default 127.0.0.1 (refreshServerIPasync resolves the name)
//   MYDESK_LOG_LOCAL / MYDESK_LOG_EXTERNAL   UDP log targets, default 127.0.0.1
//   MYDESK_OFFICE_NETWORK=1   isNetworkELMETIX answers true
using System.Net;
using System.Net.Sockets;

namespace elmetix;

public static class elog
{
    private static readonly object FileLock = new();

    public static bool initLogOffDebug = true;
    public static bool overrideSpecial1;
    public static bool saveToFile;

    public static string LogFilePath { get; private set; } = "";

    /// <summary>Opens the log file in the app's data folder when saving to file is on.</summary>
    public static void InitLogging()
    {
        if (!saveToFile) return;
        var dir = Path.Combine(tools.GetSetPaths(), "log");
        Directory.CreateDirectory(dir);
        LogFilePath = Path.Combine(dir, (string.IsNullOrWhiteSpace(tools.appkaName) ? "app" : tools.appkaName) + ".log");
        _ = log("elog", nameof(InitLogging), $"Logging started, {tools.appkaName} {tools.version2}, udp={UdpSenderQueued.connIP}");
    }

    public static Task log(string prefix, string from, string message)
        => log(prefix, from, message, false, "");

    public static Task log(string prefix, string from, string message, bool special)
        => log(prefix, from, message, special, "");

    /// <summary>Never throws: a line goes to the log file (and the UDP target) only while logging is on.</summary>
    public static Task log(string prefix, string from, string message, bool special, string caller)
    {
        try
        {
            if (initLogOffDebug && !(special && overrideSpecial1)) return Task.CompletedTask;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{prefix}] {from}{(string.IsNullOrEmpty(caller) ? "" : "/" + caller)}: {message}";
            if (saveToFile && LogFilePath.Length > 0)
            {
                lock (FileLock) File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            UdpSenderQueued.Enqueue(line);
        }
        catch
        {
        }
        return Task.CompletedTask;
    }
}

public static class tools
{
    public static string appkaName = "";
    public static DateTime startedAtx = DateTime.Now;
    public static string version2 = "";
    public static string addrLogLocal = Setting("MYDESK_LOG_LOCAL", "127.0.0.1");
    public static string addrExternal = Setting("MYDESK_LOG_EXTERNAL", "127.0.0.1");

    /// <summary>The app's data folder (MYDESK_DATA_DIR), created when missing.</summary>
    public static string GetSetPaths()
    {
        var dir = Setting("MYDESK_DATA_DIR", Path.Combine(Path.GetTempPath(), "mydeskviewer"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string Setting(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    public static class net
    {
        public static bool isNetworkELMETIX(string from)
            => Setting("MYDESK_OFFICE_NETWORK", "0") == "1";

        /// <summary>Resolves secData.serverDNS and keeps its IPv4 address in secData.serverIP.</summary>
        public static async Task refreshServerIPasync()
        {
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(secData.serverDNS);
                var v4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null) secData.serverIP = v4.ToString();
            }
            catch
            {
            }
        }
    }
}

public static class secData
{
    public static string serverDNS = tools.Setting("MYDESK_SERVER_DNS", "localhost");
    public static string serverIP = tools.Setting("MYDESK_SERVER_IP", "127.0.0.1");
}

/// <summary>Sends log lines as UDP datagrams to connIP on a background queue, once connIP is set.</summary>
public static class UdpSenderQueued
{
    public const int Port = 35999;
    public static string connIP = "";
    private static readonly UdpClient Udp = new();

    internal static void Enqueue(string line)
    {
        if (string.IsNullOrWhiteSpace(connIP) || !IPAddress.TryParse(connIP, out var address)) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(line);
        _ = Udp.SendAsync(bytes, bytes.Length, new IPEndPoint(address, Port)).ContinueWith(_ => { });
    }
}
