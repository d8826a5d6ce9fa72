// Another app's screen that shares the ServicePage name: kept as it is, left out of the build (see DriverApp.csproj).
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using LantaNia.Controllers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls.PlatformConfiguration;
using static Android.Icu.Text.ListFormatter;
using LantaNia.AudioManage;
using LantaNia;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Skia;
using Microsoft.Maui;
using LantaNia.SqliteData;
using LantaNia.AppViews;
using LantaNia.Views.Parts;
using NorletroApp.Views;
using Microsoft.Maui.Maps;
using LantaNia.Models;

namespace LantaNia;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ServicePage : ContentPage
{
    List<LbTripStop> tripStops = new List<LbTripStop>();
    private Stopwatch Timer = new Stopwatch();
    private IDispatcherTimer Ticker = Application.Current.Dispatcher.CreateTimer();
    private IDispatcherTimer ListTimer = Application.Current.Dispatcher.CreateTimer();
    String TripStatus = "";
    /// <summary>
    /// Number of stops RefreshTripStopList loaded for the trip; it is compared with the size of the
    /// displayed list to decide whether the cancel button ends up hidden.
    /// </summary>
    int PassCount = 0;
    /// <summary>
    /// Taken from App.Player in the constructor. BuscarNuevoViaje stops it when a search returns no
    /// trip, or a trip with a non-zero Id.
    /// </summary>
    BackgroundAudioController player;
    /// <summary>
    /// Starts true. Case 5 of ClickButtonGrid resets the user pin only while this is false.
    /// </summary>
    bool flagMapUser = true;
    private AppInfo ObjAppInfo = new AppInfo();
    /// <summary>
    /// Owns the driver and client pins, the route line and the trip points on the map. The
    /// constructor wires its image-click events to the detail popups.
    /// </summary>
    MarkerBTN markerBTN = new MarkerBTN();
    /// <summary>
    /// The active trip's stops in stop order. It is null until RefreshTripStopList first loads
    /// them, and BottomMap hands it to _pointer.
    /// </summary>
    private List<LbTripStop> LsActiveTrip = null;
    /// <summary>
    /// Trip given to the constructor. Its Id selects which stops RefreshTripStopList loads, and its
    /// GroupTripCommunication decides whether the group view is shown. All other trip state is read
    /// from ConfigWebSocket.DtTrips.
    /// </summary>
    private Trip activeTripDisplay = null;
    /// <summary>
    /// Created on the first BottomMap call with the map, the stop list and the trip, then reused on
    /// every later call.
    /// </summary>
    private Pointer _pointer = null;

    /// <summary>
    /// Registered as a page resource under the key drawable at the end of the class. The stop texts
    /// it shares live in the static GraphicsDrawable.SignalDirection and SignalMessage.
    /// </summary>
    private GraphicsDrawable drawable;

    /// <summary>
    /// Keeps the trip, prepares the pins and the call audio, and then starts DibujarRuta without
    /// awaiting it, so the constructor returns once the directions request begins to wait.
    /// </summary>
    public ServicePage(Models.Trip _trip)
    {
        InitializeComponent();
        activeTripDisplay = _trip;

        player = App.Player;

        // The turn grid and the cancel button start hidden. StartDisplay, RefreshTripStopList and
        // grid_funcition decide later whether the cancel button comes back.
        GridTurno.IsVisible = false;
        btnCancel.IsVisible = false;
        ConfigWebSocket.DtHourLastPosition = DateTime.Now;
       
        markerBTN.BtnDriverImageClicked += DetailDriver;
        markerBTN.BtnClientImageClicked += DetailUser;
        markerBTN.BtnTripStopImageClicked += DetailTripStop;

        // After this only the driver pin and the client pin are on the map; DibujarRuta adds the
        // route and the trip points.
        map.Pins.Clear();
        map.Pins.Add(markerBTN.PinVW);
        map.Pins.Add(markerBTN.PinUser);

        // Audio plays only when InfoCall holds at least one entry; a null or empty list leaves the
        // page silent.
        WaitCall waitCall = new WaitCall();
        if (ConfigWebSocket.InfoCall != null && ConfigWebSocket.InfoCall.Count > 0)
        {
            waitCall.ConfigAudio();
            waitCall.ExecuteAudio();
        }

        // Dibujar las rutas de navegaci贸n en el mapa 
        DibujarRuta();
    }

    private async void DibujarRuta()
    {
        ConfigMap configMap = new ConfigMap();
        Location directionOrigen;
        // The last GPS fix is preferred, and without one the trip origin is used as the driver's
        // position. A latitude of 0 counts as unknown: no route is requested unless both this
        // position and the trip origin have one, but the map is still centred at the end.
        if (ConfigWebSocket.DtLastLocation != null)
            directionOrigen = new Location(ConfigWebSocket.DtLastLocation.Latitude, ConfigWebSocket.DtLastLocation.Longitude);
        else
            directionOrigen = new Location(ConfigWebSocket.DtTrips.OrigenLat, ConfigWebSocket.DtTrips.OrigenLon);

        //Dibujar la ruta si ya se tiene la localizaci贸n del conducor y del origen del Trip
        if (directionOrigen.Latitude != 0 && ConfigWebSocket.DtTrips.OrigenLat != 0)
        {
            Location OrigenPosition = null;
            Location DestinoPosition = null;

            // Before the passenger is dropped, the leg runs from the trip origin to the first
            // stop, or to the destination when FirstStopLat is 0.
            if (ConfigWebSocket.DtTrips.StatusTrip == "ACEPTADO" || ConfigWebSocket.DtTrips.StatusTrip == "ON BOARD" || ConfigWebSocket.DtTrips.StatusTrip == "ARRIVED")
            {
                OrigenPosition = new Location(ConfigWebSocket.DtTrips.OrigenLat, ConfigWebSocket.DtTrips.OrigenLon);
                DestinoPosition = ConfigWebSocket.DtTrips.FirstStopLat != 0 ? new Location(ConfigWebSocket.DtTrips.FirstStopLat, ConfigWebSocket.DtTrips.FirstStopLon) : new Location(ConfigWebSocket.DtTrips.DestinoLat, ConfigWebSocket.DtTrips.DestinoLon);
            }
            else if (ConfigWebSocket.DtTrips.StatusTrip == "STOP1")
            {
                // At STOP1 the leg runs from the first stop to the destination. With FirstStopLat
                // 0 the start becomes the destination and the end stays null.
                OrigenPosition = ConfigWebSocket.DtTrips.FirstStopLat != 0 ? new Location(ConfigWebSocket.DtTrips.FirstStopLat, ConfigWebSocket.DtTrips.FirstStopLon) : new Location(ConfigWebSocket.DtTrips.DestinoLat, ConfigWebSocket.DtTrips.DestinoLon);
                DestinoPosition = ConfigWebSocket.DtTrips.FirstStopLat != 0 ? new Location(ConfigWebSocket.DtTrips.DestinoLat, ConfigWebSocket.DtTrips.DestinoLon) : null;
            }
            else if (ConfigWebSocket.DtTrips.StatusTrip == "STOP2")
            {
                // At STOP2 the leg runs from the second stop to the destination. Any status not
                // named in these branches leaves both ends null.
                OrigenPosition = new Location(ConfigWebSocket.DtTrips.SecondStopLat, ConfigWebSocket.DtTrips.SecondStopLon);
                DestinoPosition = new Location(ConfigWebSocket.DtTrips.DestinoLat, ConfigWebSocket.DtTrips.DestinoLon);
            }

            try
            {
                // The old route is removed before the request, so a failed request leaves the map
                // with no route at all.
                markerBTN.DeleteRoute(map);
                // A failure here lands in the outer catch, which still places the driver pin and
                // tells the driver the route could not be drawn.
                var directions = await Map.GetDirectionsAsync(OrigenPosition, DestinoPosition);

                try
                {
                    // Drawing errors are caught separately and only written to the console, so a
                    // route that was fetched but not drawn shows the driver no message.
                    await markerBTN.DrawRouteMap(directions, map, "esmeralda1");
                    directionOrigen.Direction = 10;

                    //Dibujar marcadores de conductor y trip
                    if (ConfigWebSocket.DtLastLocation.Direction != 10)
                        await markerBTN.SetPositionUser(map, location: directionOrigen, "PinDriver");
                    await markerBTN.DrawTripPoints(map);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error al dibujar la ruta en el mapa: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                await markerBTN.SetPositionUser(map, location: directionOrigen, "PinDriver");
                MessageBox("Ruta", "No se logro pintar la ruta");
                Console.WriteLine($"Error al obtener la ruta: {ex.Message}");
            }

        }

        // Runs whatever happened above: the map is centred on the driver position with a half-mile
        // radius.
        map.MoveToRegion(MapSpan.FromCenterAndRadius(directionOrigen, Distance.FromMiles(0.5)));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        NavigationPage.SetBackButtonTitle(this, "");

        // StartDisplay runs on every appearance, so the trip layout is rebuilt each time the page
        // comes back to the front.
        StartDisplay();

        // Pin image name for later GPS updates, fixed when the page appears: in_trip while the
        // trip is PENDIENTE, wait_client otherwise.
        string name = "wait_client";
        if (ConfigWebSocket.DtTrips.StatusTrip == "PENDIENTE")
            name = "in_trip";

        // Each GpsPosition message from WebSocketFC moves the user marker using the name chosen
        // above. A status change after this point does not change the name until the page appears
        // again.
        MessagingCenter.Subscribe<WebSocketFC, LocationForMap>(this, "GpsPosition", (sender, arg) =>
        {
            markerBTN.SetPositionUser(map, arg, name, 0);
        });
    }

    public async void OnMapClicked(object sender, MapClickedEventArgs e)
    {
        map.SelectedPin = null;
        if (GridTurno.IsVisible == true && _turnoClosed == false)
        {
            string resp = await DisplayActionSheet("Turnos en Zonas", "Cancelar", "OK", "Turno 1", "Turno 2", "Turno 3");
            // OK is the sheet's destruction button. Cancelar, any of the turn entries, or
            // dismissing the sheet all leave the grid visible.
            if (resp == "OK")
            {
                GridTurno.IsVisible = false;
            }
        }
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        

    }

    /// <summary>
    /// Refreshes the driver's profile and then asks for a new trip. UserBusy is set before the
    /// profile request, and it stays true when the profile comes back null, because nothing after
    /// that point runs.
    /// </summary>
    public async void BuscarNuevoViaje()
    {

        string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        var dtDriver = ConfigWebSocket.DtDrivers;

        ConfigWebSocket.DtDrivers.UserBusy = true;
        Location directionOrigen = new Location(dtDriver.LastLat, dtDriver.LastLon);
        var driverProfile = await ConfigWebSocket.ConnectorWs.GetProfileClient(dtDriver, directionOrigen.Latitude, directionOrigen.Longitude);

        if (driverProfile != null)
        {
            // The returned profile replaces DtDrivers. Its position and heading are then
            // overwritten from the last GPS location instead of being kept from the server.
            ConfigWebSocket.DtDrivers = driverProfile;
            ConfigWebSocket.DtDrivers.UserBusy = true;
            ConfigWebSocket.DtDrivers.LastLat = driverProfile.LastLat;
            ConfigWebSocket.DtDrivers.LastLon = driverProfile.LastLon;
            ConfigWebSocket.DtDrivers.St = driverProfile.St;
            ConfigWebSocket.DtDrivers.DriverLat = ConfigWebSocket.DtLastLocation.Latitude;
            ConfigWebSocket.DtDrivers.DriverLon = ConfigWebSocket.DtLastLocation.Longitude;
            ConfigWebSocket.DtDrivers.Direction = Convert.ToInt32(ConfigWebSocket.DtLastLocation.Direction);

            // A null result means there is no trip. A trip with Id 0 still updates the driver
            // state and the cache, but raises no notification.
            var newTrip = await ConfigWebSocket.ConnectorWs.DriverSearchTrip();

            Console.WriteLine($"***OJO Nuevo viaje condcuctor {ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName} --  Tipo servicio {newTrip?.TypeService}");

            if (newTrip != null)
            {
                // After a search the driver is free again, unless the profile status St is D.
                ConfigWebSocket.DtDrivers.UserBusy = false;

                if (driverProfile.St == "D")
                    ConfigWebSocket.DtDrivers.UserBusy = true;

                // The database write is queued on ActionQueue instead of being awaited, so the
                // method carries on before the row is updated.
                ActionQueue.Enqueue(async () =>
                {
                    await ConfigWebSocket.ConnectorWs.DbSql.UpdateObject(ConfigWebSocket.DtDrivers);
                });

                string message = $"Nuevo viaje condcuctor **{ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName}";

                ConfigWebSocket.ConnectorWs.DbSql.CreateConsoleMessage(ConfigWebSocket.DtDrivers.IdDriver, message);

                Console.WriteLine($"*** Nuevo viaje condcuctor {ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName} --  Tipo servicio {newTrip.TypeService}");
                AppConfig appConfig = new AppConfig();
                appConfig.SaveCache();

                // Stored for showPersonalData, which falls back to this trip's Message for trips
                // that are not reservations.
                ConfigWebSocket.newTrip = newTrip;

                // Si han sido asignados Se envia notificaci贸n local
                if (newTrip.Id != 0)
                {
                    // Detener el aud豌io si est谩 reproduci茅ndose
                    if (player.IsPlaying)
                        player.Stop();

                    ConfigWebSocket.ConnectorWs.StatusColor = Colors.YellowGreen;

                    // nameP is the last comma-separated part, trimmed. The body adds the first
                    // word of nameP and then the first word of the whole name: "Diaz, Ana Sol"
                    // gives "Cliente Ana Diaz,", and "Ana Sol" gives "Cliente Ana Ana".
                    string nameP = newTrip.PassengerName.Split(",")[^1].Trim();
                    var bodyMessage = "Cliente " + nameP.Split(" ")[0] + " " + newTrip.PassengerName.Split(" ")[0];

                    //Notificar las ofertas de viaje y se abre la nueva ventana o se Actualiza segun metodo final.
                    GlobalNotifications globalMessage = new GlobalNotifications();
                    await globalMessage.NotificationTrip(bodyMessage);
                   
                    DisplayTrip();
                }

            }
            else
            {
                // Detener el aud豌io si est谩 reproduci茅ndose
                if (player.IsPlaying)
                    player.Stop();
                // With no trip, the stored offer is dropped and the client name and face are
                // hidden, so nothing from an earlier offer stays on screen.
                ConfigWebSocket.newTrip = null;
                lblClientName.IsVisible = false;
                ImgUserFace.IsVisible = false;

                ConfigWebSocket.ConnectorWs.StatusColor = Color.FromArgb("#00B23D");

            }
        }
    }

    /// <summary>
    /// Sets up the screen for the active trip in ConfigWebSocket.DtTrips. With Id 0 it changes
    /// nothing, and the constructor's layout stays.
    /// </summary>
    void StartDisplay()
    {
        if (ConfigWebSocket.DtTrips.Id != 0)
        {
            // Abrir Apps externas para realizar ruta, Waze, Google, Earth 
            btnCancel.IsVisible = true;
            btnMapNav.IsVisible = true;
            // The trip data grid is shown only for IdUserType 1; for other types it keeps whatever
            // visibility it had.
            if (ConfigWebSocket.DtTrips.IdUserType == 1)
            {
                gridTripData.IsVisible = true;
            }
            
            App.Player.PlayAudio("ready_to_dispatch");
            string message = $"Key {ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName} -- Aceptando viaje";
            ConfigWebSocket.ConnectorWs.DbSql.CreateConsoleMessage(ConfigWebSocket.DtDrivers.IdDriver, message);

            // Veiifica si el cliente esta a buscando un cod para el successTrip
            if (ConfigWebSocket.DtTrips.HaveSuccessTrip == 1)
                checkPinSuccess();
            else
            {
                // When there is no success code, only Propietario drivers start the success table
                // here.
                if (ConfigWebSocket.DtDrivers.DriverOwnerType == "Propietario")
                    VerifyToSuccess();

            }
            // Types above 10 lose the status button. checkPinSuccess and VerifyToSuccess above are
            // async void and not awaited, so this check and the layout switch run while they are
            // still waiting on the network.
            if (ConfigWebSocket.DtTrips.TypeService > 10)
            {
                btnStatus.IsVisible = false;
            }

            // The status picks the layout: ACEPTADO gives 1, ON BOARD 2, ARRIVED 3, STOP1 4 and
            // STOP2 5. The stop list is reloaded only for the two stop states, and any other
            // status keeps the current layout.
            switch (ConfigWebSocket.DtTrips.StatusTrip)
            {
                case "ACEPTADO":
                    FormacionGridStack(1);
                    break;
                case "ON BOARD":
                    FormacionGridStack(2);
                    break;
                case "ARRIVED":
                    FormacionGridStack(3);
                    break;
                case "STOP1":
                    FormacionGridStack(4);
                    RefreshTripStopList();
                    break;
                case "STOP2":
                    FormacionGridStack(5);
                    RefreshTripStopList();
                    break;
                default:
                    break;
            }
        }

    }

    /// <summary>
    /// Builds layout type 1 to 5: the reservation banner, the buttons through grid_funcition, the
    /// client name, and then the pin image through changeColorUser. Convert.ToInt32 rounds the
    /// double to the nearest whole number; the callers shown pass whole numbers.
    /// </summary>
    public void FormacionGridStack(double type)
    {
        scheduledTripNow.IsVisible = false;

        // A reservation never shows the status button. Its scheduled banner appears once spDate0
        // is now or past; for example, spDate0 three minutes ago gives -3 minutes, and the banner
        // shows.
        if (ConfigWebSocket.DtTrips.IsReservation == 1)
        {
            if ((ConfigWebSocket.DtTrips.spDate0 - DateTime.Now).TotalMinutes <= 0)
                scheduledTripNow.IsVisible = true;
            btnStatus.IsVisible = false;
        }

        // Funcion para capturar todos los botones padre del Stack info Trip
        // return Grid
        grid_funcition(Convert.ToInt32(type));

        // Nombre Cliente
        lblClientName.Text = ConfigWebSocket.DtPassenger.PasBroker;
        // changeColorUser can call back into this method with the next type, so a single call may
        // build two or three layouts in a row.
        changeColorUser(Convert.ToInt32(type));
    }

    /// <summary>
    /// Places the client pin image for the layout type, looked up in LsStatusTrip by IdType. Errors
    /// before the dispatch, such as a missing entry (lbType null) or a non-numeric IdImage, end in
    /// a message box with the stack trace.
    /// </summary>
    public async void changeColorUser(int type)
    {

        try
        {
            var lbType = ConfigWebSocket.LsStatusTrip.Where(x => x.IdType == type).FirstOrDefault();
            int idImage = Int32.Parse(lbType.IdImage);
            // With MinutesToLeave1 not 0, types 2 and 3 first build the next layout; for example,
            // 2 builds 3, whose own call builds 4. lbType and idImage were read before that, so
            // this call still places the image for the type it was given.
            if (type == 2 || type == 3)
                if (ConfigWebSocket.DtTrips.MinutesToLeave1 != 0)
                    FormacionGridStack(++type);

            Console.WriteLine("image 240-4-29-" + lbType.TypeName);

            // The pool thread only dispatches straight back, so the pin update itself runs on the
            // UI dispatcher, outside this method's catch.
            await Task.Run(() =>
            {

                // An IdImage of 0 or less leaves the pin as it is.
                if (idImage > 0)
                {
                    App.Current.Dispatcher.Dispatch(() =>
                    {
                        String img = "";
                        // DtListImages is indexed by the image id itself. The text ..\.. is
                        // removed from each image string used here.
                        String urlCensored = ConfigWebSocket.DtListImages[idImage].ImagenBase64.Replace("..\\..", "");

                        // The last assignment wins. IdUserType 4 takes the trip logo; otherwise
                        // IdUserType 2 or image id 3 take the listed image; every other case takes
                        // the passenger's image.
                        if (idImage == 3)
                            img = ConfigWebSocket.DtVehicles.ImgMarkerBase64.Replace("..\\..", "");
                        else
                            img = ConfigWebSocket.DtPassenger.ImagenBase64.Replace("..\\..", "");

                        if (ConfigWebSocket.DtTrips.IdUserType == 2 || idImage == 3)
                            img = urlCensored;

                        if (ConfigWebSocket.DtTrips.IdUserType == 4)
                            img = ConfigWebSocket.DtTrips.LogoBase64;

                        markerBTN.AddUser(map, img);
                        // ChageColorLine gets the trip origin and destination, not the stop
                        // points.
                        markerBTN.ChageColorLine(map, ConfigWebSocket.DtTrips.OrigenLat, ConfigWebSocket.DtTrips.OrigenLon, ConfigWebSocket.DtTrips.DestinoLat, ConfigWebSocket.DtTrips.DestinoLon);
                    });
                }
            });
        }
        catch (Exception e)
        {
            MessageBox("changecolor", e.Message + e.StackTrace);
        }
    }

    /// <summary>
    /// Acts on the server's reply to the trip code, held in PresenterSW.responsePassWord. Null does
    /// nothing and fail returns to the root page; any other text is split on dashes into a code and
    /// two flags.
    /// </summary>
    async void checkPinSuccess()
    {
        String Sucuess = ConfigWebSocket.ConnectorWs.PresenterSW.responsePassWord;

        if (Sucuess != null && Sucuess != "fail")
        {
            string[] strings = Sucuess.Split("-");
            int _positionLat = 0;
            int _positionLon = 0;

            Console.WriteLine(Sucuess);

            AppConfig appConfig = new AppConfig();
            // The expected code is the local config value desPassword.
            var code = appConfig.GetLocalConfig("desPassword");
            var codigoTrip = code.ParamValue;

            // When the reply has a dash, parts 2 and 3 are read as the flags, so the reply needs
            // at least four parts, and a part that is not a number leaves its flag at 0. A reply
            // with no dash sets both flags to 1.
            if (strings.Length > 1)
            {
                bool valuetLat = int.TryParse(strings[2], out _positionLat);
                bool valueLon = int.TryParse(strings[3], out _positionLon);
            }
            else if (strings.Length == 1)
            {
                _positionLat = 1;
                _positionLon = 1;
            }

            Console.WriteLine("code: " + code.ParamValue);

            // A first part of success also sets both flags to 1.
            if (strings[0] == "success")
            {
                _positionLat = 1;
                _positionLon = 1;
            }

            // The code is compared only when both flags are 0. With code 1234, the reply
            // 9999-x-0-0 is rejected, 1234-x-0-0 passes, and 9999-x-1-0 goes straight to
            // VerifyGpsForSucess.
            if (strings[0] != codigoTrip && _positionLat == 0 && _positionLon == 0)
            {
                await MessageBox("Pin verificacion", "El codigo type equivocado..");
                await App.Current.MainPage.Navigation.PopModalAsync();
            }
            else
            {

                // A matching code with both flags 0: Propietario drivers start the success table,
                // and verification is switched on.
                if (_positionLat == 0 && _positionLon == 0)
                {
                    if (ConfigWebSocket.DtDrivers.DriverOwnerType == "Propietario")
                        VerifyToSuccess();
                    ConfigWebSocket.ConnectorWs.PresenterSW.verification = true;
                    AppConfig appCfg = new AppConfig();

                }
                else
                {
                    // Any non-zero flag goes to the GPS check, which acts only on the first flag.
                    VerifyGpsForSucess(_positionLat, _positionLon);
                }
            }
        }
        else if (Sucuess == "fail")
        {
            App.Current.MainPage.Navigation.PopToRootAsync();
        }
    }

    // Verifica se el codigo es correcto
    // Carga los inicios de la success table en la cual se comienza a contar 
    // Apunta a success table to cobrar la tarifa si llegaron a el punto
    private async void VerifyToSuccess()
    {

        // Every path sets ErrorRequest to false, including both catches, so the loop body runs
        // once.
        bool ErrorRequest = true;
        while (ErrorRequest)
        {
            try
            {
                // Capturar las coordenadas actuales
                var coordenadaAtual = await ConfigWebSocket.ConnectorWs.CoordenadasActuales();

                // Server coordinates with a non-zero PlaceLat start the success table directly.
                if (coordenadaAtual != null && coordenadaAtual.PlaceLat != 0)
                {
                    double DestinyLatitude = coordenadaAtual.PlaceLat;
                    double DestinyLongitude = coordenadaAtual.PlaceLon;

                    Console.WriteLine(DateTime.Now + $"Se ha actualizado la ubicaci贸n {DestinyLatitude + " : " + DestinyLongitude}");
                    Console.WriteLine("== ============= verifyToSuccess ================= ");
                    ConfigWebSocket.ConnectorWs.PresenterSW.initSuccessTable(DestinyLatitude, DestinyLongitude);
                    ErrorRequest = false;
                }
                else
                {
                    Console.WriteLine("messagebox OK");
                    Console.WriteLine("oie no enra en el if");
                    ErrorRequest = false;
                    // Otherwise the device position is requested at high accuracy, waiting up to
                    // 30 s. A null result leaves the success table unstarted.
                    var location = await Geolocation.GetLocationAsync(new GeolocationRequest()
                    {
                        DesiredAccuracy = GeolocationAccuracy.High,
                        Timeout = TimeSpan.FromSeconds(30)
                    });

                    if (location != null)
                    {
                        coordenadaAtual.PlaceLat = location.Latitude;
                        coordenadaAtual.PlaceLon = location.Longitude;
                        coordenadaAtual.Altitude = location.Altitude;

                        double DestinyLatitude = coordenadaAtual.PlaceLat;
                        double DestinyLongitude = coordenadaAtual.PlaceLon;

                        ConfigWebSocket.ConnectorWs.PresenterSW.initSuccessTable(DestinyLatitude, DestinyLongitude);
                    }
                }
            }
            catch (System.InvalidOperationException ex)
            {
                // An InvalidOperationException is only logged to the console; any other error also
                // shows a message box.
                ErrorRequest = false;
                Console.WriteLine($"Se manejo el error {ex}");
            }
            catch (Exception ex)
            {
                ErrorRequest = false;
                MessageBox("verivar succes", ex.Message);
                Console.WriteLine($"error en captura  de location.getCurrentLocation(origen): {ex}");
            }
        }
    }

    private void VerifyGpsForSucess(int latMarker, int longMarker)
    {
        // spTripSuccess1 is stamped as yyyy-MM-dd HH:mm:ss on every call, before the flag is
        // checked.
        ConfigWebSocket.ConnectorWs.spTripSuccess1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Flag 1 shows the out-of-radius message and pops to the root page. This branch does not
        // return, so verification is set to true afterwards as well.
        if (latMarker == 1)
        {
            MessageBox("Success Trip", "Gps fuera de radio, consulte con la compa帽ia");
            App.Current.MainPage.Navigation.PopToRootAsync();
        }

        ConfigWebSocket.ConnectorWs.PresenterSW.verification = true;
    }


    // Abrir enlace externo no matter si waze o google
    public async void OnBtnMapNavClicked(object sender, EventArgs e)
    {
       // The destruction label is empty. Choosing Cancelar or dismissing the sheet falls to the
       // default case and opens nothing.
       var result = await DisplayActionSheet("Mapas Navegaici贸n", "Cancelar", "", "Waze", "Google maps");

        switch (result)
        {
            case "Waze":
                // Each coordinate falls back to the origin on its own when the destination value
                // is 0. For example, DestinoLat 0 with DestinoLon 5 navigates to OrigenLat with
                // longitude 5.
                var tripLat = ConfigWebSocket.DtTrips.DestinoLat == 0 ? ConfigWebSocket.DtTrips.OrigenLat : ConfigWebSocket.DtTrips.DestinoLat;
                var tripLong = ConfigWebSocket.DtTrips.DestinoLon == 0 ? ConfigWebSocket.DtTrips.OrigenLon : ConfigWebSocket.DtTrips.DestinoLon;

                try
                {
                    await OpenMapNavigation("https://waze.com/ul?ll=" + tripLat + "," + tripLong + "&navigate=yes");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex); await MessageBox("abrir waze", ex.Message);
                }
                break;
            case "Google maps":
                // Uses the same per-coordinate fallback as Waze, written into a
                // google.navigation:q=lat,lon string.
                System.Text.StringBuilder googleDir = new System.Text.StringBuilder();
                googleDir.Append("google.navigation:q=");
                googleDir.Append(ConfigWebSocket.DtTrips.DestinoLat == 0 ? ConfigWebSocket.DtTrips.OrigenLat : ConfigWebSocket.DtTrips.DestinoLat);
                googleDir.Append(",");
                googleDir.Append(ConfigWebSocket.DtTrips.DestinoLon == 0 ? ConfigWebSocket.DtTrips.OrigenLon : ConfigWebSocket.DtTrips.DestinoLon);

                try
                {
                    await OpenMapNavigation(googleDir.ToString());
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex); await MessageBox("abrir GoogleEarth", ex.Message);
                }

                break;
            default:
                break;
        }
    }

    // Metodo para abrir los navegadores externos Google,waze
    // Envia un intent con el string
        // Google-> google.navigation:q=0.0123,12.123
        // waze-> https://waze.com/ul?ll=0,0
    async Task OpenMapNavigation(String valueString)
    {
        // The Uri parse and the launch both sit inside this catch, so their errors go only to
        // debug output and never reach the callers' message boxes.
        try
        {
            var uri = new Uri(valueString);
            await Launcher.OpenAsync(uri);
        }
        catch (Exception ex)
        {
   
            Debug.WriteLine("lo tester-245-error-navegaicon-"+ ex);

        }
    }

    private void OpenMicRecord(object sender, EventArgs e)
    {
        Navigation.PushModalAsync(new MicroRecordPage());
    }

    // Abrir numero celular user
    // Verifica que tenga 2 pizarros sino lo agrega el0
    private void OpenDialer(object sender, EventArgs e)
    {
        // A number without + gets +57 in front; for example, 12345 becomes +5712345. Nothing opens
        // on a device where PhoneDialer is not supported.
        var phone = ConfigWebSocket.DtPassenger.Telephone.ToString();

        if (!phone.Contains("+"))
            phone = "+57" + phone;

        try
        {
            if (PhoneDialer.IsSupported)
                PhoneDialer.Open(phone);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
            MessageBox("open Dialer", "Algo saio mal" + ex);
        }
    }

    async void ChangeList()
    {
    }

    /// <summary>
    /// Rebuilds the stop list and the signal texts from the stored stops of activeTripDisplay. With
    /// 0 or 1 stop the list keeps its previous items and BottomMap is not called. Callers do not
    /// await this method.
    /// </summary>
    async Task RefreshTripStopList()
    {
        // Both texts are cleared first because the loop below only appends to SignalDirection.
        GraphicsDrawable.SignalDirection = "";
        GraphicsDrawable.SignalMessage = "";

        if (ConfigWebSocket.DtTrips.Id != 0)
        {
            LsActiveTrip = await ConfigWebSocket.ConnectorWs.DbSql.GetTripActiveStopOrderByTripStopOrder(activeTripDisplay.Id);
            PassCount = LsActiveTrip.Count;
            int counter = 0;

            // The cancel button starts hidden here and can be shown below only for the first
            // counted stop.
            btnCancel.IsVisible = false;

            if (PassCount > 1)
            {
                List<LbTripStop> LbTripAux = new List<LbTripStop>();
                foreach (LbTripStop obj in LsActiveTrip)
                {
                    // && binds tighter than ||, so this matches the first counted stop when it is
                    // ARRIVED or ON BOARD. ARRIVED is left out of the list, while ON BOARD is kept
                    // and sets SignalMessage.
                    if (obj.StatusStop == "ARRIVED" && counter == 0 || obj.StatusStop == "ON BOARD" && counter == 0)
                    {
                        if (obj.StatusStop == "ON BOARD")
                        {
                            GraphicsDrawable.SignalMessage = "ON BOARD";
                            GraphicsDrawable.SignalDirection = "";
                            LbTripAux.Add(obj);
                        }

                        counter++;
                    }
                    else if (obj.StatusStop != "FINISHED")
                    {
                        // FINISHED stops are skipped without counting. Place names are joined with
                        // a leading space and then " * " between them, so stops A and B give " A *
                        // B".
                        LbTripAux.Add(obj);
                        GraphicsDrawable.SignalDirection += GraphicsDrawable.SignalDirection.Length > 1 ? " * " + obj.PlaceName : " " + obj.PlaceName;

                        // Cancel is offered only for the first counted stop, and only when its
                        // IsAddressConfirmed is not 3, MinutesToLeave1 is positive and IdUserType
                        // is not 4.
                        if (counter == 0 && obj.IsAddressConfirmed != 3 && ConfigWebSocket.DtTrips.MinutesToLeave1 > 0 && ConfigWebSocket.DtTrips.IdUserType != 4)
                        {
                            btnCancel.IsVisible = true;
                        }

                        // The button is hidden again once every loaded stop is in the list. Two
                        // pending stops show it at the first and hide it at the second. An ARRIVED
                        // first stop followed by two pending stops leaves it hidden, because the
                        // first listed stop is counted second.
                        if (PassCount == LbTripAux.Count)
                            btnCancel.IsVisible = false;

                        counter++;
                    }
                }
                listTripStops.ItemsSource = null;
                listTripStops.ItemsSource = LbTripAux;
                BottomMap();
            }
        }
    }

    // Eventos botones de los grids stackLyout
    private void ActionBntLeft(object sender, EventArgs e)
    {
        ClickButtonGrid(ConfigWebSocket.DtTrips.TypeBtnLeft, "btnLeft");
    }
    private void ActionBtnCancel(object sender, EventArgs e)
    {
        // At STOP1 with PassengerStops 3 the action is one less than TypeBtnLeft. For example, 5
        // becomes 4, which ClickButtonGrid maps to arrived.
        var type = ConfigWebSocket.DtTrips.TypeBtnLeft;

        if (ConfigWebSocket.DtTrips.StatusTrip == "STOP1" && ConfigWebSocket.DtTrips.PassengerStops == 3)
            type = type - 1;

        ClickButtonGrid(type, "btnCancel");
    }

    private async void ActionBtnRight(object sender, EventArgs e)
    {
        ClickButtonGrid(ConfigWebSocket.DtTrips.TypeBtnRight, "btnRight");
    }

    /// <summary>
    /// A variant that returns its result: true only for an action outside 0 to 6, false when the
    /// click is refused or handled. Action 5 does nothing here.
    /// </summary>
    public Boolean ClickButtonGrid1(int action, string button= "")
    {
        bool result = false;

        if (!clickValidation.ValidationClick("ServicePage", button))
        {
            Debug.WriteLine(" TESTER 4429 ");
            return result;
        }

        switch (action)
        {
            case 0:
                ServiceCompleted();
                break;
            case 1:
                UpdateTripStatus("cancelTrip");
                break;
            case 2:
                UpdateTripStatus("ON BOARD");
                break;
            case 3:
                UpdateTripStatus("FINISHED");
                break;
            case 4:
                UpdateTripStatus("arrived");
                break;
            case 5:
                break;
            case 6:
                UpdateTripStatus("cancelTrip");
                break;
            default:
                result = true;
                break;
        }

        return result;
    }

    /// <summary>
    /// Maps a button action code to a trip step: 0 completes the service, 1 and 6 cancel, 2 is ON
    /// BOARD, 3 FINISHED, 4 arrived and 5 the first stop. Clicks that clickValidation refuses for
    /// this page and button do nothing.
    /// </summary>
    public async void ClickButtonGrid(int action, string button = "")
    {
        if (!clickValidation.ValidationClick("ServicePage", button))
            return;

        // A date is stamped only when the name equals one of UpdateTripStatus's cases exactly.
        // arrived and FINISHED reach its default case, which only sets StatusTrip.
        switch (action)
        {
            case 0:
                ServiceCompleted();
                break;
            case 1:
                UpdateTripStatus("cancelTrip");
                break;
            case 2:
                UpdateTripStatus("ON BOARD");
                break;
            case 3:
                UpdateTripStatus("FINISHED");
                break;
            case 4:
                UpdateTripStatus("arrived");
                break;
            case 5:

                // With more than two passenger stops, action 5 does nothing. Otherwise it resets
                // the user pin when flagMapUser is false and moves the trip to STOP1.
                if (ConfigWebSocket.DtTrips.PassengerStops > 2)
                {
                }    
                else
                {
                    string message;
                    if (ConfigWebSocket.DtTrips.StatusStop1 == "FINISHED")
                        message = $"Key - Actualizando a FINISHED TRIP / driver {ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName}";
                    else
                        message = $"Key - Actualizando a ON BOARD TRIP / driver {ConfigWebSocket.DtDrivers.DriverName} {ConfigWebSocket.DtDrivers.DriverLastName}";

                    if (flagMapUser == false)
                        await markerBTN.SetPositionUser(map, null, null);

                    UpdateTripStatus("STOP1");
                }

                break;
            case 6:
                UpdateTripStatus("cancelTrip");
                break;
            default:
                break;
        }
    }



    /// <summary>
    /// Sets DtTrips.StatusTrip to status and stamps the matching spDate field. It does nothing when
    /// there is no active trip or btnRight is already disabled.
    /// </summary>
    private async void UpdateTripStatus(string status)
    {
        if (ConfigWebSocket.DtTrips.Id != 0)
        {
            if (btnRight.IsEnabled)
            {
                try
                {
                    // btnRight doubles as the gate: it is disabled for the update and enabled
                    // again in finally, even after an exception.
                    btnRight.IsEnabled = false;

                    DateTime localDate = DateTime.Now;
                    var dateNow = localDate.ToString("yyyy-MM-dd HH:mm:ss");

                    Trip tripAux = ConfigWebSocket.DtTrips;
                    // StatusTrip is set before the switch, so statuses the switch does not know
                    // are still stored.
                    tripAux.StatusTrip = status;

                    switch (status)
                    {
                        case "ACEPTADO":
                            tripAux.spDate1 = dateNow;
                            break;
                        case "ON BOARD":
                            tripAux.spDate2 = dateNow;
                            break;
                        case "ARRIVED":
                            tripAux.spDate3 = dateNow;
                            FormacionGridStack(3);
                            logTrip("ARRIVED");
                            break;
                        case "FINISH":
                            tripAux.spDate4 = dateNow;
                            break;
                        case "cancelTrip":
                            tripAux.spDate5 = dateNow;
                            break;
                        case "STOP1":
                            // With three passenger stops, STOP1 closes the first stop instead of
                            // stamping spDate2. In both cases the list reloads without being
                            // awaited and layout 4 is built.
                            if (ConfigWebSocket.DtTrips.PassengerStops == 3)
                                ConfigWebSocket.DtTrips.StatusStop1 = "FINISHED";
                            else
                                tripAux.spDate2 = dateNow;

                            RefreshTripStopList();
                            FormacionGridStack(4);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine("An error occurred in the UpdateTripStatus method:" + e.Message + e.StackTrace);
                }
                finally
                {
                    // Habilitar 
                    btnRight.IsEnabled = true;
                }
            }
        }
    }

    // Actualiza los tiempos de caro del viaje
    // Diferencias entre tiemppos load off y unload 
    // Envia la invocacion update trip total values
    protected void ServiceCompleted()
    {
        Trip tripAux = ConfigWebSocket.DtTrips;
        string dtTimeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // Convert.ToDateTime parses spDateLoad with the current culture, and text it cannot parse
        // throws out of this method.
        DateTime load = Convert.ToDateTime(tripAux.spDateLoad);

        // Nos da el total de horas
        int horas = (int)(load - DateTime.Now).TotalHours;

        // Nos da el total de minutos
        int totalMinutos = (int)(load - DateTime.Now).TotalMinutes;

        // Nos da los minutos despues de ser convertidos en horas 
        int minutos = (int)(load - DateTime.Now).TotalMinutes - horas * 60;
        String cadena =
        "********************* SERVICE COMPLETED &&&&&&&&&&&&&&&&&&&&& \n" +
        "load " + ConfigWebSocket.DtTrips.spDateLoad + " unload " + dtTimeNow +
        "\n TotalMinutes = " + totalMinutos +
       "\n horas = " + horas + "minutos = " + minutos;

        Debug.WriteLine(cadena);
        tripAux.spDateUnload = dtTimeNow;
        // LoadTime takes totalMinutos with its sign, which is negative for a load in the past. For
        // a load 90 minutes ago, horas is -1, totalMinutos -90 and minutos -30.
        tripAux.LoadTime = totalMinutos;

        // The server is asked for updateTripTotalValues only after the unload time and the load
        // minutes are set; no arguments are passed.
        ConfigWebSocket.ConnectorWs.InvokeAction("updateTripTotalValues", null);
    }

    //Metodos para llamar los datos adicionales user detail
    void DetailDriver()
    {
        showPersonalData("Personal- driver");
    }
    void DetailUser()
    {
        showPersonalData("Personal.user");
    }
    async void DetailTripStop()
    {
        await Navigation.PushModalAsync(new PopUpUserData("tripStops"));
    }

    // Metodo para cargar la informacion principal en el viaje
    // carga datos user data o user data empresas
    // Muestra chat / la informacion del viaje etc
    async void showPersonalData(string word)
    {

        // Message precedence: periPedV2.Message when it is not null; otherwise newTrip's message
        // for a non-reservation, or newReserveTrip's for IsReservation 1; failing all of those,
        // the text empty.
        string test = "empty";

        if (ConfigWebSocket.periPedV2.Message != null)
            test = ConfigWebSocket.periPedV2.Message;
        else
        {
            if (ConfigWebSocket.DtTrips.IsReservation == 0 && ConfigWebSocket.newTrip != null)
                test = ConfigWebSocket.newTrip.Message;
            else if (ConfigWebSocket.DtTrips.IsReservation == 1 && ConfigWebSocket.newReserveTrip != null)
                test = ConfigWebSocket.newReserveTrip.Message;
        }

        // The chosen text is stored in periPedV2.OrigenAddress before any popup opens.
        ConfigWebSocket.periPedV2.OrigenAddress = test;

        // The popup opens only while the trip is ACEPTADO; the stop list is reloaded in every
        // case.
        if (ConfigWebSocket.DtTrips.StatusTrip == "ACEPTADO")
            await Navigation.PushModalAsync(new PopUpUserData(word));

        RefreshTripStopList();
    }

    /// <summary>
    /// Starts a voice call to the passenger through the server. A zero BrokerID shows a message,
    /// and a zero origin coordinate makes the method do nothing.
    /// </summary>
    public async void LlamarPasajero()
    {
        bool isVoiceNote = false;

        var trip = ConfigWebSocket.DtTrips;

        if (ConfigWebSocket.DtPassenger.BrokerID != 0)
        {
            if (trip.OrigenLat != 0 && trip.OrigenLon != 0)
            {
                Dictionary<string, object> kvpair = new Dictionary<string, object>();

                string page = "WaitClientPage";

                var driver = ConfigWebSocket.DtDrivers;
                // The driver record is marked as calling this passenger and sent through
                // UpdateDirver before the request goes out.
                driver.MakeCall = true;
                driver.IdPassenger = ConfigWebSocket.DtPassenger.Id;

                ConfigWebSocket.ConnectorWs.UpdateDirver(driver);

                trip.MsgStatus = "voiceCall-" + ConfigWebSocket.DtDrivers.IdDriver;

                kvpair.Add("typeRequest", "voiceCall");
                kvpair.Add("dtDrivers", driver);
                kvpair.Add("idClaroText", 78);
                kvpair.Add("idVoiceCall", page);
                kvpair.Add("message", "");
                kvpair.Add("idLanguage", 5);

                // The waiting page is pushed before VoiceCall is invoked, so it is already on
                // screen while the request runs.
                await Navigation.PushModalAsync(new WaitCallConnect("WaitClientPage"), true);
                    
                var responseText = await App.UriGeneralInvoke("VoiceCall", kvpair);

            }       
        } else
        {
            await MessageBox("Llamada al usuario", "No se puede hacer la llamada al cliente");
        }
    }

    #region Dialogo con Asesor
    async void Advisor_TapAsync(object sender, TappedEventArgs e)
    {
        await Navigation.PushModalAsync(new PopUpUserData("advisor"));
    }

    #endregion

    async void DarkMap(object sender, PropertyChangedEventArgs e)
    {

        // mapstyle.json is read again on each property change while the trip is ACEPTADO; other
        // statuses keep the current style.
        if (ConfigWebSocket.DtTrips.StatusTrip == "ACEPTADO")
        {
            var str = JsonFileReader.ReadJsonFile(Android.App.Application.Context, "mapstyle.json");
            map.MapStyle = MapStyle.FromJson(str);
        }
    }

    /// <summary>
    /// Sets the map margin for the current trip and then hands the stops to _pointer. It is only
    /// called from RefreshTripStopList, after LsActiveTrip has been loaded.
    /// </summary>
    void BottomMap()
    {
        bool validation = false;

        // validation is true only for IdUserType 2 with a RepartidorNameOnTaxi longer than 3
        // characters, and it is read only by the reservation branch below.
        if (ConfigWebSocket.DtTrips.IdUserType == 2)
            if (ConfigWebSocket.DtTrips.RepartidorNameOnTaxi.Length > 3)
                validation = true;

        // The first matching condition wins, so the order decides the margin. For example, a
        // reservation with validation set still gets the TypeService >= 4 margin when TypeService
        // is 4 or more and no earlier branch matched.
        if (scheduledTripNow.IsVisible == true || (ConfigWebSocket.DtTrips.IdUserType == 3 && ConfigWebSocket.DtTrips.TypeService == 11))
            map.Margin = new Thickness(0, 0, 30, 195);
        else if (grid2.BackgroundColor == Color.FromArgb("#6596FF"))
            map.Margin = new Thickness(0, -10, 10, -25);
        else if (ConfigWebSocket.DtDrivers.IsDrctGpsAvailable == 1)
            map.Margin = new Thickness(0, -10, 10, -10);
        else if (ConfigWebSocket.DtTrips.TypeService >= 4)
            map.Margin = new Thickness(0, 0, 30, 160);
        else if (ConfigWebSocket.DtTrips.IsReservation == 1 && validation)
            map.Margin = new Thickness(0, -20, 0, 200);
        else if (ConfigWebSocket.DtTrips.IdUserType == 3)
            map.Margin = new Thickness(0, -10, 0, 125);
        else if (ConfigWebSocket.DtTrips.TypeService >= 1 && ConfigWebSocket.DtTrips.PassengerStops >= 3
             && ConfigWebSocket.DtTrips.IdUserType != 2 && ConfigWebSocket.DtTrips.TypeService != 10)
            map.Margin = new Thickness(0, -10, 0, 85);
        else if (ConfigWebSocket.DtTrips.TypeService >= 1 && ConfigWebSocket.DtTrips.IdUserType != 2 && ConfigWebSocket.DtTrips.TypeService != 10)
            map.Margin = new Thickness(0, -10, 00, 40);
        else
            map.Margin = new Thickness(0, -10, 10, -10);

        if (_pointer == null)
        {
            _pointer = new Pointer
            {
                Map = map,
                ListView = listTripStops,
                ActiveTrip = activeTripDisplay
            };
        };

        // SignalMessage is passed by ref, so AddTripRoutePoints can replace the static text that
        // RefreshTripStopList has just set.
        _pointer.AddTripRoutePoints(LsActiveTrip, ref GraphicsDrawable.SignalMessage);
    }

    /// <summary>
    /// funcion para capturar los botones padres para hacer la reutiliz de codigo respectiva.
    /// </summary>
    /// <param name="_type"></param>
    public void grid_funcition(int _type)
    {
        // Layout 4 replaces the given type when the left button is already hidden, TypeBtnLeft is
        // 4 and the trip is ON BOARD.
        int type = 0;

        if ((btnLeft.IsVisible == false) && (ConfigWebSocket.DtTrips.TypeBtnLeft == 4) && (ConfigWebSocket.DtTrips.StatusTrip == "ON BOARD"))
            type = 4;
        else
            type = _type;

        var toGoColor = Color.FromArgb("#6596FF");
        var ReadyColor = Color.FromArgb("#135CFF");
        var Star = Microsoft.Maui.Controls.LayoutOptions.StartAndExpand;
        var Center = Microsoft.Maui.Controls.LayoutOptions.Center;
        var End = Microsoft.Maui.Controls.LayoutOptions.End;

        int groupTripCommunication = this.activeTripDisplay.GroupTripCommunication;
        // The group view is removed first and added back only for a non-zero
        // GroupTripCommunication, so repeated calls never hold it twice.
        frmUser.Children.Remove(vwIdGroupTripCommunication);

        if (groupTripCommunication != 0)
        {
            frmUser.Children.Add(vwIdGroupTripCommunication);
        }

        // Each case sets the images, colors and handlers for one layout. Handlers attached with +=
        // stay until a -= removes them; this method does not clear earlier ones.
        switch (type)
        {
            case 0:
                // Layout 0 is the ready state: ReadyColor background, no dialer on btnCenter, and
                // the cancel button hidden.
                btnLeft.Source = "btn_offline.png";

                btnCenter.Source = "";
                btnCenter.Clicked -= OpenDialer;
                btnCenter.BackgroundColor = Colors.Transparent;

                btnRight.Source = "btn_white.png";
                btnRight.Clicked += ActionBtnRight;
                btnRight.BackgroundColor = Colors.Transparent;

                grid2.BackgroundColor = ReadyColor;
                btnCancel.IsVisible = false;
                break;
            case 1:
                btnLeft.Source = "btn_offline.png";

                // In layout 1, both OpenDialer and ActionBtnRight are attached to btnCenter;
                // btnRight gets only its image and color from this case.
                btnCenter.Source = "phone_green.png";
                btnCenter.Clicked += OpenDialer;
                btnCenter.BackgroundColor = new Color(0.99f);

                btnRight.Source = "btn_green.png";
                btnCenter.Clicked += ActionBtnRight;
                btnRight.BackgroundColor = new Color(0.99f);

                grid2.BackgroundColor = toGoColor;
                var licensePlate = ConfigWebSocket.DtVehicles.LicensePlate;

                btnLeft.BackgroundColor = new Color(0.99f);

                // The left button is hidden for an Outside turn when AvailableTb is 0 and
                // DrctAvailable is 1.
                if (ConfigWebSocket.DtTrips.TurnType == "Outside" &&
                    ConfigWebSocket.DtDrivers.AvailableTb == 0 &&
                    ConfigWebSocket.DtDrivers.DrctAvailable == 1)
                    btnLeft.IsVisible = false;

                // For reservations, btnCenter also cancels and ActionBtnRight is detached from
                // btnRight. Once spDate0 has passed, btnRight runs the left-button action and the
                // three buttons shift left by 19 to 29.
                if (ConfigWebSocket.DtTrips.IsReservation == 1)
                {
                    btnCenter.Clicked += ActionBtnCancel;
                    btnRight.Clicked -= ActionBtnRight;
                    btnCenter.Source = "status_driver_to_arrive.png";
                    btnCenter.BackgroundColor = new Color(0.99f);
                    btnRight.BackgroundColor = new Color(0.99f);
                    btnCompartir.IsVisible = false;
                    
                    if ((ConfigWebSocket.DtTrips.spDate0 - DateTime.Now).TotalMinutes <= 0) {
                        btnCenter.Clicked += ActionBtnCancel;
                        btnRight.Clicked += ActionBntLeft;
                        btnRight.Source = "btn_reservation.png";
                        btnRight.TranslationX = -29;
                        btnCenter.TranslationX = -24;
                        btnLeft.TranslationX = -19;
                    }
                }

                break;
            case 2:
                // Layout 2 first resets the translations that layout 1 may have set for
                // reservations.
                btnLeft.TranslationX = 0;
                btnCenter.TranslationX = 0;
                btnRight.TranslationX = 0;

                btnLeft.Source = "btn_yellow.png";
                btnLeft.Clicked += ActionBtnCancel;
                btnLeft.BackgroundColor = new Color(0.99f);

                btnCenter.Source = "phone_green.png";
                btnCenter.Clicked += OpenDialer;
                btnCenter.BackgroundColor = new Color(0.99f);

                btnRight.Source = "btn_boarding.png";
                btnRight.BackgroundColor = new Color(0.99f);

                // With MinutesToLeave1 at 0 or below, the left button loses its image and cancel
                // handler and btnRight moves 50 to the left. With time left and more than one
                // passenger stop, btnCenter is hidden instead.
                if (ConfigWebSocket.DtTrips.MinutesToLeave1 <= 0)
                {
                    btnLeft.Source = "";
                    btnCenter.Source = "user_boarding.png";

                    btnLeft.Clicked -= ActionBtnCancel;
                    btnCenter.Clicked += OpenDialer;
                    btnCenter.BackgroundColor = Colors.Transparent;

                    btnRight.TranslationX = -50;
                }
                else
                {
                    if (ConfigWebSocket.DtTrips.PassengerStops > 1)
                    {
                        btnLeft.Source = "status_driver_to_arrive.png";
                        btnLeft.Clicked += ActionBtnCancel;
                        btnLeft.BackgroundColor = new Color(0.99f);

                        btnCenter.IsVisible = false;

                        btnRight.Source = "btn_boarding.png";
                        btnRight.BackgroundColor = new Color(0.99f);
                        btnRight.TranslationX = 0;

                        btnCenter.Source = "";
                    }
                }

                // Reservations override both variants: the left button is hidden, and the center
                // button is shown with the boarding image and without the dialer.
                if (ConfigWebSocket.DtTrips.IsReservation == 1)
                {
                    btnLeft.IsVisible = false;
                    btnCenter.IsVisible = true;
                    btnCenter.TranslationX = 25;
                    btnCenter.Source = "user_boarding.png";
                    btnCenter.Clicked -= OpenDialer;
                    btnCenter.BackgroundColor = Colors.Transparent;
                }

                // btnRight gets ActionBtnRight in every variant of layout 2.
                btnRight.Clicked += ActionBtnRight;

                grid2.BackgroundColor = toGoColor;
                break;
            case 3:
                btnLeft.IsVisible = true;
                btnCenter.IsVisible = true;

                btnLeft.Source = "btn_yellow.png";
                btnLeft.Clicked += ActionBtnCancel;
                btnLeft.BackgroundColor = new Color(0.99f);

                // Only a single passenger stop gets the boarding image on btnCenter; its color is
                // reset to transparent a few lines below.
                if (ConfigWebSocket.DtTrips.PassengerStops == 1)
                {
                    btnCenter.Source = "btn_boarding.png";
                    btnCenter.BackgroundColor = new Color(0.99f);
                }
                    
                else
                    btnCenter.Source = "user_boarding.png";

                btnCenter.Clicked += ActionBtnRight;
                btnCenter.BackgroundColor = Colors.Transparent;
                btnCenter.TranslationX = 0;

                btnRight.Source = "btn_green.png";
                btnRight.Clicked += OpenDialer;
                btnRight.BackgroundColor = new Color(0.99f);

                grid2.BackgroundColor = toGoColor;

                // Reservations clear btnCenter's action and the dialer and show the reservation
                // image on btnRight. IsReservation 2 with Reservation 0 hides btnCenter instead.
                if (ConfigWebSocket.DtTrips.IsReservation == 1)
                {
                    btnCenter.Source = "";
                    btnCenter.Clicked -= ActionBtnRight;
                    btnRight.Clicked -= OpenDialer;

                    btnCenter.BackgroundColor = Colors.Transparent;
                    btnRight.BackgroundColor = Colors.Transparent;
                    btnRight.Source = "btn_reservation.png";
                }
                else
                {
                    if (ConfigWebSocket.DtTrips.IsReservation == 2 && ConfigWebSocket.DtTrips.Reservation == 0)
                    {
                        btnCenter.IsVisible = false;
                    }
                }
                    

                break;
            case 4:
                btnLeft.Source = "btn_yellow.png";
                btnLeft.Clicked += ActionBtnCancel;
                btnLeft.BackgroundColor = new Color(0.99f);

                btnCenter.Source = "btn_boarding.png";
                btnCenter.Clicked += ActionBtnRight;
                btnCenter.BackgroundColor = new Color(0.99f);
                btnCenter.TranslationX = 0;

                btnRight.Source = "btn_green.png";
                btnRight.Clicked += OpenDialer;
                btnRight.BackgroundColor = new Color(0.99f);

                // Layout 4 re-enables btnRight and shows the location message, without awaiting
                // it, every time it is built.
                btnRight.IsEnabled = true;

                //validacion de la conexi贸n con el cliente // se cambia a validacion zonla
                MessageBox("ERROR UBICACION", "No estas en rango de tu ubicaci贸n");

                grid2.BackgroundColor = toGoColor;
                if (ConfigWebSocket.DtTrips.IsReservation == 1)
                {
                    btnCenter.Source = "";
                    btnCenter.Clicked -= ActionBtnRight;
                    btnRight.Clicked -= OpenDialer;

                    btnCenter.BackgroundColor = Colors.Transparent;
                    btnRight.BackgroundColor = Colors.Transparent;
                    btnRight.Source = "btn_reservation.png";
                }
                else
                {
                    if (ConfigWebSocket.DtTrips.IsReservation == 2)
                    {
                        btnCenter.IsVisible = false;
                    }
                }
                break;
            // Layout 5 keeps the left cancel, puts ActionBtnRight on btnCenter and puts the dialer
            // on btnRight.
            case 5:
                btnLeft.Source = "btn_yellow.png";
                btnLeft.Clicked += ActionBtnCancel;
                btnLeft.BackgroundColor = new Color(0.99f);

                btnCenter.Source = "user_boarding.png";
                btnCenter.Clicked += ActionBtnRight;
                btnCenter.BackgroundColor = Colors.Transparent;
                btnCenter.TranslationX = 0;

                btnRight.Source = "btn_green.png";
                btnRight.Clicked += OpenDialer;
                btnRight.BackgroundColor = new Color(0.99f);

                grid2.BackgroundColor = toGoColor;
                break;
            default:
                // Any type outside 0 to 5 only shows an error message and changes no button.
                MessageBox("Distpach", "Ha ocurrido un error");
                break;
        }

        // IdUserType 4 hides the left button and splits frmUser into rows of 2 and 4 stars. At
        // ARRIVED it then builds the next layout from _type; for example, 3 gives 4.
        if (ConfigWebSocket.DtTrips.IdUserType == 4)
        {
            btnCenter.BackgroundColor = new Color(0.991f,0.996f,0.996f);
            btnLeft.IsVisible = false;
            frmUser.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(4, GridUnitType.Star) }
            };

            if (ConfigWebSocket.DtTrips.StatusTrip == "ARRIVED")
                FormacionGridStack(++_type);
        }

        // A voiceCall response puts the boarding image on btnCenter, whatever the case above set.
        if (ConfigWebSocket.DtTrips.VoiceResponse == "voiceCall")
        {
            btnCenter.Source = "user_boarding.png";
        }
    }

    private async void TurnOnOff(object sender, EventArgs e)
    {
        
        // The button is disabled during the change and re-enabled in finally, so it ends up
        // enabled in every case, even after the loading image is set.
        if (btnOnOff != null)
            btnOnOff.IsEnabled = false;

        BtnOnOffConfigVW Btn = new BtnOnOffConfigVW();

        try
        {

            // Nothing changes when the vehicle plate is null. With a plate, only a button whose
            // source text contains button_off switches to loading and activates; any other state
            // gets a message.
            if (ConfigWebSocket.DtVehicles.LicensePlate != null)
            {
                if (btnOnOff.Source.ToString().Contains("button_off"))
                {
                    btnOnOff.Source = "button_onloading.png";
                    btnOnOff.IsEnabled = false;

                    Btn.SetBtnActive(true);
                }
                else
                {
                    await MessageBox("Service", "No puede cambiar el estado de su disponibilidad.");
                }
            }
           
        }
        catch (Exception ex)
        {
            MessageBox("btn on/off", ex.Message + ex.StackTrace);
        }
        finally
        {
            if (btnOnOff != null)
                btnOnOff.IsEnabled = true;
        }

    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press, so a trip that is ACEPTADO cannot be left this
        // way.
        if (ConfigWebSocket.DtTrips.StatusTrip == "ACEPTADO")
        {
            return true;
        }

        return base.OnBackButtonPressed();
    }

    async void OpenMarket(string packageId)
    {
    }

    async void logTrip(string status)
    {

    }

    // From its view code:
        drawable = new GraphicsDrawable();
        /// <summary>
        /// ResourceDictionary.Add throws when the key drawable is already present.
        /// </summary>
        Resources.Add("drawable", drawable);
}
