/*
 * Starts a background login check when the shell is built, and once that check finishes in any way
 * it connects the static SocketTcp client and subscribes to its events. If no user is logged in,
 * it pushes the Login page and polls once a second until Gbl.User.Id becomes positive before
 * connecting. Socket events then drive the shell. Status checks update a toolbar icon, server
 * messages become system notifications, and trip offers bring the app forward and show an accept
 * popup. The popup's answer either sends a REJECTED status or requests the trip. SendAwake lets
 * the driver ping the server or restart the socket, with toasts reporting the outcome.
 */
using LantaNia.AppModel;
using LantaNia.AppServices;
using LantaNia.AppViews;
using LantaNia.Platforms.Android;
using System.Text;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;

namespace LantaNia
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Runs CheckLog. Because CheckLog is async void, the thread itself ends at the first await
        /// that does not complete at once, and the rest continues on the thread pool.
        /// </summary>
        Thread? thChkUsr;
        public AppShell(IAppService appService, INotificationManagerService notiService)
        {
            InitializeComponent();
            try
            {
                _appService = appService;
                _notiService = notiService;

                // Running the login check on its own thread keeps the constructor from waiting on
                // it. Inside CheckLog, UI work is sent back with MainThread.
                thChkUsr = new Thread(CheckLog);
                thChkUsr.Start();

                lblCopyRight.Text = $"©{DateTime.Now.Year}, Icons by Icons8";

            }
            catch (Exception ex)
            {
                // Errors during construction are only logged, so the shell is still created.
                AppModel.Gbl.LogErrorHttp($"AppShell.AppShell:{ex.Message}");
            }

        }//CTor
        async void OnGotNotification(object sender, EventArgs e)
        {
            NotiEventArgs evt = (NotiEventArgs)e;
            try
            {
                // The server's message is shown as a system notification under a fixed title.
                _notiService.SendNotification("Lantania", evt.Message);
                await Task.Run(() =>
                {
                    return true;
                });

            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.CheckedConnStatus:{ex.Message}");
            }
        }

        async void CheckedConnStatus(object sender, EventArgs e)
        {
            CheckedConnStatusEventArgs evt = (CheckedConnStatusEventArgs)e;
            try
            {
                // The event may be raised off the UI thread, so the icon is changed on the main
                // thread. When online, the icon turns green for one second and then shows the
                // online icon, so each check blinks once. When SocketTcp.Status is "NONE", the
                // hibernate icon replaces both cases, even after the blink.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (evt.OnLine)
                    {
                        tbiConnStatus.IconImageSource = "circle_green.png";
                        await Task.Delay(1000);
                        tbiConnStatus.IconImageSource = "encender.png";
                    }
                    else
                    {
                        tbiConnStatus.IconImageSource = "apagar.png";
                    }
                    if (AppServices.SocketTcp.Status.Equals("NONE"))
                    {
                        tbiConnStatus.IconImageSource = "hibernate.png";
                    }
                });
                await Task.Run(() =>
                {
                    return true;
                });

            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.CheckedConnStatus:{ex.Message}");
            }
        }
        async void AcceptTripsData(object sender, EventArgs e)
        {
            AcceptTripDataEventArgs evt = (AcceptTripDataEventArgs)e;

            try
            {
                try
                {
                    _appService.BringToForeground();
                    Gbl.notificationManager.SendNotification("Lantania", "NUEVO SERVICIO");

                }
                catch (Exception ex)
                {
                    AppModel.Gbl.LogErrorHttp($"AppShell.AcceptTripsData1:{ex.Message}");
                }

                // Without a socket client, the offer stops here, after the foreground and
                // notification steps have already been tried.
                if (AppServices.SocketTcp.SockClient == null)
                {
                    return;
                }
                // The driver's status becomes ONACCEPT before the popup appears, while the offer
                // is being decided.
                await SocketTcp.SetStatus("ONACCEPT", "0");

                {

                    // Navigation is awaited so that the service page is shown before the popup
                    // opens over it.
                    await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("//ServicePage"));
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            ServiceAcceptPopup svc = new ServiceAcceptPopup(evt.TripId, evt.TripCost, evt.TripAddStart, evt.TripAddEnd, evt.PickDistance, evt.PickTime);
                            svc.WidthRequest = Gbl.PopupMaxWidth;
                            var result = await this.ShowPopupAsync<bool>(svc, new PopupOptions { Shape = null }, CancellationToken.None);

                            // On a false result, the offered trip id and the current user id are
                            // written to the shared SocketTcp.Trip before the REJECTED status is
                            // sent.
                            if (result.Result == false)
                            {
                                SocketTcp.Trip.Props.id = evt.TripId;
                                SocketTcp.Trip.Props.DriverId = Gbl.User.Id;

                                await SocketTcp.SetStatus("REJECTED", "0");
                                return;
                            }

                            // Requests the accepted trip. AskForTrip is async void, so this call
                            // does not wait for the request to finish.
                            AskForTrip(evt.TripId.ToString());
                        }
                        catch (Exception ex)
                        {
                            AppModel.Gbl.LogErrorHttp($"AppShell.AcceptTripsData3:{ex.Message}");
                            // As after a failed trip request, the driver waits for offers again.
                            await SocketTcp.SetStatus("WAITING", "0");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.AcceptTripsData2:{ex.Message}");
            }
        }
        async void AskForTrip(string data)
        {
            try
            {
                await SocketTcp.TripDoRequest(data);
            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.AskForTrip:{ex.Message}");
                // When the trip request fails, the driver's status goes back to WAITING so new
                // offers can arrive.
                await SocketTcp.SetStatus("WAITING", "0");
            }
        }
        async void CheckLog()
        {
            try
            {
                if (await Gbl.User_.IsLogged() == false)
                {
                    await MainThread.InvokeOnMainThreadAsync(() => Navigation.PushAsync(new Login()));
                    // Waits with no timeout and ends only once the logged-in user has a positive
                    // id.
                    while (Gbl.User.Id <= 0)
                    {
                        await Task.Delay(1000);
                    }
                    // This return still runs the finally block, so the socket is set up right
                    // after login completes.
                    return;
                }
            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.CheckLog:{ex.Message}");
            }
            finally
            {
                // The socket is set up in all three paths: already logged in, after the login
                // wait, and after a logged error.
                await SetSocket();
            }
        }

        int connClickCo = 0;
        readonly IAppService _appService;
        readonly INotificationManagerService _notiService;

        async Task SetSocket()
        {
            try
            {

                // Each call to SetSocket adds the handlers again. CheckLog calls it once per
                // shell.
                SocketTcp.Set(AppConfigModel.ListenIP, AppConfigModel.ListenPort);
                SocketTcp.AcceptTripData += AcceptTripsData;
                SocketTcp.CheckedConnStatus += CheckedConnStatus;
                SocketTcp.GotNotification += OnGotNotification;

                ToastShow($"Server Setted:{AppConfigModel.OfficeName}");

                await Task.Run(() =>
                {
                    return true;
                });

            }
            catch (Exception ex)
            {
                AppModel.Gbl.LogErrorHttp($"AppShell.SetSocket:{ex.Message}");
            }
        }

        async void SendAwake(object sender, EventArgs args)
        {
            try
            {
                 
                if (SocketTcp.SockClient != null)
                {
                    if (SocketTcp.SockClient.Client.Connected)
                    {
                        // The ASCII bytes of the marker are written straight to the underlying
                        // socket, with no framing.
                        byte[] Txt = Encoding.ASCII.GetBytes("[AWAKE]");
                        SocketTcp.SockClient.Client.Send(Txt);

                        ToastShow("AWAKE Sent.");
                    }
                    else
                    {
                        ToastShow("Socket Not Connected.");
                    }
                }
                else
                {
                    // A null client triggers SocketTcp.Start, and the toast reports the null state
                    // that was found.
                    SocketTcp.Start();
                    ToastShow("Socket Is Null.");
                }
                await Task.Run(() =>
                {
                    return true;
                });

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Static, so socket handlers on any thread can call it. The toast is built on the main
        /// thread at font size 18, and its token is never cancelled. Any error while showing it is
        /// ignored.
        /// </summary>
        static async void ToastShow(string message)
        {
            try
            {

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var cts = new CancellationTokenSource();
                        var toast = Toast.Make(message,ToastDuration.Short, 18).Show(cts.Token);
                    }
                    catch (Exception)
                    {
                    }

                });
                await Task.Run(() => true);
            }
            catch (Exception)
            {
            }
        }
    }

}
