/*
 * Contract for sending a local notification, optionally at a given time, and for raising an event
 * when one is received.
 */
using Plugin.LocalNotification;
using System;
using LantaNia.AppModel;

namespace LantaNia
{
    public interface INotificationManagerService
    {
        event EventHandler NotificationReceived;
        void SendNotification(string title, string message, DateTime? notifyTime = null);
        void ReceiveNotification(string title, string message);
    }
}
