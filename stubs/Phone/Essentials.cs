// Stands for the Android phone host: the device services MAUI Essentials asks the platform for.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Phone;

sealed class PhoneFileSystem : IFileSystem
{
    public string AppDataDirectory { get; set; }
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(AppDataDirectory, "cache")).FullName;

    public static string PackageDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "AppPackage");

    static string PackagePath(string filename) => Path.Combine(PackageDirectory, filename);

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

sealed class PhoneGeolocation : IGeolocation
{
    Location _location;
    DateTimeOffset _movedAt;
    double _speed;

    public bool IsListeningForeground { get; private set; }
    /// <summary>
    /// Always true, unlike Android, where it is false when the user has turned location services
    /// off.
    /// </summary>
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed { add { } remove { } }

    /// <summary>The user moves the phone: a fresh fix, raised to listeners on the main thread.</summary>
    public void Set(double latitude, double longitude)
    {
        // Fixes carry the speed of the last move for five seconds, then the phone stands (meters per second).
        var now = DateTimeOffset.Now;
        _speed = _location == null ? 0 : Location.CalculateDistance(_location, latitude, longitude, DistanceUnits.Kilometers) * 1000 / Math.Max(1, (now - _movedAt).TotalSeconds);
        _movedAt = now;
        _location = new Location(latitude, longitude);
        if (IsListeningForeground)
        {
            var location = Current();
            PhoneDevice.Dispatcher.Dispatch(() => LocationChanged?.Invoke(this, new GeolocationLocationChangedEventArgs(location)));
        }
    }

    Location Current() => _location == null ? null : new Location(_location.Latitude, _location.Longitude)
    {
        Timestamp = DateTimeOffset.Now,
        Accuracy = 5,
        Speed = DateTimeOffset.Now - _movedAt <= TimeSpan.FromSeconds(5) ? _speed : 0,
    };

    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Current());

    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Current());

    /// <summary>
    /// The request's accuracy and interval are ignored and no permission is asked, while the real
    /// call asks for location permission and throws when it is denied.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        return Task.FromResult(true);
    }

    public void StopListeningForeground() => IsListeningForeground = false;
}

sealed class PhoneGeocoding : IGeocoding
{
    /// <summary>
    /// Both lookups always give empty lists, unlike Android's geocoder, which turns coordinates
    /// into addresses and addresses into locations.
    /// </summary>
    public Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude) => Task.FromResult<IEnumerable<Placemark>>(new List<Placemark>());

    public Task<IEnumerable<Location>> GetLocationsAsync(string address) => Task.FromResult<IEnumerable<Location>>(new List<Location>());
}

sealed class PhoneConnectivity : IConnectivity
{
    NetworkAccess _access = NetworkAccess.Internet;

    public NetworkAccess NetworkAccess
    {
        get => _access;
        set
        {
            _access = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
        }
    }

    /// <summary>
    /// Always Wi-Fi, even when NetworkAccess is set to None, while the real list follows the
    /// phone's actual connections.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}

sealed class PhoneDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2400, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    /// <summary>
    /// Never raised, while the real event fires when the screen rotates or its size changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }
}

sealed class PhoneClipboard : IClipboard
{
    public string Text { get; private set; }
    public bool HasText => !string.IsNullOrEmpty(Text);
    public event EventHandler<EventArgs> ClipboardContentChanged;

    public Task SetTextAsync(string text)
    {
        Text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string> GetTextAsync() => Task.FromResult(Text);
}

sealed class PhoneLauncher : ILauncher
{
    public string Last { get; private set; }

    Task<bool> Open(string what)
    {
        Last = what;
        Console.WriteLine($"[launcher] {what}");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Always true, while the real call checks that an installed app can handle the URI.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri.OriginalString);
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.OriginalString);
}

sealed class PhoneBrowser : IBrowser
{
    public string Last { get; private set; }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Last = uri.OriginalString;
        Console.WriteLine($"[browser] {Last}");
        return Task.FromResult(true);
    }
}

sealed class PhoneDialer : IPhoneDialer
{
    public string Last { get; private set; }
    public bool IsSupported => true;

    public void Open(string number)
    {
        Last = number;
        Console.WriteLine($"[dialer] {number}");
    }
}

sealed class PhoneMediaPicker : IMediaPicker
{
    /// <summary>The photo file the camera gives next; null when the user has named none.</summary>
    public string Photo { get; set; }
    public bool IsCaptureSupported => true;

    /// <summary>
    /// No camera permission is asked here, unlike MAUI on Android, which throws when the user
    /// refuses it.
    /// </summary>
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) =>
        Task.FromResult(Photo == null ? null : new FileResult(Photo));

    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => CapturePhotoAsync(options);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
}

sealed class PhoneAppInfo : IAppInfo
{
    public string PackageName => "com.lantania.driver";
    public string Name => "LantaNia";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => Console.WriteLine("[settings] app settings");
}

sealed class PhoneDeviceInfo : IDeviceInfo
{
    public string Model => "Phone stand-in";
    public string Manufacturer => "LantaNia";
    public string Name => "Phone stand-in";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

// Named sizes are obsolete in MAUI, but the app's pages still use them.
#pragma warning disable CS0612
/// <summary>The phone's named font sizes (Android's values), for FontSize="Medium" and the like.</summary>
sealed class PhoneFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(Microsoft.Maui.Controls.NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        Microsoft.Maui.Controls.NamedSize.Micro => 10,
        Microsoft.Maui.Controls.NamedSize.Medium => 17,
        Microsoft.Maui.Controls.NamedSize.Large => 22,
        Microsoft.Maui.Controls.NamedSize.Body or Microsoft.Maui.Controls.NamedSize.Subtitle => 16,
        Microsoft.Maui.Controls.NamedSize.Caption => 12,
        Microsoft.Maui.Controls.NamedSize.Header => 96,
        Microsoft.Maui.Controls.NamedSize.Title => 24,
        _ => 14,
    };
}
#pragma warning restore CS0612
