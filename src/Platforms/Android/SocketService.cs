using Android.App;
using Android.Content;
using LantaNia.AppServices;

namespace LantaNia
{
    /// <summary>
    /// Foreground service that keeps the dispatch socket while the driver is on line; ServicePage
    /// starts and stops it with an Intent.
    /// </summary>
    public class SocketService : Service, ISocketService
    {
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Start();
            return StartCommandResult.Sticky;
        }

        public override void OnDestroy()
        {
            Stop();
            base.OnDestroy();
        }

        public void Start() => SocketTcp.Start();
        public void Stop() => SocketTcp.Stop();
        public bool IsRunning() => SocketTcp.IsRunning;
    }
}
