/*
 * Runs the login page: it reads the Android device ID when built, lets the user pick a server with
 * radio buttons, and handles sign-in, password reset, opening registration and copying the device
 * ID. Sign-in first asks the user to accept a privacy notice. It then writes the typed credentials
 * into the shared Gbl.User, asks Gbl.User_ to load that user from the server and bind this device,
 * and moves to MainPage only when Gbl.User ends up with a positive Id. Sign-in, password reset and
 * copying the device ID show a spinner popup until their finally block closes it.
 */
using LantaNia.AppModel;
using LantaNia.AppViews;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Plugin.Maui.Audio;

namespace LantaNia;

public partial class Login : ContentPage
{
    /// <summary>
    /// Set once in the constructor and read only when the device ID is copied to the clipboard.
    /// </summary>
    private string DeviceId { get; set; } = "";
    public Login()
	{
		InitializeComponent();
        try
        {
            DeviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver,
                                                                  Android.Provider.Settings.Secure.AndroidId); ;
            // Selects server 1 up front to match the LANTANIA-BAQ radio button, which the XAML
            // checks by default.
            MauiProgram.SetServer(1);
		}
        catch (Exception ) { throw; }
	}

	void OnOfficeRadioButtonCheckedChanged(object sender, CheckedChangedEventArgs e)
	{
        try
        {
            var radioButton = (RadioButton)sender;
            // The event fires for the button being unchecked too, so the IsChecked test keeps only
            // the newly selected one.
            if (radioButton != null && radioButton.Value != null && radioButton.IsChecked == true)
            {
                // Each radio button's Value is parsed as the server number; a non-numeric value
                // throws and is logged by the catch, and a negative number leaves the server
                // unchanged.
                int office = int.Parse(radioButton.Value.ToString());
                if (office >= 0)
                    MauiProgram.SetServer(office);
            }
        }
        catch (Exception ex) { Gbl.LogErrorHttp("Login.OnOfficeRadioButtonCheckedChanged:" + ex.Message); }
    }

    private void ShowPwClicked(object sender, EventArgs args)
	{
		try
        {
            // The icon is picked from the new state, so a hidden password shows "visible.png".
            txtPw.IsPassword = !txtPw.IsPassword;
            if (txtPw.IsPassword)
                btnShowHide.Source = "visible.png";
            else
                btnShowHide.Source = "invisible.png";
        }
        catch (Exception exp){ Console.WriteLine(exp.Message); }

	}

    private async void SiginClicked(object sender, EventArgs args)
    {
        try
        {
            // Sign-in goes on only after an explicit "SI"; if reading or showing the privacy notice
            // throws, the catch logs it and stops here too.
            string content = await Gbl.ReadTextFile("MsgPrivacy.txt");
            bool acceptPrivacy = await DisplayAlert("📜 PRIVACIDAD Y DATOS", content, "SI", "NO");
            if (!acceptPrivacy)
            {
                await DisplayAlert("LANTANIA", "Debe aceptar la política de privacidad para continuar.", "OK");
                return;
            }
        } catch (Exception exc) { Gbl.LogErrorHttp("ServicePage.SiginClicked:" + exc.Message); return; }
        // If anything below throws, resp stays empty and the final alert shows a blank message.
        string resp = "";
        var loadingPopup = new SpinnerPopup(string.Empty);
        try
        {            
            this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
            btnStart.IsEnabled = false;
            IAudioManager audioManager = AudioManager.Current;
            // The click sound's player and stream are disposed in the PlaybackEnded handler rather
            // than here, so they live until the sound finishes.
            var strm = await FileSystem.OpenAppPackageFileAsync(ButtonsSoundsEnum.Click);
            var player = audioManager.CreatePlayer(strm);
            player.PlaybackEnded += (s, e) => { player.Dispose(); strm.Dispose(); };
            player.Play();
            Gbl.User.Email = txtEmail.Text.Trim().Replace(" ", "");
            Gbl.User.Password = txtPw.Text.Trim().Replace(" ", "");
            await Gbl.User_.ReadFromServer();
            if (Gbl.User == null)
                resp = "Usuario o clave incorrecto.";
            else if (Gbl.User.Id <= 0)
                resp = "No se encontraron datos en el servidor.";
            else
            {
                // The device binding counts as accepted only when the returned text equals the
                // user's Id; for Id 42 the result must be "42".
                var ds = await Gbl.User_.SetDeviceId();
                if (ds == Gbl.User.Id.ToString())
                    resp = "Welcome, " + Gbl.User.Name;
                else
                {
                    resp = "Existe otro dispositivo asociado.";
                    // Replacing the shared user with a blank model and saving it leaves an Id that
                    // is not positive, so the finally block does not navigate.
                    Gbl.User = new AppUserModel();
                    await Gbl.User_.Save(Gbl.User);
                }
            }
        }
        catch (Exception exp) { Gbl.LogErrorHttp("Login.SiginClicked:" + exp.Message); }
        finally
        {
            loadingPopup.ClosePopup();
            btnStart.IsEnabled = true;
            // The alert is awaited first, so navigation happens only after the user dismisses it.
            await DisplayAlert("Lantania", resp, "OK");
            if (Gbl.User != null && Gbl.User.Id > 0)
                await Shell.Current.GoToAsync($"//{nameof(MainPage)}");
        }
    }

    private async void ForgetClicked(object sender, EventArgs args)
    {
        var loadingPopup = new SpinnerPopup(string.Empty);
        try
        {
            this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
            btnForget.IsEnabled = false;
            IAudioManager audioManager = AudioManager.Current;
            var audioStream = await FileSystem.OpenAppPackageFileAsync(ButtonsSoundsEnum.Click);
            var player = audioManager.CreatePlayer(audioStream);
            player.PlaybackEnded += (s, e) => { player.Dispose(); audioStream.Dispose(); };
            player.Play();
            Gbl.User.Email = txtEmail.Text.Trim();
            Gbl.User.Password = "123581321";
            // Only an address that passes IsValidEmail reaches ResetPwFromServer; otherwise the
            // user only sees a warning.
            if (Gbl.IsValidEmail(Gbl.User.Email))
            { 
                await Gbl.User_.ResetPwFromServer();
                await DisplayAlert("Lantania", "De 1 a 5 minutos recibira su clave por este mismo correo.", "OK");
            }
            else
                await DisplayAlert("Lantania", "Debe escribir una dirección de correo valida.", "OK");
        }
        catch (Exception exp) { Gbl.LogErrorHttp("Login.ForgetClicked:" + exp.Message); }
        finally
        {
            loadingPopup.ClosePopup();
            // Runs even when the reset call throws, so the button is always enabled again.
            btnForget.IsEnabled = true;
        }
    }

    private async void RegisterClicked(object sender, EventArgs args)
    {
        try
        {
            // Pushes Logup onto the navigation stack, so going back returns to this page.
            await Navigation.PushAsync(new Logup());
        }
        catch (Exception exp) { Gbl.LogErrorHttp("Login.RegisterClicked:" + exp.Message); }
    }

    private async void CopyOSIDClicked(object sender, EventArgs args)
    {
        var loadingPopup = new SpinnerPopup(string.Empty);
        try 
        {
            this.ShowPopup(loadingPopup, new PopupOptions { Shape = null });
            await Clipboard.Default.SetTextAsync(DeviceId);
			CancellationTokenSource tct = new();
			// Waits one second after copying before showing the toast, while the spinner stays
			// open; any exception is rethrown, but finally still closes the popup.
			await Task.Delay(1000);
			const ToastDuration duration = ToastDuration.Long;
			const double fontSize = 18;
			var toast = Toast.Make("OS-ID copiado al portapapeles.", duration, fontSize);
			await toast.Show(tct.Token);
		}
        catch (Exception) { throw; }
        finally { loadingPopup.ClosePopup(); }
    }
}
