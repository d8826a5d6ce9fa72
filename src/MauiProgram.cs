using CommunityToolkit.Maui;
using LantaNia.AppModel;
using LantaNia.Platforms.Android;
using Newtonsoft.Json.Linq;

namespace LantaNia;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        builder.Services.AddSingleton<IAppService, AppService>();
        builder.Services.AddSingleton<INotificationManagerService, NotificationManagerService>();
        builder.Services.AddTransient<MainPage>();

        return builder.Build();
    }

    /// <summary>
    /// Points the app at one office's servers: the entry at that index in the packaged offices.json
    /// fills the AppConfigModel properties of the same names.
    /// </summary>
    public static void SetServer(int office)
    {
        using var stream = FileSystem.OpenAppPackageFileAsync("offices.json").GetAwaiter().GetResult();
        using var reader = new StreamReader(stream);
        JObject settings = (JObject)JArray.Parse(reader.ReadToEnd())[office];
        foreach (var setting in settings.Properties())
        {
            var prop = typeof(AppConfigModel).GetProperty(setting.Name);
            prop.SetValue(null, setting.Value.ToObject(prop.PropertyType));
        }
    }
}
