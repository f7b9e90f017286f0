using System.Diagnostics;
using Backend;
using Xunit;

namespace MyDeskViewer.Tests;

/// <summary>The backend stand-in, in this process, for every test that needs the servers.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public BackendHost Host { get; } = new();

    public async Task InitializeAsync()
    {
        await Host.StartAsync();
        // The simulated computers register with the relay.
        for (var i = 0; i < 100 && Host.State.Live.Count < Host.State.Seed.Computers.Count; i++)
            await Task.Delay(50);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    public SimulatedComputer Computer(string machineId) => Host.Computers.Single(c => c.MachineId == machineId);
}

[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
}

/// <summary>Runs the headless phone program with a data folder and a list of commands, as a person would.</summary>
public static class PhoneRun
{
    private static readonly string PhoneDll = Path.Combine(RepoRoot(), "stubs", "Phone", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "Phone.dll");

    public static string NewDataDir() => Directory.CreateTempSubdirectory("phone-").FullName;

    public static string Run(string dataDir, params string[] commands) => Run([], dataDir, commands);

    /// <summary>As above, with these settings (environment variables) for the phone.</summary>
    public static string Run(Dictionary<string, string> settings, string dataDir, params string[] commands)
    {
        var file = Path.Combine(dataDir, "commands.txt");
        File.WriteAllLines(file, commands.Append("quit"));
        var start = new ProcessStartInfo("dotnet", $"\"{PhoneDll}\" --data \"{dataDir}\" --commands \"{file}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var (name, value) in settings) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("The phone did not finish: " + output.Result);
        }
        return output.Result + error.Result;
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "MyDeskViewer.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("MyDeskViewer.sln not found.");
    }
}

public static class Wait
{
    public static bool Until(Func<bool> condition, int timeoutMs = 10000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    /// <summary>Whether the computer logs the text within a few seconds (its packets may still be on their way).</summary>
    public static bool Logged(SimulatedComputer computer, string text)
        => Until(() => { lock (computer.Log) return computer.Log.Any(line => line.Contains(text, StringComparison.Ordinal)); }, 5000);
}
