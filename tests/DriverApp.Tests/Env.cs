using CommunityToolkit.Maui.Views;
using System.Net;
using System.Net.Sockets;
using Dispatch;
using LantaNia;
using LantaNia.AppModel;
using LantaNia.AppServices;
using Phone;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DriverApp.Tests;

/// <summary>
/// The phone stand-in with the app started through MauiProgram, and the dispatch stand-in on free
/// local ports that the app's offices settings are pointed at; shared by all tests.
/// </summary>
static class Env
{
    public const double Lat = 10.98, Lng = -74.80;
    public static DispatchServer Server { get; private set; }
    /// <summary>The screen as the app first showed it, before any test acted.</summary>
    public static string FirstScreen { get; private set; }

    static readonly Lazy<bool> started = new(Start);

    public static void Up() => _ = started.Value;

    static bool Start()
    {
        int http = FreePort(), tcp = FreePort();
        Server = new DispatchServer(http, tcp, Path.Combine(AppContext.BaseDirectory, "dispatch-data.json"));
        Server.Start();
        string root = Directory.CreateTempSubdirectory("lantania-tests").FullName;
        string package = Path.Combine(root, "AppPackage");
        Directory.CreateDirectory(package);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "AppPackage")))
            File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
        string offices = Path.Combine(package, "offices.json");
        File.WriteAllText(offices, File.ReadAllText(offices).Replace(":5080/", $":{http}/").Replace("5081", tcp.ToString()));
        PhoneDevice.PackageDirectory = package;
        PhoneDevice.Install(Path.Combine(root, "data"));
        PhoneDevice.SetLocation(Lat, Lng);
        PhoneDevice.StartApp();
        WaitFor(() => PhoneDevice.Describe().Contains("== Login"), "the Login page");
        FirstScreen = PhoneDevice.Describe();
        return true;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException($"Waited for {what}. Screen:\n{PhoneDevice.Describe()}\nAlerts: {string.Join("; ", PhoneDevice.Alerts)}");
            Thread.Sleep(100);
        }
    }

    /// <summary>Waits for an alert whose title or text holds this text, answers it and returns its text.</summary>
    public static string Answer(string text, string button, int seconds = 20)
    {
        PhoneDevice.PhoneAlert alert = null;
        WaitFor(() => (alert = PhoneDevice.Alerts.LastOrDefault(a => (a.Title + "|" + a.Message).Contains(text))) != null, $"an alert with '{text}'", seconds);
        PhoneDevice.Answer(button);
        return alert.Message;
    }

    /// <summary>Runs the action and waits until the app prints this text (a toast, say); returns what it printed.</summary>
    public static string Printed(Action action, string text)
    {
        var original = Console.Out;
        var copy = new StringWriter();
        var printed = TextWriter.Synchronized(copy);
        Console.SetOut(printed);
        try
        {
            action();
            WaitFor(() => { lock (printed) return copy.ToString().Contains(text); }, $"'{text}' printed");
            lock (printed) return copy.ToString();
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    /// <summary>Waits for a popup of this type (its class name) on top.</summary>
    public static void WaitPopup(string type) =>
        WaitFor(() => PhoneDevice.CurrentPage is ContentPage { Content: Popup popup } && popup.GetType().Name == type, "the " + type);

    public static void WaitNoPopup() => WaitFor(() => PhoneDevice.CurrentPage is not ContentPage { Content: Popup }, "the popup closed");

    /// <summary>The text of a named label or entry of the open popup, else of the Shell's page (also under a popup), else of a page's code-built field.</summary>
    public static string Text(string name) => OnMain(() =>
    {
        var found = (PhoneDevice.CurrentPage is ContentPage { Content: Popup popup } ? popup.FindByName(name) : null)
            ?? ((Shell)PhoneDevice.Window.Page).CurrentPage.FindByName(name);
        try
        {
            found ??= PhoneDevice.Control(name);
        }
        catch (InvalidOperationException)
        {
            // Not on the screen yet: nothing shown.
        }
        return Task.FromResult(found switch { Label label => label.Text, InputView input => input.Text, _ => found?.ToString() } ?? "");
    });

    public static bool Enabled(string name) => OnMain(() => Task.FromResult(PhoneDevice.Control(name) is VisualElement { IsEnabled: true, IsVisible: true }));

    /// <summary>Taps a named control once it is visible and enabled.</summary>
    public static void TapWhenReady(string name)
    {
        WaitFor(() => Enabled(name), name + " enabled");
        PhoneDevice.Tap(name);
    }

    public static T OnMain<T>(Func<Task<T>> work) => PhoneDevice.InvokeOnMain(work).GetAwaiter().GetResult();

    public static void OnMain(Func<Task> work) => PhoneDevice.RunOnMain(work).GetAwaiter().GetResult();

    /// <summary>Stores this driver as logged in, through the app's own server calls.</summary>
    public static void LogIn(string email, string password)
    {
        Up();
        if (OnMain(() => Gbl.User_.IsLogged()) && Gbl.User.Email == email)
            return;
        OnMain(async () =>
        {
            Gbl.User = new AppUserModel { Email = email, Password = password };
            await Gbl.User_.ReadFromServer();
            await Gbl.User_.SetDeviceId();
        });
    }

    public const string Email = "carlos@lantania.test", Password = "1234";
    public const long DriverId = 1;

    /// <summary>Opens the Servicio page and returns it.</summary>
    public static ServicePage Service()
    {
        PhoneDevice.Go("ServicePage");
        WaitFor(() => PhoneDevice.CurrentPage is ServicePage, "the Servicio page");
        return (ServicePage)PhoneDevice.CurrentPage;
    }

    /// <summary>The stored driver goes on line from the Servicio page's on/off button, and waits for trips.</summary>
    public static ServicePage OnLine()
    {
        LogIn(Email, Password);
        var page = Service();
        if (SocketTcp.Status == "NONE")
        {
            PhoneDevice.Tap("btnOnOff");
            WaitPopup("ConfirmPopup");
            PhoneDevice.Tap("btnYes");
        }
        WaitFor(() => SocketTcp.Status == "WAITING" && Server.OnLine.Contains(DriverId), "the driver on line and waiting");
        return page;
    }
}
