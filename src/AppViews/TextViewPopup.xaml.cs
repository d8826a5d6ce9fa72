using CommunityToolkit.Maui.Views;

namespace LantaNia.AppViews;

/// <summary>
/// A text with an icon and an OK button that closes with true. Callers style LblMsg and ImgIcon.
/// </summary>
public partial class TextViewPopup : Popup
{
    public TextViewPopup(string message, string icon)
    {
        InitializeComponent();
        LblMsg.Text = message;
        ImgIcon.Source = icon;
        ImgIcon.IsVisible = !string.IsNullOrEmpty(icon);
    }

    private async void OkClicked(object sender, EventArgs e)
    {
        await CloseAsync(true);
    }
}
