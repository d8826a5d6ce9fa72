namespace LantaNia.Resources.Styles;

/// <summary>
/// The app's named colors, merged into the application resources by App.xaml.
/// </summary>
public partial class AppColors : ResourceDictionary
{
    public AppColors()
    {
        InitializeComponent();
    }
}
