/*
 * Adapts Plugin.LocalNotification to INotificationManagerService: SendNotification numbers each
 * request and passes it to the plugin's Show with notifyTime as its schedule, and the constructor
 * routes the plugin's received event through ReceiveNotification into NotificationReceived.
 */
using LantaNia.AppServices;
using Plugin.LocalNotification;

namespace LantaNia.Platforms.Android
{
    /// <summary>
    /// Local notifications through Plugin.LocalNotification; each one shown comes back through
    /// ReceiveNotification.
    /// </summary>
    public class NotificationManagerService : INotificationManagerService
    {
        /// <summary>
        /// Incremented before each send, so the ids of one instance run 1, 2, 3 and so on.
        /// </summary>
        int messageId = 0;
        public event EventHandler NotificationReceived;

        public NotificationManagerService()
        {
            LocalNotificationCenter.Current.NotificationReceived += (s, e) => ReceiveNotification(e.Request.Title, e.Request.Description);
        }

        public void SendNotification(string title, string message, DateTime? notifyTime = null)
        {
            messageId++;
            LocalNotificationCenter.Current.Show(new NotificationRequest
            {
                NotificationId = messageId,
                Title = title,
                Description = message,
                Schedule = new NotificationRequestSchedule { NotifyTime = notifyTime }
            });
        }

        public void ReceiveNotification(string title, string message)
        {
            // Subscribers get only the message: the sender is null and the title is not passed on.
            NotificationReceived?.Invoke(null, new NotiEventArgs { Message = message });
        }
    }
}
