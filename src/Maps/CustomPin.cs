using Microsoft.Maui.Controls.Maps;

namespace LantaNia.Maps
{
    /// <summary>
    /// A map pin with its own icon (an image name of the app).
    /// </summary>
    public class CustomPin : Pin
    {
        public string ImageSource { get; set; } = "";
    }
}
