/*
 * Android code-behind for an info page. The constructor reads the device's Android ID and fills
 * the labels with the app version, build and that ID. The buttons open a web page, copy the ID to
 * the clipboard, or rebuild the local database data on every third press. DeviceId is read once
 * and shared by the label and the copy handler. The press counter co lasts as long as the page
 * instance.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;

using Android.Provider;
using Android.Content;

namespace LantaNia;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AboutPage : ContentPage
{
    public AboutPage()
    {
        InitializeComponent();
        // Any failure here is swallowed, which can leave DeviceId empty and the later labels
        // unset.
        try
        {
            DeviceId = Android.Provider.Settings.Secure.GetString(
                    Android.App.Application.Context.ContentResolver,
                    Android.Provider.Settings.Secure.AndroidId);
            lblVerSys.Text = $"VERSION: {AppInfo.VersionString} ({AppInfo.BuildString})";
            lblVersion.Text = "DATE: 2025.08.02.1";
            lblOSId.Text = "OS-ID: " + DeviceId;
            this.btnTime.Text = "© " + DateTime.Now.Year.ToString() + ", Icons by Icons8";
        }
        catch (Exception)
        {

        }
    }
    
    private string DeviceId { get; set; } = "";
    async void OnBtnClicked(object sender, EventArgs e)
    {
        try
        {
            await Browser.Default.OpenAsync("https://iconos8.es/");
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }
    static async void ToastShow(string message)
    {
        try
        {
            // ToastShow is static and fire-and-forget, so the toast is built and shown on the main
            // thread, and any error from it is dropped instead of reaching the caller.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    var cts = new CancellationTokenSource();
                    var toast = Toast.Make(message, ToastDuration.Short, 18);
                    toast.Show(cts.Token);
                }
                catch (Exception)
                {
                    // ignored
                }
            });
            await Task.Run(() => { return true; });

        }
        catch (Exception)
        {
        }
    }
    async void CopyOSIDClicked(object sender, EventArgs args)
    {
        LantaNia.AppViews.SpinnerPopup loadingPopup = new(string.Empty);

        try
        {

            // The spinner is closed in finally, whether the copy or the toast succeeds or throws.
            this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });


            await Clipboard.Default.SetTextAsync(this.DeviceId);

            var cts = new CancellationTokenSource();
            await Toast.Make($"OS-ID copiado al portapapeles.", ToastDuration.Long, 18).Show(cts.Token);

            return;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            loadingPopup.ClosePopup();
        }

    }
    /// <summary>
    /// Counts ClearData presses for this page instance. There is no time window, so the presses
    /// need not come close together.
    /// </summary>
    int co;
    async void ClearData(object sender, EventArgs args)
    {
        LantaNia.AppViews.SpinnerPopup loadingPopup = new(string.Empty);

        try
        {
            co++;
            // Example: the first two presses set co to 1 and 2 and show toasts asking for 2 and
            // then 1 more press. The third press makes co 3, shows the spinner, rebuilds the data,
            // resets co to 0 and waits one second.
            if (co >= 3)
            {
                this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
                var dManager = new LantaNia.AppData.SQLiteHelper();
                dManager.RecreateDBData();
                co = 0;
                await Task.Delay(1000);
            }
            else
            {
                ToastShow($"Press {3 - co} more times to clear data...");
            }
            return;
        }
        catch (Exception ex)
        {
            AppModel.Gbl.LogErrorHttp("AboutPage.ClearData:" + ex.Message);
            return;
        }
        finally
        {
            // co is 0 only after a completed reset, the only path that shows the spinner, so
            // earlier presses never try to close a popup that was never opened.
            if (co == 0)
            {
                loadingPopup.ClosePopup();
            }
        }

    }
}
