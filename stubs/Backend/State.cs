// Stand-in for the maker's servers: the state that the API and the control/relay server share,
// held in memory and seeded from seed.json.
using System.Security.Cryptography;
using System.Text.Json;
using pl.elmetix.eViewCore;

namespace Backend;

public sealed class Account
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Level { get; set; }
    public bool Admin { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public EViewApiSettingsDto Settings { get; set; } = new();
}

public sealed class SavedGroup
{
    public double Id { get; set; }
    public long UserId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class SavedPeer
{
    public double Id { get; set; }
    public long UserId { get; set; }
    public string MachineId { get; set; } = "";
    public string UserMachine { get; set; } = "";
    public string OwnName { get; set; } = "";
    public int Merge { get; set; }
    public double GroupId { get; set; }
    public int Fav { get; set; }
    public string AccessPassword { get; set; } = "";
}

public sealed class MachinePassword
{
    public string MachineId { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class SimulatedComputerSeed
{
    public string MachineId { get; set; } = "";
    public string Login { get; set; } = "";
    public string Name { get; set; } = "";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
}

public sealed class UpdateFileSeed
{
    public long Id { get; set; }
    public string Channel { get; set; } = "";
    public int UpdateType { get; set; }
    public string AppKind { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Version { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class ServiceActionGrant
{
    public string Token { get; set; } = "";
    public string MachineId { get; set; } = "";
    public int Action { get; set; }
}

public sealed class Seed
{
    public List<Account> Accounts { get; set; } = new();
    public List<SavedGroup> Groups { get; set; } = new();
    public List<SavedPeer> Peers { get; set; } = new();
    public List<MachinePassword> MachinePasswords { get; set; } = new();
    public List<SimulatedComputerSeed> Computers { get; set; } = new();
    public List<UpdateFileSeed> UpdateFiles { get; set; } = new();
    public List<ServiceActionGrant> ServiceActionGrants { get; set; } = new();
}

public sealed record ApiSession(string Token, long UserId, string DeviceId, DateTime ExpiresAtUtc);

/// <summary>A client registered with the control server, as the live list shows it.</summary>
public sealed class LiveClient
{
    public int Id { get; init; }
    public string Role { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Login { get; init; } = "";
    public string Remote { get; init; } = "";
    public int ScreenW { get; set; }
    public int ScreenH { get; set; }
    public DateTime FirstSeenUtc { get; init; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}

public sealed class BackendState
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(10);

    public object Sync { get; } = new();
    public Seed Seed { get; }
    public Dictionary<string, ApiSession> Sessions { get; } = new();
    /// <summary>Machine-password grants: (viewer server ID, machine ID) until a time.</summary>
    public Dictionary<(int ViewerId, string MachineId), DateTime> PasswordGrants { get; } = new();
    public Dictionary<int, LiveClient> Live { get; } = new();
    /// <summary>The secret each sender machine ID first registered with.</summary>
    public Dictionary<string, string> MachineSecrets { get; } = new(StringComparer.OrdinalIgnoreCase);

    public BackendState(Seed seed) => Seed = seed;

    public static BackendState Load(string path)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Seed file is empty: " + path);
        return new BackendState(seed);
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public string MachinePasswordOf(string machineId)
    {
        lock (Sync)
            return Seed.MachinePasswords.FirstOrDefault(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase))?.Password ?? "";
    }

    public void SetMachinePassword(string machineId, string password)
    {
        lock (Sync)
        {
            Seed.MachinePasswords.RemoveAll(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(password))
                Seed.MachinePasswords.Add(new MachinePassword { MachineId = machineId, Password = password });
        }
    }

    public bool HasPasswordGrant(int viewerId, string machineId)
    {
        lock (Sync)
            return PasswordGrants.TryGetValue((viewerId, machineId.ToLowerInvariant()), out var until) && until > DateTime.UtcNow;
    }

    public LiveClient LiveSender(string machineId)
    {
        lock (Sync)
            return Live.Values.Where(c => c.Role == "sender" && string.Equals(c.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.LastSeenUtc).FirstOrDefault();
    }
}
