namespace LantaNia.Resources.Styles;

/// <summary>
/// The app's default styles, merged into the application resources by App.xaml.
/// </summary>
public partial class AppStyles : ResourceDictionary
{
    public AppStyles()
    {
        InitializeComponent();
    }
}
