// Stand-in for the phone: Essentials services (preferences, secure storage, network, launcher, clipboard, camera, files).
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace VelteTec.Stubs.Device;

/// <summary>
/// Implements the Essentials device services in one object kept over a device folder. Preferences
/// are stored as JSON text in one file there, and secure storage is those same preferences under a
/// "secure" prefix. Install registers the object as each service's default through non-public
/// static setters, and points MainThread at the given synchronization context. Launcher and
/// clipboard report through print, and every camera or gallery pick calls appReturned.
/// </summary>
sealed class Phone(string dir, Action<string> print, Action appReturned) : IPreferences, ISecureStorage, IConnectivity, ILauncher, IClipboard, IMediaPicker, IFileSystem
{
    readonly string prefsFile = Path.Combine(dir, "preferences.json");
    Dictionary<string, string>? prefs;
    NetworkAccess access = NetworkAccess.Internet;
    string? clip;
    public string? NextFile;

    // Installs every stand-in through Essentials' internal setters.
    public void Install(SynchronizationContext ui, Func<bool> isUi)
    {
        Set(typeof(Preferences), "SetDefault", this);
        Set(typeof(SecureStorage), "SetDefault", this);
        Set(typeof(Connectivity), "SetCurrent", this);
        Set(typeof(Launcher), "SetDefault", this);
        Set(typeof(Clipboard), "SetDefault", this);
        Set(typeof(MediaPicker), "SetDefault", this);
        Set(typeof(FileSystem), "SetCurrent", this);
        Set(typeof(MainThread), "SetCustomImplementation", isUi, (Action<Action>)(a => ui.Post(_ => a(), null)));
    }

    static void Set(Type t, string name, params object[] args) =>
        t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    // Preferences: one JSON file, values kept as JSON text.
    Dictionary<string, string> Prefs => prefs ??= File.Exists(prefsFile)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(prefsFile))! : new();
    static string K(string key, string? shared) => shared is null ? key : shared + "/" + key;
    void Save() { Directory.CreateDirectory(dir); File.WriteAllText(prefsFile, JsonSerializer.Serialize(Prefs)); }
    public bool ContainsKey(string key, string? sharedName = null) => Prefs.ContainsKey(K(key, sharedName));
    public void Remove(string key, string? sharedName = null) { Prefs.Remove(K(key, sharedName)); Save(); }
    public void Clear(string? sharedName = null)
    {
        foreach (var k in Prefs.Keys.Where(k => k.StartsWith(K("", sharedName))).ToList()) Prefs.Remove(k);
        Save();
    }
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (value is null) Prefs.Remove(K(key, sharedName)); else Prefs[K(key, sharedName)] = JsonSerializer.Serialize(value);
        Save();
    }
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        Prefs.TryGetValue(K(key, sharedName), out var s) ? JsonSerializer.Deserialize<T>(s)! : defaultValue;

    // SecureStorage: the phone's keystore stands in as preferences under their own prefix, not encrypted.
    Task<string?> ISecureStorage.GetAsync(string key) => Task.FromResult(Get<string?>(key, null, "secure"));
    Task ISecureStorage.SetAsync(string key, string value) { Set(key, value, "secure"); return Task.CompletedTask; }
    bool ISecureStorage.Remove(string key) { var had = ContainsKey(key, "secure"); Remove(key, "secure"); return had; }
    void ISecureStorage.RemoveAll() => Clear("secure");

    // Connectivity: switched by the offline/online commands.
    public NetworkAccess NetworkAccess => access;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => access == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
    public void SetOnline(bool on)
    {
        access = on ? NetworkAccess.Internet : NetworkAccess.None;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(access, ConnectionProfiles));
    }

    // Launcher: what would leave the app is printed.
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { print("[device] open " + uri.OriginalString); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { print("[device] open " + request.File?.FullPath); return Task.FromResult(true); }
    /// <summary>
    /// TryOpenAsync in Essentials gives false when nothing can open the URI. This stub always
    /// prints the URI and gives true.
    /// </summary>
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    // Clipboard.
    public bool HasText => !string.IsNullOrEmpty(clip);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task SetTextAsync(string? text)
    {
        clip = text; print("[device] clipboard " + text);
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public Task<string?> GetTextAsync() => Task.FromResult(clip);

    // Camera and gallery hand back the file of the last `file PATH`, once; the app was left and comes back.
    public bool IsCaptureSupported => true;
    Task<FileResult?> Take()
    {
        var f = NextFile; NextFile = null;
        appReturned();
        var type = Path.GetExtension(f)?.ToLowerInvariant() is ".png" ? "image/png" : "image/jpeg";
        return Task.FromResult(f is null ? null : new FileResult(f, type));
    }
    async Task<List<FileResult>> TakeList() => await Take() is { } f ? [f] : [];
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Take();
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Take();
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Take();
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Take();
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => TakeList();
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => TakeList();

    // File system under the device folder.
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dir, "appdata")).FullName;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}
