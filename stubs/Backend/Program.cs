// Stand-in for the maker's servers: runs the API, the control/relay server and the simulated
// computers until stopped (Ctrl+C).
using Backend;

await using var host = new BackendHost();
await host.StartAsync();
Console.WriteLine($"Backend ready: API https://localhost:{BackendHost.ApiPort}/api/v1, control localhost:{BackendHost.ControlPort}, computers: {string.Join(", ", host.Computers.Select(c => c.MachineId))}");
var stop = new TaskCompletionSource();
using var sigint = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
