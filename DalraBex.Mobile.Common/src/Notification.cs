using System;
using System.Linq;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// A notification the app received (push or local) and may still have to show.
	/// </summary>
	public class Notification {
		/// <summary>
		/// Travels as an int in Intent extras, so the numbers must stay fixed.
		/// </summary>
		public enum NotificationType {
			NotApplicable = 0,
			Push = 1,
			ApplicationNotification = 2,
			MapIt = 3,
			StopDuration = 4
		}

		/// <summary>
		/// Unknown is the default of the "event" extra; other values are the server's event codes.
		/// </summary>
		public enum EventType {
			Unknown = 0,
			StopDuration = 1
		}

		public class NotificationEventArgs : EventArgs {
			public Notification Notification { get; private set; }

			public NotificationEventArgs(Notification notification) => this.Notification = notification;
		}

		public NotificationType Type { get; private set; }
		public EventType Event { get; private set; }
		public string Title { get; private set; }
		public string Message { get; private set; }
		public bool Pending { get; set; }
		public Guid[] OrderIDs { get; private set; }

		public Notification(NotificationType type, EventType eventType, string title, string message, bool pending, params Guid[] orderIds) {
			this.Type = type;
			this.Event = eventType;
			this.Title = title;
			this.Message = message;
			this.Pending = pending;
			this.OrderIDs = orderIds ?? new Guid[0];
		}

		/// <summary>
		/// Opens the notification's page; the caller decides whether the user may see it now.
		/// </summary>
		public async void Show(bool requestSync) {
			this.Pending = false;
			await new NotificationContent(this).TryPushAsync();
			if (requestSync) {
				App.RequestSynchronization();
			}
		}

		/// <summary>
		/// Reads a comma separated list of order IDs; anything that is not a Guid is skipped.
		/// </summary>
		public static Guid[] GetOrderIds(string orderIds) {
			return (orderIds ?? string.Empty).Split(',')
				.Select(id => Guid.TryParse(id.Trim(), out Guid guid) ? guid : Guid.Empty)
				.Where(id => id != Guid.Empty).ToArray();
		}

		public static string GetOrderIdString(params Guid[] orderIds) => string.Join(",", orderIds ?? new Guid[0]);

		public override string ToString() => $"{Type} {Event} \"{Title}\" \"{Message}\" pending={Pending} orders={GetOrderIdString(OrderIDs)}";
	}
}
