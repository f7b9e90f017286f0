// Example of the eViewCore library: calls each method of the API client once and prints what came
// back. Usage: dotnet run --project src/eViewCore.Example -- [email] [password]
// The server is https://$MYDESK_SERVER_DNS:$MYDESK_API_PORT/ (default https://localhost:35903/).
using pl.elmetix.eViewCore;

var email = args.ElementAtOrDefault(0) ?? "admin@example.test";
var password = args.ElementAtOrDefault(1) ?? "admin-pass-1";
var server = Environment.GetEnvironmentVariable("MYDESK_SERVER_DNS") is { Length: > 0 } dns ? dns : "localhost";
var port = Environment.GetEnvironmentVariable("MYDESK_API_PORT") is { Length: > 0 } p ? p : api.DefaultPort.ToString();
var deviceId = "example-" + Environment.MachineName.ToLowerInvariant();
var failures = 0;
long userId = 0;

using var client = new api($"https://{server}:{port}/");

async Task Call(string name, Func<Task<string>> call)
{
    try
    {
        Console.WriteLine($"{name}: {await call()}");
    }
    catch (Exception ex) when (ex is EViewApiException or HttpRequestException or ArgumentException or InvalidDataException)
    {
        failures++;
        Console.WriteLine($"{name}: {ex.GetType().Name}: {ex.Message}");
    }
}

await Call("HealthAsync", async () => { var h = await client.HealthAsync(); return $"ok={h.Ok}, version={h.Version}, server time={h.ServerUtc:u}"; });
await Call("GoogleLoginAsync", async () => (await client.GoogleLoginAsync(new string('x', 120), deviceId)).User.Email);
await Call("PasswordLoginAsync", async () =>
{
    var login = await client.PasswordLoginAsync(email, password, deviceId);
    client.SetSession(login.Token, deviceId);
    userId = login.User.Id;
    return $"user {login.User.Id} {login.User.Email} ({login.User.DisplayName}), session until {login.ExpiresAtUtc:u}";
});
await Call("ValidateSessionAsync", async () => { var s = await client.ValidateSessionAsync(email, userId); return $"ok={s.Ok}, user={s.User?.Email}"; });
await Call("GetMeAsync", async () => { var me = await client.GetMeAsync(); return $"{me.Email}, level {EViewUserLevel.Normalize(me.Level)}"; });
await Call("GetBootstrapAsync", async () => { var b = await client.GetBootstrapAsync(); return $"groups={b.Groups.Count}, peers={b.Peers.Count}, online={b.MachineStates.Count}"; });
await Call("GetSettingsAsync", async () => { var s = await client.GetSettingsAsync(); return $"timeout={s.SessionTimeoutMinutes} min, beta={s.AllowBetaUpdates}"; });
await Call("UpdateSettingsAsync", async () =>
{
    var s = await client.UpdateSettingsAsync(new EViewApiSettingsUpdateRequest { SessionTimeoutMinutesSpecified = true, SessionTimeoutMinutes = 10 });
    return $"timeout={s.SessionTimeoutMinutes} min";
});
await Call("ConsumeServiceActionGrantAsync", async () =>
{
    var g = await client.ConsumeServiceActionGrantAsync("4f6b1c0e9a2d4e7f8b3c5a6d7e8f9a0b1c2d3e4f5a6b7c8d9e0f1a2b3c4d5e6f", "5e1f0a2b3c4d", SvcInteractiveProcessAction.CleanTempAdmin);
    return $"granted={g.Granted}, action={g.Action}";
});
await Call("VerifyMachinePasswordAsync", async () => $"granted={(await client.VerifyMachinePasswordAsync(0, 0, "7a7a7a7a7a7a", "", "wrong-password")).Granted}");
await Call("EnsureGroupAsync", async () => { var g = await client.EnsureGroupAsync("Example"); return $"group {g.Id} {g.Name}"; });
await Call("UpsertPeerAsync", async () =>
{
    var peer = await client.UpsertPeerAsync(new EViewApiPeerUpsertRequest { MachineId = "e0e0e0e0e0e0", UserMachine = "example@PC", OwnName = "Example PC", GroupName = "Example" });
    return $"peer {peer.Id} {peer.OwnName} in {peer.GroupName}";
});
await Call("SetPeerAccessPasswordAsync", async () => { await client.SetPeerAccessPasswordAsync("e0e0e0e0e0e0", "example@PC", "example-pass"); return "saved"; });
await Call("SetPeerFavoriteAsync", async () => { var f = await client.SetPeerFavoriteAsync(machineId: "e0e0e0e0e0e0", fav: 1); return $"saved={f.Saved}, fav={f.Fav}"; });
await Call("DeletePeerAsync", async () => $"deleted={await client.DeletePeerAsync(machineId: "e0e0e0e0e0e0")}");
await Call("GetAdminMachinesAsync", async () => { var m = await client.GetAdminMachinesAsync(); return $"{m.Total} online: {string.Join(", ", m.Machines.Select(x => x.Name))}"; });
await Call("GetAdminUsersAsync", async () => { var u = await client.GetAdminUsersAsync(); return $"{u.Total} users: {string.Join(", ", u.Users.Select(x => x.Email))}"; });
EViewApiUpdateManifestResponse manifest = null;
await Call("GetUpdateManifestAsync", async () =>
{
    manifest = await client.GetUpdateManifestAsync("MyDeskViewerA", eViewUpdatePreference.Beta);
    return $"normal {manifest.NormalVersion}, beta {manifest.BetaVersion}, files: {string.Join(", ", manifest.Files.Select(f => f.FileName))}";
});
await Call("DownloadUpdateFileAsync", async () =>
{
    var file = manifest?.Files.FirstOrDefault() ?? throw new InvalidDataException("No update file in the manifest.");
    var bytes = await client.DownloadUpdateFileAsync(file.Id, file.Sha256);
    return $"{file.FileName}: {bytes.Length} bytes, SHA-256 {UpdateIntegrity.Sha256Hex(bytes)} matches the manifest";
});
await Call("LogoutAsync", async () => { await client.LogoutAsync(); return $"signed out, session kept locally: {client.HasSession}"; });

Console.WriteLine($"{failures} call(s) ended with an error (the Google login is refused by design).");
