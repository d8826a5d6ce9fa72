// Stands for the Android phone host: the phone in a terminal, its screen as text and the user's input from standard input.
using Phone;

string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantania-phone");
bool fresh = false;
(double Lat, double Lng)? gps = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--data":
            dataDir = args[++i];
            break;
        case "--fresh":
            fresh = true;
            break;
        case "--device-id":
            // On a real Android phone the device id can only be read through
            // Settings.Secure.GetString, and no app can set it; this stub takes it from the
            // command line before the app starts.
            Android.Provider.Settings.Secure.DeviceId = args[++i];
            break;
        case "--gps":
            var parts = args[++i].Split(',');
            gps = (double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
            break;
        default:
            Console.WriteLine("usage: Phone [--data DIR] [--fresh] [--device-id ID] [--gps LAT,LNG]");
            return 2;
    }
}

if (fresh && Directory.Exists(dataDir))
    Directory.Delete(dataDir, true);
PhoneDevice.Install(dataDir);
if (gps is { } position)
    PhoneDevice.SetLocation(position.Lat, position.Lng);
Console.WriteLine($"[phone] app data {PhoneDevice.AppDataDirectory}, device id {Android.Provider.Settings.Secure.DeviceId}");
PhoneDevice.StartApp();
PhoneDevice.WaitIdle();
Console.WriteLine(PhoneDevice.Describe());

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    if (Console.IsInputRedirected)
        Console.WriteLine($"> {line}");
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string command = words[0].ToLowerInvariant();
    string rest = words.Length > 1 ? words[1].Trim() : "";
    if (command == "quit" || command == "exit")
        break;
    if (command == "help")
    {
        Console.WriteLine(Help);
        continue;
    }
    try
    {
        switch (command)
        {
            case "tap":
                PhoneDevice.Tap(rest);
                break;
            case "type":
                var typed = rest.Split(' ', 2);
                PhoneDevice.Type(typed[0], typed.Length > 1 ? typed[1] : "");
                break;
            case "check":
                PhoneDevice.Check(rest);
                break;
            case "answer":
                PhoneDevice.Answer(rest);
                break;
            case "go":
                PhoneDevice.Go(rest);
                break;
            case "back":
                if (!PhoneDevice.Back())
                    Console.WriteLine("[phone] the app did not take the back button");
                break;
            case "gps":
                var at = rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                PhoneDevice.SetLocation(double.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "photo":
                PhoneDevice.SetPhoto(rest.Length == 0 ? null : rest);
                break;
            case "wait":
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
                break;
            case "show":
                break;
            default:
                Console.WriteLine($"[phone] unknown command '{command}' (help lists them)");
                continue;
        }
        if (command != "show")
            PhoneDevice.WaitIdle();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[error] {ex.GetBaseException().Message}");
    }
    Console.WriteLine(PhoneDevice.Describe());
}
Console.WriteLine("[phone] off");
// The app's own threads (socket, timers) stop with the phone.
Environment.Exit(0);
return 0;

partial class Program
{
    const string Help = """
        tap NAME            tap a control by its field name (button, image, toolbar item, check box)
        type NAME TEXT...   type TEXT into the entry NAME
        check TEXT          check the radio button with this text, value or name
        answer TEXT         press the button TEXT of the open alert or action sheet
        go ROUTE            open a flyout page: MainPage ServicePage WebViewPage MsgPage ProfilePage DriverDocsPage AboutPage
        back                the phone's back button
        gps LAT LNG         move the phone to this position
        photo PATH          the photo file the camera gives (no PATH: none)
        show                print the screen
        wait SECONDS        let the app run for a while
        help                this list
        quit                switch the phone off (also at the end of the input)
        """;
}
