using CommunityToolkit.Maui.Views;

namespace LantaNia.AppViews;

/// <summary>
/// A busy indicator with an optional message, shown while a server call runs.
/// </summary>
public partial class SpinnerPopup : Popup
{
    public SpinnerPopup(string message)
    {
        InitializeComponent();
        lblMessage.Text = message;
        lblMessage.IsVisible = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Closes the popup; does nothing when it is not open.
    /// </summary>
    public void ClosePopup()
    {
        _ = CloseAsync();
    }
}
