/*
 * Drives the Servicio page of a driver who is on line, against a scripted office server that logs
 * each socket line and records statuses, GPS answers, acknowledgements and the zone queue. Tests
 * read that log from a mark, the line count taken before an action, so only the lines caused by
 * that action are examined. Lines from the driver carry the prefix [tcp<id] and lines to him
 * [tcp>id]. Each test first calls Env.OnLine. Each test that moves the phone or subscribes to
 * notifications undoes that in a finally block, because SocketTcp, the GPS position and the
 * notification center are shared by all tests.
 */
using System.Collections;
using LantaNia;
using LantaNia.AppData;
using LantaNia.AppModel;
using LantaNia.AppServices;
using Microsoft.Maui.Controls;
using Phone;
using Plugin.LocalNotification;
using Xunit;
using Map = Microsoft.Maui.Controls.Maps.Map;
using Newtonsoft.Json.Linq;

namespace DriverApp.Tests;

/// <summary>The Servicio page on line: the socket, GPS, messages, notifications, zone turns and the map.</summary>
public class OnLineTests
{
    const long Id = Env.DriverId;

    /// <summary>
    /// Returns the server's log lines after index mark. Taking the mark just before an action keeps
    /// older lines out.
    /// </summary>
    static string[] Since(int mark) => Env.Server.Lines.Skip(mark).ToArray();

    /// <summary>
    /// True when, since the mark, the driver sent a line with text right after its [tcp&lt;id]
    /// prefix.
    /// </summary>
    static bool Received(int mark, string text) => Since(mark).Any(l => l.Contains($"[tcp<{Id}] {text}"));

    /// <summary>
    /// Reads the image file of an ImageButton or of a ToolbarItem icon. Any other control type
    /// throws with its type name, and a source that is not a file image fails the cast.
    /// </summary>
    static string Src(string name) => ((FileImageSource)(PhoneDevice.Control(name) switch
    {
        ImageButton b => b.Source,
        ToolbarItem t => t.IconImageSource,
        var c => throw new InvalidOperationException($"{name} is a {c.GetType().Name}"),
    })).File;

    /// <summary>
    /// Casts the named page control to T, so the wrong type fails with a cast error.
    /// </summary>
    static T Get<T>(string name) => (T)PhoneDevice.Control(name);

    /// <summary>Taps a page button once it is enabled, and answers the ConfirmPopup it opens with this question.</summary>
    static void Confirm(string button, string question)
    {
        // The question text is checked before btnYes is tapped, so a wrong popup is never
        // confirmed.
        Env.TapWhenReady(button);
        Env.WaitPopup("ConfirmPopup");
        Assert.Equal(question, Get<Label>("lblMessage").Text);
        PhoneDevice.Tap("btnYes");
    }

    [Fact]
    public void GoesOffLineAndOnLineAgain()
    {
        Env.OnLine();
        // Both server logs only grow, so their current lengths mark where this test's entries
        // begin.
        int mark = Env.Server.Lines.Length, statuses = Env.Server.Statuses.Length;
        var off = DateTime.Now;
        Confirm("btnOnOff", "¿Apagar Aplicación?");
        // Going off line must both drop the connection and report status NONE to the office.
        Env.WaitFor(() => !Env.Server.OnLine.Contains(Id) && Env.Server.Statuses.Skip(statuses).Any(s => s.DriverId == Id && s.Status == "NONE"),
            "the office seeing the driver off line");
        Assert.True(Received(mark, "[LOGOUT]"));
        Env.WaitFor(() => Src("tbiConnStatus") == "hibernate.png" && Src("btnStatus") == "btn_offline.png", "the toolbar icon and status image off line");
        Assert.False(SocketTcp.IsRunning);

        // A trip left unfinished on the phone is taken up again on line.
        long tripId = DateTime.Now.Ticks % 100000000;
        // The server holds this trip as ONROUTE, and the local database gets a row with the same
        // id. Back on line, the app must take the trip up again; it comes back as ONPICKUP, with a
        // TripGot acknowledgement. The id is Ticks modulo 10^8, so repeated runs seldom reuse one.
        Env.Server.Trips[tripId] = new JObject
        {
            ["id"] = tripId, ["Status"] = "ONROUTE", ["DriverId"] = Id, ["ClientName"] = "ANA RUIZ",
            ["GPSBegin"] = "{\"Lat\":10.985,\"Lng\":-74.8}", ["GPSEnd"] = "{\"Lat\":11.0,\"Lng\":-74.8}",
        };
        // Database calls run on the main thread through Env.OnMain.
        Env.OnMain(() => new SQLiteHelper().db.InsertAsync(new AppTripModel { id = tripId, idInDriver = "T" + tripId, Status = "ONROUTE" }));

        // New marks are taken so the login checks only look at what follows going on line.
        mark = Env.Server.Lines.Length;
        statuses = Env.Server.Statuses.Length;
        Confirm("btnOnOff", "¿Encender Aplicación?");
        Env.WaitFor(() => Env.Server.OnLine.Contains(Id) && Env.Server.Statuses.Skip(statuses).Any(s => s.DriverId == Id && s.Status == "WAITING"),
            "the office seeing the driver on line and waiting");
        // The login line carries the stored email and password as JSON.
        Assert.Contains(Since(mark), l => l.Contains($"] [LOGIN]{{\"Email\":\"{Env.Email}\",\"Pw\":\"{Env.Password}\"}}"));
        Env.WaitFor(() => Env.Server.TripAcks.Contains($"TripGot {tripId}") && SocketTcp.Trip.Props.id == tripId && SocketTcp.Status == "ONPICKUP", "the unfinished trip taken up");
        // Cancelling from the server releases the resumed trip, so the driver returns to WAITING.
        Assert.True(Env.Server.CancelTrip(tripId));
        Env.WaitFor(() => SocketTcp.Status == "WAITING", "WAITING after the trip is taken back");
        Env.WaitFor(() => Src("tbiConnStatus") == "encender.png" && Src("btnStatus") == "btn_waiting.png", "the toolbar icon and status image on line");
        Assert.Equal(("btnbussy.png", "btnonturn.png", "button_on.png"), (Src("btnLeft"), Src("btnRight"), Src("btnOnOff")));

        // Back on line within seconds of going off, only the new connection logs in.
        var settled = off.AddSeconds(7) - DateTime.Now;
        // The test waits until seven seconds after going off line, then expects exactly one LOGIN
        // since the mark. A second login in that span fails the test.
        if (settled > TimeSpan.Zero)
            Thread.Sleep(settled);
        Assert.Single(Since(mark), l => l.Contains("] [LOGIN]"));
    }

    [Fact]
    public void AnswersGpsRequestsWithThePhonesPosition()
    {
        Env.OnLine();
        double lat = Env.Lat + 0.0123, lng = Env.Lng - 0.0456;
        try
        {
            PhoneDevice.SetLocation(lat, lng);
            // An earlier GPS answer is removed, so the wait below can only pass on this request's
            // answer.
            Env.Server.LastGps.TryRemove(Id, out _);
            Assert.True(Env.Server.RequestGps(Id, "WAITING"));
            // The answer must carry the exact coordinates the phone was set to.
            Env.WaitFor(() => Env.Server.LastGps.TryGetValue(Id, out var g) && (double)g["Lat"] == lat && (double)g["Lng"] == lng, "the [GPS] answer");
        }
        finally
        {
            PhoneDevice.SetLocation(Env.Lat, Env.Lng);
        }
    }

    [Fact]
    public void AnswersAwakeAndTheToolbarButtonSendsIt()
    {
        Env.OnLine();
        int mark = Env.Server.Lines.Length;
        // The office's [AWAKE] must be answered with an [ACK] that carries the driver's id.
        Assert.True(Env.Server.Awake(Id));
        Env.WaitFor(() => Received(mark, $"[ACK];{Id};"), "the [ACK] of [AWAKE]");

        mark = Env.Server.Lines.Length;
        // The toolbar button sends [AWAKE] itself, and the server answers with [ACK]Central
        // activa.
        PhoneDevice.Tap("tbiConnStatus");
        Env.WaitFor(() => Received(mark, "[AWAKE]") && Since(mark).Any(l => l.Contains($"[tcp>{Id}] [ACK]Central activa")), "[AWAKE] from the toolbar");
    }

    [Fact]
    public void StoresAcknowledgesAndListsAMessage()
    {
        Env.OnLine();
        // A message longer than one read, and a notification in the same write.
        string text = string.Concat(Enumerable.Repeat("Reunión de conductores a las 5 en la oficina del centro. ", 30)).Trim() + Guid.NewGuid().ToString("N")[..6];
        long id = DateTime.Now.Ticks % 100000000;
        string noti = "Vía 40 cerrada " + id;
        NotificationRequest shown = null;
        // The handler only keeps the notification with this test's text, so a notification from
        // another test cannot satisfy the wait.
        EventHandler<NotificationEventArgs> seen = (_, e) => { if (e.Request.Description == noti) shown = e.Request; };
        LocalNotificationCenter.Current.NotificationReceived += seen;
        try
        {
            // The text is 30 copies of a 57-character sentence, about 1700 characters, plus six
            // random characters that make it unique in the database. One write carries
            // [MSG]id|text|time followed by [NOTI]. The app must store and acknowledge the message
            // and also show the notification.
            Assert.True(Env.Server.Send(Id, $"[MSG]{id}|{text}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}[NOTI]{noti}"));
            Env.WaitFor(() => Env.Server.MessagesAcked.Contains(id) && shown != null, "the [MSGACK] and the notification");
        }
        finally
        {
            // The handler is removed in finally so it does not outlive the test.
            LocalNotificationCenter.Current.NotificationReceived -= seen;
        }
        // The stored row must hold the whole text, not part of it.
        var stored = Env.OnMain(() => new SQLiteHelper().db.QueryAsync<AppMessageModel>("SELECT * FROM Messages WHERE id=?", id));
        Assert.Equal(text, Assert.Single(stored).Message);

        PhoneDevice.Go("MsgPage");
        // A null ItemsSource, before the page loads, counts as not yet.
        Env.WaitFor(() => (Get<CollectionView>("lstMessages").ItemsSource as IEnumerable)?.Cast<AppMessageModel>().Any(m => m.Message == text) == true,
            "the message on the Mensajes page");
        Env.Service();
    }

    [Fact]
    public void ANotificationFromTheOfficeIsShownLocally()
    {
        Env.OnLine();
        string text = "Vía 40 cerrada " + Guid.NewGuid().ToString("N")[..6];
        NotificationRequest shown = null;
        EventHandler<NotificationEventArgs> seen = (_, e) => { if (e.Request.Description == text) shown = e.Request; };
        LocalNotificationCenter.Current.NotificationReceived += seen;
        try
        {
            Assert.True(Env.Server.Notify(Id, text));
            Env.WaitFor(() => shown != null, "the local notification");
            Assert.Equal("Lantania", shown.Title);
        }
        finally
        {
            LocalNotificationCenter.Current.NotificationReceived -= seen;
        }
    }

    [Fact]
    public void AsksForAZoneTurnGetsANewOneAndDropsIt()
    {
        Env.OnLine();
        Confirm("btnRight", "Solicitar Turno?");
        Env.WaitFor(() => Get<Grid>("GridTurno").IsVisible && Env.Server.ZoneQueue.Contains(Id), "the zone turn shown");
        // The expected number is the driver's 1-based place in the server's zone queue.
        int turn = Array.IndexOf(Env.Server.ZoneQueue, Id) + 1;
        Assert.Equal(("🏢CENTRO", turn + "🚖"), (Get<Label>("lblTurnoZona").Text, Get<Label>("lblTurnoNum").Text));

        int acks = Env.Server.TurnsAcked.Length;
        // The server gives turn 7. The label must show it, and the app must acknowledge it.
        Assert.True(Env.Server.GiveTurn(Id, 7));
        Env.WaitFor(() => Get<Label>("lblTurnoNum").Text == "7🚖" && Env.Server.TurnsAcked.Length > acks, "the new turn shown and acknowledged");

        Confirm("btnRight", "Dejar Turno?");
        Env.WaitFor(() => !Get<Grid>("GridTurno").IsVisible && !Env.Server.ZoneQueue.Contains(Id), "the zone turn dropped");
        // Dropping the turn resets it to 0 in SocketTcp.
        Assert.Equal(0, SocketTcp.Turn.Turn);
    }

    [Fact]
    public void MapShowsTheDriverOpensTheNativeMapDialsTheOfficeAndTheMicIsNotThereYet()
    {
        var page = Env.OnLine();
        double lat = Env.Lat + 0.002, lng = Env.Lng + 0.003;
        try
        {
            PhoneDevice.SetLocation(lat, lng);
            var map = Get<Map>("map");
            // Pins are read on the main thread. The driver's pin is labelled with his id and must
            // sit exactly on the new point.
            Env.WaitFor(() => Env.OnMain(() => Task.FromResult(map.Pins.Any(p => p.Label == Id.ToString()
                && p.Location.Latitude == lat && p.Location.Longitude == lng))), "the driver's pin at the new point");

            PhoneDevice.Tap("btnMapNav");
            // The navigation button must launch the geo URI of the current point.
            Env.WaitFor(() => PhoneDevice.LastLauncherUri == $"geo:0,0?q={lat},{lng}", "the native map at the point");

            PhoneDevice.Tap("btnCenter");
            // The office button dials the CCPhoneNum from the office fees.
            Assert.Equal((string)Env.Server.Fees["CCPhoneNum"], PhoneDevice.LastDialedNumber);

            // The microphone button has no field of its own: it is the page's one mic_green.png button.
            var mic = Env.OnMain(() => Task.FromResult(((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<ImageButton>()
                .Single(b => (b.Source as FileImageSource)?.File == "mic_green.png")));
            // The microphone is found by its image, and only one such ImageButton may exist, so a
            // second mic_green.png button breaks this lookup. Clicked is raised through IButton on
            // the main thread, as a tap would, and the not-implemented alert is answered.
            Env.OnMain(() => { ((Microsoft.Maui.IButton)mic).Clicked(); return Task.CompletedTask; });
            Env.Answer("Función no implementada aún.", "OK");

            // A sound that cannot be played is reported, and the app goes on.
            string sound = Path.Combine(PhoneDevice.PackageDirectory, "click_typewriter.wav");
            // Moving the sound file away makes playback fail. It is moved back in finally so that
            // other tests keep the sound.
            File.Move(sound, sound + ".away");
            try
            {
                string printed = Env.Printed(() =>
                {
                    Env.OnMain(() => { ((Microsoft.Maui.IButton)mic).Clicked(); return Task.CompletedTask; });
                    Env.Answer("Función no implementada aún.", "OK");
                }, "ServicePage.PlaySound");
                // The failed playback must be printed as a report, with no crash marker.
                Assert.DoesNotContain("[crash]", printed);
            }
            finally
            {
                File.Move(sound + ".away", sound);
            }
        }
        finally
        {
            PhoneDevice.SetLocation(Env.Lat, Env.Lng);
        }
    }

    [Fact]
    public void ADriverNotLoggedInIsAskedToLogInAndTheToolbarStartsTheSocketOnceHeIs()
    {
        Env.OnLine();
        Confirm("btnOnOff", "¿Apagar Aplicación?");
        // IsChanging must also be false, so the next toggle starts from a settled off state.
        Env.WaitFor(() => !Env.Server.OnLine.Contains(Id) && SocketTcp.Status == "NONE" && !SocketTcp.IsChanging, "the driver off line");
        // The driver row is kept so it can be restored after the Users table is emptied.
        var driver = Env.OnMain(() => Gbl.User_.Read());
        Env.OnMain(() => new SQLiteHelper().db.ExecuteAsync("DELETE FROM Users;"));
        try
        {
            Confirm("btnOnOff", "¿Encender Aplicación?");
            // Answering No to the login question must leave the driver off line and enable the
            // on/off button again.
            Assert.Equal("User not yet logged in., Desea hacer login?", Env.Answer("LOG IN?", "No"));
            Assert.DoesNotContain(Id, Env.Server.OnLine);
            Env.WaitFor(() => Env.Enabled("btnOnOff"), "the on/off button enabled again");
        }
        finally
        {
            // Both the stored row and Gbl.User are restored, so later tests work as the same
            // driver.
            Env.OnMain(() => Gbl.User_.Save(driver));
            Gbl.User = driver;
        }

        // With no socket, the toolbar button starts it.
        PhoneDevice.Tap("tbiConnStatus");
        // With no socket running, the toolbar tap must bring the driver on line and WAITING.
        Env.WaitFor(() => Env.Server.OnLine.Contains(Id) && SocketTcp.Status == "WAITING" && Get<VisualElement>("btnOnOff").IsEnabled, "the driver on line from the toolbar");
    }
}
