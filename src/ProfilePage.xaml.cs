/*
 * Fills the profile labels from the driver record in Gbl.User; an exception while filling them is
 * logged through Gbl.LogErrorHttp, and labels set before it keep their new text.
 */
using LantaNia.AppModel;

namespace LantaNia;

/// <summary>
/// The logged-in driver's data and vehicle.
/// </summary>
public partial class ProfilePage : ContentPage
{
    public ProfilePage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Read on every visit, since the driver can change at login.
            lblName.Text = Gbl.User.Name;
            lblEmail.Text = Gbl.User.Email;
            lblPhone.Text = Gbl.User.Phone1;
            lblIdNumber.Text = Gbl.User.IDNumber;
            lblAddress.Text = Gbl.User.Address1;
            // This is the one label not read from Gbl.User; it shows the office AppConfigModel
            // holds at the moment the page appears.
            lblOffice.Text = AppConfigModel.OfficeName;
            lblVehiclePlate.Text = Gbl.User.VehiclePlate;
            lblVehicleBrand.Text = Gbl.User.VehicleBrand;
            lblVehicleModel.Text = Gbl.User.VehicleModel;
            lblVehicleColor.Text = Gbl.User.VehicleColor;
            lblVehicleType.Text = Gbl.User.VehicleTypeName;
        }
        catch (Exception ex) { Gbl.LogErrorHttp("ProfilePage.OnAppearing:" + ex.Message); }
    }
}
