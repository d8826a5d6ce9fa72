using LantaNia;
using Phone;
using SQLite;
using Xunit;

namespace DriverApp.Tests;

/// <summary>The app's start through MauiProgram on the phone, with an empty app data folder.</summary>
public class StartTests
{
    [Fact]
    public void FreshStartShowsLoginPushedOnTheShellAndCreatesTheDatabase()
    {
        Env.Up();
        string first = Env.FirstScreen.Split('\n')[0];
        Assert.StartsWith("== Login", first);
        Assert.Contains("(pushed)", first);
        Assert.IsType<AppShell>(PhoneDevice.Window.Page);
        Assert.Contains("toolbar: tbiConnStatus icon=", Env.FirstScreen);

        // The app creates its tables in the background (CreateTables is async void).
        var six = new HashSet<string> { "Users", "Fees", "TripCancelTypes", "Trips", "TripHistory", "Messages" };
        Env.WaitFor(() => six.IsSubsetOf(Tables()), "the six tables", 10);
    }

    static List<string> Tables()
    {
        using var db = new SQLiteConnection(Path.Combine(PhoneDevice.AppDataDirectory, "LantaNia.db3"), SQLiteOpenFlags.ReadOnly);
        return db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
    }
}
