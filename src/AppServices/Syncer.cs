namespace LantaNia.AppServices;

using LantaNia.AppData;
using LantaNia.AppLibs;
using LantaNia.AppModel;
using static LantaNia.AppModel.JsonResponses;

/// <summary>
/// Background resend of finished trips the server never confirmed: every 30 s, while on line with
/// a driver stored, each one goes again through Trip/FinishTrip and is marked synced when the
/// server accepts it; once none is left, the trip tables are cleaned.
/// </summary>
public static class Syncer
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly SemaphoreSlim Pass = new SemaphoreSlim(1, 1);
    private static int started;

    public static void Start()
    {
        if (Interlocked.Exchange(ref started, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(FirstDelay);
            while (true)
            {
                await SyncOnce();
                await Task.Delay(Interval);
            }
        });
    }

    /// <summary>
    /// One pass of the loop; passes never overlap.
    /// </summary>
    public static async Task SyncOnce()
    {
        await Pass.WaitAsync();
        try
        {
            if (!Gbl.IsInternetOn() || !await Gbl.User_.IsLogged())
                return;
            SQLiteHelper sqlite = new SQLiteHelper();
            List<AppTripModel> trips = await sqlite.db.QueryAsync<AppTripModel>(
                "SELECT * FROM Trips WHERE Status=? AND Sync=?", "FINISH", false);
            int left = trips.Count;
            foreach (AppTripModel trip in trips)
            {
                if (await SendFinish(trip))
                {
                    trip.Sync = true;
                    await new AppTripData().Save(trip);
                    left--;
                }
            }
            if (left == 0)
                new SQLiteHelper().CleanDBData();
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("Syncer.SyncOnce:" + ex.Message);
        }
        finally
        {
            Pass.Release();
        }
    }

    /// <summary>
    /// Posts the trip as SocketTcp.SendFinish does; true when the server's success is "true".
    /// </summary>
    private static async Task<bool> SendFinish(AppTripModel trip)
    {
        AppTripModelApi api = new AppTripModelApi();
        AppMod.CopyObjectProperties(trip, api);
        string token = await Gbl.GetCurToken();
        HttpContent content = new FormUrlEncodedContent(
            new[] {
                new KeyValuePair<string, string>("pToken", token),
                new KeyValuePair<string, string>("pTrip", Newtonsoft.Json.JsonConvert.SerializeObject(api))
            });
        string json = await HttpHelper.HttpPostRequest("Trip/FinishTrip", content);
        JsonResponseBasic resp = (JsonResponseBasic)JsonHelper.GetObjectByPath(new JsonResponseBasic(), json, "");
        return resp != null && resp.success.Equals("true");
    }
}
