/*
 * Application root that makes sure the SQLite tables exist before it starts Syncer. Each new
 * window gets an AppShell built with the injected app and notification services.
 */
using LantaNia.AppData;
using LantaNia.AppServices;
using LantaNia.Platforms.Android;

namespace LantaNia;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class App : Application
{
    private readonly IAppService _appService;
    private readonly INotificationManagerService _notiService;
    public App(IAppService appService, INotificationManagerService notiService)
    {
        // Errors are only written to the console, so a failure skips the later steps, such as
        // creating the tables or starting Syncer.
        try
        {
            _appService = appService;
            _notiService = notiService;
            InitializeComponent();
            var dManager = new LantaNia.AppData.SQLiteHelper();
            dManager.CreateTables();
            Syncer.Start();
        }
        catch (Exception e) { Console.WriteLine(e.Message); }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell(_appService, _notiService));
    }
}
