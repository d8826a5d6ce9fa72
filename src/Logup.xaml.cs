namespace LantaNia;

using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.VisualBasic;
using LantaNia.AppLibs;
using LantaNia.AppModel;
using LantaNia.AppViews;

public partial class Logup : ContentPage
{
    public Logup()
    {
        // Server 1 matches the radio button marked IsChecked in the XAML, so the default selection
        // and the active server agree.
        InitializeComponent();

        //Inicializa la selección que se muestra
        try
        {
            //Selección por defecto
            MauiProgram.SetServer(1);
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Manejador de evento para el cambio de selección de RadioButton de oficinas.
    /// Actualiza la configuración de oficina cuando el usuario selecciona una nueva oficina.
    /// 07/10/2025: CREACIÓN - Implementación del manejador de evento para offices
    /// </summary>
    private void OnOfficeRadioButtonCheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        try
        {
            RadioButton radioButton = (RadioButton)sender;
            if (radioButton != null && radioButton.Value != null)
            {
                // Parseamos el valor de la oficina desde el RadioButton seleccionado
                short officeValue = short.Parse(radioButton.Value.ToString());

                // Validamos que el valor sea válido (0, 1, o más)
                if (officeValue >= 0)
                {
                    // Actualizamos la configuración de la oficina usando el método existente
                    MauiProgram.SetServer(officeValue);
                }
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("Logup.OnOfficeRadioButtonCheckedChanged:" + ex.Message);
        }
    }


    /// <summary>
    /// Maneja el evento de click del botón de registro
    /// </summary>
    /// <param name="sender">Objeto que envía el evento</param>
    /// <param name="args">Argumentos del evento</param>
    private async void RegisterClicked(System.Object? sender, System.EventArgs args)
    {
        try
        {

            string _strPrivacy = await Gbl.ReadTextFile("MsgPrivacy.txt");
            bool acceptPrivacy = await DisplayAlert("📜 PRIVACIDAD Y DATOS", _strPrivacy, "SI", "NO");
            if (!acceptPrivacy)
            {
                await DisplayAlert("LANTANIA", "Debe aceptar la política de privacidad para continuar.", "OK");
                return;
            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("ServicePage.SiginClicked:" + ex.Message);
            // Nothing is sent unless the privacy notice was shown and accepted.
            return;
        }

        string _strResp = "";
        bool _bvalid = false;
        SpinnerPopup _spinLoadPopup = new(string.Empty);

        try
        {
            this.ShowPopup(_spinLoadPopup, new PopupOptions() { Shape = null });
            // Disabled while the request runs so a second tap cannot send a duplicate
            // registration.
            btnRegister.IsEnabled = false;

            AppUserModel user = new();

            // The mobile number is used as the ID number as well as the phone.
            user.IDNumber = txtPhone.Text.Trim();
            user.Phone1 = txtPhone.Text.Trim();
            user.FirstName = txtFirstName.Text.Trim().ToUpper();
            user.LastName = txtLastName.Text.Trim().ToUpper();
            user.Email = txtEmail.Text.Trim().ToLower();
            user.Address1 = txtAddress.Text.Trim().ToUpper();

            // Characters are fixed after trimming and case changes, so the replacement works on
            // the final text.
            user.FirstName = AppMod.StringFixChars(user.FirstName);
            user.LastName = AppMod.StringFixChars(user.LastName);
            user.Address1 = AppMod.StringFixChars(user.Address1);
            user.Phone1 = AppMod.StringFixChars(user.Phone1);
            user.IDNumber = AppMod.StringFixChars(user.IDNumber);

            user.Name = user.FirstName + " " + user.LastName;

            // The global user is set before saving, so it holds the entered data even when the
            // save fails.
            Gbl.User = user;
            _strResp = await Gbl.User_.SaveToServer(user);

            if (string.IsNullOrEmpty(_strResp))
            {
                _strResp = "Intente Nuevamente...";
                // This return still runs the finally block, so the retry message is shown and the
                // button is enabled again.
                return;
            }
            //✅Si no hay error el string tiene el nuevo id
            if (Information.IsNumeric(_strResp))
            {
                _bvalid = true;
                _strResp = "Usuario registrado # " + _strResp + ", espere correo o sms con la clave, para iniciar sesión.";

            }
        }
        catch (Exception ex)
        {
            Gbl.LogErrorHttp("Logup.RegisterClicked:" + ex.Message);
            // A field left untouched has no text at all.
            _strResp = "Debe completar todos los datos.";
        }
        finally
        {
            // Runs on every path, including the early return and exceptions, so the spinner never
            // stays open and the button is always enabled again.
            _spinLoadPopup.ClosePopup();
            btnRegister.IsEnabled = true;
            await DisplayAlert("LantaNia", _strResp, "OK");

            // Only a numeric server reply sets this flag, so the page returns to Login only after
            // a confirmed registration.
            if (_bvalid)
            {
                // ✅ Regresar a Login después del registro exitoso
                await Navigation.PushAsync(new Login());
            }
        }
    }
}
