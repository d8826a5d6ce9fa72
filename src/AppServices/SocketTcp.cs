/*
 * A static TCP client for a driver app that logs in to a server, keeps one receive loop alive and
 * shares one current status and trip with the rest of the app. Set must run before Start, because
 * the loop connects to RemoteEp. Start reads the user, loads fees, moves to WAITING and launches
 * BucleMain, which splits incoming text into tagged commands and hands each one to
 * ManageDataReceived. The handlers reply over the same socket or through HTTP posts, and they
 * funnel status changes through SetStatus, which updates Status and Trip, posts a history record
 * and raises events. Stop sends [LOGOUT], clears the run flag and returns the status to NONE.
 */
namespace LantaNia.AppServices;

using Android.Provider;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using LantaNia.AppData;
using LantaNia.AppLibs;
using LantaNia.AppLogic;
using LantaNia.AppModel;
using static LantaNia.AppModel.JsonResponses;
using System.Net.Http;

public static class SocketTcp
{
    /// <summary>
    /// Shared helper for the trip queries in CheckTripsSolved, ManageTrip and ManageCancelTrip;
    /// SendFinish opens its own helper instead.
    /// </summary>
    private static SQLiteHelper Sqlite = new SQLiteHelper();

    /// <summary>
    /// Written only by Set; RemoteEp is read on every connect attempt in BucleMain.
    /// </summary>
    public static IPAddress? IPAddress { get; set; }
    public static IPEndPoint? RemoteEp { get; set; }
    /// <summary>
    /// Created anew on each connect in BucleMain and set to null by NullSocket, by Stop and by
    /// SetStatus("NONE"), so handlers running at those moments can find it null.
    /// </summary>
    public static TcpClient? SockClient { get; set; }
    /// <summary>
    /// Current trip; OnStatusChanged replaces the whole object for WAITING, FINISH and BUSY, and
    /// SetStatus resets its Props for NONE, WAITING and REJECTED.
    /// </summary>
    public static AppTripLogic Trip { get; set; } = new AppTripLogic();
    public static AppZoneTurnModel Turn { get; set; } = new AppZoneTurnModel();
    /// <summary>
    /// Driver status as plain text (NONE, WAITING, ONPICKUP, ONROAD, ONDONE, ...), changed through
    /// SetStatus; ManageTrip takes trip offers only in WAITING or ONPICKUP.
    /// </summary>
    public static string Status = "NONE";
    public static DateTime StatusTime = DateTime.Now;
    /// <summary>
    /// One shared instance that is changed in place and raised through CheckedConnStatus; OnLine
    /// becomes true after the login send or a successful GPS send.
    /// </summary>
    public static CheckedConnStatusEventArgs ConnSt = new CheckedConnStatusEventArgs();
    /// <summary>
    /// Last location as JSON, rewritten by every GetLocation call; it is copied into history
    /// records and into the trip's GPSBegin and GPSEnd.
    /// </summary>
    public static string GPSLoc = "{}";

    /// <summary>
    /// Only its presence is used, through IsRunning; Stop sets it to null without waiting for the
    /// loop to end.
    /// </summary>
    private static Thread? ThrMain { get; set; }
    /// <summary>
    /// The receive loop keeps going and reconnects only while this is true.
    /// </summary>
    private static bool SwRun { get; set; } = false;
    /// <summary>
    /// True while Start, Stop or NullSocket are working; exposed through IsChanging.
    /// </summary>
    private static bool SwChanging { get; set; } = false;
    // Each Start begins a new run; a loop of an earlier run does not connect again.
    private static int RunId { get; set; } = 0;

    /// <summary>
    /// Reports that a loop was started and not stopped, not that the socket is connected; the
    /// connection state is in ConnSt.OnLine.
    /// </summary>
    public static bool IsRunning
    {
        get { if (ThrMain != null) return true; else return false; }
    }
    public static bool IsChanging
    {
        get { if (SwChanging) return true; else return false; }
    }

    // events

    public static event EventHandler? GotLocation;
    /// <summary>
    /// Every event below passes SockClient as sender, which is null whenever no connection exists.
    /// </summary>
    static void OnGotLocation(EventArgs e)
    {
        GotLocation?.Invoke(SockClient, e);
    }
    public static event EventHandler? GotNotification;
    static void OnGotNotification(EventArgs e)
    {
        GotNotification?.Invoke(SockClient, e);
    }
    public static event EventHandler? GotMessage;
    static void OnGotMessage()
    {
        GotMessage?.Invoke(SockClient, EventArgs.Empty);
    }
    public static event EventHandler? GotZoneTurn;
    static void OnGotZoneTurn(EventArgs e)
    {
        GotZoneTurn?.Invoke(SockClient, e);
    }
    public static event EventHandler? CheckedConnStatus;
    static void OnCheckConnStatus(EventArgs e)
    {
        CheckedConnStatus?.Invoke(SockClient, e);
    }
    public static event EventHandler? AcceptTripData;
    static void OnTripDataAccept(EventArgs e)
    {
        AcceptTripData?.Invoke(SockClient, e);
    }
    public static event EventHandler? GotTripData;
    static void OnTripDataGot(EventArgs e)
    {
        GotTripData?.Invoke(SockClient, e);
    }
    public static event EventHandler? StatusOnChange;
    static void OnStatusOnChange(EventArgs e)
    {
        StatusOnChange?.Invoke(SockClient, e);
    }
    public static event EventHandler? StatusChanged;
    static void OnStatusChanged(EventArgs e)
    {
        // Before handlers run, Trip is replaced for WAITING, FINISH and BUSY, so listeners of
        // those statuses see an empty trip object.
        switch (Status)
        {
            case "WAITING":
            case "FINISH":
            case "BUSY":
                Trip = new AppTripLogic();
                break;
        }
        StatusChanged?.Invoke(SockClient, e);
    }
    public static event EventHandler? NotLogged;
    static void OnNotLogged(EventArgs e)
    {
        NotLogged?.Invoke(SockClient, e);
    }

    /// <summary>
    /// Fire and forget: it can be called from the background loop, so the toast is posted to the
    /// main thread and any failure is swallowed; the token is never cancelled, so each toast lasts
    /// its short duration.
    /// </summary>
    private static async void ToastShow(string message)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var cancel = new CancellationTokenSource();
                    var toast = Toast.Make(message, ToastDuration.Short, 18);
                    toast.Show(cancel.Token);
                }
                catch (Exception) { }
            });
            // Only gives the async method something to await; it does no work.
            await Task.Run(() => { return true; });
        }
        catch (Exception) { }
    }
    public static void Set(string ServerIP, int PortNumber)
    {
        try
        {
            IPAddress = IPAddress.Parse(ServerIP);
            RemoteEp = new IPEndPoint(IPAddress, PortNumber);
        }
        catch (Exception ex) { Gbl.LogErrorHttp("SocketTcp.Set:" + ex.Message); }
    }
    /// <summary>
    /// Async void, so callers cannot await it and learn when it has finished. The user is read
    /// first; if there is no user id, NotLogged is raised and no loop starts. Otherwise fees load,
    /// the status becomes WAITING (which also posts it), the loop thread starts, location listening
    /// begins and any unfinished local trip is fetched again.
    /// </summary>
    public static async void Start()
    {
        NotLoggedEventArgs ev = new();
        try
        {
            OnStatusOnChange(new StatusOnChangeEventArgs { Status = "Starting on server:" + AppConfigModel.OfficeName + "..." });
            SwChanging = true;
            Gbl.User = await Gbl.User_.Read();
            if (Gbl.User.Id > 0)
            {
                await ManageFeeGet();
                await SetStatus("WAITING", "0");
                SwRun = true;
                ThrMain = null;
                // Each start gets its own run number: a first Start gives run 1, and after Stop
                // and Start again the run is 2, so the older loop's finally sees 1 != 2 and does
                // not reconnect.
                int run = ++RunId;
                ThrMain = new Thread(() => BucleMain(run));
                ThrMain.Start();
                OnStartListening();
                // Its true/false result is not used here; an open local trip is fetched again as a
                // side effect.
                await CheckTripsSolved();
            }
            else
            {
                SwRun = false;
                ev.Msg = "User not yet logged in.";
                OnNotLogged(ev);
            }
        }

        catch (NotImplementedException ex)
        { Gbl.LogErrorHttp("SocketTcp.Start:" + ex.Message); }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.Start:" + ex.Message); }
        // Cleared after every await, and also after an exception has been logged.
        SwChanging = false;
    }
    /// <summary>
    /// Also async void. The logout text goes out first, while the socket is still open; if there is
    /// no socket, the exception is logged and the teardown below still runs.
    /// </summary>
    public static async void Stop()
    {
        SwChanging = true;
        try
        {
            byte[] data = Encoding.ASCII.GetBytes("[LOGOUT]");
            SockClient.Client.Send(data); ;
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("SocketTcp.Stop:" + ex.Message);
        }
        try
        {
            OnStatusOnChange(new StatusOnChangeEventArgs { Status = "Stopping..." });
            OnStopListening();
            // Cleared before the socket closes, so the loop's catch treats the failing receive as
            // a switch-off and its finally does not reconnect.
            SwRun = false;
            ThrMain = null;
            SockClient?.Close();
            SockClient = null;
            // SetStatus("NONE") posts the status, sets SockClient to null and gives Trip empty
            // Props.
            await SetStatus("NONE", "0");
            ConnSt.OnLine = false;
            OnCheckConnStatus(ConnSt);
        }
        catch (NotImplementedException ex)
        { Gbl.LogErrorHttp("SocketTcp.Stop:" + ex.Message); }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.Stop:" + ex.Message); }
        SwChanging = false;
    }
    /// <summary>
    /// Shuts down and disposes the raw socket and then the TcpClient; the finally leaves SockClient
    /// null even if one of the steps throws. BucleMain calls it from its finally without awaiting
    /// it.
    /// </summary>
    public static async void NullSocket()
    {
        SwChanging = true;
        try
        {
            lock (SockClient)
            {
                if (SockClient != null)
                {
                    if (SockClient.Client != null)
                    {
                        SockClient.Client.Shutdown(SocketShutdown.Both);
                        SockClient.Client.Close();
                        SockClient.Client.Dispose();
                    }
                    SockClient.Close();
                    SockClient.Dispose();
                    SockClient = null;
                }
            }
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("SocketTcp.NullSocket:" + ex.Message);
        }
        finally { SockClient = null; }
        SwChanging = false;
    }
    /// <summary>
    /// Connects, logs in and receives until SwRun turns false or the connection fails; every way
    /// out goes through the finally, which marks the client off line and, after 5 seconds, calls
    /// itself again if this run is still current.
    /// </summary>
    private static async void BucleMain(int run)
    {
        try
        {
            ConnSt.OnLine = false;
            OnCheckConnStatus(ConnSt);
            AppLoginModel auth = new AppLoginModel();
            auth.Email = Gbl.User.Email;
            auth.Pw = Gbl.User.Password;
            // The login text is the tag followed by whatever AppLoginModel.ToString produces from
            // the stored email and password.
            string data = "[LOGIN]" + auth.ToString();
            ToastShow("Connecting to server...");
            await Task.Delay(500);
            // This constructor connects at once and throws if the server is unreachable; that goes
            // to the catch, and the finally then retries.
            SockClient = new TcpClient(RemoteEp.Address.ToString(), RemoteEp.Port);
            // If nothing arrives for 30 seconds, Receive throws and the loop restarts through
            // catch and finally.
            SockClient.ReceiveTimeout = 30000;
            SockClient.SendTimeout = 10000;
            ToastShow("Connected...");
            await Task.Delay(500);
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            // Only the byte count of the send is checked; no login reply is awaited before the
            // client counts as on line.
            if (SockClient.Client.Send(buffer) > 0)
            {
                ConnSt.OnLine = true;
                OnCheckConnStatus(ConnSt);
                ToastShow("Logged in...");

                while (SwRun)
                {
                    // Starts at 1024 bytes; the inner loop enlarges it when more is waiting.
                    byte[] buffer_ = new byte[1024];
                    int recd = SockClient.Client.Receive(buffer_);
                    // What has already arrived beyond the buffer (a longer message, or the next ones)
                    // is read too, and each command in it is handled on its own.
                    while (recd > 0 && SockClient.Client.Available > 0)
                    {
                        // Example: the first Receive returns 1024 and 300 more bytes are
                        // available, so the buffer grows to 1324 and the next read fills offsets
                        // 1024 to 1323. Only bytes that have already arrived are drained, so a
                        // message still in transit can end up split across two passes.
                        Array.Resize(ref buffer_, recd + SockClient.Client.Available);
                        recd += SockClient.Client.Receive(buffer_, recd, buffer_.Length - recd, SocketFlags.None);
                    }
                    if (recd > 0)
                    {
                        // Outgoing text is encoded as ASCII, but incoming bytes are decoded as
                        // UTF-8.
                        string data_ = Encoding.UTF8.GetString(buffer_, 0, recd);
                        if (string.IsNullOrEmpty(data_))
                        { ToastShow("Data IsNullOrEmpty..."); return; }
                        // The lookahead splits in front of each known tag without removing it, so
                        // every piece keeps its tag. "[GPS]WAITING[NOTI]hi" gives "",
                        // "[GPS]WAITING" and "[NOTI]hi"; the leading empty piece is skipped, and
                        // the others are awaited one after another in order of arrival.
                        foreach (string command in System.Text.RegularExpressions.Regex.Split(data_, @"(?=\[(?:GPS|NOTI|MSG|NEWTURN|VIEWTRIP|CANCELTRIP|AWAKE|ACK)\])"))
                            if (command != "") await ManageDataReceived(command);
                    }
                    else
                    { ToastShow("Bytes received <= 0 ..."); return; }
                }
            }
            else
            { ToastShow("Bytes received <= 0 ..."); return; }
        }
        catch (Exception ex)
        {
            // A switch-off closes the socket under the receive; only a failure while on line is
            // reported.
            if (SwRun) Gbl.LogErrorHttp("SocketTcp.BucleMain:" + ex.Message);
            return;
        }
        finally
        {
            // Not awaited: NullSocket runs to its first await before the status update below.
            NullSocket();
            ConnSt.OnLine = false;
            OnCheckConnStatus(ConnSt);
            // Blocks the current thread for 5 seconds, so a server that is down is retried at most
            // once every 5 seconds.
            Thread.Sleep(5000);
            // Retries only while still switched on and only for the run that Start last began.
            if (SwRun && run == RunId) { BucleMain(run); }
        }
    }
    /// <summary>
    /// Tags are tested with Contains in this fixed order and the first match wins; every failure is
    /// logged here, so the receive loop carries on with the next command.
    /// </summary>
    private static async Task ManageDataReceived(string data)
    {
        try
        {
            if (data.Contains("[GPS]"))
            {
                await SendGPS(data);
            }
            else if (data.Contains("[NOTI]"))
            {
                await ManageNoti(data);
            }
            else if (data.Contains("[MSG]"))
            {
                await ManageMsg(data);
            }
            else if (data.Contains("[NEWTURN]"))
            {
                await ManageZoneTurn(data);
            }
            else if (data.Contains("[VIEWTRIP]"))
            {
                await ManageTrip(data);
            }
            else if (data.Contains("[CANCELTRIP]"))
            {
                await ManageCancelTrip(data);
            }
            else if (data.Contains("[AWAKE]"))
            {
                // Interpolating the enum member writes its name, so the reply is ACK;<user
                // id>;<local time as text>.
                DateTime now = DateTime.Now;
                string Ack = $"{AppEventEnum.ACK};{Gbl.User.Id};{now.ToString()}";
                byte[] buffer1 = Encoding.ASCII.GetBytes(Ack);
                SockClient.Client.Send(buffer1);
                ToastShow(data);
            }
            else if (data.Contains("[ACK]"))
            {
                string Str = data.Replace("[ACK]", "");
                ToastShow("🚖 " + Str + " OK.");
            }
            else if (!string.IsNullOrEmpty(data))
            {
                // Text with no known tag is echoed back with a prefix.
                string Ack = $"[ANY DATA RECIEVED]: {data}";
                byte[] buffer1 = Encoding.ASCII.GetBytes(Ack);
                SockClient.Client.Send(buffer1);
            }
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageDataReceived:" + ex.Message); }
    }
    /// <summary>
    /// Answers a location request with the current position, then compares the status the server
    /// sent with the local one. Example: "[GPS]ONPICKUP" while Status is WAITING posts one history
    /// record; "[GPS]NONE" while WAITING first re-posts WAITING through SetStatus and then, because
    /// "NONE" still differs from WAITING, posts a second record.
    /// </summary>
    private static async Task SendGPS(string data)
    {
        try
        {
            AppLatLonAddModel loc = await GetLocation();
            // The send is done under a lock on the socket.
            lock (SockClient.Client)
            {
                string locJson = Newtonsoft.Json.JsonConvert.SerializeObject(loc);
                byte[] buffer1 = Encoding.ASCII.GetBytes("[GPS]" + locJson);
                if (SockClient.Client.Send(buffer1) > 0)
                {
                    ConnSt.OnLine = true;
                    OnCheckConnStatus(ConnSt);
                }
            }
            data = data.Replace("[GPS]", "");
            if (data.Equals("NONE")) { await SetStatus(Status, "0"); }
            if (data != Status)
            {
                AppTripHistoryLogic obj = new AppTripHistoryLogic();
                // History is taken from the current trip, or from Status alone when there is no
                // trip id.
                obj.Props = await SetHistory(Trip.Props);
                SendStatus(obj, "0");
            }
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SendGPS:" + ex.Message); }
    }
    /// <summary>
    /// Failures are logged rather than thrown, so Start goes on even when the fees cannot be
    /// loaded.
    /// </summary>
    public static async Task ManageFeeGet()
    {
        try
        {
            await Gbl.LoadFees();
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageFeeGet:" + ex.Message); }
    }
    /// <summary>
    /// Expects three pipe-separated fields: id, text and time, as in "[MSG]42|Hello|&lt;time&gt;".
    /// The message is stored as synced; only when Save returns a number does the client send the
    /// enum name followed by the id (for example MSGACK42) and raise GotMessage. With fewer fields
    /// the index error is logged and no acknowledgement is sent.
    /// </summary>
    private static async Task ManageMsg(string data)
    {
        try
        {
            data = data.Replace("[MSG]", "");
            AppMessageLogic Obj = new AppMessageLogic();
            string[] parts = data.Split("|");
            Obj.Props.id = long.Parse(parts[0]);
            Obj.Props.Message = parts[1].Trim();
            Obj.Props.DateTime = parts[2].Trim();
            Obj.Props.Sync = true;
            string resp = await Obj.Save();

            if (Gbl.IsNumber(resp))
            {
                data = $"{AppEventEnum.MSGACK}{Obj.Props.id}";
                byte[] buffer1 = Encoding.ASCII.GetBytes(data);
                SockClient.Client.Send(buffer1);
                OnGotMessage();
            }
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageMsg:" + ex.Message); }
    }
    /// <summary>
    /// The rest of the text after the tag is passed on unchanged as the notification message.
    /// </summary>
    private static async Task ManageNoti(string data)
    {
        try
        {
            data = data.Replace("[NOTI]", "");
            OnGotNotification(new NotiEventArgs { Message = data });
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageMsg:" + ex.Message); }
    }
    /// <summary>
    /// Only a payload accepted by Gbl.IsNumber raises the event and gets [ACKTURN]; a number
    /// outside the short range makes short.Parse throw before both, and the error is logged.
    /// </summary>
    private static async Task ManageZoneTurn(string data)
    {
        try
        {
            data = data.Replace("[NEWTURN]", "");
            if (Gbl.IsNumber(data))
            {
                OnGotZoneTurn(new ZoneTurnEventArgs { Turn = short.Parse(data) });
                byte[] buffer1 = Encoding.ASCII.GetBytes("[ACKTURN]");
                SockClient.Client.Send(buffer1);
            }
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageMsg:" + ex.Message); }
    }
    /// <summary>
    /// Looks in the local store for trips that are neither cancelled nor finished and fetches only
    /// the first one from the server. It returns false when such a trip exists, and true when none
    /// exists or the query fails.
    /// </summary>
    private static async Task<bool> CheckTripsSolved()
    {
        bool sw = true;
        try
        {
            string sql = "SELECT * FROM Trips WHERE id>0 AND Status NOT IN('CANCEL','CANCELLED','FINISH')";
            List<AppTripModel> trips = await Sqlite.db.QueryAsync<AppTripModel>(sql);
            if (trips.Count > 0) 
            {
                sw = false;
                string tripId = trips[0].id.ToString();
                await ManageTripGet(tripId);
            }
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageTrip:" + ex.Message); }
        return sw;
    }
    /// <summary>
    /// Offers are handled only in WAITING or ONPICKUP; other statuses drop them silently. The
    /// payload holds six pipe-separated fields: id, cost, start address, end address, pickup
    /// distance and pickup time, as in "15|12.5|A|B|800|4.5". The decimal fields are parsed with
    /// the device culture. With no current trip and an id not yet stored locally, the offer is
    /// raised through AcceptTripData; otherwise the trip is fetched straight away.
    /// </summary>
    private static async Task ManageTrip(string data)
    {
        try
        {
            if (Status.Equals("WAITING") || Status.Equals("ONPICKUP"))
            {
                AcceptTripDataEventArgs e = new AcceptTripDataEventArgs();
                data = data.Replace("[VIEWTRIP]", "");
                string[] parts = data.Split('|');
                e.TripId = long.Parse(parts[0]);
                e.TripCost = Convert.ToDecimal(parts[1]);
                e.TripAddStart = parts[2];
                e.TripAddEnd = parts[3];
                e.PickDistance = int.Parse(parts[4]);
                e.PickTime = decimal.Parse(parts[5]);

                if (e.TripId > 0)
                {
                    if (Trip.Props.id <= 0)
                    {
                        string sql = $"SELECT * FROM Trips WHERE id='{e.TripId}'";
                        List<AppTripModel> trips = await Sqlite.db.QueryAsync<AppTripModel>(sql);
                        if (trips.Count <= 0)
                        {
                            OnTripDataAccept(e);
                        }
                        else
                        {
                            await ManageTripGet(parts[0]);
                        }
                    }
                    else
                    {
                        await ManageTripGet(parts[0]);
                    }
                }
            }
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.ManageTrip:" + ex.Message); }
    }
    /// <summary>
    /// Public entry point that fetches and stores a trip by its id text; errors are logged, not
    /// thrown.
    /// </summary>
    public static async Task TripDoRequest(string data)
    {
        try
        {
            await ManageTripGet(data);
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.TripDoRequest:" + ex.Message); }
    }
    /// <summary>
    /// Posts the token and trip id and accepts only a response that contains "trip". Otherwise it
    /// logs and tries once more, passing AppMod.SecsToTicks(10). A stored trip is acknowledged to
    /// the server, WAITING, ONACCEPT and ONPICKUP all become ONPICKUP, any other status is posted
    /// again unchanged, and GotTripData is raised last.
    /// </summary>
    private static async Task ManageTripGet(string data)
    {
        try
        {
            string Token = await Gbl.GetCurToken();
            HttpContent objContent = new FormUrlEncodedContent(
                new[] {
                        new KeyValuePair<string, string>("pToken", Token),
                        new KeyValuePair<string, string>("pTripId", data)
                });

            string Json = await HttpHelper.HttpPostRequest("Trip/GetTrip", objContent);
            if (!Json.Contains("trip"))
            {
                Gbl.LogErrorHttp("SocketTcp.ManageTripGet-1:" + Json);
                Json = await HttpHelper.HttpPostRequest("Trip/GetTrip", objContent, AppMod.SecsToTicks(10));
            }

            if (Json.Contains("trip"))
            {
                // Maps the "trip" object of the response onto the current Props and replaces them.
                Trip.Props = (AppTripModelApi)JsonHelper.GetObjectByPath(Trip.Props, Json, "trip");
                string Rsp = await Trip.Save();
                if (AppMod.IsNumeric(Rsp))
                {
                    await SendAckTripGot(data);
                    switch (Status)
                    {
                        case "WAITING":
                        case "ONACCEPT":
                        case "ONPICKUP":
                            await SetStatus("ONPICKUP", "0");
                            break;
                        default:
                            await SetStatus(Status, "0");
                            break;
                    }
                    // The id text is parsed here, after the acknowledgement, so a non-numeric id
                    // is logged only after the server has been told.
                    OnTripDataGot(new GotTripDataEventArgs { TripId = long.Parse(data) });
                    return;
                }
            }
            else
            {
                Gbl.LogErrorHttp("SocketTcp.ManageTripGet-2:" + Json);
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("SocketTcp.ManageTripGet.Error:" + ex.Message);
        }
    }
    /// <summary>
    /// Marks the local trip CANCELLED using a bound parameter, acknowledges it to the server and
    /// plays the cancel sound. The finally returns to WAITING even when one of these steps fails.
    /// </summary>
    private static async Task ManageCancelTrip(string data)
    {
        try
        {
            try
            {
                data = data.Replace("[CANCELTRIP]", "");
                string sql = "UPDATE Trips SET Status='CANCELLED' WHERE id=?;";
                await Sqlite.db.ExecuteAsync(sql, data);
                await SendAckTripCancel(data);
                Stream sound = await FileSystem.OpenAppPackageFileAsync(ButtonsSoundsEnum.CancelService);
                IAudioPlayer player = AudioManager.Current.CreatePlayer(sound);
                // The player and the package stream are disposed only after playback ends, so both
                // stay alive while the sound plays.
                player.PlaybackEnded += (sender, e) => { player.Dispose(); sound.Dispose(); };
                player.Play();
            }
            catch (Exception ex)
            { Gbl.LogErrorHttp("SocketTcp.ManageCancelTrip:" + ex.Message); }
        }
        finally { await SetStatus("WAITING", "0"); }
    }
    /// <summary>
    /// The server's reply is ignored; failures are logged only.
    /// </summary>
    private static async Task SendAckTripGot(string pTripId)
    {
        try
        {
            string Token = await Gbl.GetCurToken();
            HttpContent objContent = new FormUrlEncodedContent(
                new[] {
                        new KeyValuePair<string, string>("pToken", Token),
                        new KeyValuePair<string, string>("pTripId", pTripId)
                });
            _ = await HttpHelper.HttpPostRequest("Trip/AckTripGot", objContent);
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SendAckTripGot:" + ex.Message); }
    }
    /// <summary>
    /// Same request shape as SendAckTripGot, sent to the cancel acknowledgement endpoint; the reply
    /// is ignored.
    /// </summary>
    private static async Task SendAckTripCancel(string TripId)
    {
        try
        {
            string Token = await Gbl.GetCurToken();
            HttpContent objContent = new FormUrlEncodedContent(
                new[] {
                        new KeyValuePair<string, string>("pToken", Token),
                        new KeyValuePair<string, string>("pTripId", TripId)
                });
            _ = await HttpHelper.HttpPostRequest("Trip/AckTripCancel", objContent);
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SendAckTripCancel:" + ex.Message); }
    }
    /// <summary>
    /// Async void, so the post runs alongside whatever the caller does next. A location failure
    /// leaves the location as "{}", and the status post is still sent.
    /// </summary>
    public static  async void SendStatus(AppTripHistoryLogic th, string cancelType)
    {
        JsonResponseBasic JsonObj = new JsonResponseBasic();
        string jsonLoc = "{}";
        try
        {
            AppLatLonAddModel loc = await GetLocation();
            jsonLoc = Newtonsoft.Json.JsonConvert.SerializeObject(loc);
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SendStatus-1:" + ex.Message); }

        try
        {
            string Token = await Gbl.GetCurToken();
            string Ver = AppInfo.Current.BuildString;
            string DeviceToken = "";
            // The Android id of the device is sent as the device identifier, or an empty string
            // when it is null.
            DeviceToken = Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
            if (DeviceToken == null) { DeviceToken = ""; }

            HttpContent objContent = new FormUrlEncodedContent(
                new[] {
                        new KeyValuePair<string, string>("pToken", Token),
                        new KeyValuePair<string, string>("pTripId", th.Props.TripId.ToString()),
                        new KeyValuePair<string, string>("pAppId", th.Props.id.ToString()),
                        new KeyValuePair<string, string>("pStatus", th.Props.Status),
                        new KeyValuePair<string, string>("pStatusDate", th.Props.AppStatusDate.ToString("yyyy-MM-dd HH:mm:ss")),
                        new KeyValuePair<string, string>("pGPSLoc", jsonLoc),
                        new KeyValuePair<string, string>("pAppVer", Ver),
                        new KeyValuePair<string, string>("pDeviceId", DeviceToken),
                        new KeyValuePair<string, string>("pCancelType", cancelType)
                });
            string Json = await HttpHelper.HttpPostRequest("Trip/SetTripStatus", objContent);
            JsonObj = (JsonResponseBasic)JsonHelper.GetObjectByPath(JsonObj, Json, "");
            // The flag is compared as the text "true"; the record is saved locally only when it
            // has a positive id.
            if (JsonObj != null && JsonObj.success.Equals("true")) th.Props.Sync = true;
            if (th.Props.id > 0) await th.Save();
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SendStatus-2:" + ex.Message); }
    }
    /// <summary>
    /// Runs only for a trip that has a server id or a driver-side id. The trip is marked FINISH
    /// with the current time, its history rows are marked synced, and the whole trip is posted as
    /// JSON. The trip is saved and the status returns to WAITING whether or not the post succeeded.
    /// </summary>
    public static async void SendFinish()
    {
        try
        {
            if (Trip.Props.id > 0 || !string.IsNullOrEmpty(Trip.Props.idInDriver))
            {
                Trip.Props.Status = "FINISH";
                Trip.Props.DateTimeDone = DateTime.Now;

                try
                {
                    SQLiteHelper data = new SQLiteHelper();
                    string sql = $"UPDATE TripHistory SET Sync=true WHERE TripId='{Trip.Props.id}';";
                    await data.db.ExecuteAsync(sql);
                }
                catch (Exception ex)
                { Gbl.LogErrorHttp("SocketTcp.SendFinish.0:" + ex.Message); }

                try
                {
                    string Token = await Gbl.GetCurToken();
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(Trip.Props);
                    HttpContent objContent = new FormUrlEncodedContent(
                        new[] {
                            new KeyValuePair<string, string>("pToken", Token),
                            new KeyValuePair<string, string>("pTrip", json)
                    });
                    string Json = await HttpHelper.HttpPostRequest("Trip/FinishTrip", objContent);
                    JsonResponseBasic JsonObj = new JsonResponseBasic();
                    JsonObj = (JsonResponseBasic)JsonHelper.GetObjectByPath(JsonObj, Json, "");
                    if (JsonObj.success.Equals("true")) Trip.Props.Sync = true;
                }
                catch (Exception ex)
                { Gbl.LogErrorHttp("SocketTcp.SendFinish.1:" + ex.Message); }
                await Trip.Save();
                await SetStatus("WAITING", "0");
            }
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SyncFinish.2:" + ex.Message); }
    }
    /// <summary>
    /// The branch depends on the argument's id, but the values come from the static Trip.Props;
    /// every call in this class passes Trip.Props. Without a trip, TripId is 0 and both status
    /// fields take Status.
    /// </summary>
    public static async Task<AppTripHistoryModel> SetHistory(AppTripModel trip)
    {
        AppTripHistoryModel th = new AppTripHistoryModel();
        try
        {
            if (trip.id > 0)
            {
                th.TripId = Trip.Props.id;
                th.DriverId = Gbl.User.Id;
                th.Status = Trip.Props.Status;
                th.AppStatus = Trip.Props.AppStatus;
                th.AppStatusDate = DateTime.Now;
                th.GPSLoc = GPSLoc;
            }
            else
            {
                th.TripId = 0;
                th.DriverId = Gbl.User.Id;
                th.Status = Status;
                th.AppStatus = Status;
                th.AppStatusDate = DateTime.Now;
                th.GPSLoc = GPSLoc;
            }
            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SetHistory:" + ex.Message); }
        return th;
    }
    /// <summary>
    /// Steps run in this order: set Status, copy it into the trip, post a history record, apply the
    /// status-specific work below, stamp StatusTime, then raise StatusChanged. The record is built
    /// before the WAITING or NONE reset, so it still carries the previous trip's id.
    /// </summary>
    public static async Task SetStatus(string pNewSt, string pCancelType = "0")
    {
        try
        {
            lock (Status)
            { Status = pNewSt; }
            StatusChangedEventArgs ev = new StatusChangedEventArgs();
            ev.Status = Status;
            Trip.Props.Status = Status;
            Trip.Props.AppStatus = Status;

            AppTripHistoryLogic obj = new AppTripHistoryLogic();
            obj.Props = await SetHistory(Trip.Props);
            // Not awaited: the HTTP post overlaps with the saves and resets below.
            SendStatus(obj, pCancelType);
            
            switch (Status)
            {
                case "NONE":
                    SockClient = null;
                    Trip.Props = new AppTripModelApi();
                    break;
                case "WAITING":
                case "REJECTED":
                    Trip.Props = new AppTripModelApi();
                    break;
                case "BUSY":
                case "ONROAD":
                    // ONROAD and BUSY store the last known location as the trip's start point;
                    // ONDONE stores it as the end point, and both then save the trip.
                    Trip.Props.GPSBegin = GPSLoc;
                    await Trip.Save();
                    break;
                case "ONDONE":
                    Trip.Props.GPSEnd = GPSLoc;
                    await Trip.Save();
                    break;
            }
            StatusTime = DateTime.Now;
            OnStatusChanged(ev);
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.SetStatus:" + ex.Message); }
    }

    /// <summary>
    /// Uses the last known fix, or else asks for a fresh one with a 5-second limit. The address is
    /// built from the first placemark, as "Street 12, District, City". GotLocation is raised only
    /// when a fix was found.
    /// </summary>
    public static async Task<AppLatLonAddModel> GetLocation()
    {
        AppLatLonAddModel Loc = new AppLatLonAddModel();
        try
        {
            Location? GeoLoc = await Geolocation.Default.GetLastKnownLocationAsync();
            if (GeoLoc is null)
            { 
                GeoLoc = await Geolocation.Default.GetLocationAsync(new GeolocationRequest
                { DesiredAccuracy = GeolocationAccuracy.Best, Timeout = TimeSpan.FromSeconds(5) });
            }
            if (GeoLoc is not null)
            {
                Loc.Lat = GeoLoc.Latitude;
                Loc.Lng = GeoLoc.Longitude;
                var placemarks = await Geocoding.Default.GetPlacemarksAsync(Loc.Lat, Loc.Lng);
                var placemark = placemarks?.FirstOrDefault();
                if (placemark != null)
                {
                    Loc.Address =
                        placemark.Thoroughfare + " " + placemark.SubThoroughfare + ", " +
                        placemark.SubLocality + ", " + placemark.Locality;
                }
                OnGotLocation(new LocationGotEventArgs { MyLocation = GeoLoc });
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("SocketTcp.GetLocation:" + ex.Message);
        }
        finally { lock(GPSLoc) GPSLoc = Newtonsoft.Json.JsonConvert.SerializeObject(Loc); }
        return Loc;
    }
    /// <summary>
    /// Uses the same fix logic as GetLocation, but sets start and end to the same point and fills
    /// in only the start address; it neither raises GotLocation nor updates GPSLoc.
    /// </summary>
    public static async Task<TripStopListViewItem> GetTripLocation()
    {
        TripStopListViewItem Pin = new TripStopListViewItem();
        try
        {
            Location? GeoLoc = await Geolocation.Default.GetLastKnownLocationAsync();
            if (GeoLoc is null)
            {
                GeoLoc = await Geolocation.Default.GetLocationAsync(new GeolocationRequest
                { DesiredAccuracy = GeolocationAccuracy.Best, Timeout = TimeSpan.FromSeconds(5) });
            }
            if (GeoLoc is not null)
            {
                Pin.StartLocation.Lat = GeoLoc.Latitude;
                Pin.StartLocation.Lng = GeoLoc.Longitude;
                Pin.EndLocation.Lat = GeoLoc.Latitude;
                Pin.EndLocation.Lng = GeoLoc.Longitude;
                var placemarks = await Geocoding.Default.GetPlacemarksAsync(Pin.StartLocation.Lat, Pin.StartLocation.Lng);
                var placemark = placemarks?.FirstOrDefault();
                if (placemark != null)
                {
                    Pin.StartLocation.Address =
                        placemark.Thoroughfare + " " + placemark.SubThoroughfare + ", " +
                        placemark.SubLocality + ", " + placemark.Locality;
                }
            }
        }
        catch (Exception ex) 
        {
            Gbl.LogErrorHttp("SocketTcp.GetTripLocation:" + ex.Message);
        }
        return Pin;
    }

    /// <summary>
    /// Asks the maps directions service for a driving route between the two start locations.
    /// Distance and duration are overwritten for each leg, so the last leg's values remain, while
    /// the step points of every leg are appended to Steps. On any error the model is returned as
    /// far as it was filled.
    /// </summary>
    public static async Task<AppDirectionsModel> GetDirections(TripStopListViewItem Src, TripStopListViewItem Dest)
    {
        AppDirectionsModel model = new AppDirectionsModel();
        try
        {
            string mode = "driving";
            string orig = $"{Src.StartLocation.Lat},{Src.StartLocation.Lng}";
            string dest = $"{Dest.StartLocation.Lat},{Dest.StartLocation.Lng}";
            string key = Constants.GoogleMapsApiKey;
            string prms = $"?mode={mode}&origin={orig}&destination={dest}&key={key}";

            dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(
                await HttpHelper.HttpGetRequest(AppConfigModel.UrlMaps, "directions/json", prms));

            model.Origin.Address = Src.StartLocation.Address;
            model.Origin.Lat = Src.StartLocation.Lat;
            model.Origin.Lng = Src.StartLocation.Lng;

            model.Destination.Address = Dest.StartLocation.Address;
            model.Destination.Lat = Dest.StartLocation.Lat;
            model.Destination.Lng = Dest.StartLocation.Lng;

            foreach (var route in json.routes)
            {
                foreach (var leg in route.legs)
                {
                    model.DistanceText = leg.distance.text;
                    model.DistanceValue = leg.distance.value;

                    model.DurationText = leg.duration.text;
                    model.DurationValue = leg.duration.value;

                    foreach (var step in leg.steps)
                    {
                        TripStopListViewItem Pin = new TripStopListViewItem();
                        Pin.StartLocation.Lat = step.start_location.lat;
                        Pin.StartLocation.Lng = step.start_location.lng;

                        Pin.EndLocation.Lat = step.end_location.lat;
                        Pin.EndLocation.Lng = step.end_location.lng;

                        model.Steps.Add(Pin);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("SocketTcp.GetDirections:" + ex.Message);
        }
        return model;
    }

    /// <summary>
    /// Start calls this once per start: it subscribes the handler, then begins foreground updates
    /// at best accuracy.
    /// </summary>
    public static async void OnStartListening()
    {
        try
        {
            GeolocationAccuracy accuracy = GeolocationAccuracy.Best;
            Geolocation.LocationChanged += Geolocation_LocationChanged;
            await Geolocation.StartListeningForegroundAsync(new GeolocationListeningRequest(accuracy));
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.OnStartListening:" + ex.Message); }

    }
    /// <summary>
    /// this event happens at the frequency of the Geolocation.  
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public static void Geolocation_LocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        // Only forwards the new fix to GotLocation subscribers; GPSLoc is not changed here.
        try
        { OnGotLocation(new LocationGotEventArgs { MyLocation = e.Location }); }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.Geolocation_LocationChanged:" + ex.Message); }
    }
    /// <summary>
    /// Stop calls this; it removes the handler before stopping foreground updates.
    /// </summary>
    public static void OnStopListening()
    {
        try
        {
            Geolocation.LocationChanged -= Geolocation_LocationChanged;
            Geolocation.StopListeningForeground();
        }
        catch (Exception ex)
        { Gbl.LogErrorHttp("SocketTcp.OnStopListening:" + ex.Message); }
    }
}
