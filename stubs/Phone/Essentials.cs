// Stand-in for the phone's platform services used by the app through MAUI Essentials: main
// thread, Preferences and SecureStorage (kept as files in the phone's data folder), Clipboard,
// DeviceDisplay and AppInfo.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Phone;

public static class PhoneEssentials
{
    private static void CallInternalStatic(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    public static void Install(UiThread ui, string dataDir)
    {
        CallInternalStatic(typeof(MainThread), "SetCustomImplementation", new Func<bool>(() => ui.IsCurrent), new Action<Action>(ui.Post));
        CallInternalStatic(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        CallInternalStatic(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(dataDir, "secure-storage.json")));
        CallInternalStatic(typeof(Clipboard), "SetDefault", new PhoneClipboard());
        CallInternalStatic(typeof(DeviceDisplay), "SetCurrent", new PhoneDisplay());
        CallInternalStatic(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
    }
}

/// <summary>A JSON file of string values; typed values are stored as their JSON text.</summary>
public class JsonFileStore(string path)
{
    private readonly object _lock = new();
    private Dictionary<string, string> _values;

    protected Dictionary<string, string> Values
    {
        get
        {
            lock (_lock)
            {
                return _values ??= File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                    : new();
            }
        }
    }

    protected void Save()
    {
        lock (_lock) File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }

    protected void Change(Action<Dictionary<string, string>> change)
    {
        lock (_lock)
        {
            change(Values);
            Save();
        }
    }
}

public sealed class FilePreferences(string path) : JsonFileStore(path), IPreferences
{
    private static string Key(string key, string shared) => string.IsNullOrEmpty(shared) ? key : shared + "/" + key;
    public bool ContainsKey(string key, string sharedName = null) => Values.ContainsKey(Key(key, sharedName));
    public void Remove(string key, string sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));
    /// <summary>
    /// The shared name is ignored here, so every key in the file is cleared, unlike MAUI
    /// Preferences, which clears only the keys of the named shared container.
    /// </summary>
    public void Clear(string sharedName = null) => Change(v => v.Clear());
    public void Set<T>(string key, T value, string sharedName = null) => Change(v => v[Key(key, sharedName)] = JsonSerializer.Serialize(value));

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        if (!Values.TryGetValue(Key(key, sharedName), out var json)) return defaultValue;
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return defaultValue; }
    }
}

public sealed class FileSecureStorage(string path) : JsonFileStore(path), ISecureStorage
{
    public Task<string> GetAsync(string key) => Task.FromResult(Values.TryGetValue(key, out var v) ? v : null);
    public Task SetAsync(string key, string value) { Change(v => v[key] = value); return Task.CompletedTask; }
    public bool Remove(string key) { var removed = false; Change(v => removed = v.Remove(key)); return removed; }
    public void RemoveAll() => Change(v => v.Clear());
}

public sealed class PhoneClipboard : IClipboard
{
    private string _text;
    public bool HasText => !string.IsNullOrEmpty(_text);
    public event EventHandler<EventArgs> ClipboardContentChanged;

    public Task SetTextAsync(string text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string> GetTextAsync() => Task.FromResult(_text);
}

public sealed class PhoneDisplay : IDeviceDisplay
{
    public const double Density = 2.75;
    /// <summary>
    /// Setting this has no effect on the screen in this stub, unlike MAUI, which keeps the display
    /// awake while it is true.
    /// </summary>
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(Android.Device.ScreenWidth, Android.Device.ScreenHeight, Density, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    /// <summary>
    /// Handlers are dropped and the event is never raised in this stub, unlike MAUI, which raises
    /// it when the display's size, rotation or density changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

public sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => Android.Device.PackageName;
    public string Name => "MyDeskViewer";
    public string VersionString => typeof(pl.elmetix.MyDeskViewerA.App).Assembly.GetName().Version?.ToString() ?? "1.0";
    public Version Version => typeof(pl.elmetix.MyDeskViewerA.App).Assembly.GetName().Version ?? new Version(1, 0);
    public string BuildString => "1";
    /// <summary>
    /// Does nothing in this stub, unlike MAUI, which opens the app's page in the system settings.
    /// </summary>
    public void ShowSettingsUI() { }

    /// <summary>The phone's theme setting (PHONE_THEME=dark or light).</summary>
    public AppTheme RequestedTheme => string.Equals(Environment.GetEnvironmentVariable("PHONE_THEME"), "dark", StringComparison.OrdinalIgnoreCase) ? AppTheme.Dark : AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}
