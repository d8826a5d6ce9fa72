/*
 * Fills the ServicePage stops list from the current trip in SocketTcp.Trip, or with a street-taxi
 * fare card, and adds helpers to show a toast and play a packaged sound. Each method does its data
 * work on the calling thread and queues view changes through MainThread.BeginInvokeOnMainThread,
 * returning without waiting for that queued work. StopsListView.TripStops is cleared and refilled
 * before the queued callback binds it to listTripStops, so the list view receives the collection
 * just built. Errors are logged through Gbl.LogErrorHttp or discarded rather than passed to the
 * caller.
 */
using LantaNia.AppModel;
using LantaNia.AppLibs;
using LantaNia.AppViews;
using Plugin.Maui.Audio;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using SocketTcp = LantaNia.AppServices.SocketTcp;

namespace LantaNia;

public partial class ServicePage : ContentPage
{
    /// <summary>
    /// Only the exact value "APP" selects the booked-trip layout; any other value, null included,
    /// takes the street-service branch built from Gbl.FeeParams.
    /// </summary>
    private async Task ShowStopsListView(string ServiceType)
    {
        try
        {
            if (ServiceType == "APP")
            {
                // GPSBegin and GPSEnd are JSON strings turned into AppLatLonModel; the summary and
                // pickup rows take locA's coordinates and the destination row takes locB's.
                AppLatLonModel locA = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSBegin, typeof(AppLatLonModel));
                var locB = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSEnd, typeof(AppLatLonModel));

                StopsListView.TripStops.Clear();

                // Everything appended to details becomes the Address of the first row, so one row
                // shows trip id, client, notes and the full price breakdown.
                string details = $"🔢 {SocketTcp.Trip.Props.id}{Environment.NewLine}";
                details += $"‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾" + Environment.NewLine;
                details += $"👥 {SocketTcp.Trip.Props.ClientName}.{Environment.NewLine}📋 {SocketTcp.Trip.Props.Notes}.{Environment.NewLine}";
                details += $"_________________________" + Environment.NewLine;
                details += $"|DETALLE DEL SERVICIO|" + Environment.NewLine;

                details += $"‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾" + Environment.NewLine;

                details += $"🚖 {SocketTcp.Trip.Props.GuestPriceClientNet.ToString(Gbl.FmtPrice)} (SERVICIO)." + Environment.NewLine;
                // The night or holiday surcharge line appears only for a positive amount; zero
                // leaves it out.
                if (SocketTcp.Trip.Props.PriceSurcharge > 0)
                {
                    details += $"🌟 {SocketTcp.Trip.Props.PriceSurcharge.ToString(Gbl.FmtPrice)} (RECARGO NOCT/FER.)." + Environment.NewLine;
                }
                // One line per extra fee, in the collection's order, placed between the service
                // price and the total.
                foreach (AppTripPriceOtherModel subItem in SocketTcp.Trip.Props.FeeOthers_)
                {
                    details += $"🛄 {subItem.FeePrice.ToString(Gbl.FmtPrice)} ({subItem.FeeName}).{Environment.NewLine}";
                }
                details += $"💲 {SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice)} (TOTAL A PAGAR)." + Environment.NewLine;
                details += $"_________________________" + Environment.NewLine;

                // The summary row goes first and reuses the pickup coordinates.
                var item = new TripStopListViewItem();
                item.StartLocation.Address = details;
                item.StartLocation.Lat = locA.Lat;
                item.StartLocation.Lng = locA.Lng;
                item.Details = "Service #";
                item.IconUrl = "details_popup.png";
                StopsListView.TripStops.Add(item);

                var pickupItem = new TripStopListViewItem();
                pickupItem.StartLocation.Address = Gbl.FixAddressShort(SocketTcp.Trip.Props.AddressToPickup);
                pickupItem.StartLocation.Lat = locA.Lat;
                pickupItem.StartLocation.Lng = locA.Lng;
                pickupItem.Details = "Recogida";
                pickupItem.IconUrl = "home.png";
                StopsListView.TripStops.Add(pickupItem);

                // Rows end up ordered summary, pickup, stops, destination; stop rows are added
                // only when MultiStop is set, and they get no coordinates here.
                if (SocketTcp.Trip.Props.MultiStop)
                {
                    foreach (AppTripStopModel tripStop in SocketTcp.Trip.Props.Stops_)
                    {
                        var stopItem = new TripStopListViewItem();
                        stopItem.StartLocation.Address = Gbl.FixAddressShort(tripStop.Address);
                        stopItem.Details = "Parada";
                        stopItem.IconUrl = "stop.png";
                        StopsListView.TripStops.Add(stopItem);
                    }
                }

                // The destination row is always added last, after any stops.
                var dropOffItem = new TripStopListViewItem();
                dropOffItem.StartLocation.Address = Gbl.FixAddressShort(SocketTcp.Trip.Props.AddressToDropOff);
                dropOffItem.StartLocation.Lat = locB.Lat;
                dropOffItem.StartLocation.Lng = locB.Lng;
                dropOffItem.Details = "Destino";
                dropOffItem.IconUrl = "point_end.png";
                StopsListView.TripStops.Add(dropOffItem);


                // The method returns as soon as this is queued, so the header labels and photo may
                // update after ShowStopsListView has finished.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        listTripStops.BindingContext = StopsListView;
                        listTripStops.ItemsSource = StopsListView.TripStops;

                        //MOSTRAR DATOS DEL SERVICO EN LA CABEZERA
                        lblClientName.Text = SocketTcp.Trip.Props.ClientName.Split(" ")[0];
                        // The distance is formatted with Gbl.FmtKmMin and the unit text in MileKm
                        // is appended right after it, with no space in between.
                        lblKm.Text = SocketTcp.Trip.GuestDistance.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm;
                        lblPrice.Text = "$" + SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice);

                        //IMAGEN DEL CLIENTE DESDE LA WEB
                        var mUrlPhotoSource = $"{AppConfigModel.UrlPhotosPassengers}{SocketTcp.Trip.Props.ClientId}.jpg";
                        // The photo URL is the configured base plus the client id plus ".jpg", so
                        // client 57 gives base + "57.jpg"; with caching off, the image is fetched
                        // again each time.
                        var imageSourceHttp = new UriImageSource
                        {
                            Uri = new Uri(mUrlPhotoSource),
                            CachingEnabled = false
                        };
                        ImgUserFace.Source = imageSourceHttp;

                        // An already finished task, awaited only so the lambda has an await.
                        await Task.Run(() => { return true; });
                    }
                    catch (Exception ex)
                    { Gbl.LogErrorHttp("ServicePage.ShowStopsListView:" + ex.Message); }
                    return;
                });
            }
            else
            {
                string details = $"TAXIMETRO TARIFA." + Environment.NewLine;
                details += $"¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯¯" + Environment.NewLine;
                details += $"$ Km. {Gbl.FeeParams.FeeStServPriceKm.ToString(Gbl.FmtPrice)}" + Environment.NewLine;
                details += $"$ Min. {Gbl.FeeParams.FeeStServPriceMin.ToString(Gbl.FmtPrice)}" + Environment.NewLine;
                details += $"$ AMB FQ. {Gbl.FeeParams.FeeServiceFQ}{Environment.NewLine}";
                details += $"$ Recargo Noct. {Gbl.FeeParams.FeePriceSurcharge.ToString(Gbl.FmtPrice)}" + Environment.NewLine;
                // Remove(5, 3) drops the three characters after index 5, turning "22:00:00" into
                // "22:00"; a shorter string throws, and the outer catch logs it.
                details += $"🕗{Gbl.FeeParams.FeeSurchargeBegin.Remove(5, 3)} 🕔{Gbl.FeeParams.FeeSurchargeEnd.Remove(5, 3)}{Environment.NewLine}";

                StopsListView.TripStops.Clear();

                var item = new TripStopListViewItem();
                item.StartLocation.Address = details;
                // The fare card row carries zero coordinates, since it describes fees rather than
                // a place.
                item.StartLocation.Lat = 0;
                item.StartLocation.Lng = 0;
                item.Details = $"Servicio de calle...";
                item.IconUrl = "details_popup.png";
                StopsListView.TripStops.Add(item);

                // Binding errors in this branch are swallowed without logging, unlike in the APP
                // branch.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        listTripStops.BindingContext = StopsListView;
                        listTripStops.ItemsSource = StopsListView.TripStops;
                    }
                    catch (Exception)
                    { }

                    return;
                });
            }

            await Task.Run(() => { return true; });
        }
        catch (Exception ex)
        {
            // Errors in either branch's synchronous part, such as JSON conversion or string
            // building, end here and are logged.
            Gbl.LogErrorHttp($"ServicePage.NotifyZoneTurn:{ex.Message}");
        }
    }

    /// <summary>
    /// Being async void, callers cannot await this; the toast is only queued for the main thread,
    /// with text size 18.
    /// </summary>
    private static async void ToastShow(string message)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var cancellationTokenSource = new CancellationTokenSource();
                    var toast = CommunityToolkit.Maui.Alerts.Toast.Make(message, textSize: 18);
                    toast.Show(cancellationTokenSource.Token);
                }
                catch (Exception)
                { }

                return;
            });

            await Task.Run(() => { return true; });
        }
        catch (Exception)
        { }
    }

    /// <summary>
    /// Returns once playback is queued, so awaiting PlaySound does not wait for the sound to start
    /// or end.
    /// </summary>
    private static async Task PlaySound(string pSoundFile)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // An error here is caught inside the queued work, where it happens.
                try
                {
                    var audioManager = AudioManager.Current;
                    // pSoundFile is a name inside the app package, opened with
                    // FileSystem.OpenAppPackageFileAsync.
                    using var audioStream = await FileSystem.OpenAppPackageFileAsync(pSoundFile);
                    // The player and its stream are disposed only after PlaybackEnded completes
                    // the task, so they stay alive for the whole sound.
                    using var player = audioManager.CreatePlayer(audioStream);
                    var tcs = new TaskCompletionSource<bool>();
                    // PlaybackEnded completes tcs, which lets the await below finish and the using
                    // scope close.
                    player.PlaybackEnded += (sender, e) => tcs.SetResult(true);
                    player.Play();
                    await tcs.Task;
                }
                catch (Exception ex)
                { Gbl.LogErrorHttp("ServicePage.PlaySound:" + ex.Message); }

                return;
            });

            await Task.Run(() => { return true; });
        }
        catch (Exception)
        { }
    }
}
