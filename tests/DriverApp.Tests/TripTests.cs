/*
 * Plays whole trips on the Servicio page, both trips offered by the server and a street fare. The
 * phone's position is moved to trigger arrival, departure and drop-off, and the page's buttons and
 * popups are driven as a driver would. The constructor brings the driver on line, reloads the
 * office fees, puts the phone at the start point and marks the server's status log, so Statuses
 * sees only this test's statuses. Offer and Accept are the shared first steps of a trip. Dispose
 * closes any popup left open and returns the driver to WAITING, so a failed test does not leave a
 * trip behind for the next one.
 */
using System.Reflection;
using CommunityToolkit.Maui.Views;
using LantaNia;
using LantaNia.AppData;
using LantaNia.AppModel;
using LantaNia.AppServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Phone;
using Plugin.LocalNotification;
using Xunit;

namespace DriverApp.Tests;

/// <summary>Trips on the Servicio page: offers, the trip's states, cancelling and the street fare.</summary>
public class TripTests : IDisposable
{
    // The pickup is about 550 m north of the phone, the drop-off 2.2 km.
    const double PickLat = Env.Lat + 0.005, DropLat = Env.Lat + 0.02;
    /// <summary>
    /// The page returned by Env.OnLine; the tests read its stop list and its private countdown
    /// flag.
    /// </summary>
    readonly ServicePage page;
    readonly int mark;

    public TripTests()
    {
        page = Env.OnLine();
        // Other classes set their own fees; the driver's office fees, as going on line loads them.
        Env.OnMain(Gbl.LoadFees);
        // Each test starts with the phone at the shared start point.
        PhoneDevice.SetLocation(Env.Lat, Env.Lng);
        // The status log only grows, so its length marks where this test's statuses begin.
        mark = Env.Server.Statuses.Length;
    }

    [Fact]
    public void OfferAcceptedUpToItsFinish()
    {
        var notified = new List<string>();
        // The list is locked on both sides, because the handler and the wait may run on different
        // threads.
        EventHandler<NotificationEventArgs> seen = (_, e) => { lock (notified) notified.Add(e.Request.Description); };
        LocalNotificationCenter.Current.NotificationReceived += seen;
        long id;
        try
        {
            id = Offer(new[] { "CALLE 80 # 20-10" });
            Env.WaitFor(() => { lock (notified) return notified.Contains("NUEVO SERVICIO"); }, "the new trip notification");
        }
        finally
        {
            LocalNotificationCenter.Current.NotificationReceived -= seen;
        }
        Assert.Equal("ONACCEPT", SocketTcp.Status);
        // The offered 12000 must show up as $12 in the cost label.
        Assert.Contains("$12", Env.Text("lblCost"));
        Assert.StartsWith("RECOGIDA", Env.Text("lblStart"));
        Assert.StartsWith("DESTINO", Env.Text("lblEnd"));
        // The pickup is 0.005° north, about 555 m, so the distance reads 5xx m.
        Assert.Matches(@"^5\d\d m$", Env.Text("lblPickDistance"));
        Assert.Equal("2 min", Env.Text("lblPickTime"));

        PhoneDevice.Tap("btnAccept");
        Env.WaitFor(() => SocketTcp.Status == "ONPICKUP" && Env.Server.TripAcks.Contains($"TripGot {id}"), "the trip taken");
        Assert.Equal(id, Stored(id).id);
        Env.WaitFor(() => Env.Text("lblClientName") != "" && Stops().Count == 4, "the trip on the page");
        // There are four rows: the service header, the pickup, the one stop and the destination.
        Assert.Equal(new[] { "Service #", "Recogida", "Parada", "Destino" }, Stops().Select(s => s.Details));
        Assert.Equal(Gbl.FixAddressShort("CALLE 80 # 20-10"), Stops()[2].StartLocation.Address);
        Assert.Equal(((string)Env.Server.Trips[id]["ClientName"]).Split(' ')[0], Env.Text("lblClientName"));
        // Pickup to drop-off is 0.015° of latitude, about 1.67 km, which shows rounded as 1.7Km.
        Assert.Equal("1.7Km", Env.Text("lblKm"));
        Assert.Contains("12", Env.Text("lblPrice"));
        var map = (Microsoft.Maui.Controls.Maps.Map)PhoneDevice.Control("map");
        Env.WaitFor(() => map.MapElements.Count == 2, "the routes on the map");
        Assert.Contains(map.Pins, p => p.Label == "Recogida");
        Assert.Contains(map.Pins, p => p.Label == "Destino");
        // The first map element is the route from the phone to the pickup.
        var toPickup = ((Polyline)map.MapElements[0]).Geopath;
        Assert.Equal(Env.Lat, toPickup[0].Latitude, 5);
        Assert.Equal(PickLat, toPickup[^1].Latitude, 5);

        // Arriving by GPS: ONFRONT and the cancel countdown, with the left and cancel buttons held.
        PhoneDevice.SetLocation(PickLat - 0.0003, Env.Lng);
        Env.WaitFor(() => SocketTcp.Status == "ONFRONT", "ONFRONT on arrival");
        // The countdown starts near three minutes, so it reads 02:5x right after arrival.
        Env.WaitFor(() => Env.Text("lblCronoMeter").StartsWith("02:5"), "the cancel countdown");
        Assert.False(Env.Enabled("btnLeft"));
        Assert.False(Env.Enabled("btnCancel"));

        // Leaving the pickup by more than 100 m starts the trip and its meter.
        PhoneDevice.SetLocation(PickLat + 0.0015, Env.Lng);
        Env.WaitFor(() => SocketTcp.Status == "ONROUTE" && TaxiMeter.IsRunning, "ONROUTE on leaving");
        Env.WaitFor(() => SocketTcp.Trip.Props.FactKm > 0.15m, "the meter counting from the pickup");
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONSTOP", "ONSTOP");
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONROUTE", "ONROUTE after the stop");

        // Arriving at the drop-off asks to complete; the price follows.
        PhoneDevice.SetLocation(DropLat - 0.0003, Env.Lng);
        Env.WaitPopup("ConfirmPopup");
        Assert.Equal("Desea Completar El Servicio?", Env.Text("lblMessage"));
        PhoneDevice.Tap("btnYes");
        Env.WaitPopup("TextViewPopup");
        Assert.Equal("ONDONE", SocketTcp.Status);
        Assert.StartsWith("Total $", Env.Text("LblMsg"));
        PhoneDevice.Tap("btnOk");
        Env.WaitNoPopup();

        // The right button closes the finished trip; the server must receive it, and the stored
        // copy must be marked synced.
        Env.TapWhenReady("btnRight");
        Env.WaitFor(() => SocketTcp.Status == "WAITING", "WAITING after the finish");
        var finished = Env.Server.FinishedTrips.Last();
        Assert.Equal(id, (long)finished["id"]);
        Assert.True((decimal)finished["FactKm"] > 0.15m);
        Env.WaitFor(() => Stored(id).Sync, "the stored trip synced");
        Assert.Equal("FINISH", Stored(id).Status);
        AssertStatuses(id, "ONPICKUP", "ONFRONT", "ONROUTE", "ONSTOP", "ONROUTE", "ONDONE", "WAITING");
        // While the offer was shown, the driver's ONACCEPT was sent under trip 0.
        Assert.Equal("ONACCEPT", Statuses(0).First());
    }

    [Fact]
    public void OfferRejected()
    {
        // An offer brings the Servicio page up from another page, on the main thread.
        PhoneDevice.Go("MainPage");
        Env.WaitFor(() => ((Shell)PhoneDevice.Window.Page).CurrentPage is MainPage, "the Home page");
        bool? onMain = null;
        // ??= keeps only the thread of the first navigation, the one caused by the offer.
        EventHandler<ShellNavigatedEventArgs> navigated = (_, _) => onMain ??= PhoneDevice.IsMainThread;
        Shell.Current.Navigated += navigated;
        long id;
        try
        {
            id = Offer();
        }
        finally
        {
            Shell.Current.Navigated -= navigated;
        }
        Assert.True(onMain);
        PhoneDevice.Tap("btnReject");
        Env.WaitFor(() => SocketTcp.Status == "REJECTED", "REJECTED");
        Assert.IsType<ServicePage>(PhoneDevice.CurrentPage);
        AssertStatuses(id, "REJECTED");
        // A rejected trip must get no acknowledgement at all.
        Assert.DoesNotContain(Env.Server.TripAcks, a => a.EndsWith(" " + id));

        Env.TapWhenReady("btnRight");
        Env.WaitFor(() => SocketTcp.Status == "WAITING", "WAITING after the rejection");
        // Apart from the trip, only the offer's ONACCEPT and the return to WAITING are sent.
        AssertStatuses(0, "ONACCEPT", "WAITING");
    }

    [Fact]
    public void CancelWithAReasonOfTheStage()
    {
        long id = Accept(Offer());

        // On the way to the pickup the reasons are the FORWARD ones; closing sends nothing.
        Env.TapWhenReady("btnCancel");
        Env.WaitPopup("SelectionItemPopup");
        // Closing the reasons popup must send no status.
        Assert.Equal(Reasons("FORWARD"), Choices());
        PhoneDevice.Tap("btnClose");
        Env.WaitNoPopup();

        // In front of the pickup (the driver says so, some 90 m from it), after the countdown, the
        // CANCEL ones.
        PhoneDevice.SetLocation(PickLat - 0.0008, Env.Lng);
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONFRONT", "ONFRONT from the left button");
        EndCountdown();
        Env.TapWhenReady("btnCancel");
        Env.WaitPopup("SelectionItemPopup");
        Assert.Equal(Reasons("CANCEL"), Choices());
        // Reasons are buttons labelled by their description. The one with Id 2 must reach the
        // server as CancelType "2".
        PhoneDevice.Tap(Gbl.TripCancelTypes.Single(t => t.Id == 2).Description);
        Env.WaitFor(() => Env.Server.Statuses.Skip(mark).Any(s => s.Status == "CANCEL"), "CANCEL at the server");
        var cancel = Env.Server.Statuses.Skip(mark).Single(s => s.Status == "CANCEL");
        Assert.Equal(id, cancel.TripId);
        Assert.Equal("2", cancel.CancelType);
        Assert.Equal("CANCEL", SocketTcp.Status);

        // The dispatcher takes the trip back.
        Env.Server.CancelTrip(id);
        Env.WaitFor(() => SocketTcp.Status == "WAITING", "WAITING after the cancel");
        AssertStatuses(id, "ONPICKUP", "ONFRONT", "CANCEL", "WAITING");
    }

    [Fact]
    public void CancelFromTheServer()
    {
        long id = Accept(Offer());
        Assert.True(Env.Server.CancelTrip(id));
        Env.WaitFor(() => SocketTcp.Status == "WAITING" && Env.Server.TripAcks.Contains($"TripCancel {id}"), "the cancel acknowledged");
        // A cancel from the server marks the stored trip CANCELLED.
        Assert.Equal("CANCELLED", Stored(id).Status);
        AssertStatuses(id, "ONPICKUP", "WAITING");
    }

    [Fact]
    public void StreetFare()
    {
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "BUSY", "BUSY");
        Env.WaitFor(() => Stops().FirstOrDefault()?.StartLocation.Address.StartsWith("TAXIMETRO TARIFA.") == true, "the fare list");
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONROAD" && TaxiMeter.IsRunning, "ONROAD with the meter running");

        // Started again (as a second location event may): one loop runs on, a lap a second.
        int laps = 0;
        // TaxiMeter.Start is called a second time on a running meter. Over the three seconds of
        // counting, 2 to 4 laps allows for timing, while two loops would give about six.
        EventHandler lap = (_, _) => Interlocked.Increment(ref laps);
        Env.OnMain(() => { TaxiMeter.Start(); return Task.CompletedTask; });
        // The pause lets the second start settle before the laps are counted.
        Thread.Sleep(1500);
        TaxiMeter.GotLap += lap;
        Thread.Sleep(3000);
        TaxiMeter.GotLap -= lap;
        Assert.InRange(laps, 2, 4);

        // Drives about 170 m north in five moves, some 80 km/h.
        for (int i = 1; i <= 5; i++)
        {
            // Five moves of 0.0003°, about 33 m each and 1.5 s apart, add up to some 167 m at
            // about 22 m/s.
            Thread.Sleep(1500);
            PhoneDevice.SetLocation(Env.Lat + i * 0.0003, Env.Lng);
        }
        Env.WaitFor(() => TaxiMeter.TotalKm > 0.15 && SocketTcp.Trip.Props.FactKm > 0.15m, "the meter's distance");
        Assert.True(TaxiMeter.TotalSecs >= 5);
        Assert.Matches("^(🚕|🏁)", Env.Text("lblCronoMeter"));

        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONSTOP", "ONSTOP");
        Env.TapWhenReady("btnLeft");
        Env.WaitFor(() => SocketTcp.Status == "ONROAD", "ONROAD after the stop");

        Env.TapWhenReady("btnRight");
        Env.WaitPopup("ConfirmPopup");
        Assert.Equal("Desea Completar El Servicio?", Env.Text("lblMessage"));
        PhoneDevice.Tap("btnYes");
        Env.WaitPopup("TextViewPopup");
        Assert.Equal("ONDONE", SocketTcp.Status);
        string fare = Env.Text("LblMsg");
        Assert.StartsWith("Total $", fare);
        // 167 m rounds to 0.2 km in the fare text.
        Assert.Contains("\n0.2Km.\n", fare);
        PhoneDevice.Tap("btnOk");
        Env.WaitNoPopup();

        int finishedBefore = Env.Server.FinishedTrips.Length;
        Env.TapWhenReady("btnRight");
        Env.WaitFor(() => SocketTcp.Status == "WAITING" && Env.Server.FinishedTrips.Length > finishedBefore, "the fare finished");
        var done = Env.Server.FinishedTrips.Last();
        // A street fare has no office trip, so its id is 0 and its stored copy is read by
        // idInDriver.
        Assert.Equal(0, (long)done["id"]);
        Assert.True((decimal)done["FactKm"] > 0.15m && (decimal)done["PriceTotal"] > 0);
        var stored = Env.OnMain(() => new AppTripData().Read((string)done["idInDriver"]));
        Assert.True(stored.Sync);
        AssertStatuses(0, "BUSY", "ONROAD", "ONSTOP", "ONROAD", "ONDONE", "WAITING");
    }

    /// <summary>Closes what a failed test left open and puts the driver back in WAITING.</summary>
    public void Dispose()
    {
        Env.OnMain(async () =>
        {
            // Each popup sits as the Content of a modal ContentPage. They are closed from the top
            // until the topmost modal page holds no popup.
            while (PhoneDevice.Window.Navigation.ModalStack.LastOrDefault() is ContentPage { Content: Popup popup })
                await popup.CloseAsync(null);
        });
        if (SocketTcp.Status != "WAITING")
        {
            // A trip with an id is cancelled through the server. Without one, as in a street fare,
            // the status is set back to WAITING locally.
            if (SocketTcp.Trip.Props.id > 0)
                Env.Server.CancelTrip(SocketTcp.Trip.Props.id);
            else
                Env.OnMain(() => SocketTcp.SetStatus("WAITING", "0"));
            Env.WaitFor(() => SocketTcp.Status == "WAITING", "WAITING");
        }
        PhoneDevice.SetLocation(Env.Lat, Env.Lng);
    }

    static long Offer(IList<string> stops = null)
    {
        // The server measures the pickup distance from the driver's last [GPS] answer.
        Env.Server.RequestGps(Env.DriverId, "WAITING");
        // The wait requires the answer's latitude to be within 1e-6° of the start point.
        Env.WaitFor(() => Env.Server.LastGps.TryGetValue(Env.DriverId, out var g) && Math.Abs((double)g["Lat"] - Env.Lat) < 1e-6, "the driver's position at the server");
        // 12000 is the offered price, and stops are the intermediate addresses, if any.
        long id = Env.Server.Offer(Env.DriverId, PickLat, Env.Lng, DropLat, Env.Lng, 12000, stops);
        Assert.True(id > 0);
        Env.WaitPopup("ServiceAcceptPopup");
        Assert.Equal("NUEVO SERVICIO #" + id, Env.Text("lblTitle"));
        return id;
    }

    static long Accept(long id)
    {
        PhoneDevice.Tap("btnAccept");
        Env.WaitFor(() => SocketTcp.Status == "ONPICKUP" && SocketTcp.Trip.Props.id == id, "ONPICKUP");
        return id;
    }

    List<TripStopListViewItem> Stops() =>
        Env.OnMain(() => Task.FromResult((page.listTripStops.ItemsSource as IEnumerable<TripStopListViewItem>)?.ToList() ?? new()));

    static AppTripModel Stored(long id) => Env.OnMain(() => new AppTripData().Read(id.ToString()));

    /// <summary>Waits a little for statuses still on their way, then compares.</summary>
    void AssertStatuses(long tripId, params string[] expected)
    {
        // The wait is bounded at 5000; Assert.Equal then checks, and shows both lists if they
        // still differ.
        Env.Server.WaitFor(() => Statuses(tripId).SequenceEqual(expected), 5000);
        Assert.Equal(expected, Statuses(tripId));
    }

    /// <summary>The statuses the server received for this trip (0: none) since the test began, repeats folded.</summary>
    string[] Statuses(long tripId)
    {
        var list = Env.Server.Statuses.Skip(mark).Where(s => s.TripId == tripId).Select(s => s.Status).ToList();
        // Folding example: ONROUTE, ONROUTE, ONSTOP becomes ONROUTE, ONSTOP. A status that returns
        // after a different one is kept.
        return list.Where((s, i) => i == 0 || list[i - 1] != s).ToArray();
    }

    /// <summary>
    /// Descriptions of the cancel reasons of one type, in their stored order, to compare with the
    /// popup's buttons.
    /// </summary>
    static string[] Reasons(string type) => Gbl.TripCancelTypes.Where(t => t.Type == type).Select(t => t.Description).ToArray();

    static string[] Choices() =>
        Env.OnMain(() => Task.FromResult(((Layout)PhoneDevice.Control("stkItems")).Children.OfType<Button>().Select(b => b.Text).ToArray()));

    /// <summary>
    /// The three minutes in front of the pickup pass: the page's countdown ends through its own
    /// running flag, as its meter steps end it.
    /// </summary>
    void EndCountdown()
    {
        Env.WaitFor(() => Env.Text("lblCronoMeter").StartsWith("02:5"), "the cancel countdown");
        // Setting the private swTimer to false through reflection ends the countdown. If that
        // field is renamed, GetField returns null and this line throws.
        typeof(ServicePage).GetField("swTimer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, false);
    }
}
