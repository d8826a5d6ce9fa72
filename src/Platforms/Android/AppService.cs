using Android.Content;

namespace LantaNia.Platforms.Android
{
    /// <summary>
    /// Brings the app back to the front by starting its current activity again.
    /// </summary>
    public class AppService : IAppService
    {
        public void BringToForeground()
        {
            var activity = Platform.CurrentActivity;
            activity.StartActivity(new Intent(activity, activity.GetType()));
        }
    }
}
