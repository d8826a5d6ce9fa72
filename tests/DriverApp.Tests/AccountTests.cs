/*
 * Runs the driver app's account flows through the phone's controls and alerts, then checks what
 * the dispatch test server recorded: requests, device bindings and drivers. Env.Up starts the
 * server and the app only once, so state carries over from one test to the next. Each test
 * therefore sets up what it needs itself, with NobodyLoggedIn or OpenLogin. Dispose puts carlos
 * back, logged in, on the Home page. Server requests are counted before and after an action,
 * because the server's log grows over the whole run.
 */
using LantaNia;
using LantaNia.AppData;
using LantaNia.AppModel;
using Phone;
using Xunit;

namespace DriverApp.Tests;

/// <summary>The account jobs through the Login, Logup and About pages' own controls.</summary>
public class AccountTests : IDisposable
{
    public AccountTests() => Env.Up();

    // Leaves carlos logged in and stored, and no page pushed.
    public void Dispose()
    {
        Gbl.User = new AppUserModel();
        // Env.LogIn makes no server calls when carlos is already logged in; otherwise it reads him
        // from the server and binds this device to him.
        Env.LogIn(Env.Email, Env.Password);
        PhoneDevice.Go("MainPage");
        // Home may ask for the location permission when it appears.
        for (int i = 0; i < 5; i++)
        {
            // On each pass the app is left to settle, then the newest alert is answered with its
            // first button. Five passes bound the loop if alerts keep coming.
            PhoneDevice.WaitIdle(1);
            if (PhoneDevice.Alerts.Count == 0)
                break;
            PhoneDevice.Answer(PhoneDevice.Alerts[^1].Buttons[0]);
        }
        // Describe prints "(pushed)" when the Shell's navigation stack holds more than one page,
        // so the next test starts on a flyout page rather than a leftover Login or Logup.
        Assert.DoesNotContain("(pushed)", PhoneDevice.Describe());
    }

    /// <summary>The Login page on top: the one the start pushed, or a new one pushed as the app does.</summary>
    static void OpenLogin()
    {
        // At start the app shows Login (Env.Start waits for it), but after a Dispose no Login is
        // on top, so a new one is pushed onto the Shell's navigation.
        if (PhoneDevice.CurrentPage is not Login)
            Env.OnMain(() => Shell.Current.Navigation.PushAsync(new Login()));
        Env.WaitFor(() => PhoneDevice.CurrentPage is Login, "the Login page");
    }

    /// <summary>Nobody in memory nor stored, as on a phone where no driver has logged in.</summary>
    static void NobodyLoggedIn()
    {
        Gbl.User = new AppUserModel();
        // Clears the driver held on disk as well as the one in memory.
        Env.OnMain(() => new SQLiteHelper().db.ExecuteAsync("DELETE FROM Users;"));
    }

    static bool IsLogged() => Env.OnMain(() => Gbl.User_.IsLogged());

    /// <summary>
    /// The trailing space keeps a route from matching a longer route that starts the same way.
    /// </summary>
    static int Calls(string route) => Env.Server.Lines.Count(l => l.Contains("[http] " + route + " "));

    static void SignIn(string email, string password, string privacy = "SI")
    {
        OpenLogin();
        PhoneDevice.Type("txtEmail", email);
        PhoneDevice.Type("txtPw", password);
        PhoneDevice.Tap("btnStart");
        Env.Answer("PRIVACIDAD", privacy);
    }

    [Fact]
    public void LogInWelcomesTheDriverShowsHomeAndStoresHim()
    {
        NobodyLoggedIn();
        // Removing carlos's binding makes the log in bind this phone's id anew, as the check below
        // expects.
        Env.Server.Devices.TryRemove(Env.DriverId, out _);
        // The spaces around the address test that the app trims the email before using it.
        SignIn(" carlos@lantania.test ", "1234");
        Assert.Equal("Welcome, CARLOS PEREZ", Env.Answer("Welcome", "OK"));
        Env.WaitFor(() => PhoneDevice.CurrentPage is MainPage, "the Home page");
        Assert.Equal(Android.Provider.Settings.Secure.DeviceId, Env.Server.Devices[Env.DriverId]);
        // After the in-memory user is replaced, IsLogged and the id must still show carlos, so he
        // has to come from what the app stored.
        Gbl.User = new AppUserModel();
        Assert.True(IsLogged());
        Assert.Equal(Env.DriverId, Gbl.User.Id);
    }

    [Fact]
    public void WrongPasswordOrDeclinedPrivacyLogsNobodyIn()
    {
        NobodyLoggedIn();
        int reads = Calls("Driver/GetDriver");
        SignIn(Env.Email, "1234", "NO");
        Env.Answer("Debe aceptar la política de privacidad", "OK");
        // Declining privacy sends no GetDriver request, while the wrong password below sends
        // exactly one.
        Assert.Equal(reads, Calls("Driver/GetDriver"));

        SignIn(Env.Email, "9999");
        Assert.Equal("No se encontraron datos en el servidor.", Env.Answer("Lantania", "OK"));
        Assert.Equal(reads + 1, Calls("Driver/GetDriver"));
        Assert.True(PhoneDevice.CurrentPage is Login);
        Assert.False(IsLogged());
    }

    [Fact]
    public void DeviceBoundToAnotherDriverIsRefused()
    {
        NobodyLoggedIn();
        Env.Server.Devices.TryGetValue(2, out var before);
        // Binds maria (driver 2) to some other device. The finally block restores her earlier
        // binding, or removes it, so later tests see the server unchanged.
        Env.Server.Devices[2] = "0f0f0f0f0f0f0f0f";
        try
        {
            SignIn("maria@lantania.test", "5678");
            Assert.Equal("Existe otro dispositivo asociado.", Env.Answer("Lantania", "OK"));
        }
        finally
        {
            if (before == null)
                Env.Server.Devices.TryRemove(2, out _);
            else
                Env.Server.Devices[2] = before;
        }
        Assert.Equal(0, Gbl.User.Id);
        Assert.True(PhoneDevice.CurrentPage is Login);
        Assert.False(IsLogged());
    }

    [Fact]
    public void PasswordRecoveryNeedsAValidEmail()
    {
        OpenLogin();
        int resets = Calls("Driver/GetPwByEmail");
        // The address has no '@', so the app refuses it before any GetPwByEmail request.
        PhoneDevice.Type("txtEmail", "carlos lantania.test");
        PhoneDevice.Tap("btnForget");
        Env.Answer("Debe escribir una dirección de correo valida.", "OK");
        Assert.Equal(resets, Calls("Driver/GetPwByEmail"));

        PhoneDevice.Type("txtEmail", Env.Email);
        PhoneDevice.Tap("btnForget");
        Env.Answer("De 1 a 5 minutos recibira su clave", "OK");
        Assert.Contains(Env.Server.Lines, l => l.Contains("[mail] the password of " + Env.Email));
    }

    [Fact]
    public void RegistrationSendsTheFormAndOpensLogin()
    {
        OpenLogin();
        PhoneDevice.Tap("btnRegister");
        Env.WaitFor(() => PhoneDevice.CurrentPage is Logup, "the Logup page");
        // A field left untouched is named as the problem.
        PhoneDevice.Tap("btnRegister");
        Env.Answer("PRIVACIDAD", "SI");
        Env.Answer("Debe completar todos los datos.", "OK");

        PhoneDevice.Type("txtFirstName", " ana  maria ");
        PhoneDevice.Type("txtLastName", "torres");
        PhoneDevice.Type("txtPhone", " 3007778899 ");
        PhoneDevice.Type("txtEmail", " Ana.Torres@Lantania.TEST ");
        PhoneDevice.Type("txtAddress", "calle 10  # 5-20");
        PhoneDevice.Tap("btnRegister");
        Env.Answer("PRIVACIDAD", "SI");
        string text = Env.Answer("Usuario registrado # ", "OK");
        Env.WaitFor(() => PhoneDevice.CurrentPage is Login, "the Login page");

        // For a text such as "Usuario registrado # 17, ...", splitting on '#' and ',' gives " 17"
        // at index 1, and long.Parse accepts the leading space.
        long id = long.Parse(text.Split('#', ',')[1]);
        var driver = Env.Server.Drivers[id];
        // The app trims, collapses double spaces and uppercases the name and address, lowercases
        // the email, and sends the phone number as the ID number too.
        Assert.Equal("ANA MARIA TORRES", (string)driver["Name"]);
        Assert.Equal("ana.torres@lantania.test", (string)driver["Email"]);
        Assert.Equal("CALLE 10 # 5-20", (string)driver["Address1"]);
        Assert.Equal("3007778899", (string)driver["Phone1"]);
        Assert.Equal("3007778899", (string)driver["IDNumber"]);
        // The app sent no fixed password of its own for the new driver.
        Assert.NotEqual("123581321", Gbl.User.Password);
    }

    [Fact]
    public void CopyOsIdPutsTheDeviceIdOnTheClipboard()
    {
        OpenLogin();
        // "COPY OSID" has no field name, so Find matches it by its button text. Printed catches
        // the toast, which the phone writes to the console.
        Env.Printed(() => PhoneDevice.Tap("COPY OSID"), "[toast] OS-ID copiado al portapapeles.");
        Assert.Equal(Android.Provider.Settings.Secure.DeviceId, PhoneDevice.ClipboardText);

        // Emptying the clipboard means the second check proves the About page copied the id
        // itself.
        Env.OnMain(() => Clipboard.Default.SetTextAsync(""));
        PhoneDevice.Go("AboutPage");
        Env.Printed(() => PhoneDevice.Tap("COPY OSID"), "[toast] OS-ID copiado al portapapeles.");
        Assert.Equal(Android.Provider.Settings.Secure.DeviceId, PhoneDevice.ClipboardText);
    }
}
