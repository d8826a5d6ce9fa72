using LantaNia.AppModel;
using LantaNia.AppServices;

namespace LantaNia;

/// <summary>
/// The messages the office sent, as stored on the phone.
/// </summary>
public partial class MsgPage : ContentPage
{
    public MsgPage()
    {
        InitializeComponent();
        // A message arrives on the socket's thread; the list is reloaded on the main thread.
        SocketTcp.GotMessage += (sender, e) => MainThread.BeginInvokeOnMainThread(LoadMessages);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        LoadMessages();
    }

    private async void LoadMessages()
    {
        try
        {
            var messages = await new AppLogic.AppMessageLogic().Read();
            lstMessages.ItemsSource = messages;
            lblCount.Text = messages.Count + " Mensajes";
        }
        catch (Exception ex) { Gbl.LogErrorHttp("MsgPage.LoadMessages:" + ex.Message); }
    }
}
