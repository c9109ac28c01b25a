using System;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Platform push registration. Retry and Error report the outcome of Register, so read them
    /// after registering.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Indicates notification service registration needs to be retried.
        /// </summary>
        bool Retry { get; }

        /// <summary>
        /// Determines if device was registered.
        /// </summary>
        bool IsRegistered { get; }

        /// <summary>
        /// Current notification ID.
        /// </summary>
        int CurrentNotificationId { get; }
        
        /// <summary>
        /// Registration tags specified for notification service.
        /// </summary>
        string RegistrationTags { get; }

        /// <summary>
        /// Indicates something went wrong during notification service registration.
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// Registers device for notification service.
        /// </summary>
        void Register();

        /// <summary>
        /// Unregisters device for notification service.
        /// </summary>
        void Unregister();

        /// <summary>
        /// Clears a notification from the notification center.
        /// </summary>
        /// <param name="notifType">Type of notification to remove.</param>
        /// <param name="orderIds">IDs of all relevant orders.</param>
        void HideNotification(Notification.NotificationType notifType, params Guid[] orderIds);

        /// <summary>
        /// Sets the app icon badge count.
        /// </summary>
        void SetBadgeNumber(int number);

        /// <summary>
        /// Displays a silent notification banner to the user.
        /// </summary>
        /// <param name="eventType">Type of notification.</param>
        /// <param name="orderIds">IDs of all relevant orders.</param>
        void PostNotification(Notification.EventType eventType, params Guid[] orderIds);
        /// <summary>
        /// Calls without a message bind to the overload above, because a default parameter loses to
        /// an exact params match.
        /// </summary>
        void PostNotification(Notification.EventType eventType, string message = null, params Guid[] orderIds);
    }
}
