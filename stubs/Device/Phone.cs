// Stand-in for the Android phone under the app on net10.0 (it is not an Android phone): its main
// thread, storage, settings, network, camera, fingerprint sensor, the screen with its user, and the
// web view's side of the portal's script bridge. The host (example/, tests/) starts it before the
// app's MauiProgram builds, as Android would be there first.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Device;

public static class Phone
{
    public static string Storage { get; private set; }
    public static Settings Settings { get; } = new();
    public static NetworkAccess Network { get; set; } = NetworkAccess.Internet;
    public static AppTheme Theme { get; private set; } = AppTheme.Light;

    /// <summary>What the user will answer next, in order; with none left, a dialog is cancelled.</summary>
    public static Queue<string> Answers { get; } = new();
    /// <summary>Each alert, prompt, action sheet and toast as it appeared on the screen.</summary>
    public static ConcurrentQueue<string> Screen { get; } = new();
    public static ConcurrentQueue<string> Opened { get; } = new();
    public static Camera Camera { get; } = new();
    public static FingerprintSensor Fingerprint { get; } = new();
    public static PortalWebView WebView { get; } = new();

    static bool started;

    /// <summary>
    /// Boots the phone: the app's storage (its LocalApplicationData too), the main thread, and the
    /// Essentials implementations, installed before the app builds its own MauiApp.
    /// </summary>
    public static void Start(string storage)
    {
        if (started)
            return;
        started = true;
        Storage = storage;
        Directory.CreateDirectory(Path.Combine(storage, "cache"));
        Directory.CreateDirectory(Path.Combine(storage, "files"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(storage, "files"));
        Settings.Load(Path.Combine(storage, "shared_prefs.json"));
        DispatcherProvider.SetCurrent(new MainThreadDispatcher());
        var builder = MauiApp.CreateBuilder();
        builder.Services.AddSingleton<IPreferences>(Settings);
        builder.Services.AddSingleton<ISecureStorage>(Settings);
        builder.Services.AddSingleton<IVersionTracking, Essentials>();
        builder.Services.AddSingleton<IDeviceInfo, Essentials>();
        builder.Services.AddSingleton<IConnectivity, Essentials>();
        builder.Services.AddSingleton<IFileSystem, Essentials>();
        builder.Services.AddSingleton<IMediaPicker, Essentials>();
        builder.Services.AddSingleton<ILauncher, Essentials>();
        builder.Services.AddSingleton<IShare, Essentials>();
        builder.Services.AddSingleton<IAppInfo, Essentials>();
        builder.Build();
    }

    /// <summary>
    /// Puts the app's window on the screen: its views can show dialogs, which the user answers,
    /// and its web views get the phone's side of the script bridge.
    /// </summary>
    public static void Show(Window window)
    {
        Attach(window);
        window.DescendantAdded += (_, e) => Attach(e.Element);
        var alerts = typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Platform.IAlertManager", true);
        var user = DispatchProxy.Create(alerts, typeof(ScreenUser));
        typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, user);
        // The window's context holds its animation ticker, as a phone's window does.
        var context = new MauiContext(new ServiceCollection().AddSingleton<IAnimationManager>(new AnimationManager(new Ticker())).BuildServiceProvider());
        window.Handler = new ScreenHandler(context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    static void Attach(Element element)
    {
        if (element is VisualElement visual)
            visual.IsPlatformEnabled = true;
        if (element is Microsoft.Maui.Controls.WebView web)
            WebView.Attach(web);
        foreach (var child in ((IElementController)element).LogicalChildren)
            Attach(child);
    }

    /// <summary>The user switches the phone between light and dark, as Android tells the app.</summary>
    public static void SetTheme(AppTheme theme)
    {
        Theme = theme;
        ((IApplication)Application.Current).ThemeChanged();
    }

    public static void Toast(string text)
    {
        Screen.Enqueue(text);
        Console.WriteLine($"[toast] {text}");
    }

    internal static string Answer() => Answers.Count > 0 ? Answers.Dequeue() : null;
}

/// <summary>The screen under the app's window: it gives the window its context.</summary>
class ScreenHandler : ElementHandler<Window, object>
{
    public ScreenHandler(IMauiContext context) : base(new PropertyMapper<Window, ScreenHandler>()) => SetMauiContext(context);

    protected override object CreatePlatformElement() => new();
}

/// <summary>The user in front of the screen, answering what the app shows.</summary>
public class ScreenUser : DispatchProxy
{
    protected override object Invoke(MethodInfo method, object[] args)
    {
        switch (args?.Length > 1 ? args[1] : null)
        {
            case AlertArguments alert:
                Phone.Screen.Enqueue($"{alert.Title}|{alert.Message}");
                var answer = Phone.Answer();
                alert.SetResult(answer != null && answer == alert.Accept);
                break;
            case PromptArguments prompt:
                Phone.Screen.Enqueue($"{prompt.Title}|{prompt.Message}");
                prompt.SetResult(Phone.Answer());
                break;
            case ActionSheetArguments sheet:
                Phone.Screen.Enqueue($"{sheet.Title}|{string.Join(",", sheet.Buttons)}");
                sheet.SetResult(Phone.Answer() ?? sheet.Cancel);
                break;
        }
        return null;
    }
}

/// <summary>The camera: what it points at is an image file.</summary>
public class Camera
{
    public string Frame { get; private set; }
    public event Action<string> FrameShown;

    public void PointAt(string imagePath)
    {
        Frame = imagePath;
        FrameShown?.Invoke(imagePath);
    }
}

public enum Finger { Touch, Cancel, WrongFinger }

public class FingerprintSensor
{
    public bool Enrolled { get; set; }
    /// <summary>What the user does when the app asks for a fingerprint.</summary>
    public Finger Next { get; set; } = Finger.Touch;
    public int Asked { get; set; }
}

/// <summary>
/// The web view's side of the bridge: scripts the app evaluates are seen here, and the portal's
/// messages reach the app through the view's InvokeJSFunctionAction, as JSBridge does on Android.
/// </summary>
public class PortalWebView
{
    public ConcurrentQueue<string> Scripts { get; } = new();
    public Microsoft.Maui.Controls.WebView Current { get; private set; }

    internal void Attach(Microsoft.Maui.Controls.WebView view)
    {
        var request = view.GetType().GetEvent("RequestEvaluateJavaScript");
        if (request == null || view == Current)
            return;
        Current = view;
        request.AddEventHandler(view, new EventHandler<EvaluateJavaScriptAsyncRequest>((_, e) =>
        {
            Scripts.Enqueue(e.Script);
            e.SetResult(null);
        }));
    }

    public void Send(string message) => Current.GetType().GetMethod("InvokeJSFunctionAction").Invoke(Current, new object[] { message });
}

class MainThreadDispatcher : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => false;
    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer();

    class Timer : IDispatcherTimer
    {
        System.Threading.Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start() => timer ??= new System.Threading.Timer(_ =>
        {
            Tick?.Invoke(this, EventArgs.Empty);
            if (!IsRepeating)
                Stop();
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

/// <summary>The phone's settings store (SharedPreferences and the keystore), kept in one file.</summary>
public class Settings : IPreferences, ISecureStorage
{
    string path;
    Dictionary<string, string> values = new();

    public void Load(string path)
    {
        this.path = path;
        if (File.Exists(path))
            values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
    }

    static string Key(string key, string sharedName) => $"{sharedName}/{key}";

    void Save()
    {
        lock (values)
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(values));
    }

    public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string sharedName = null)
    {
        values.Remove(Key(key, sharedName));
        Save();
    }

    public void Clear(string sharedName = null)
    {
        foreach (var key in values.Keys.Where(k => k.StartsWith($"{sharedName}/")).ToList())
            values.Remove(key);
        Save();
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        values[Key(key, sharedName)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        values.TryGetValue(Key(key, sharedName), out var value) ? (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;

    public Task<string> GetAsync(string key) => Task.FromResult(Get<string>(key, null, "keystore"));

    public Task SetAsync(string key, string value)
    {
        Set(key, value, "keystore");
        return Task.CompletedTask;
    }

    bool ISecureStorage.Remove(string key)
    {
        var had = ContainsKey(key, "keystore");
        Remove(key, "keystore");
        return had;
    }

    public void RemoveAll() => Clear("keystore");
}

/// <summary>The phone's answers to the Essentials the app uses.</summary>
class Essentials : IVersionTracking, IDeviceInfo, IConnectivity, IFileSystem, IMediaPicker, ILauncher, IShare, IAppInfo
{
    // Version tracking: this install has only ever run this version.
    public void Track() { }
    public bool IsFirstLaunchEver => false;
    public bool IsFirstLaunchForCurrentVersion => false;
    public bool IsFirstLaunchForCurrentBuild => false;
    public string CurrentVersion => "1.0";
    public string CurrentBuild => "1";
    public string PreviousVersion => null;
    public string PreviousBuild => null;
    public string FirstInstalledVersion => CurrentVersion;
    public string FirstInstalledBuild => CurrentBuild;
    public IReadOnlyList<string> VersionHistory => new[] { CurrentVersion };
    public IReadOnlyList<string> BuildHistory => new[] { CurrentBuild };
    public bool IsFirstLaunchForVersion(string version) => false;
    public bool IsFirstLaunchForBuild(string build) => false;

    // Device
    public string Model => "Pixel 8";
    public string Manufacturer => "Google";
    public string Name => "Pixel 8";
    public string VersionString => "14";
    public System.Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;

    // Network
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    public NetworkAccess NetworkAccess => Phone.Network;
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }

    // Storage
    public string CacheDirectory => Path.Combine(Phone.Storage, "cache");
    public string AppDataDirectory => Path.Combine(Phone.Storage, "files");
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    // Camera and photos: a capture is what the camera points at, saved as a new photo.
    public bool IsCaptureSupported => true;

    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
    {
        if (Phone.Camera.Frame == null)
            return Task.FromResult<FileResult>(null);
        var photo = Path.Combine(CacheDirectory, $"IMG_{DateTime.Now:yyyyMMdd_HHmmssfff}{Path.GetExtension(Phone.Camera.Frame)}");
        File.Copy(Phone.Camera.Frame, photo);
        return Task.FromResult(new FileResult(photo, "image/jpeg"));
    }

    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => CapturePhotoAsync(options);
    public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => new() { await PickPhotoAsync(options) };
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

    // Other apps: what the app hands them is noted.
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());
    public Task RequestAsync(ShareTextRequest request) => Open(request.Text);
    public Task RequestAsync(ShareFileRequest request) => Open(request.File.FullPath);
    public Task RequestAsync(ShareMultipleFilesRequest request) => Open(string.Join(",", request.Files.Select(f => f.FullPath)));

    static Task<bool> Open(string what)
    {
        Phone.Opened.Enqueue(what);
        return Task.FromResult(true);
    }

    // The app as the phone sees it.
    public string PackageName => "com.garrezo.parent";
    string IAppInfo.Name => "GarreZo";
    string IAppInfo.VersionString => CurrentVersion;
    System.Version IAppInfo.Version => new(1, 0);
    public string BuildString => CurrentBuild;
    public void ShowSettingsUI() => Phone.Opened.Enqueue("settings");
    public AppTheme RequestedTheme => Phone.Theme;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}
