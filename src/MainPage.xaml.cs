/*
 * The page fills its labels from the office configuration and the global user, sizes popups to the
 * screen and looks up the notification service. Each time it appears it checks background location
 * permission. If that is missing, it explains why using text read from a file and asks the user. A
 * "NO" answer ends there; otherwise it keeps the screen on and starts a chain of permission
 * requests that ends at the overlay settings screen. Two event handlers show a contact popup and
 * schedule a local notification. Most errors are logged through Gbl.LogErrorHttp or the console
 * rather than thrown.
 */
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Extensions;
using LantaNia.AppModel;
using LantaNia.AppViews;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Converters;
using Microsoft.Maui.Platform;
using Plugin.LocalNotification;
using ApplicationModel = Microsoft.Maui.ApplicationModel;

namespace LantaNia
{
    public partial class MainPage : ContentPage
    {
        int count = 0;

        readonly CommunityToolkit.Maui.IPopupService _popupService;
        public MainPage(IPopupService popupService)
        {
            InitializeComponent();

            // If a label or the width fails, the error is logged and construction goes on, leaving
            // Gbl.PopupMaxWidth at its earlier value.
            try
            {
                this._popupService = popupService;
                lblMessage.Text = AppConfigModel.OfficeName;
                imgFlag.Source = AppConfigModel.OfficeFlag;
                lblMessage2.Text = AppModel.Gbl.User.Name;

                // Pixel width divided by density gives device-independent units, and the popup
                // gets 96% of that; for example, 1080 px at density 2.75 is about 392.7 units, so
                // the popup is about 377 wide.
                Gbl.PopupMaxWidth = DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.Current.MainDisplayInfo.Density * 0.96;

            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("MainPage.MainPage:" + ex.Message);
            }
            try
            {
                // The null-conditional chain sets Gbl.notificationManager to null instead of
                // throwing if the application, main page, handler or MAUI context is not yet set.
                Gbl.notificationManager = Microsoft.Maui.Controls.Application.Current?.MainPage?.Handler?.MauiContext?.Services.GetService<INotificationManagerService>();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Verificar el estado del permiso
            try
            {
                // This check only decides whether to show the explanation; the actual request
                // happens later in CheckPermissions.
                var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                if (status != PermissionStatus.Granted)
                {
                    var content = await Gbl.ReadTextFile("MsgBGLocation.txt");
                    var result = await DisplayAlert("📜 PERMISO DE UBICACIÓN", content, "SI", "NO");
                    // Declining returns before KeepScreenOn and CheckPermissions run, so no
                    // permissions are requested on this appearance; the check repeats the next
                    // time the page appears.
                    if (!result)
                    {
                        await DisplayAlert("LANTANIA", "La app necesita permisos en segundo plano para poder brindar los servicios al taxi mas cercano y por seguridad del mismo taxista y pasajero.", "OK");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("ServicePage.SiginClicked:" + ex.Message);
            }
            try
            {
                // KeepScreenOn is not reset in OnDisappearing, so it stays on after the page is
                // left.
                DeviceDisplay.Current.KeepScreenOn = true;
                // Not awaited: the permission requests run on after OnAppearing continues, and
                // since the method is async void, it logs its own errors.
                CheckPermissions();

                await Task.Run(() =>
                {
                    return true;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                base.OnDisappearing();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Requests run one after another in a fixed order: background location, storage write,
        /// storage read, notifications, then overlay. Each is asked for only when not already
        /// granted. RequestAsync results are ignored, so a denial does not stop the later requests,
        /// but any exception skips the rest and is logged.
        /// </summary>
        private async void CheckPermissions()
        {
            try
            {
                var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();

                if (status != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.LocationAlways>();
                }
                status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

                if (status != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.StorageWrite>();
                }

                status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();

                if (status != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.StorageRead>();
                }
                status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

                if (status != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.PostNotifications>();
                }

                RequestOverlayPermission();
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("MainPage.CheckPermissions:" + ex.Message);
            }
        }

        public void RequestOverlayPermission()
        {
            try
            {
                // Overlay permission is a runtime setting only from API 23 (M), so older versions
                // skip it; otherwise the system settings page for this app's package is opened
                // through a "package:" URI.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M && !Settings.CanDrawOverlays(ApplicationModel.Platform.CurrentActivity))
                {
                    Intent intent = new Intent(Settings.ActionManageOverlayPermission, Android.Net.Uri.Parse("package:" + ApplicationModel.Platform.CurrentActivity.PackageName));
                    ApplicationModel.Platform.CurrentActivity.StartActivity(intent);
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("MainPage.CheckPermissions:" + ex.Message);

                // The rethrow reaches the catch in CheckPermissions, so the same error is logged
                // twice under the same tag.
                throw;
            }
        }

        private async void OnCounterClicked(object sender, EventArgs e)
        {
            try
            {
                var popup = new TextViewPopup("https://contact.example - contacto@contact.example - +57(000)555-0100 - +57(000)555-0101.", "");
                // Gbl.PopupMaxWidth is set in the constructor, so the popup matches the
                // screen-derived width.
                popup.WidthRequest = Gbl.PopupMaxWidth;
                var result = await this.ShowPopupAsync<bool>(popup, new PopupOptions { Shape = null }, CancellationToken.None);
                // Either popup result writes the current time of day into lblMessage1.
                if (result.Result)
                {
                    this.lblMessage1.Text = DateTime.Now.TimeOfDay.ToFormattedString("HH:mm:ss") + "";
                }
                else
                {
                    this.lblMessage1.Text = DateTime.Now.TimeOfDay.ToFormattedString("HH:mm:ss") + "";
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("MainPage.OnCounterClicked:" + ex.Message);
            }
        }
        private void NotyCounter(object sender, EventArgs e)
        {
            try
            {
                // The fixed id 1000 ties every tap to the same notification; it first fires about
                // five seconds after the tap and repeats once a day.
                var notificationRequest = new NotificationRequest
                {
                    NotificationId = 1000,
                    Title = "Lantania",
                    Subtitle = "Hello Driver",
                    Description = "Stay Tuned",
                    BadgeNumber = 42,
                    Schedule = new NotificationRequestSchedule
                    {
                        NotifyTime = DateTime.Now.AddSeconds(5),
                        NotifyRepeatInterval = TimeSpan.FromDays(1)
                    }
                };
                LocalNotificationCenter.Current.Show(notificationRequest);
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("MainPage.NotyCounter:" + ex.Message);

            }
        }

        private static async void ToastShow(string message)
        {
            try
            {
                // The toast is built and shown on the main thread. BeginInvokeOnMainThread returns
                // at once, so errors inside the lambda are caught by the inner try, not the outer
                // one, and are discarded.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var cancellationTokenSource = new CancellationTokenSource();
                        var oToast = Toast.Make(message, CommunityToolkit.Maui.Core.ToastDuration.Short, 18);
                        oToast.Show(cancellationTokenSource.Token);

                    }
                    catch (Exception ex)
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

            }
        }

    }

}
