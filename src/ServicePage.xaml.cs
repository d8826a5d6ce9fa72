using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using LantaNia.AppModel;
using LantaNia.AppServices;
using LantaNia.Maps;
using LantaNia.AppViews;
using LantaNia.AppLibs;

using LantaNia.AppData;
using Microsoft.Maui.Platform;

#if ANDROID
using LantaNia.Platforms.Android;
#endif

#if IOS
using LantaNia.Platforms.iOS;
#endif

namespace LantaNia;
public partial class ServicePage : ContentPage
{
    TripStopsViewModel StopsListView = new TripStopsViewModel();
    AppMessageData MsgData = new AppMessageData();
    CustomPin PinMyLoc = new CustomPin();
    CustomPin PinStart = new CustomPin();
    CustomPin PinEnd = new CustomPin();

    Thread? thTimeCounter;
    bool swTimer;

    bool swOnOff;

    bool MapShowCurLoc;
    MapSpan? MapSpan;

    static Android.Content.Intent SockServiceIntent { get; set; }

    bool swForNotiOndone = true;
    bool swForNotiOnfront = true;

    int coTest;

    public ServicePage ()
    {
        InitializeComponent ();

		try
        {
            SocketTcp.GotLocation += OnGotLocation;
            SocketTcp.GotZoneTurn += OnGotZoneTurn;
            SocketTcp.StatusOnChange += OnOffChange;
            SocketTcp.StatusChanged += StatusHasChanged;
            SocketTcp.GotTripData += GotTripsData;
            SocketTcp.NotLogged += UserNotLogged;
            TaxiMeter.GotLap += OnGotMeterLap;
            TaxiMeter.GotLoc += OnGotMeterLoc;

            Gbl.LoadTripCancelTypes();

            InitMap();
            OnShow();
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.ServicePage:" + theException.Message);
        }
    }

    protected async override void OnAppearing()
    {
        base.OnAppearing();
        
        try
        {
            DeviceDisplay.Current.KeepScreenOn = true;      // para que no se vaya a desactivar la pantalla

            if (await Gbl.User_.ServerOk())
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        lblClientName.Text = SocketTcp.Trip.Props.ClientName.Split(' ')[0];
                        lblKm.Text = SocketTcp.Trip.GuestDistance.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm;
                        lblPrice.Text = "$" + SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice);
                        ImgUserFace.Source = $"{AppConfigModel.UrlPhotosPassengers}{SocketTcp.Trip.Props.ClientId}.jpg";
                    }
                    catch (Exception )
                    {
                    }
                });
            }
            else
            {
                var cancellationTokenSource = new CancellationTokenSource();
                string text = "Revice su internet.";
                ToastDuration duration = ToastDuration.Long;
                double fontSize = 18;
                var toast = Toast.Make(text, duration, fontSize);
                await toast.Show(cancellationTokenSource.Token);
            }
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnAppearing:" + theException.Message);
        }
    }

    private async void InitMap()
    {
        try
        {
            AppLatLonAddModel loc = await SocketTcp.GetLocation();

            var thisLoc = new Microsoft.Maui.Devices.Sensors.Location(loc.Lat, loc.Lng);

            MapSpan = new MapSpan(thisLoc, 0.01, 0.01);
            MapSpan = MapSpan.WithZoom(5);

            var baq_pin = new CustomPin
            {
                ImageSource = "map_pin_central",
                Label = "Lantania",
                Address = "Central BAQ",
                Type = PinType.Place,
                Location = new Microsoft.Maui.Devices.Sensors.Location(10.98593633, -74.8013125)
            };

            MainThread.BeginInvokeOnMainThread(() =>
            {
                map.Pins.Clear();

                map.IsShowingUser = true;
                map.MoveToRegion(MapSpan);
                map.Pins.Add(baq_pin);

                map.WidthRequest = map.HeightRequest;  // makes the map square
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.InitMap:" + theException.Message);
        }
    }

    private async void MapClean()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                map.MapElements.Clear();
                map.Pins.Remove(PinMyLoc);
                map.Pins.Remove(PinStart);
                map.Pins.Remove(PinEnd);
            });

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.MapClean:" + theException.Message);
        }
    }

    private async void OnGotMeterLap(object sender, EventArgs e)
    {
        try
        {
            long tt = (long)(((TaxiMeterLapEventArgs)e).Sec * TimeSpan.TicksPerSecond);
            TimeOnly to = new TimeOnly(tt);
            string sign = "";
            if (lblCronoMeter.Text.StartsWith("🚕"))
            {
                sign = "🏁";
            }
            else
            {
                sign = "🚕";
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblCronoMeter.Text = sign + to.ToLongTimeString();
            });

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnGotMeterLap:" + theException.Message);
        }
    }
    private async void OnGotMeterLoc(object sender, EventArgs e)
    {
        TaxiMeterLocEventArgs args;

        try
        {
            args = (TaxiMeterLocEventArgs)e;

            if (args.Speed >= 25.0)
            {
                await PlaySound(ButtonsSoundsEnum.AlarmSpeed);
            }

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (SocketTcp.Trip.Props.id <= 0)
                    {
                        lblClientName.Text = $"{args.Seconds.ToString("0.0")}/{args.Speed.ToString("#0.0")}/{args.Accuracy.ToString("#0.0")}";
                    }

                    await Task.Run(() =>
                    {
                        return true;
                    });
                }
                catch (Exception err)
                {
                    Gbl.LogErrorHttp("ServicePage.OnGotMeterLoc:" + err.Message);
                }
            });

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnGotMeterLoc:" + theException.Message);
        }
    }

    private async void OnGotLocation(object sender, EventArgs e)
    {
        AppLatLonModel LatLon;
        Microsoft.Maui.Devices.Sensors.Location TripLoc;

        try
        {
            LocationGotEventArgs args = (LocationGotEventArgs)e;
            LatLon = new AppLatLonModel();
            TripLoc = new Microsoft.Maui.Devices.Sensors.Location();

            double km = 99;
            switch (SocketTcp.Status)
            {
                case "WAITING":
                case "ONACCEPT":
                case "REJECTED":
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnOnOff.Source = "button_on.png";
                        gridTripData.IsVisible = false;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });
                    
                    break;

                case "ONPICKUP":
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnOnOff.Source = "button_on.png";
                        gridTripData.IsVisible = true;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });

                    break;

                case "ONFRONT":
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnOnOff.Source = "button_on.png";
                        gridTripData.IsVisible = true;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });

                    break;


                case "ONROUTE":
                case "ONROAD":
                case "ONSTOP":
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnOnOff.Source = "button_on.png";
                        gridTripData.IsVisible = true;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });

                    break;

                case "ONDONE":
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        btnOnOff.Source = "button_on.png";
                        gridTripData.IsVisible = true;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });

                    break;

                default:
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        gridTripData.IsVisible = false;

                        await Task.Run(() =>
                        {
                            return true;
                        });
                    });
                    break;
            }

            if (SocketTcp.Trip.Props.id > 0)
            {
                if (args.MyLocation != null)
                {
                    switch (SocketTcp.Status)
                    {
                        case "WAITING":
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                btnOnOff.Source = "button_on.png";

                                gridTripData.IsVisible = false;
                            });

                            break;

                        case "ONPICKUP":
                            if (!swForNotiOnfront) { break; }

                            swForNotiOndone = true;

                            // gets the locationm of the Trip
                            LatLon = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSBegin, typeof(AppLatLonModel));
                            TripLoc = new Microsoft.Maui.Devices.Sensors.Location(LatLon.Lat, LatLon.Lng);

                            // gets the distance
                            km = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(TripLoc, args.MyLocation, DistanceUnits.Kilometers);

                            var ft = "📍" + km.ToString("#0.0#") + " Km";

                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                btnOnOff.Source = "button_on.png";
                                gridTripData.IsVisible = true;

                                if (km <= 0.075)
                                {
                                    swForNotiOnfront = false;       // para q no entre
                                    await ServiceMeterSet("ONFRONT");

                                    // view the button of cancel when on front, it was hidden in the setting of trip
                                    ShowCancelButton();

                                    btnLeft.IsEnabled = false;

                                    await PlaySound(ButtonsSoundsEnum.NotiOnfront);
                                }

                                lblCronoMeter.Text = ft;
                            });

                            break;

                        case "ONFRONT":
                            // gets the locationm of the Trip
                            LatLon = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSBegin, typeof(AppLatLonModel));
                            TripLoc = new Microsoft.Maui.Devices.Sensors.Location(LatLon.Lat, LatLon.Lng);

                            // gets the distance
                            km = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(TripLoc, args.MyLocation, DistanceUnits.Kilometers);

                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                btnOnOff.Source = "button_on.png";
                                gridTripData.IsVisible = true;

                                if (km >= 0.100)
                                {
                                    await ServiceMeterStart("ONROUTE");
                                    await PlaySound(ButtonsSoundsEnum.NotiOnroute);
                                }
                            });

                            break;

                        case "ONROUTE":
                        case "ONSTOP":
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                btnOnOff.Source = "button_on.png";
                                gridTripData.IsVisible = true;
                            });

                            if (!swForNotiOndone) { break; }

                            // gets the locationm of the Trip
                            LatLon = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSEnd, typeof(AppLatLonModel));
                            TripLoc = new Microsoft.Maui.Devices.Sensors.Location(LatLon.Lat, LatLon.Lng);

                            // gets the distance
                            km = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(TripLoc, args.MyLocation, DistanceUnits.Kilometers);

                            if (SocketTcp.Trip.Props.IsFreeDropoff)
                            {
                                swForNotiOndone = false;
                            }
                            else if (km <= 0.075)
                            {
                                ActionComplete();

                                swForNotiOndone = false;

                                // cuando llego a la parada dejo el sistema silencioso porq cuando
                                // encuentro otro viaje me sale el mensaje viaje n especificado, son
                                // ruidos inecesarios, a exepcion de si el status es ''
                                await PlaySound(ButtonsSoundsEnum.NotiOndone);
                            }

                            break;

                        case "ONDONE":
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                btnOnOff.Source = "button_on.png";
                                gridTripData.IsVisible = true;
                            });

                            // gets the locationm of the Trip
                            LatLon = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSEnd, typeof(AppLatLonModel));
                            TripLoc = new Microsoft.Maui.Devices.Sensors.Location(LatLon.Lat, LatLon.Lng);

                            // gets the distance
                            km = Microsoft.Maui.Devices.Sensors.Location.CalculateDistance(TripLoc, args.MyLocation, DistanceUnits.Kilometers);

                            if (km >= 0.100)
                            {
                                SocketTcp.SendFinish();

                                await PlaySound(ButtonsSoundsEnum.NotiWaiting);
                            }
                            break;

                        default:
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                gridTripData.IsVisible = false;
                            });

                            break;
                    }
                }

                else
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        lblCronoMeter.Text = "NO GPS.";
                    });
                }
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Without a fix the pin stays where it was.
                    if (args.MyLocation == null)
                        return;
                    map.Pins.Remove(PinMyLoc);

                    if (swOnOff)
                    {
                        PinMyLoc = new CustomPin
                        {
                            ImageSource = "taxiyellow",
                            Label = Gbl.User.Id.ToString(),
                            Address = Gbl.User.VehiclePlate,
                            Type = PinType.Place,
                            Location = new Microsoft.Maui.Devices.Sensors.Location(args.MyLocation.Latitude, args.MyLocation.Longitude)
                        };
                        map.Pins.Add(PinMyLoc);

                        if (MapShowCurLoc)
                        {
                            MapSpan = new MapSpan(args.MyLocation, 0.01, 0.01);
                            MapSpan = MapSpan.WithZoom(5);

                            map.MoveToRegion(MapSpan);
                        }
                        else
                        {
                            if (SocketTcp.Trip.Props.GuestKm > 0)
                            {
                                double startLongitude = PinStart.Location.Longitude;
                                double endLongitude = PinEnd.Location.Longitude;

                                double startLatitude = PinStart.Location.Latitude;
                                double endLatitude = PinEnd.Location.Latitude;

                                double centerLongitude = (startLongitude + endLongitude) / 2;
                                double centerLatitude = (startLatitude + endLatitude) / 2;

                                double Km = (double)SocketTcp.Trip.Props.GuestKm / 2;
                                Microsoft.Maui.Devices.Sensors.Location center = new Microsoft.Maui.Devices.Sensors.Location(centerLatitude, centerLongitude);
                                Microsoft.Maui.Maps.Distance distance = Microsoft.Maui.Maps.Distance.FromKilometers(Km);
                                Microsoft.Maui.Maps.MapSpan region = Microsoft.Maui.Maps.MapSpan.FromCenterAndRadius(center, distance);

                                map.MoveToRegion(region);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            await DisplayAlert("", theException.Message, "OK");
        }
    }

    private async void OnGotZoneTurn(object sender, EventArgs e)
    {
        try
        {
            ZoneTurnEventArgs args = (ZoneTurnEventArgs)e;

            SocketTcp.Turn.Turn = args.Turn;

            if (args.Turn > 0)
            {
                ShowZoneTurn();

                await PlaySound(ButtonsSoundsEnum.NotiOnTurn);
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ClearZoneTurn();
                });
            }

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnGotMeterLap:" + theException.Message);
        }
    }

    private async void OnBtnMapNavClicked(object sender, EventArgs args)
    {
        try
        {
            AppLatLonModel loc = new AppLatLonModel();
            if (SocketTcp.Trip.Props.id > 0)
            {
                switch (SocketTcp.Status)
                {
                    case "ONPICKUP":
                        loc = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSBegin, typeof(AppLatLonModel));
                        break;

                    case "ONFRONT":
                    case "ONSTOP":
                    case "ONROUTE":
                        loc = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSEnd, typeof(AppLatLonModel));
                        break;

                    default:
                        AppLatLonAddModel p = await SocketTcp.GetLocation();
                        loc.Lng = p.Lng;
                        loc.Lat = p.Lat;
                        break;
                }
            }
            else
            {
                AppLatLonAddModel p = await SocketTcp.GetLocation();
                loc.Lng = p.Lng;
                loc.Lat = p.Lat;
            }

            LaunchNativeMap(loc.Lng, loc.Lat);

            await Task.Run(() =>
            {
                return true;
            });
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnBtnMapNavClicked:" + theException.Message);
        }
    }

    private async void OnMapClicked(object sender, MapClickedEventArgs e)
    {
        try
        {
            var cancellationTokenSource = new CancellationTokenSource();

            MapShowCurLoc = !MapShowCurLoc;
            if (MapShowCurLoc)
            {
                string text = "Ubicación Automática.";
                ToastDuration duration = ToastDuration.Long;
                double fontSize = 18;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    map.MoveToRegion(MapSpan);
                });
                
                var toast = Toast.Make(text, duration, fontSize);
                await toast.Show(cancellationTokenSource.Token);
            }
            else
            {
                string text = "Ubicación Manual.";
                ToastDuration duration = ToastDuration.Long;
                double fontSize = 18;

                var toast = Toast.Make(text, duration, fontSize);
                await toast.Show(cancellationTokenSource.Token);
            }
        }
        catch (Exception theException)
        {
            Gbl.LogErrorHttp("ServicePage.OnMapClicked:" + theException.Message);
        }
    }

    private async void LaunchNativeMap(double pLon, double pLat)
    {
        try
        {
            if (DeviceInfo.Current.Platform == DevicePlatform.iOS || DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst)
            {
                // Ios bug workaround: (The native ios maps app can't find the place by using the name so...)
                await Launcher.OpenAsync($"http://maps.apple.com/?ll={pLat},{pLon}");
            }
            else if (DeviceInfo.Current.Platform == DevicePlatform.Android)
            {
                await Launcher.OpenAsync($"geo:0,0?q={pLat},{pLon}");
            }
            else if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
            {
                await Launcher.OpenAsync($"bingmaps:?where={pLat},{pLon}");
            }
        }
        catch(Exception theExeption) {
            Gbl.LogErrorHttp("ServicePage.LaunchNativeMap:" + theExeption.Message);
        }
    }
}
