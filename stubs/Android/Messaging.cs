// Stand-in for Firebase.Messaging (Xamarin.Firebase.Messaging) and WindowsAzure.Messaging (Azure Notification Hubs for
// Android; neither served, and there is no cloud here): only the members this app uses. The device has a fixed token;
// the hub keeps its registrations in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Firebase.Messaging
{
	/// <summary>A push message: deliver one by calling the app's service's OnMessageReceived with it, as Firebase does.</summary>
	public class RemoteMessage : Java.Lang.Object
	{
		public RemoteMessage(IDictionary<string, string> data, string from = "firebase")
		{
			Data = data;
			From = from;
		}

		public string From { get; }
		public IDictionary<string, string> Data { get; }
	}

	public class FirebaseMessagingService : Android.App.Service
	{
		public override IBinder OnBind(Intent intent) => null;

		public virtual void OnMessageReceived(RemoteMessage message) { }

		public virtual void OnNewToken(string token) { }
	}

	public class FirebaseMessaging : Java.Lang.Object
	{
		/// <summary>This device's registration token.</summary>
		public const string DeviceToken = "device-token-0001";

		sealed class Token : Java.Lang.Object
		{
			public override string ToString() => DeviceToken;
		}

		FirebaseMessaging() { }

		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

		public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(new Token());
	}
}

namespace WindowsAzure.Messaging
{
	public class Registration : Java.Lang.Object
	{
		internal Registration(string registrationId, string pnsHandle, string[] tags)
		{
			RegistrationId = registrationId;
			PNSHandle = pnsHandle;
			Tags = tags.ToList();
		}

		public string RegistrationId { get; }
		public string PNSHandle { get; }
		public ICollection<string> Tags { get; }
	}

	/// <summary>
	/// The hub's registrations are kept for all clients (the hub is in the cloud): Register replaces the registration of
	/// the same handle and records "hub: register handle [tags]"; UnregisterAll removes the handle's and records it.
	/// </summary>
	public class NotificationHub : Java.Lang.Object
	{
		static readonly List<Registration> _registrations = new List<Registration>();

		public NotificationHub(string notificationHubPath, string connectionString, Context context) { }

		/// <summary>Stand-in only: the hub's registrations now, oldest first.</summary>
		public static IReadOnlyList<Registration> Registrations
		{
			get { lock (_registrations) return _registrations.ToArray(); }
		}

		public Registration Register(string pnsHandle, params string[] tags)
		{
			var registration = new Registration(Guid.NewGuid().ToString(), pnsHandle, tags);
			lock (_registrations)
			{
				_registrations.RemoveAll(r => r.PNSHandle == pnsHandle);
				_registrations.Add(registration);
			}
			Android.DeviceStore.Record("hub", "register " + pnsHandle + " [" + string.Join(", ", tags) + "]");
			return registration;
		}

		public void UnregisterAll(string pnsHandle)
		{
			lock (_registrations) _registrations.RemoveAll(r => r.PNSHandle == pnsHandle);
			Android.DeviceStore.Record("hub", "unregister " + pnsHandle);
		}
	}

	public class NotificationHubResourceNotFoundException : Java.Lang.Exception { }

	public class NotificationHubUnauthorizedException : Java.Lang.Exception { }
}
