// Stands for Plugin.LocalNotification: a notification is shown as "[notification] <title>: <description>" at its time.
namespace Plugin.LocalNotification
{
    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Description { get; set; }
        public int BadgeNumber { get; set; }
        public NotificationRequestSchedule Schedule { get; set; } = new NotificationRequestSchedule();
    }

    public class NotificationRequestSchedule
    {
        /// <summary>When to show it; null or a past time shows it at once.</summary>
        public DateTime? NotifyTime { get; set; }
        /// <summary>Shows it again every interval after the first time.</summary>
        public TimeSpan? NotifyRepeatInterval { get; set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationRequest Request { get; init; }
    }

    public interface INotificationService
    {
        event EventHandler<NotificationEventArgs> NotificationReceived;
        Task<bool> Show(NotificationRequest request);
    }

    public static class LocalNotificationCenter
    {
        public static INotificationService Current { get; } = new NotificationService();
    }

    /// <summary>
    /// Shows each request at its time and raises NotificationReceived when it does; a request
    /// with the id of a pending one replaces it.
    /// </summary>
    public class NotificationService : INotificationService
    {
        readonly Dictionary<int, CancellationTokenSource> pending = new Dictionary<int, CancellationTokenSource>();

        public event EventHandler<NotificationEventArgs> NotificationReceived;

        public Task<bool> Show(NotificationRequest request)
        {
            var cancel = new CancellationTokenSource();
            lock (pending)
            {
                if (pending.Remove(request.NotificationId, out var earlier))
                {
                    earlier.Cancel();
                }
                pending[request.NotificationId] = cancel;
            }

            TimeSpan wait = (request.Schedule?.NotifyTime ?? DateTime.Now) - DateTime.Now;
            TimeSpan? repeat = request.Schedule?.NotifyRepeatInterval;
            if (wait <= TimeSpan.Zero)
            {
                Notify(request);
                if (repeat == null)
                {
                    Forget(request.NotificationId, cancel);
                    return Task.FromResult(true);
                }
                wait = repeat.Value;
            }
            _ = Scheduled(request, wait, repeat, cancel);
            return Task.FromResult(true);
        }

        async Task Scheduled(NotificationRequest request, TimeSpan wait, TimeSpan? repeat, CancellationTokenSource cancel)
        {
            try
            {
                do
                {
                    await Task.Delay(wait, cancel.Token);
                    Notify(request);
                    wait = repeat ?? TimeSpan.Zero;
                }
                while (repeat != null);
                Forget(request.NotificationId, cancel);
            }
            catch (OperationCanceledException)
            {
            }
        }

        void Notify(NotificationRequest request)
        {
            // Subtitle and BadgeNumber are ignored here, while the real plugin shows the subtitle
            // and sets the app icon's badge number.
            Console.WriteLine($"[notification] {request.Title}: {request.Description}");
            NotificationReceived?.Invoke(this, new NotificationEventArgs { Request = request });
        }

        void Forget(int id, CancellationTokenSource cancel)
        {
            lock (pending)
            {
                if (pending.TryGetValue(id, out var current) && current == cancel)
                {
                    pending.Remove(id);
                }
            }
        }
    }
}
