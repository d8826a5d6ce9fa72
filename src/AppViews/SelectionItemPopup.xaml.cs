using CommunityToolkit.Maui.Views;
using LantaNia.AppModel;

namespace LantaNia.AppViews;

/// <summary>
/// A message and one button per item; closes with the chosen item, or with null from CERRAR.
/// </summary>
public partial class SelectionItemPopup : Popup
{
    public SelectionItemPopup(string message, List<AppItemIdTextModel> items)
    {
        InitializeComponent();
        lblMessage.Text = message;
        foreach (AppItemIdTextModel item in items)
        {
            var button = new Button
            {
                Text = item.Text,
                FontSize = 20,
                FontAutoScalingEnabled = false,
                BackgroundColor = Color.FromArgb("#24195D"),
                TextColor = Color.FromArgb("#FEFEFE")
            };
            button.Clicked += async (sender, e) => await CloseAsync(item);
            stkItems.Children.Add(button);
        }
    }

    private async void CloseClicked(object sender, EventArgs e)
    {
        await CloseAsync(null);
    }
}
