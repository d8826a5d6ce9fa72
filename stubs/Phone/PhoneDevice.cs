// Stands for the Android phone host: installs the device for MAUI and runs the app's window on it.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Networking;

namespace Phone;

/// <summary>
/// The phone: Essentials' device services, a main thread with its dispatcher, the app's window with
/// bare handlers, alerts that wait for the user's answer, and the screen as text with its input.
/// </summary>
public static partial class PhoneDevice
{
    static readonly object _installLock = new();
    static MainLoop _loop;
    static readonly PhoneFileSystem _fileSystem = new();
    static readonly PhoneGeolocation _geolocation = new();
    static readonly PhoneConnectivity _connectivity = new();
    static readonly PhoneDisplay _display = new();
    static readonly PhoneClipboard _clipboard = new();
    static readonly PhoneLauncher _launcher = new();
    static readonly PhoneBrowser _browser = new();
    static readonly PhoneDialer _dialer = new();
    static readonly PhoneMediaPicker _mediaPicker = new();
    static readonly List<PhoneAlert> _alerts = new();

    internal static PhoneDispatcher Dispatcher { get; private set; }

    /// <summary>The app's services, as the window's MauiContext gives them.</summary>
    public static IServiceProvider Services { get; private set; }
    public static Microsoft.Maui.Controls.Application App { get; private set; }
    public static Window Window { get; private set; }

    public static string AppDataDirectory => _fileSystem.AppDataDirectory;
    /// <summary>The folder of the app's package files (the build output's AppPackage unless set).</summary>
    public static string PackageDirectory { get => PhoneFileSystem.PackageDirectory; set => PhoneFileSystem.PackageDirectory = value; }
    public static NetworkAccess NetworkAccess { get => _connectivity.NetworkAccess; set => _connectivity.NetworkAccess = value; }
    public static bool KeepScreenOn => _display.KeepScreenOn;
    public static string ClipboardText => _clipboard.Text;
    public static string LastLauncherUri => _launcher.Last;
    public static string LastBrowserUri => _browser.Last;
    public static string LastDialedNumber => _dialer.Last;

    /// <summary>
    /// Installs the device once per process; later calls only change the app data folder.
    /// </summary>
    public static void Install(string appDataDir)
    {
        Directory.CreateDirectory(appDataDir);
        _fileSystem.AppDataDirectory = Path.GetFullPath(appDataDir);
        lock (_installLock)
        {
            if (_loop != null)
                return;
            _loop = new MainLoop();
            Dispatcher = new PhoneDispatcher(_loop);
            DispatcherProvider.SetCurrent(Dispatcher);
            SetInternal(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => _loop.IsMainThread), (Action<Action>)(action => Dispatcher.Dispatch(action)));
            SetInternal(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", _fileSystem);
            SetInternal(typeof(Microsoft.Maui.Devices.Sensors.Geolocation), "SetDefault", _geolocation);
            SetInternal(typeof(Microsoft.Maui.Devices.Sensors.Geocoding), "SetCurrent", new PhoneGeocoding());
            SetInternal(typeof(Connectivity), "SetCurrent", _connectivity);
            SetInternal(typeof(Microsoft.Maui.Devices.DeviceDisplay), "SetCurrent", _display);
            SetInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", _clipboard);
            SetInternal(typeof(Launcher), "SetDefault", _launcher);
            SetInternal(typeof(Browser), "SetDefault", _browser);
            SetInternal(typeof(Microsoft.Maui.ApplicationModel.Communication.PhoneDialer), "SetDefault", _dialer);
            SetInternal(typeof(Microsoft.Maui.Media.MediaPicker), "SetDefault", _mediaPicker);
            SetInternal(typeof(AppInfo), "SetCurrent", new PhoneAppInfo());
            SetInternal(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
#pragma warning disable CS0612
            DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new PhoneFontSizes());
#pragma warning restore CS0612
        }
    }

    // Essentials keeps its platform setters internal: the host reaches them by name.
    static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

    /// <summary>The user moves the phone to this position.</summary>
    public static void SetLocation(double latitude, double longitude) => _geolocation.Set(latitude, longitude);

    /// <summary>The photo file the camera gives from now on (null: no photo).</summary>
    public static void SetPhoto(string path) => _mediaPicker.Photo = path == null ? null : Path.GetFullPath(path);

    public static bool IsMainThread => _loop.IsMainThread;

    /// <summary>Runs work on the main thread; the task ends when the work has finished.</summary>
    public static Task RunOnMain(Func<Task> work) => InvokeOnMain(async () => { await work(); return true; });

    public static Task<T> InvokeOnMain<T>(Func<Task<T>> work)
    {
        if (_loop.IsMainThread)
            return work();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _loop.Post(async _ =>
        {
            try { result.SetResult(await work()); }
            catch (Exception ex) { result.SetException(ex); }
        }, null);
        return result.Task;
    }

    static T OnMain<T>(Func<T> work) => InvokeOnMain(() => Task.FromResult(work())).GetAwaiter().GetResult();

    static void OnMain(Action work) => OnMain(() => { work(); return true; });

    /// <summary>Waits until the main thread has had nothing to do for a moment (at most maxSeconds).</summary>
    public static void WaitIdle(double maxSeconds = 3)
    {
        var end = DateTime.UtcNow.AddSeconds(maxSeconds);
        Thread.Sleep(100);
        while (DateTime.UtcNow < end && !_loop.IsIdleFor(TimeSpan.FromMilliseconds(400)))
            Thread.Sleep(50);
    }

    /// <summary>
    /// Starts the app as the phone does: builds it through MauiProgram on the main thread, creates its
    /// window, gives the window and its pages bare handlers, and brings the window up.
    /// </summary>
    public static void StartApp() => OnMain(() =>
    {
        var mauiApp = LantaNia.MauiProgram.CreateMauiApp();
        Services = new HostServices(mauiApp.Services);
        var context = new MauiContext(Services);
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PhoneApplication(Services, app);
        App = (Microsoft.Maui.Controls.Application)app;
        Attach(App, context);
        lock (_alerts)
            _alerts.Clear();

        Window = (Window)app.CreateWindow(null);
        Window.DescendantAdded += (_, e) => { if (e.Element is Page page) Attach(page, context); };
        Attach(Window, context);
        if (Window.Page != null)
            Attach(Window.Page, context);
        if (Window.Page is Shell shell)
        {
            shell.Navigated += (_, _) => Dispatcher.Dispatch(() => ShowShellContent(shell));
            ShowShellContent(shell);
        }
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    });

    static void Attach(Element element, IMauiContext context)
    {
        if (element.Handler != null)
            return;
        IElementHandler handler = element is VisualElement ? new BareViewHandler() : new BareElementHandler();
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>
    /// What the platform's Shell renderer does: the current item's page is created (MAUI then sends
    /// its Appearing).
    /// </summary>
    static void ShowShellContent(Shell shell) =>
        (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();

    // ---- Alerts and action sheets: shown as text, answered by the user. ----

    /// <summary>An open alert or action sheet.</summary>
    public sealed class PhoneAlert
    {
        internal PhoneAlert(string kind, string title, string message, IEnumerable<string> buttons, Action<string> answer)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            _answer = answer;
        }

        readonly Action<string> _answer;
        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Buttons { get; }
        internal void Answer(string button) => _answer(button);

        public override string ToString() => Text(Message);

        /// <summary>One line, the message cut short: how the screen lists an open alert.</summary>
        public string Short()
        {
            var message = Message?.ReplaceLineEndings(" ");
            return Text(message?.Length > 70 ? message[..70] + "..." : message);
        }

        string Text(string message) =>
            $"[{Kind}] {Title}{(message == null ? "" : " | " + message)} | {string.Join(" ", Buttons.Select(b => $"<{b}>"))}";
    }

    /// <summary>The alerts and action sheets open now, the newest last.</summary>
    public static IReadOnlyList<PhoneAlert> Alerts
    {
        get { lock (_alerts) return _alerts.ToList(); }
    }

    static void Open(PhoneAlert alert)
    {
        lock (_alerts)
            _alerts.Add(alert);
        Console.WriteLine(alert);
    }

    static Task<bool> ShowAlert(Page page, AlertArguments args)
    {
        var result = new TaskCompletionSource<bool>();
        Open(new PhoneAlert("alert", args.Title, args.Message, new[] { args.Accept, args.Cancel },
            button => result.TrySetResult(button == args.Accept)));
        return result.Task;
    }

    static Task<string> ShowActionSheet(Page page, ActionSheetArguments args)
    {
        var result = new TaskCompletionSource<string>();
        var buttons = (args.Buttons ?? Enumerable.Empty<string>()).Prepend(args.Destruction).Append(args.Cancel);
        Open(new PhoneAlert("sheet", args.Title, null, buttons, button => result.TrySetResult(button)));
        return result.Task;
    }

    /// <summary>Presses a button of the newest open alert or action sheet that has it.</summary>
    public static void Answer(string button)
    {
        PhoneAlert alert;
        lock (_alerts)
        {
            alert = _alerts.LastOrDefault(a => a.Buttons.Any(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException(_alerts.Count == 0 ? "No alert is open." : $"No open alert has the button '{button}'.");
            _alerts.Remove(alert);
            button = alert.Buttons.First(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
        }
        OnMain(() => alert.Answer(button));
    }

    /// <summary>The app's services plus the dialogs the phone shows (MAUI's keyed dialog delegates).</summary>
    sealed class HostServices : IServiceProvider, IKeyedServiceProvider
    {
        readonly IServiceProvider _inner;

        public HostServices(IServiceProvider inner) => _inner = inner;

        public object GetService(Type serviceType) => _inner.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey)
        {
            if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, "Microsoft.Maui.Controls.DisplayAlert"))
                return (Func<Page, AlertArguments, Task<bool>>)ShowAlert;
            if (serviceType == typeof(Func<Page, ActionSheetArguments, Task<string>>) && Equals(serviceKey, "Microsoft.Maui.Controls.DisplayActionSheet"))
                return (Func<Page, ActionSheetArguments, Task<string>>)ShowActionSheet;
            return (_inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
    }

    sealed class PhoneApplication : IPlatformApplication
    {
        public PhoneApplication(IServiceProvider services, IApplication application)
        {
            Services = services;
            Application = application;
        }

        public IServiceProvider Services { get; }
        public IApplication Application { get; }
    }

    /// <summary>A handler with no platform view: it carries the MauiContext.</summary>
    sealed class BareElementHandler : ElementHandler<IElement, object>
    {
        public BareElementHandler() : base(new PropertyMapper<IElement, BareElementHandler>()) { }
        protected override object CreatePlatformElement() => new object();
    }

    sealed class BareViewHandler : ViewHandler<IView, object>
    {
        public BareViewHandler() : base(new PropertyMapper<IView, BareViewHandler>()) { }
        protected override object CreatePlatformView() => new object();
    }
}
