using CommunityToolkit.Maui.Views;
using LantaNia.AppModel;

namespace LantaNia.AppViews;

/// <summary>
/// A trip offer: cost, pickup and drop-off, and how far the pickup is. Closes with true when
/// accepted and false when rejected.
/// </summary>
public partial class ServiceAcceptPopup : Popup
{
    public ServiceAcceptPopup(long tripId, decimal cost, string start, string end, int pickDistance, decimal pickTime)
    {
        InitializeComponent();
        lblTitle.Text = "NUEVO SERVICIO #" + tripId;
        lblCost.Text = "$" + cost.ToString(Gbl.FmtPrice);
        lblStart.Text = start;
        lblEnd.Text = end;
        lblPickDistance.Text = pickDistance + " m";
        lblPickTime.Text = pickTime + " min";
    }

    private async void AcceptClicked(object sender, EventArgs e)
    {
        await CloseAsync(true);
    }

    private async void RejectClicked(object sender, EventArgs e)
    {
        await CloseAsync(false);
    }
}
