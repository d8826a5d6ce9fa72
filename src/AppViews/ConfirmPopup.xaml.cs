using CommunityToolkit.Maui.Views;

namespace LantaNia.AppViews;

/// <summary>
/// A yes/no question; closes with true for SI and false for NO.
/// </summary>
public partial class ConfirmPopup : Popup
{
    public ConfirmPopup(string message)
    {
        InitializeComponent();
        lblMessage.Text = message;
    }

    private async void YesClicked(object sender, EventArgs e)
    {
        await CloseAsync(true);
    }

    private async void NoClicked(object sender, EventArgs e)
    {
        await CloseAsync(false);
    }
}
