/*
 * Handles the service screen's taps and trip events. The power button starts or stops the Android
 * foreground socket service. The left and right buttons move the trip through its status values,
 * using SocketTcp.SetStatus or the meter helpers, and cancel and complete ask through a popup
 * first. Every choice reads the shared SocketTcp state (Status, Turn, Trip), so the same button
 * does different things as the status changes. GotTripsData loads a trip into the stop list, pins
 * and route lines, then navigates to this page, and CleanTripsData empties that view again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls.Xaml;

using LantaNia.AppData;
using LantaNia.AppLibs;
using LantaNia.AppLogic;
using LantaNia.AppModel;
using LantaNia.AppServices;
using LantaNia.AppViews;
using LantaNia.Maps;

namespace LantaNia;

public partial class ServicePage: ContentPage
{
  /// <summary>
  /// Button On/Ofn
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="args"></param>
  private async void TurnOnOff(object sender, EventArgs args)
  {
    // First stage: ask for confirmation, with wording that depends on whether the socket is
    // currently off. Declining returns before anything is toggled.
    try
    {
      string msgPopup = "¿Apagar Aplicación?";
      if (SocketTcp.SockClient == null && SocketTcp.Status == "NONE")
        msgPopup = "¿Encender Aplicación?";
      AppViews.ConfirmPopup popup = new AppViews.ConfirmPopup (msgPopup);
      popup.WidthRequest = Gbl.PopupMaxWidth;
      var result = await this.ShowPopupAsync<bool>(popup, new PopupOptions() { Shape = null }, CancellationToken.None);
      if (!result.Result)
        return;
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.TurnOnOff-1:" + e.Message);
    }
    // Second stage: toggle the service. btnOnOff is disabled here and this method never enables it
    // again.
    try
    {
      await PlaySound(ButtonsSoundsEnum.Click);
      btnOnOff.IsEnabled = false;
      if (SocketTcp.SockClient == null && SocketTcp.Status == "NONE")
      {
        // Turning on clears any stored messages first. It hides the platform user dot, since
        // tracking moves to the socket service started below.
        swOnOff = true;
        // Borro los mensajes que hubiera
        await MsgData.CleanAll();
        MainThread.BeginInvokeOnMainThread(() =>
        {
          map.IsShowingUser = false;
        });
        // The intent is kept in SockServiceIntent so the off branch can stop the same service. The
        // screen is kept awake while the service runs.
        SockServiceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(SocketService));
        Android.App.Application.Context.StartForegroundService(SockServiceIntent);
        DeviceDisplay.Current.KeepScreenOn = true;
      }
      else if ((AppModel.Gbl.StatusForOff.IndexOf(SocketTcp.Status) >= 0))
      {
        swOnOff = false;
        // Going off drops any held zone turn and restores the platform user dot. It also removes
        // the custom location pin.
        ClearZoneTurn();
        MainThread.BeginInvokeOnMainThread(() =>
        {
          map.IsShowingUser = true;
          map.Pins.Remove(PinMyLoc);
        });
        // StopService is called only if this page started the service. The intent is then cleared
        // so a second off cannot stop it twice.
        if (SockServiceIntent != null)
        {
          Android.App.Application.Context.StopService(SockServiceIntent);
          SockServiceIntent = null;
        }
        DeviceDisplay.Current.KeepScreenOn = false;
      }
      else
      {
        await DisplayAlert("Lantania", "Debe estar libre u ocupado para esta opción", "OK");
      }
      // Polls every 200 ms until SocketTcp finishes its state change, then waits one more second
      // before the handler ends.
      while (SocketTcp.IsChanging)
        await Task.Delay(200);
      await Task.Delay(1000);
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.TurnOnOff-2:" + e.Message);
    }
  }

  /// <summary>
  /// Al cambiar el estado
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private async void OnOffChange(object sender, EventArgs e)
  {
    StatusOnChangeEventArgs ev;
    try
    {
      // The cast throws if the event carries a different EventArgs type. The empty catch then
      // leaves the button untouched.
      ev = (StatusOnChangeEventArgs)e;
      MainThread.BeginInvokeOnMainThread(() =>
      {
        btnOnOff.IsEnabled = false;
        // The button image follows the event text: any status containing "Start" shows the on
        // image, everything else shows the off image. The button is left disabled here, until the
        // status that follows (or the notice that nobody is logged in) enables it.
        if (ev.Status.Contains("Start"))
          btnOnOff.Source = "button_on.png";
        else
          btnOnOff.Source = "button_off.png";
      });
      await Task.Run(() => {return true;});
    }
    catch (Exception) { }
  }

  /// <summary>
  /// Abrir el marcador
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="args"></param>
  private void OpenDialer(object sender, EventArgs args)
  {
    try
    {
      // The dialer is opened only on devices that report phone dialing support. The number comes
      // from Gbl.FeeParams.CCPhoneNum.
      if (PhoneDialer.Default.IsSupported)
        PhoneDialer.Default.Open(Gbl.FeeParams.CCPhoneNum);
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionBntLeft:" + e.Message);
    }
  }

  /// <summary>
  /// Abrir el grabador de voz
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="args"></param>
  private async void OpenMicRecord(object sender, EventArgs args)
  {
    try
    {
      await PlaySound(ButtonsSoundsEnum.Click);
      await DisplayAlert("LANTANIA", "Función no implementada aún.", "OK");
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionBntLeft:" + e.Message);
    }
  }

  // Mostrar los datos del servicio
  private void ShowHideData(bool pSw)
  {
    // Shows or hides the trip data grid, then fits the map between the start and end pins.
    try
    {
      MainThread.BeginInvokeOnMainThread(() =>
      {
        gridTripData.IsVisible = pSw;
      });
      // If PinStart or PinEnd has not been set yet, this throws and the map is not moved. The grid
      // visibility change was already queued, so it still happens.
      double _Ln1 = PinStart.Location.Longitude;
      double _Ln2 = PinEnd.Location.Longitude;
      double _Lt1 = PinStart.Location.Latitude;
      double _Lt2 = PinEnd.Location.Latitude;
      // The centre is the plain average of the two coordinates, and the radius is half the trip's
      // GuestKm. For example, latitudes 10.0 and 10.2 give centre 10.1, and GuestKm 8 gives a 4 km
      // radius.
      double _Ln = (_Ln1 + _Ln2) / 2;
      double _Lt = (_Lt1 + _Lt2) / 2;
      double _Ra = (double)SocketTcp.Trip.Props.GuestKm / 2;
      var to = new Location(_Lt, _Ln);
      var distance = Distance.FromKilometers(_Ra);
      MapSpan rangeMap = MapSpan.FromCenterAndRadius(to, distance);
      MainThread.BeginInvokeOnMainThread(() => {
        try { map.MoveToRegion(rangeMap); } catch(Exception) { }
      });
    }
    catch (Exception) { }
  }

  /// <summary>
  /// Action del botón Cancelar
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="args"></param>
  private async void ActionBtnCancel(object sender, EventArgs args)
  {
    List<AppItemIdTextModel> reasons = new List<AppItemIdTextModel>();
    try
    {
      // Builds the reason list from Gbl.TripCancelTypes according to the current status. ONFRONT
      // offers the CANCEL types, ONPICKUP offers the FORWARD types, and any other status leaves
      // the list empty.
      foreach (AppTripCancelTypeModel item in Gbl.TripCancelTypes)
      {
        switch (SocketTcp.Status)
        {
          case "ONFRONT":
            if (item.Type == "CANCEL")
            {
              AppItemIdTextModel reason = new AppItemIdTextModel();
              reason.Id = item.Id;
              reason.Text = item.Description;
              reasons.Add(reason);
            }
            break;
          case "ONPICKUP":
            if ((item.Type == "FORWARD"))
            {
              AppItemIdTextModel reason = new AppItemIdTextModel();
              reason.Id = item.Id;
              reason.Text = item.Description;
              reasons.Add(reason);
            }
            break;
        }
      }
    }      
    catch (Exception) { }

    try
    {
      // The button is disabled while the popup is open. The finally block re-enables it on every
      // path, including the early return and a failure.
      btnCancel.IsEnabled = false;
      string _message = "Cancelar/Abandonar Servicio? Elija Un Motivo.";
      SelectionItemPopup _popup = new AppViews.SelectionItemPopup(_message, reasons);
      var resultpopup = await this.ShowPopupAsync<AppItemIdTextModel>(_popup, new PopupOptions() { Shape = null }, CancellationToken.None);
      // A null result means no reason was chosen, so nothing is sent. Otherwise the chosen
      // reason's Id goes with the CANCEL status.
      if (resultpopup.Result != null)
      {
        AppItemIdTextModel item = resultpopup.Result;
        await SocketTcp.SetStatus("CANCEL", item.Id.ToString());
      }
      return;
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionBtnCancel:" + e.Message);
    }
    finally
    {
      btnCancel.IsEnabled = true;
    }
  }

  // Completar el Servicio
  private async void ActionComplete()
  {
    try
    {
      // Sets ONDONE and shows the price only when confirmed. Declining leaves the status unchanged
      // and shows a long toast with text size 18 instead.
      string message = "Desea Completar El Servicio?";
      var popup = new AppViews.ConfirmPopup(message);
      popup.WidthRequest = Gbl.PopupMaxWidth;
      var result = await this.ShowPopupAsync<bool>(popup, new PopupOptions() { Shape = null }, CancellationToken.None);
      if (result.Result)
      {
        await SocketTcp.SetStatus("ONDONE", "0");
        ShowPrice();
        return;
      }
      CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
      await Toast.Make($"Servicio continuado...", ToastDuration.Long, 18).Show(cancellationTokenSource.Token);
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionComplete:" + e.Message);
    }
  }

  private async void ActionBntLeft(object sender, System.EventArgs args)
  {
    try
    {
      // Left button: the action depends on the current status. The button stays disabled for the
      // call plus a one-second delay.
      btnLeft.IsEnabled = false;
      await PlaySound(ButtonsSoundsEnum.Click);
      switch (SocketTcp.Status)
      {
        // WAITING goes to BUSY through the meter helper, while REJECTED is set to BUSY directly.
        case "WAITING":
          await ServiceMeterSet("BUSY");
          break;
        case "REJECTED":
          await SocketTcp.SetStatus("BUSY", "0");
          break;
        // Both ONPICKUP and ONFRONT set ONFRONT and show the cancel button.
        case "ONPICKUP":
          await ServiceMeterSet("ONFRONT");
          ShowCancelButton();
          break;
        case "ONFRONT":
          await ServiceMeterSet("ONFRONT");
          ShowCancelButton();
          break;
        case "ONSTOP":
          // Leaving a stop resumes ONROAD when the trip has no positive id, and ONROUTE otherwise.
          if (SocketTcp.Trip.Props.id <= 0)
            await SocketTcp.SetStatus("ONROAD", "0");
          else
            await SocketTcp.SetStatus("ONROUTE", "0");
          break;
        // ONROUTE and ONROAD both pause to ONSTOP, so this button toggles stops during a trip.
        case "ONROUTE":
        case "ONROAD":
          await SocketTcp.SetStatus("ONSTOP", "0");
          break;
        case "ONDONE":
          ShowPrice();
          break;
        // From BUSY, any held zone turn (Turn greater than 0) is released before the meter starts
        // in ONROAD.
        case "BUSY":
          if (SocketTcp.Turn.Turn > 0)
            ClearZoneTurn();
          await ServiceMeterStart("ONROAD");
          break;
        case "NONE":
          break;
      }
      await Task.Delay(1000);
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionBntLeft:" + e.Message);
    }
    finally
    {
      // Re-enabling runs on the main thread after whatever status the action produced. The left
      // button stays disabled while the status is ONFRONT; the right button is always re-enabled.
      MainThread.BeginInvokeOnMainThread(() =>
      {
        if (SocketTcp.Status != "ONFRONT")
          btnLeft.IsEnabled = true;
        btnRight.IsEnabled = true;
      });
    }
  }

  /// <summary>
  /// Botón de la derecha
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="args"></param>
  private async void ActionBtnRight(object sender, EventArgs args)
  {
    try
    {
      // Right button: like the left one, its action depends on the current status.
      btnRight.IsEnabled = false;
      await PlaySound(ButtonsSoundsEnum.Click);
      switch (SocketTcp.Status)
      {
        case "WAITING":
          // In WAITING, a Turn of zero or less offers to request a zone turn, and a positive Turn
          // offers to give it up. Each path asks for confirmation first.
          if (SocketTcp.Turn.Turn <= 0)
          {
            string m = $"Solicitar Turno?";
            AppViews.ConfirmPopup p = new AppViews.ConfirmPopup(m);
            p.WidthRequest = Gbl.PopupMaxWidth;
            var r = await this.ShowPopupAsync<bool>(p, new PopupOptions() { Shape = null }, CancellationToken.None);
            if (r.Result)
              GetZoneTurn();
          }
          else
          {
            string m = $"Dejar Turno?";
            AppViews.ConfirmPopup p = new AppViews.ConfirmPopup(m);
            p.WidthRequest = Gbl.PopupMaxWidth;
            var r = await this.ShowPopupAsync<bool>(p, new PopupOptions() { Shape = null }, CancellationToken.None);
            if (r.Result)
              ClearZoneTurn();
          }          
          break;
        case "REJECTED":
          await SocketTcp.SetStatus("WAITING", "0");
          break;
        // ONPICKUP sets ONROUTE and then starts the meter in ONROUTE. ONFRONT only starts the
        // meter.
        case "ONPICKUP":
          await ServiceMeterSet("ONROUTE");
          await ServiceMeterStart("ONROUTE");
          break;
        case "ONFRONT":
          await ServiceMeterStart("ONROUTE");
          break;
        case "ONROUTE":
        case "ONSTOP":
        case "ONROAD":
          // ActionComplete is async void and is not awaited. Its popup may still be open when the
          // delay ends and the button is re-enabled.
          ActionComplete();
          break;
        case "ONDONE":
          // In ONDONE the right button sends the finish through SocketTcp.SendFinish.
          SocketTcp.SendFinish();
          break;
        case "BUSY":
          await SocketTcp.SetStatus("WAITING", "0");
          break;
        case "NONE":
          break;
      }
      await Task.Delay(1000);
    }
    catch (Exception e)
    {
      Gbl.LogErrorHttp("ServicePage.ActionBtnRight:" + e.Message);
    }
    // Placed after the catch rather than in a finally, but the catch swallows every exception, so
    // this line still runs after a failure.
    btnRight.IsEnabled = true;
  }

  /// <summary>
  /// Al tener los datos del servicio
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  private async void GotTripsData(object sender, EventArgs e)
  {
    GotTripDataEventArgs ev = (GotTripDataEventArgs)e;
    try
    {
      // These flags are set before the trip is read, so they stay set even if a later step throws.
      MapShowCurLoc = false;
      swForNotiOnfront = true;
      // Reads the trip by the event's TripId. GPSBegin and GPSEnd are then parsed from JSON into
      // pickup and destination coordinates.
      await SocketTcp.Trip.Read(ev.TripId.ToString());
      AppLatLonModel LocPickup = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSBegin, typeof(AppLatLonModel));
      AppLatLonModel LocDest = (AppLatLonModel)await AppMod.JsonToClass(SocketTcp.Trip.Props.GPSEnd, typeof(AppLatLonModel));
      StopsListView.TripStops.Clear();
      // Builds the multi-line summary for the first list item. It holds the trip id, client and
      // notes, the service price, the surcharge only when above zero, each extra fee, and the
      // total.
      string _Details = $"🔢 {SocketTcp.Trip.Props.id}{Environment.NewLine}";
      _Details += $"‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾" + Environment.NewLine;
      _Details += $"👥 {SocketTcp.Trip.Props.ClientName}.{Environment.NewLine}📋 {SocketTcp.Trip.Props.Notes}.{Environment.NewLine}";
      _Details += $"_________________________" + Environment.NewLine;
      _Details += $"|DETALLE DEL SERVICIO|" + Environment.NewLine;
      _Details += $"‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾‾" + Environment.NewLine;
      _Details += $"🚖 {SocketTcp.Trip.Props.GuestPriceClientNet.ToString(Gbl.FmtPrice)} (SERVICIO)." + Environment.NewLine;
      if (SocketTcp.Trip.Props.PriceSurcharge > 0)
        _Details += $"🌟 {SocketTcp.Trip.Props.PriceSurcharge.ToString(Gbl.FmtPrice)} (RECARGO NOCT/FER.)." + Environment.NewLine;
      foreach (AppTripPriceOtherModel item in SocketTcp.Trip.Props.FeeOthers_)
        _Details += $"🛄 {item.FeePrice.ToString(Gbl.FmtPrice)} ({item.FeeName}).{Environment.NewLine}";
      _Details += $"💲 {SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice)} (TOTAL A PAGAR)." + Environment.NewLine;
      _Details += $"_________________________" + Environment.NewLine;
      // The summary item carries the pickup coordinates so it still has a location, even though
      // its text is the summary.
      TripStopListViewItem _AddressDetail = new TripStopListViewItem();
      _AddressDetail.StartLocation.Address = _Details;
      _AddressDetail.StartLocation.Lat = LocPickup.Lat;
      _AddressDetail.StartLocation.Lng = LocPickup.Lng;
      _AddressDetail.Details = "Service #";
      _AddressDetail.IconUrl = "details_popup.png";
      StopsListView.TripStops.Add(_AddressDetail);
      TripStopListViewItem _AddressPick = new TripStopListViewItem();
      _AddressPick.StartLocation.Address = Gbl.FixAddressShort(SocketTcp.Trip.Props.AddressToPickup);
      _AddressPick.StartLocation.Lat = LocPickup.Lat;
      _AddressPick.StartLocation.Lng = LocPickup.Lng;
      _AddressPick.Details = "Recogida";
      _AddressPick.IconUrl = "home.png";
      StopsListView.TripStops.Add(_AddressPick);
      // Intermediate stops are added only for multi-stop trips. They get an address but no
      // coordinates, and they sit between the pickup and destination items.
      if (SocketTcp.Trip.Props.MultiStop)
      {
        foreach (AppTripStopModel item in SocketTcp.Trip.Props.Stops_)
        {
          TripStopListViewItem _StopPick = new TripStopListViewItem();
          _StopPick.StartLocation.Address = Gbl.FixAddressShort(item.Address);
          _StopPick.Details = "Parada";
          _StopPick.IconUrl = "stop.png";
          StopsListView.TripStops.Add(_StopPick);
        }
      }
      TripStopListViewItem _AddressDrop = new TripStopListViewItem();
      _AddressDrop.StartLocation.Address = Gbl.FixAddressShort(SocketTcp.Trip.Props.AddressToDropOff);
      _AddressDrop.StartLocation.Lat = LocDest.Lat;
      _AddressDrop.StartLocation.Lng = LocDest.Lng;
      _AddressDrop.Details = "Destino";
      _AddressDrop.IconUrl = "point_end.png";
      StopsListView.TripStops.Add(_AddressDrop);
      PinStart = new Maps.CustomPin()
      {
        ImageSource = "point_home",
        Label = "Recogida",
        Address = _AddressPick.StartLocation.Address,
        Type = PinType.Place,
        Location = new Location(LocPickup.Lat, LocPickup.Lng),
      };
      PinEnd = new Maps.CustomPin()
      {
        ImageSource = "point_end1",
        Label = "Destino",
        Address = _AddressDrop.StartLocation.Address,
        Type = PinType.Place,
        Location = new Location(LocDest.Lat, LocDest.Lng),
      };
      // The orange route starts at the current trip location and then adds the start and end of
      // each directions step toward the pickup.
      TripStopListViewItem _CurPin = await SocketTcp.GetTripLocation();
      AppDirectionsModel _Directions = await SocketTcp.GetDirections(_CurPin, _AddressPick);
      Polyline routeToPickup = new Polyline()
      {
        StrokeColor = Colors.Tomato,
        StrokeWidth = 12
      };
      routeToPickup.Geopath.Add(new Location(_CurPin.StartLocation.Lat, _CurPin.StartLocation.Lng));
      foreach (TripStopListViewItem leg in _Directions.Steps)
      {
        routeToPickup.Geopath.Add(new Location(leg.StartLocation.Lat, leg.StartLocation.Lng));
        routeToPickup.Geopath.Add(new Location(leg.EndLocation.Lat, leg.EndLocation.Lng));
      }
      // The blue route is built from the trip's stored steps, adding both ends of each step in
      // order.
      Polyline routeOfTrip = new Polyline()
      {
        StrokeColor = Colors.Blue,
        StrokeWidth = 12
      };
      foreach (AppTripStepModel item in SocketTcp.Trip.Props.Steps_)
      {
        routeOfTrip.Geopath.Add(new Location(item.StartLat, item.StartLng));
        routeOfTrip.Geopath.Add(new Location(item.EndLat, item.EndLng));
      }
      // The passenger photo URL is formed from the client id. Caching is off so each trip fetches
      // the image again.
      string _Photo = $"{AppConfigModel.UrlPhotosPassengers}{SocketTcp.Trip.Props.ClientId}.jpg";
      var imageSource = new UriImageSource()
      {
        Uri = new Uri(_Photo),
        CachingEnabled = false
      };
      MainThread.BeginInvokeOnMainThread(() =>
      {
        try
        {
          // Clears the previous map content and any zone turn before drawing. The pickup pin is
          // always shown.
          MapClean();
          ClearZoneTurn();
          map.Pins.Add(PinStart);
          // The destination pin, both routes and the zoom are applied only when GuestKm is above
          // zero. The zoom uses the same midpoint and half-distance radius as ShowHideData.
          if (SocketTcp.Trip.Props.GuestKm > 0)
          {
            double _Ln1 = _AddressPick.StartLocation.Lng;
            double _Ln2 = _AddressDrop.StartLocation.Lng;
            double _Lt1 = _AddressPick.StartLocation.Lat;
            double _Lt2 = _AddressDrop.StartLocation.Lat;
            double _Ln = (_Ln1 + _Ln2) / 2;
            double _Lt = (_Lt1 + _Lt2) / 2;
            double _Ra = (double)SocketTcp.Trip.Props.GuestKm / 2;
            var to = new Location(_Lt, _Ln);
            var distance = Distance.FromKilometers(_Ra);
            MapSpan rangeMap = MapSpan.FromCenterAndRadius(to, distance);
            map.Pins.Add(PinEnd);
            map.MapElements.Add(routeToPickup);
            map.MapElements.Add(routeOfTrip);
            map.MoveToRegion(rangeMap);
          }
          listTripStops.BindingContext = StopsListView;
          listTripStops.ItemsSource = StopsListView.TripStops;
          // Only the first space-separated word of the client name is shown.
          lblClientName.Text = SocketTcp.Trip.Props.ClientName.Split(" ")[0];
          lblKm.Text = SocketTcp.Trip.GuestDistance.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm;
          lblPrice.Text = "$" + SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice);
          ImgUserFace.Source = imageSource;
        }
        catch (Exception) { }
      });
      // This navigation is not ordered after the main-thread block above, which is only queued.
      // The accept sound plays after navigation completes.
      await Shell.Current.GoToAsync("//ServicePage");
      await PlaySound(ButtonsSoundsEnum.AcceptService);
    }
    catch (Exception ex)
    {
      Gbl.LogErrorHttp("ServicePage.GotTripsData:" + ex.Message);
    }
  }

  // Borrar los datos del servicio
  private async void CleanTripsData()
  {
    try
    {
      // Resets the map, stop list and photo. The labels are refilled from the current
      // SocketTcp.Trip, using GuestKm and GuestPriceClient rather than the GuestDistance and
      // PriceTotal values that GotTripsData shows.
      MainThread.BeginInvokeOnMainThread(() =>
      {
        MapClean();
        StopsListView.TripStops.Clear();
        ImgUserFace.Source = "userneutral.png";
        listTripStops.ItemsSource = StopsListView.TripStops;
        lblClientName.Text = SocketTcp.Trip.Props.ClientName.Split(" ")[0];
        lblKm.Text = SocketTcp.Trip.Props.GuestKm.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm;
        lblPrice.Text = "$" + SocketTcp.Trip.Props.GuestPriceClient.ToString(Gbl.FmtPrice);
      });
      await Shell.Current.GoToAsync("//ServicePage");
    }
    catch (Exception ex)
    {
      Gbl.LogErrorHttp("ServicePage.CleanTripsData:" + ex.Message);
    }
  }
}
