/*
 * Keeps the service page's buttons, status image, countdown label, price display and zone-turn
 * panel in step with the trip status held by SocketTcp. StatusHasChanged reacts to status events,
 * and OnShow repaints from the current SocketTcp.Status; both queue their control changes with
 * BeginInvokeOnMainThread. A three-minute cancel countdown runs in BucleShowCancelButton. That
 * countdown shares the swTimer flag and the thTimeCounter reference with ShowCancelButton, which
 * starts it, and with FreeCancelCounter, which stops it. ServiceMeterSet, ServiceMeterStart and
 * ServiceMeterStop wrap TaxiMeter and push status changes through SocketTcp.SetStatus, while
 * GetZoneTurn and ClearZoneTurn fetch or drop the driver's zone turn over HTTP.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using LantaNia.AppModel;
using LantaNia.AppServices;
using LantaNia.AppViews;
using Microsoft.Maui.Controls;


namespace LantaNia;
public partial class ServicePage : ContentPage
{
    async private void StatusHasChanged(object? sender, EventArgs e)
    {
        // The cast runs before the try block, so e must be a StatusChangedEventArgs.
        StatusChangedEventArgs args = (StatusChangedEventArgs)e;
        try
        {
            // Every status first disables the three action buttons and hides the cancel button,
            // which also resets its image. NONE then hides the action grid and trip data. WAITING
            // and BUSY show the grid and the current location but hide the data. Any other status
            // shows both.
            MainThread.BeginInvokeOnMainThread(() =>
             {
                 btnOnOff.IsEnabled  = false;
                 btnLeft.IsEnabled   = false;
                 btnRight.IsEnabled  = false;
                 btnCancel.IsVisible = false;
                 btnCancel.Source    = "cancelred.png";

                 switch (args.Status)
                 {
                     case "NONE":
                         gridBtnActions.IsVisible = false;
                         ShowHideData(false);
                         break;

                     case "WAITING":
                     case "BUSY":
                         gridBtnActions.IsVisible = true;
                         MapShowCurLoc            = true;
                         ShowHideData(false);
                         break;

                     default:
                         gridBtnActions.IsVisible = true;
                         ShowHideData(true);
                         break;
                 }
             });

            // Each case queues its own update of the status, left and right images. Only NONE,
            // WAITING, BUSY and unrecognised statuses re-enable btnOnOff, so it stays disabled
            // from the reset above while a trip is in a trip status.
            switch (args.Status)
            {
                case "NONE":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnOnOff.IsEnabled  = true;

                        btnStatus.Source    = "btn_offline.png";
                        btnLeft.Source      = "button_yellow.png";
                        btnRight.Source     = "button_white.png";
                        btnCancel.IsVisible = true;

                        // Both NONE and WAITING clear the trip data and stop any running cancel
                        // countdown.
                        CleanTripsData();
                        FreeCancelCounter();
                    });
                    break;

                case "WAITING":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnOnOff.IsEnabled = true;

                        btnStatus.Source  = "btn_waiting.png";
                        btnLeft.Source    = "btnbussy.png";
                        btnRight.Source   = "btnonturn.png";

                        CleanTripsData();
                        FreeCancelCounter();
                    });
                    break;

                // REJECTED clears trip data and the countdown like WAITING, but leaves btnOnOff
                // disabled.
                case "REJECTED":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_rejected.png";
                        btnLeft.Source    = "btnbussy.png";
                        btnRight.Source   = "btnwaiting.png";

                        CleanTripsData();
                        FreeCancelCounter();
                    });
                    break;

                case "ONPICKUP":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source    = "btn_onpickup.png";
                        btnLeft.Source      = "btnonfront.png";
                        btnRight.Source     = "btnonroute.png";

                        // In ONPICKUP the cancel button shows a chevron image; the reset at the
                        // top of the next status change sets it back to cancelred.png.
                        btnCancel.Source    = "chevron_right.png";
                        btnCancel.IsVisible = true;

                        FreeCancelCounter();
                    });
                    break;

                case "ONFRONT":
                    // ONFRONT does not call FreeCancelCounter, so a countdown already running
                    // keeps going; the finally block leaves btnLeft disabled to match.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source    = "btn_onfront.png";
                        btnLeft.Source      = "btnonfront.png";
                        btnRight.Source     = "btnonroute.png";

                        btnCancel.Source    = "cancelred.png";
                        btnCancel.IsVisible = true;
                    });
                    break;

                case "ONSTOP":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source    = "btn_onstop.png";
                        btnLeft.Source      = "btnonroute.png";
                        btnRight.Source     = "btncompleted.png";

                        btnCancel.IsVisible = false;
                    });
                    break;

                case "ONROUTE":
                case "ONROAD":
                    // ONROUTE and ONROAD are treated as the same status here and in OnShow.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source    = "btn_onroute.png";
                        btnLeft.Source      = "btnonstop.png";
                        btnRight.Source     = "btncompleted.png";
                    });
                    break;

                case "ONDONE":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_completed.png";
                        btnLeft.Source    = "btnprice.png";
                        btnRight.Source   = "btnavailable.png";
                    });
                    break;

                case "BUSY":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_bussy.png";
                        btnLeft.Source    = "btnonroad.png";
                        btnRight.Source   = "btnavailable.png";

                        btnOnOff.IsEnabled = true;
                    });
                    break;

                default:
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnOnOff.IsEnabled = true;
                    });
                    break;
            }

            await Task.Run(() =>
            {
                return true;
            });

        }
        catch (Exception ex)
        {
            // Errors are only logged; UI updates already queued still run.
            Gbl.LogErrorHttp("ServicePage.StatusHasChanged:" + ex.Message);
        }
        finally
        {
            // This is queued whether or not the switch threw, so the left and right buttons
            // disabled at the top are turned back on after the status updates.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // In ONFRONT, btnLeft stays disabled here; the cancel countdown re-enables it once
                // it ends.
                if (args.Status != "ONFRONT")
                {
                    btnLeft.IsEnabled = true;
                }
                btnRight.IsEnabled = true;
            });
        }
    }

    async private void UserNotLogged(object? sender, EventArgs e)
    {
        try
        {
            // Because the cast is inside the try, wrong argument types are logged, not thrown.
            NotLoggedEventArgs args = (NotLoggedEventArgs)e;

            // args is shared with any other handler of the same event, so they see the extended
            // message too.
            args.Msg = args.Msg + @", Desea hacer login?";

            // No status follows a start without a driver, so the on/off button is enabled again
            // here.
            MainThread.BeginInvokeOnMainThread(() => btnOnOff.IsEnabled = true);
            // DisplayAlert returns true for the accept button, the first of the two choices.
            bool answer = await DisplayAlert("LOG IN?", args.Msg, "Si", "No");
            if (answer)
            {
                await Navigation.PushAsync(new Login());
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.UserNotLogged:" + ex.Message);
        }
    }

    async private void OnShow()
    {
        try
        {
            // This callback already runs on the main thread, so the nested BeginInvokeOnMainThread
            // calls only queue the grid change for a later pass after the awaited stop list.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (SocketTcp.Status == "NONE")
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        gridBtnActions.IsVisible = false;
                    });
                }
                else
                {
                    // A trip id of zero or less selects the STREET stop list, and a positive id
                    // selects the APP list.
                    if (SocketTcp.Trip.Props.id <= 0)
                    {
                        await ShowStopsListView("STREET");

                    }
                    else
                    {
                        await ShowStopsListView("APP");
                    }
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        gridBtnActions.IsVisible = true;

                    });
                }

                if (SocketTcp.Status == "WAITING")
                {
                    btnCancel.IsVisible = false;
                }
            });

            // This switch covers fewer statuses than StatusHasChanged. ONPICKUP, ONSTOP, BUSY,
            // REJECTED and NONE fall into default and get the offline images and the off image.
            // Only WAITING, ONFRONT and default set btnOnOff's image.
            switch (SocketTcp.Status)
            {
                case "WAITING":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_waiting.png";
                        btnLeft.Source    = "btnbussy.png";
                        btnRight.Source   = "btnonturn.png";

                        btnOnOff.Source   = "button_on.png";
                    });
                    break;

                case "ONFRONT":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_onfront.png";
                        btnLeft.Source    = "btnonfront.png";
                        btnRight.Source   = "btnonroute.png";

                        btnOnOff.Source   = "button_on.png";
                    });
                    break;

                case "ONROAD":
                case "ONROUTE":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_onroute.png";
                        btnLeft.Source    = "btnonstop.png";
                        btnRight.Source   = "btncompleted.png";
                    });
                    break;

                case "ONDONE":
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_completed.png";
                        btnLeft.Source    = "btnprice.png";
                        btnRight.Source   = "btnavailable.png";
                    });
                    break;
                default:
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        btnStatus.Source  = "btn_offline.png";
                        btnLeft.Source    = "btn_yellow.png";
                        btnRight.Source   = "btn_white.png";

                        btnOnOff.Source   = "button_off.png";
                    });
                    break;
            }

            await Task.Run(() =>
            {
                return true;
            });

        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.OnShow:" + ex.Message);
        }
    }

    /// <summary>
    /// A countdown starts only when thTimeCounter is null, so a second call while one runs does
    /// nothing. btnLeft is changed without BeginInvokeOnMainThread, so this is expected to run on
    /// the main thread.
    /// </summary>
    async private void ShowCancelButton()
    {
        try
        {
            if (thTimeCounter == null)
            {
                btnLeft.IsEnabled = false;

                // Set before the thread starts, so a FreeCancelCounter right after this still
                // stops it.
                swTimer = true;
                // BucleShowCancelButton is async void, so this thread ends at its first await and
                // the loop continues on thread-pool continuations; thTimeCounter stays set until
                // the loop's finally clears it.
                thTimeCounter = new System.Threading.Thread(BucleShowCancelButton);
                thTimeCounter.Start();
            }

            await Task.Run(() =>
            {
                return true;
            });

        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.ShowCancelButton:" + ex.Message);
        }
    }

    /// <summary>
    /// This method clears swTimer, then polls every 200 ms until the countdown's finally block sets
    /// thTimeCounter to null. The label is reset only after the loop can no longer overwrite it.
    /// With no countdown running, thTimeCounter is already null and the label resets at once. Since
    /// the loop checks the flag once a second, the wait lasts up to about a second. Being async
    /// void, callers such as StatusHasChanged do not wait for it.
    /// </summary>
    async private void FreeCancelCounter()
    {
        try
        {
            swTimer = false;
            while (thTimeCounter != null)
            {
                await Task.Delay(200);
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblCronoMeter.Text = "00:00:00";

            });
            await Task.Run(() =>
            {
                return true;
            });

        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.ShowCancelButton:" + ex.Message);
        }
    }


    /// <summary>
    /// Both action buttons are disabled, the meter is stopped, and the price is recalculated.
    /// Distance and total then go to the labels, and a popup shows total, distance and minutes. The
    /// finally block re-enables the buttons whether or not any of this failed.
    /// </summary>
    async private void ShowPrice()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                btnLeft.IsEnabled   = false;
                btnRight.IsEnabled  = false;
            });

            // ServiceMeterStop returns only once TaxiMeter.IsRunning is false, so CalcPriceAsync
            // reads a stopped meter.
            await ServiceMeterStop();
            await SocketTcp.Trip.CalcPriceAsync(true);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblKm.Text    = "🏁"+SocketTcp.Trip.FactDistance.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm;
                lblPrice.Text = "$" + SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice);
            });
            
            // Each of the three lines ends with Environment.NewLine, so the popup text ends with a
            // line break.
            var lines = "";
            lines = lines + "Total $" + SocketTcp.Trip.Props.PriceTotal.ToString(Gbl.FmtPrice) + Environment.NewLine;
            lines = lines + SocketTcp.Trip.FactDistance.ToString(Gbl.FmtKmMin) + SocketTcp.Trip.MileKm +"." + Environment.NewLine;
            lines = lines + SocketTcp.Trip.Props.FactMin.ToString(Gbl.FmtKmMin) + "Min." + Environment.NewLine;

            var popup = new LantaNia.AppViews.TextViewPopup(lines, "etiqueta_precio.png");
            popup.LblMsg.FontSize = 36;
            popup.LblMsg.HorizontalOptions = LayoutOptions.Center;
            popup.ImgIcon.HeightRequest = 120;

            // Because the popup is awaited, the buttons stay disabled until it closes and the
            // finally block runs.
            await this.ShowPopupAsync(popup, new PopupOptions { Shape = null }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.ShowPrice:" + ex.Message);
        }
        finally
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                btnLeft.IsEnabled = true;
                btnRight.IsEnabled = true;

            });
        }
    }

    async private void BucleShowCancelButton()
    {
        try
        {
            // TimeOnly holds the remaining three minutes; formatted as mm:ss it starts at 03:00.
            TimeOnly oTime = new TimeOnly(0, 3, 0);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                lblCronoMeter.Text = oTime.ToString("mm:ss");

                btnCancel.IsEnabled = false;
            });

            // swTimer can be cleared by the callback below, FreeCancelCounter, ServiceMeterSet or
            // ServiceMeterStart; the loop sees it on its next check, up to a second later.
            while (swTimer == true)
            {
                await Task.Delay(1000);

                // The decrement runs on the main thread, so the captured oTime is only changed
                // there. For example, from 180 seconds the 180th callback reaches 00:00, clears
                // swTimer and re-enables btnLeft. The worker may already be in its next one-second
                // delay, so it exits one iteration later.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // When less than a second is left, the time is set to zero, because TimeOnly
                    // would reject a negative tick count.
                    if (oTime.Ticks >= TimeSpan.TicksPerSecond)
                    {
                        oTime = new TimeOnly(oTime.Ticks - TimeSpan.TicksPerSecond);
                    }
                    else
                    {
                        oTime = new TimeOnly(0);
                    }
                    lblCronoMeter.Text = oTime.ToString("mm:ss");

                    if (oTime.Minute <= 0 && oTime.Second <= 0)
                    {
                        swTimer = false;
                        btnLeft.IsEnabled = true;
                    }
                });
            }

            // This runs after the loop however it ended, whether the countdown reached zero or
            // another method cleared swTimer.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                btnCancel.IsEnabled = true;
            });
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.BucleShowCancelButton:" + ex.Message);
        }
        finally
        {
            // Clearing thTimeCounter here lets FreeCancelCounter's wait finish and lets
            // ShowCancelButton start a new countdown.
            thTimeCounter = null;
        }
    }

    /// <summary>
    /// Clearing swTimer stops any cancel countdown. Only when TaxiMeter.Set leaves IsSetOk true
    /// does this show the STREET stop list for trips without a positive id and send pStatus with
    /// "0". When the set fails, nothing is sent and no message is shown.
    /// </summary>
    async private Task ServiceMeterSet(String pStatus)
    {
        try
        {
            swTimer = false;
            await TaxiMeter.Set();
            if (TaxiMeter.IsSetOk == true)
            {
                if (SocketTcp.Trip.Props.id <= 0)
                {
                    await ShowStopsListView("STREET");
                }
                await SocketTcp.SetStatus(pStatus, "0");
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.ServiceMeterSet:" + ex.Message);
        }
    }

    /// <summary>
    /// Relies on an earlier successful ServiceMeterSet; with IsSetOk not true it only shows a retry
    /// alert. The status is sent before TaxiMeter.Start, so the meter starts after SetStatus
    /// completes. Errors go to an alert here rather than the log.
    /// </summary>
    async private Task ServiceMeterStart(String pStatus)
    {
        try
        {
            swTimer = false;
            if (TaxiMeter.IsSetOk == true)
            {
                await SocketTcp.SetStatus(pStatus, "0");
                TaxiMeter.Start();
            }
            else
            {
                await DisplayAlert("Alerta", @"Intente nuevamente ENFRENTE/OCUPADO", "OK");
            }

            await Task.Run(() =>
            {
                return true;
            });

        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    async private Task ServiceMeterStop()
    {
        try
        {
            // Stop is followed by polling IsRunning every 200 ms, so the task completes only once
            // the meter reports it has halted.
            TaxiMeter.Stop();
            while (TaxiMeter.IsRunning == true)
            {
                await Task.Delay(200);
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.ServiceMeterStop:" + ex.Message);
        }
    }

    /// <summary>
    /// Posts the token and driver id to Driver/GetZoneTurn and reads the Turn object from the
    /// reply. A turn number above zero is stored in SocketTcp.Turn and shown. A null result or a
    /// turn of zero or less goes to ClearZoneTurn, which also posts Driver/DropZoneTurn.
    /// </summary>
    async private void GetZoneTurn()
    {
        try
        {
            AppZoneTurnModel Turn = new AppZoneTurnModel();
            string token = await Gbl.GetCurToken();

            var formData = new FormUrlEncodedContent([
                    new KeyValuePair<string, string>("Token", token),
                        new KeyValuePair<string, string>("DriverId", Gbl.User.Id.ToString())
            ]);

            var httpRet = await HttpHelper.HttpPostRequest("Driver/GetZoneTurn", formData, 0);
            Turn = (AppZoneTurnModel)JsonHelper.GetObjectByPath(Turn, httpRet, "Turn");
            if (Turn != null)
            {
                if (Turn.Turn > 0)
                {
                    SocketTcp.Turn = Turn;
                    // ShowZoneTurn and ClearZoneTurn are async void and run without being awaited.
                    ShowZoneTurn();
                }
                else
                {
                    ClearZoneTurn();
                }
            }
            else
            {
                ClearZoneTurn();
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.GetZoneTurn:" + ex.Message);
        }
    }

    /// <summary>
    /// The zone panel is shown with SocketTcp.Turn's zone name and number, and a long toast repeats
    /// them. For a zone named A with turn 3, the toast reads ZONA:A - #3. The inner try swallows
    /// any UI error, so failures inside the callback are not logged.
    /// </summary>
    async private void ShowZoneTurn()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    GridTurno.IsVisible = true;
                    lblTurnoZona.Text = "🏢" + SocketTcp.Turn.ZoneName;
                    lblTurnoNum.Text  = SocketTcp.Turn.Turn + "🚖";

                    var turnText = "ZONA:"+SocketTcp.Turn.ZoneName + " - #"+ SocketTcp.Turn.Turn;
                    var toast = Toast.Make(turnText, CommunityToolkit.Maui.Core.ToastDuration.Long, 18);
                    var cancellationTokenSource = new CancellationTokenSource();

                    // The toast is shown without awaiting, and its token source is never cancelled
                    // in this code, so it runs for its full long duration.
                    _ = toast.Show(cancellationTokenSource.Token);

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
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.NotifyZoneTurn:" + ex.Message);
        }
    }

    async private void NotifyZoneTurn()
    {
        try
        {

            // Plays the NotiOnTurn sound; a failure is logged rather than thrown.
            await PlaySound(ButtonsSoundsEnum.NotiOnTurn);
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.NotifyZoneTurn:" + ex.Message);
        }
    }

    /// <summary>
    /// Local turn state and the panel are reset before the server call, so they stay cleared even
    /// if the request fails. The panel and labels are set without BeginInvokeOnMainThread, so this
    /// is expected to run on the main thread. The server reply is passed to ToastShow.
    /// </summary>
    async private void ClearZoneTurn()
    {
        try
        {
            SocketTcp.Turn = new AppZoneTurnModel();
            GridTurno.IsVisible = false;
            lblTurnoZona.Text = "🏢";
            lblTurnoNum.Text = "🚖";

            string token = await Gbl.GetCurToken();
            var formData = new FormUrlEncodedContent([
                    new KeyValuePair<string, string>("Token", token),
                    new KeyValuePair<string, string>("DriverId", Gbl.User.Id.ToString())
            ]);

            var httpRet = await HttpHelper.HttpPostRequest("Driver/DropZoneTurn", formData, 0);
            ToastShow(httpRet);
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.NotifyZoneTurn:" + ex.Message);
        }
    }
}
