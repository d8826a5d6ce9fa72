using LantaNia.AppModel;

namespace LantaNia;

/// <summary>
/// The office's web site.
/// </summary>
public partial class WebViewPage : ContentPage
{
    public WebViewPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Read on every visit, since the office (and so its site) can change at login.
            lblUrl.Text = AppConfigModel.UrlWeb;
            webView.Source = AppConfigModel.UrlWeb;
        }
        catch (Exception ex) { Gbl.LogErrorHttp("WebViewPage.OnAppearing:" + ex.Message); }
    }
}
