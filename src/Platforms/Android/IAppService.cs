/*
 * Android contract with a single method that brings the app to the foreground.
 */
namespace LantaNia.Platforms.Android
{
    public interface IAppService
    {
        void BringToForeground();
    }
}
