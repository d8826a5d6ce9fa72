using CommunityToolkit.Maui.Views;

namespace LantaNia.AppViews;

/// <summary>
/// A photo shown large, with a button to close it.
/// </summary>
public partial class ImagePopup : Popup
{
    public ImagePopup(ImageSource source)
    {
        InitializeComponent();
        imgPhoto.Source = source;
    }

    private async void CloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
