/*
 * Presents the phone's shared storage as a browsable tree of DeviceFileNode items whose NativeId
 * is a full path, topped by a virtual root that lists storage volumes. All of it sits behind
 * Android's all-files-access permission. Listing, reading and writing each check that permission
 * and pass paths through ValidateStoragePath, which accepts only paths under a currently detected
 * storage root. BuildSendEntriesAsync flattens a selection into relative paths for transfer, and
 * CreateWriteEntryAsync rebuilds incoming relative paths under a chosen folder. Static state
 * tracks the newest instance, the last permission seen and whether the settings screen is open, so
 * NotifyPermissionStateChanged can raise RootChanged when access changes.
 */
using Microsoft.Maui.ApplicationModel;
using System.Linq;
using AndroidUri = Android.Net.Uri;
using AndroidIntent = Android.Content.Intent;
using AndroidOS = Android.OS;

namespace pl.elmetix.MyDeskViewerA;

/// <summary>
/// Size is -1 for directories and roots and the byte length for files; NativeId is either a full
/// path or the virtual root id.
/// </summary>
internal sealed class DeviceFileNode
{
    public string Name { get; init; } = "";
    public string NativeId { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
}

/// <summary>
/// RelativePath uses '/' separators and begins with the selected node's name; directories carry
/// Size 0.
/// </summary>
internal sealed class DeviceSendEntry
{
    public string NativeId { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
}

internal sealed class DeviceFileStorage
{
    /// <summary>
    /// This is a sentinel id for the volume list; ValidateStoragePath rejects it, so it never
    /// reaches file APIs.
    /// </summary>
    private const string VirtualRootId = "::phone-storage-roots::";
    /// <summary>
    /// Only the most recently constructed instance receives RootChanged, and the weak reference
    /// lets that instance be collected.
    /// </summary>
    private static System.WeakReference<DeviceFileStorage>? ActiveStorage;
    /// <summary>
    /// Null until the first check, and a null value makes the next notification count as a change.
    /// </summary>
    static bool? LastPermissionState;
    /// <summary>
    /// An int is used so Interlocked and Volatile can act on it; it is 1 from opening the settings
    /// screen until the next NotifyPermissionStateChanged.
    /// </summary>
    static int PickerOpen;

    internal static bool IsPickerOpen => Volatile.Read(ref PickerOpen) != 0;

    internal event Action? RootChanged;

    public DeviceFileStorage()
    {
        ActiveStorage = new System.WeakReference<DeviceFileStorage>(this);
        LastPermissionState = HasAllFilesAccess();
    }
    public bool HasRoot => HasAllFilesAccess();

    /// <summary>
    /// True means either that access is already granted or that a settings screen was launched, not
    /// that access is granted; the grant is learned later through NotifyPermissionStateChanged.
    /// </summary>
    public Task<bool> ChooseRootAsync()
    {
        var activity = MainActivity.Current;
        if (activity is null)
            return Task.FromResult(false);

        if (HasAllFilesAccess())
        {
            NotifyPermissionStateChanged(true);
            return Task.FromResult(true);
        }

        try
        {
            // The per-app settings page is tried first, and if starting it throws, the general
            // all-files-access list is opened instead.
            var intent = new AndroidIntent("android.settings.MANAGE_APP_ALL_FILES_ACCESS_PERMISSION");
            intent.SetData(AndroidUri.Parse("package:" + activity.PackageName));
            Interlocked.Exchange(ref PickerOpen, 1);
            activity.StartActivity(intent);
            return Task.FromResult(true);
        }
        catch
        {
            try
            {
                var intent = new AndroidIntent("android.settings.MANAGE_ALL_FILES_ACCESS_PERMISSION");
                Interlocked.Exchange(ref PickerOpen, 1);
                activity.StartActivity(intent);
                return Task.FromResult(true);
            }
            catch
            {
                Interlocked.Exchange(ref PickerOpen, 0);
                return Task.FromResult(false);
            }
        }
    }
    internal static bool TryHandleActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent? data)
    {
        return false;
    }

    /// <summary>
    /// With force set, RootChanged fires even when nothing changed, as ChooseRootAsync requests
    /// when access already exists. For example, a last state of false and a current state of true
    /// counts as a change and raises the event on the main thread.
    /// </summary>
    internal static void NotifyPermissionStateChanged(bool force = false)
    {
        Interlocked.Exchange(ref PickerOpen, 0);

        bool hasAccess = HasAllFilesAccess();
        bool changed = !LastPermissionState.HasValue || LastPermissionState.Value != hasAccess;
        LastPermissionState = hasAccess;

        if (!force && !changed)
            return;

        if (ActiveStorage is not null && ActiveStorage.TryGetTarget(out DeviceFileStorage? storage))
        {
            MainThread.BeginInvokeOnMainThread(() => storage.RootChanged?.Invoke());
        }
    }

    /// <summary>
    /// Before API 30 there is no all-files permission to query, so access is reported as present.
    /// </summary>
    static bool HasAllFilesAccess()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(30))
            return AndroidOS.Environment.IsExternalStorageManager;

        return true;
    }

    /// <summary>
    /// The root is virtual and always the same; null signals that access is missing.
    /// </summary>
    public Task<DeviceFileNode?> GetRootAsync()
    {
        if (!HasAllFilesAccess())
            return Task.FromResult<DeviceFileNode?>(null);

        return Task.FromResult<DeviceFileNode?>(new DeviceFileNode
        {
            Name = "Phone storage",
            NativeId = VirtualRootId,
            IsDirectory = true,
            Size = -1
        });
    }

    /// <summary>
    /// The permission check throws during the call itself, not from the returned task, because this
    /// method is not async.
    /// </summary>
    public Task<List<DeviceFileNode>> ListChildrenAsync(string directoryId)
    {
        if (!HasAllFilesAccess())
            throw new UnauthorizedAccessException("All files access is not enabled.");

        // Enumeration runs off the calling thread because directory access blocks.
        return Task.Run(() =>
            string.Equals(directoryId, VirtualRootId, StringComparison.Ordinal)
                ? GetStorageRoots()
                : QueryRawChildren(directoryId));
    }

    public Task<Stream> OpenReadAsync(string nativeId)
    {
        if (!HasAllFilesAccess())
            throw new UnauthorizedAccessException("All files access is not enabled.");

        string path = ValidateStoragePath(nativeId);
        // FileShare.ReadWrite allows reading files that other processes still hold open for
        // writing.
        return Task.FromResult<Stream>(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
    }

    /// <summary>
    /// For example, selecting folder "Docs" holding "a.txt" and "Sub/b.txt" yields Docs, Docs/Sub,
    /// Docs/Sub/b.txt and Docs/a.txt, since listings put directories first. Each directory precedes
    /// its contents.
    /// </summary>
    public async Task<List<DeviceSendEntry>> BuildSendEntriesAsync(IEnumerable<DeviceFileNode> selected)
    {
        var result = new List<DeviceSendEntry>();
        foreach (var node in selected)
            await AddSendNodeRecursiveAsync(node, node.Name, result);
        return result;
    }

    private async Task AddSendNodeRecursiveAsync(DeviceFileNode node, string relativePath, List<DeviceSendEntry> result)
    {
        result.Add(new DeviceSendEntry
        {
            NativeId = node.NativeId,
            RelativePath = relativePath.Replace('\\', '/'),
            IsDirectory = node.IsDirectory,
            Size = node.IsDirectory ? 0 : Math.Max(0, node.Size)
        });

        if (!node.IsDirectory)
            return;

        // Every level goes through ListChildrenAsync, so permission and path validation are
        // repeated at each depth.
        foreach (var child in await ListChildrenAsync(node.NativeId))
            await AddSendNodeRecursiveAsync(child, relativePath.TrimEnd('/', '\\') + "/" + child.Name, result);
    }

    public Task<Stream?> CreateWriteEntryAsync(string baseDirectoryId, string relativePath, bool isDirectory)
    {
        if (!HasAllFilesAccess())
            throw new UnauthorizedAccessException("All files access is not enabled.");

        return Task.Run(() => CreateRawWriteEntry(baseDirectoryId, relativePath, isDirectory));
    }

    /// <summary>
    /// Unsafe segments are dropped rather than rejected. For example, "a/../b\c.txt" becomes a, b
    /// and c.txt, giving root/a/b/c.txt.
    /// </summary>
    private static Stream? CreateRawWriteEntry(string baseDirectoryId, string relativePath, bool isDirectory)
    {
        if (string.Equals(baseDirectoryId, VirtualRootId, StringComparison.Ordinal))
            throw new IOException("Choose a phone storage folder before receiving files.");

        string root = ValidateStoragePath(baseDirectoryId);
        string[] parts = relativePath
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(IsSafeName)
            .ToArray();
        if (parts.Length == 0)
            throw new IOException("Invalid incoming path.");

        string combined = Path.Combine(parts);
        string target = Path.GetFullPath(Path.Combine(root, combined));
        // The trailing separator prevents a sibling such as "/storage/x0" from passing a prefix
        // test against "/storage/x".
        string allowedRoot = Path.GetFullPath(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        if (!target.StartsWith(allowedRoot, StringComparison.Ordinal))
            throw new IOException("Unsafe incoming phone path.");
        // The target is checked again against the storage roots as they are currently detected.
        ValidateStoragePath(target);

        if (isDirectory)
        {
            Directory.CreateDirectory(target);
            return null;
        }

        string? parent = Path.GetDirectoryName(target);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        // FileMode.Create truncates an existing file, and the caller owns and must dispose the
        // returned stream.
        return File.Open(target, FileMode.Create, FileAccess.Write, FileShare.Read);
    }
    static List<DeviceFileNode> GetStorageRoots()
    {
        var roots = new Dictionary<string, string>(StringComparer.Ordinal);
        // The fixed path is used only when the system reports no external storage directory.
        string primary = Path.GetFullPath(AndroidOS.Environment.ExternalStorageDirectory?.AbsolutePath ?? "/storage/emulated/0");
        if (Directory.Exists(primary))
            roots[primary] = "Internal storage";

        var activity = MainActivity.Current;
        if (activity is not null)
        {
            // If querying app directories throws, only the primary root is returned.
            try
            {
                var dirs = activity.GetExternalFilesDirs(null);
                if (dirs is not null)
                {
                    foreach (var dir in dirs)
                    {
                        string? abs = dir?.AbsolutePath;
                        if (string.IsNullOrWhiteSpace(abs))
                            continue;

                        // App-specific directories look like
                        // <volume>/Android/data/<package>/files, so cutting at the marker yields
                        // the volume root. For example, "/storage/sdcard1/Android/data/pkg/files"
                        // gives "/storage/sdcard1", named "Storage sdcard1". The primary volume
                        // reappears here but is skipped by the ContainsKey check.
                        const string marker = "/Android/data/";
                        int markerIndex = abs.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                        if (markerIndex <= 0)
                            continue;

                        string storageRoot = Path.GetFullPath(abs[..markerIndex]);
                        if (!Directory.Exists(storageRoot) || roots.ContainsKey(storageRoot))
                            continue;

                        roots[storageRoot] = "Storage " + Path.GetFileName(storageRoot.TrimEnd(Path.DirectorySeparatorChar));
                    }
                }
            }
            catch
            {
            }
        }

        return roots
            .Select(x => new DeviceFileNode { Name = x.Value, NativeId = x.Key, IsDirectory = true, Size = -1 })
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    static List<DeviceFileNode> QueryRawChildren(string directoryId)
    {
        // Validation happens before the existence check, so paths outside storage fail with
        // UnauthorizedAccessException even if they exist.
        string directory = ValidateStoragePath(directoryId);
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(directory);

        var result = new List<DeviceFileNode>();
        string[] entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(directory).ToArray();
        }
        catch (UnauthorizedAccessException)
        {
            // An unreadable directory lists as empty instead of failing.
            return result;
        }

        foreach (var path in entries)
        {
            try
            {
                // Entries that are now neither directory nor file, such as ones removed after
                // enumeration, are skipped.
                bool isDirectory = Directory.Exists(path);
                bool isFile = File.Exists(path);
                if (!isDirectory && !isFile)
                    continue;

                long size = -1;
                if (isFile)
                {
                    try
                    {
                        size = new FileInfo(path).Length;
                    }
                    catch
                    {
                        // A file whose length cannot be read is listed with size 0.
                        size = 0;
                    }
                }

                result.Add(new DeviceFileNode
                {
                    Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)) is { } fileName && !string.IsNullOrWhiteSpace(fileName) ? fileName : path,
                    NativeId = Path.GetFullPath(path),
                    IsDirectory = isDirectory,
                    Size = isDirectory ? -1 : Math.Max(0, size)
                });
            }
            catch
            {
            }
        }

        // Directories come first, then names in case-insensitive order.
        return result
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Roots are recomputed on every call, so each validation queries the storage volumes again. A
    /// path passes if it equals a root or lies beneath one.
    /// </summary>
    static string ValidateStoragePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || string.Equals(path, VirtualRootId, StringComparison.Ordinal))
            throw new IOException("Invalid phone storage path.");

        string full = Path.GetFullPath(path);
        foreach (var root in GetStorageRoots())
        {
            string rootFull = Path.GetFullPath(root.NativeId.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            if (full.Equals(root.NativeId, StringComparison.Ordinal) || full.StartsWith(rootFull, StringComparison.Ordinal))
                return full;
        }

        throw new UnauthorizedAccessException("Path is outside shared phone storage.");
    }

    /// <summary>
    /// Empty names, "." and ".." are refused here, which is what stops incoming paths from climbing
    /// above the target folder.
    /// </summary>
    static bool IsSafeName(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && value != "." && value != ".." && value.IndexOf('/') < 0 && value.IndexOf('\\') < 0;
    }
}
