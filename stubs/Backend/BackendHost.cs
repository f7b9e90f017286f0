// Stand-in for the maker's servers in one process: the HTTPS API, the TLS control/relay server
// and the simulated Windows computers, all on loopback and sharing one state.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Backend;

public sealed class BackendHost : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private WebApplication _app;
    private RelayServer _relay;

    public BackendState State { get; private set; }
    public List<SimulatedComputer> Computers { get; } = new();

    /// <summary>Settings: MYDESK_API_PORT (35903), MYDESK_CONTROL_PORT (35901), MYDESK_CERT_DIR, MYDESK_SEED.</summary>
    public static int ApiPort => Setting("MYDESK_API_PORT", 35903);
    public static int ControlPort => Setting("MYDESK_CONTROL_PORT", 35901);

    private static int Setting(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : fallback;

    public async Task StartAsync()
    {
        var certDir = Environment.GetEnvironmentVariable("MYDESK_CERT_DIR") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mydeskviewer-certs");
        var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(certDir, "server.pfx"), "");
        var seedPath = Environment.GetEnvironmentVariable("MYDESK_SEED") is { Length: > 0 } s ? s : Path.Combine(AppContext.BaseDirectory, "seed.json");
        State = BackendState.Load(seedPath);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, ApiPort, o => o.UseHttps(certificate)));
        _app = builder.Build();
        Api.Map(_app, State);
        await _app.StartAsync();

        _relay = new RelayServer(State, certificate, ControlPort);
        _relay.Start(_cts.Token);

        foreach (var computer in State.Seed.Computers)
        {
            var simulated = new SimulatedComputer(computer, "localhost", ControlPort, certificate, State);
            Computers.Add(simulated);
            _ = Task.Run(() => simulated.RunAsync(_cts.Token));
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _relay?.Stop();
        if (_app != null) await _app.DisposeAsync();
    }
}
