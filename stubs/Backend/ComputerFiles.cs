// Stand-in for the Windows computer's file manager and tools: it serves a real folder on this
// machine as its drives (<root>/<machine id>/C, /D; root from MYDESK_REMOTE_ROOT), answers browse
// and download requests, writes uploads with FileManagerProtocol.SafeCombine, honours cancel both
// ways, and carries out the remote tools as far as they can run here.
using System.Text;
using pl.elmetix.eViewCore;

namespace Backend;

public sealed partial class SimulatedComputer
{
    private readonly Dictionary<int, CancellationTokenSource> _downloads = new();
    private Upload _upload;

    private sealed class Upload
    {
        public int TransferId;
        public string TargetDirectory = "";
        public int Files;
        public readonly Dictionary<int, FileStream> Streams = new();
    }

    /// <summary>The folder that holds this computer's drives.</summary>
    public string Root { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("MYDESK_REMOTE_ROOT") is { Length: > 0 } r ? r : Path.Combine(Path.GetTempPath(), "mydeskviewer-computers"),
        seed.MachineId);

    public string TempFolder => Path.Combine(Root, "C", "Windows", "Temp");

    private void PrepareDrives()
    {
        Directory.CreateDirectory(Path.Combine(Root, "D"));
        Directory.CreateDirectory(TempFolder);
        var documents = Path.Combine(Root, "C", "Users", "Public", "Documents");
        if (!Directory.Exists(documents))
        {
            Directory.CreateDirectory(documents);
            File.WriteAllText(Path.Combine(documents, "readme.txt"), $"Documents of {seed.Name}.\n");
            foreach (var name in new[] { "setup.tmp", "cache.tmp", "install.log" })
                File.WriteAllText(Path.Combine(TempFolder, name), "temporary " + name);
        }
    }

    /// <summary>"C:\Users\x" to the folder on this machine; an unknown drive or an escaping path throws.</summary>
    private string ToLocal(string windowsPath)
    {
        var path = (windowsPath ?? "").Trim();
        if (path.Length < 2 || path[1] != ':') throw new IOException("Not a drive path: " + path);
        var drive = Path.Combine(Root, char.ToUpperInvariant(path[0]).ToString());
        if (!Directory.Exists(drive)) throw new DirectoryNotFoundException("No drive " + path[..2]);
        return FileManagerProtocol.SafeCombine(drive, path[2..]);
    }

    private string ToWindows(string local)
    {
        var relative = Path.GetRelativePath(Root, local).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        return relative[0] + ":\\" + string.Join('\\', relative.Skip(1));
    }

    private async Task HandleFileManagerAsync(byte[] envelope)
    {
        if (!FileManagerProtocol.TryUnwrapTransportEnvelope(envelope, out var packet)) return;
        try
        {
            switch (packet[0])
            {
                case FileManagerProtocol.BrowseRequest when FileManagerProtocol.TryReadBrowseRequest(packet, 1, out var requestId, out var path):
                    await BrowseAsync(requestId, path);
                    break;
                case FileManagerProtocol.DownloadRequest when FileManagerProtocol.TryReadDownloadRequest(packet, 1, out var transferId, out var paths):
                    var cts = new CancellationTokenSource();
                    lock (_downloads) _downloads[transferId] = cts;
                    _ = Task.Run(() => DownloadAsync(transferId, paths, cts.Token));
                    break;
                case FileManagerProtocol.Cancel when FileManagerProtocol.TryReadCancel(packet, 1, out var cancelled):
                    lock (_downloads) if (_downloads.Remove(cancelled, out var running)) running.Cancel();
                    if (_upload?.TransferId == cancelled) CloseUpload(deletePartial: true);
                    Note("transfer " + cancelled + " cancelled by the viewer");
                    break;
                default:
                    await ReceiveUploadAsync(packet);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Note("file manager: " + ex.Message);
            if (packet[0] == FileManagerProtocol.BrowseRequest && FileManagerProtocol.TryReadBrowseRequest(packet, 1, out var id, out var path))
                await SendFileManagerAsync(FileManagerProtocol.BuildBrowseResponse(id, path, true, []));
        }
    }

    private async Task BrowseAsync(int requestId, string path)
    {
        List<FileManagerProtocol.Entry> entries;
        if (string.IsNullOrWhiteSpace(path))
        {
            // "This PC": the drives.
            entries = Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)).Where(d => d.Length == 1).Order()
                .Select(d => new FileManagerProtocol.Entry { Name = d + ":", FullPath = d + ":\\", IsDirectory = true }).ToList();
        }
        else
        {
            var local = ToLocal(path);
            var info = new DirectoryInfo(local);
            entries = info.GetDirectories().OrderBy(d => d.Name).Select(d => new FileManagerProtocol.Entry { Name = d.Name, FullPath = ToWindows(d.FullName), IsDirectory = true })
                .Concat(info.GetFiles().OrderBy(f => f.Name).Select(f => new FileManagerProtocol.Entry { Name = f.Name, FullPath = ToWindows(f.FullName), Size = f.Length }))
                .ToList();
            path = ToWindows(local);
        }

        // Long listings go out in several packets; the last one says done.
        var part = new List<FileManagerProtocol.Entry>();
        var bytes = 0;
        foreach (var entry in entries)
        {
            part.Add(entry);
            bytes += 20 + Encoding.UTF8.GetByteCount(entry.Name) + Encoding.UTF8.GetByteCount(entry.FullPath);
            if (bytes < FileManagerProtocol.BrowseChunkTargetBytes) continue;
            await SendFileManagerAsync(FileManagerProtocol.BuildBrowseResponse(requestId, path, false, part));
            part = new();
            bytes = 0;
        }
        await SendFileManagerAsync(FileManagerProtocol.BuildBrowseResponse(requestId, path, true, part));
    }

    private async Task DownloadAsync(int transferId, List<string> paths, CancellationToken ct)
    {
        var success = false;
        var message = "";
        try
        {
            var items = new List<(string Local, string Relative, bool IsDirectory, long Size)>();
            foreach (var source in paths.Select(ToLocal))
            {
                if (Directory.Exists(source))
                {
                    var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
                    items.Add((source, name, true, 0));
                    foreach (var entry in Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories).Order())
                        items.Add((entry, name + "/" + Path.GetRelativePath(source, entry).Replace('\\', '/'), Directory.Exists(entry), Directory.Exists(entry) ? 0 : new FileInfo(entry).Length));
                }
                else
                {
                    items.Add((source, Path.GetFileName(source), false, new FileInfo(source).Length));
                }
            }

            await SendFileManagerAsync(FileManagerProtocol.BuildTransferStart(transferId, items.Sum(i => i.Size), paths.Count, ""));
            var buffer = new byte[FileManagerProtocol.ChunkBytes];
            for (var i = 0; i < items.Count; i++)
            {
                var (local, relative, isDirectory, size) = items[i];
                await SendFileManagerAsync(FileManagerProtocol.BuildEntryBegin(transferId, i + 1, isDirectory, size, relative));
                if (!isDirectory)
                {
                    await using var input = File.OpenRead(local);
                    long offset = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await SendFileManagerAsync(FileManagerProtocol.BuildChunk(transferId, i + 1, offset, buffer.AsSpan(0, read)));
                        offset += read;
                    }
                }
                await SendFileManagerAsync(FileManagerProtocol.BuildEntryEnd(transferId, i + 1));
            }
            success = true;
            message = $"Sent {items.Count(i => !i.IsDirectory)} file(s).";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            message = ex.Message;
        }
        finally
        {
            lock (_downloads) _downloads.Remove(transferId);
        }

        Note($"download {transferId}: {message}");
        await SendFileManagerAsync(FileManagerProtocol.BuildTransferEnd(transferId, false, success, message));
    }

    private async Task ReceiveUploadAsync(byte[] packet)
    {
        switch (packet[0])
        {
            case FileManagerProtocol.TransferStart when FileManagerProtocol.TryReadTransferStart(packet, 1, out var id, out _, out _, out var target):
                CloseUpload(deletePartial: false);
                _upload = new Upload { TransferId = id, TargetDirectory = ToLocal(target) };
                break;
            case FileManagerProtocol.EntryBegin when FileManagerProtocol.TryReadEntryBegin(packet, 1, out var id, out var fileId, out var isDirectory, out _, out var relative) && _upload?.TransferId == id:
                var path = FileManagerProtocol.SafeCombine(_upload.TargetDirectory, relative);
                if (isDirectory)
                {
                    Directory.CreateDirectory(path);
                    break;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                _upload.Streams[fileId] = File.Create(path);
                _upload.Files++;
                break;
            case FileManagerProtocol.Chunk when FileManagerProtocol.TryReadChunk(packet, 1, out var id, out var fileId, out var offset, out var data) && _upload?.TransferId == id:
                if (_upload.Streams.TryGetValue(fileId, out var stream))
                {
                    stream.Position = offset;
                    await stream.WriteAsync(data);
                }
                break;
            case FileManagerProtocol.EntryEnd when FileManagerProtocol.TryReadEntryEnd(packet, 1, out var id, out var fileId) && _upload?.TransferId == id:
                if (_upload.Streams.Remove(fileId, out var done)) await done.DisposeAsync();
                break;
            case FileManagerProtocol.TransferEnd when FileManagerProtocol.TryReadTransferEnd(packet, 1, out var id, out var acknowledgement, out var success, out var text):
                if (acknowledgement)
                {
                    Note($"download {id} acknowledged: {text}");
                    break;
                }
                if (_upload?.TransferId != id) break;
                var files = _upload.Files;
                var folder = ToWindows(_upload.TargetDirectory);
                CloseUpload(deletePartial: !success);
                var result = success ? $"Saved {files} file(s) to {folder}." : "Upload failed: " + text;
                Note($"upload {id}: {result}");
                await SendFileManagerAsync(FileManagerProtocol.BuildTransferEnd(id, true, success, result));
                break;
        }
    }

    private void CloseUpload(bool deletePartial)
    {
        if (_upload == null) return;
        foreach (var stream in _upload.Streams.Values)
        {
            var name = stream.Name;
            stream.Dispose();
            if (deletePartial) File.Delete(name);
        }
        _upload = null;
    }

    private Task SendFileManagerAsync(byte[] packet) => SendAsync("FM", FileManagerProtocol.BuildTransportEnvelope(packet));

    /// <summary>Tools and scripts: each is carried out as far as it can be here and answered with its result.</summary>
    private async Task RunSystemActionAsync(RemoteSystemAction action)
    {
        bool success;
        string message;
        switch (action)
        {
            case RemoteSystemAction.CleanTempAdmin:
                var files = Directory.GetFiles(TempFolder, "*", SearchOption.AllDirectories);
                foreach (var file in files) File.Delete(file);
                foreach (var dir in Directory.GetDirectories(TempFolder)) Directory.Delete(dir, true);
                (success, message) = (true, $"Removed {files.Length} file(s) from C:\\Windows\\Temp.");
                break;
            case RemoteSystemAction.RebootNow:
                (success, message) = (true, $"{seed.Name} is restarting.");
                break;
            default:
                var label = RemoteAdminProtocol.GetToolActions().Where(a => a.Action == action).Select(a => a.Label).FirstOrDefault()
                    ?? (action == RemoteSystemAction.ConsoleAdmin ? RemoteAdminProtocol.ConsoleAdminLabel : action.ToString());
                (success, message) = (true, "Opened " + label);
                break;
        }

        SetStatus(message);
        await SendAsync(RemoteAdminProtocol.ReliableRelayCommand, RemoteAdminProtocol.CreateSystemActionResultPacket(action, success, message));
        if (action == RemoteSystemAction.RebootNow)
            await RebootAsync();
        else
            await SendChangesAsync();
    }

    /// <summary>The desktop switches to the lock screen, the computer drops off and comes back after a few seconds.</summary>
    private async Task RebootAsync()
    {
        await SendAsync($"DESKTOP_SWITCH NO-USER@{seed.Name}");
        _rebootUntilTick = Environment.TickCount64 + RebootMilliseconds;
        _connection?.Stream.Dispose();
    }
}
