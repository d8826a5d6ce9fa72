/*
 * Checks the background sync of finished trips and the error report. A finished trip is saved
 * locally with Sync = 0. Syncer.SyncOnce then runs once without a network and once with one, and
 * after each pass the server's finished trips and the local Trips table are compared. The error
 * test sends a report through Gbl.LogErrorHttp and waits for it to appear in the server's log
 * under the driver's id.
 */
using LantaNia.AppData;
using LantaNia.AppLogic;
using LantaNia.AppModel;
using LantaNia.AppServices;
using Microsoft.Maui.Networking;
using Phone;
using Xunit;

namespace DriverApp.Tests;

/// <summary>The background resend of finished trips and the error reports.</summary>
public class SyncTests
{
    /// <summary>
    /// Runs a scalar SQL query on the main thread, with its arguments bound to the ? placeholders.
    /// </summary>
    static int Count(string sql, params object[] args) =>
        Env.OnMain(() => new SQLiteHelper().db.ExecuteScalarAsync<int>(sql, args));

    [Fact]
    public void AFinishedTripNotSyncedIsSentAgainOnLineAndThenTheTripsAreCleaned()
    {
        Env.LogIn(Env.Email, Env.Password);
        // Only this trip is left unsynced, so the pass may clean the table afterwards.
        Env.OnMain(() => new SQLiteHelper().db.ExecuteAsync("UPDATE Trips SET Sync=1 WHERE Sync=0"));
        // A timestamp from yesterday serves as the trip's local idInDriver, which the server's
        // copy is matched on.
        string idInDriver = DateTime.Now.AddDays(-1).ToString("yyyyMMddHHmmss");
        // As SendFinish leaves a street fare when Trip/FinishTrip did not answer.
        Env.OnMain(() => new AppTripLogic
        {
            Props = new AppTripModelApi
            {
                idInDriver = idInDriver, DriverId = Env.DriverId, OfficeId = 1, Status = "FINISH", AppStatus = "FINISH",
                FactKm = 3.2m, FactMin = 11, PriceTotal = 9800, DateTimeDone = DateTime.Now,
            },
        }.Save());
        // The saved trip starts as the one unsynced row with this idInDriver.
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Trips WHERE idInDriver=? AND Sync=0", idInDriver));
        bool Sent() => Env.Server.FinishedTrips.Any(t => (string)t["idInDriver"] == idInDriver);

        try
        {
            // With NetworkAccess None the pass must send nothing and leave Sync at 0. The network
            // is restored in finally.
            PhoneDevice.NetworkAccess = NetworkAccess.None;
            Syncer.SyncOnce().GetAwaiter().GetResult();
        }
        finally
        {
            PhoneDevice.NetworkAccess = NetworkAccess.Internet;
        }
        Assert.False(Sent(), "nothing is sent without a network");
        Assert.Equal(1, Count("SELECT COUNT(*) FROM Trips WHERE idInDriver=? AND Sync=0", idInDriver));

        Syncer.SyncOnce().GetAwaiter().GetResult();
        // With the network back, one pass must deliver the trip with its stored total and driver
        // id.
        Assert.True(Sent(), "the stand-in got the trip");
        var got = Env.Server.FinishedTrips.First(t => (string)t["idInDriver"] == idInDriver);
        Assert.Equal(9800m, (decimal)got["PriceTotal"]);
        Assert.Equal(Env.DriverId, (long)got["DriverId"]);
        // Reads can fail while the table is being cleared, so an exception counts as not yet.
        Env.WaitFor(() => { try { return Count("SELECT COUNT(*) FROM Trips") == 0; } catch (Exception) { return false; } }, "the trips cleaned");
    }

    [Fact]
    public void AnErrorIsReportedWithTheDriversToken()
    {
        Env.LogIn(Env.Email, Env.Password);
        string message = "SyncTests.Report:" + Guid.NewGuid();
        // The report must reach the server tagged with the logged-in driver's id.
        Gbl.LogErrorHttp(message);
        Env.WaitFor(() => Env.Server.ErrorReports.Contains($"[error-report] driver {Env.DriverId}: {message}"), "the error report");
    }
}
