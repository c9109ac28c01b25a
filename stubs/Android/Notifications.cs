// Stand-in for Android.App notifications and pending intents, and AndroidX.Core's NotificationCompat (Mono.Android,
// Xamarin.AndroidX.Core; there is no Android device here): only the members this app uses. Notifications are recorded,
// not shown.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public enum NotificationImportance
	{
		Default = 3,
		High = 4,
	}

	public enum NotificationVisibility
	{
		Public = 1,
	}

	[Flags]
	public enum PendingIntentFlags
	{
		Immutable = 0x4000000,
		OneShot = 0x40000000,
	}

	/// <summary>
	/// The device's one notification manager (Context.GetSystemService(Context.NotificationService)): it keeps the
	/// channels and the notifications shown now, and records each post as "notification: id title: text".
	/// </summary>
	public class NotificationManager : Java.Lang.Object
	{
		internal static readonly NotificationManager Instance = new NotificationManager();
		readonly List<NotificationChannel> _channels = new List<NotificationChannel>();
		readonly List<Notification> _shown = new List<Notification>();

		NotificationManager() { }

		public IReadOnlyList<NotificationChannel> Channels
		{
			get { lock (_channels) return _channels.ToArray(); }
		}

		/// <summary>The notifications shown now, oldest first.</summary>
		public IReadOnlyList<Notification> Notifications
		{
			get { lock (_shown) return _shown.ToArray(); }
		}

		public void CreateNotificationChannel(NotificationChannel channel)
		{
			lock (_channels)
			{
				// Unlike Android, where creating a channel under an existing id only updates its
				// name and description (and can lower its importance) while keeping its other
				// settings, this stub replaces the whole channel.
				_channels.RemoveAll(c => c.Id == channel.Id);
				_channels.Add(channel);
			}
		}

		/// <summary>Shows the notification under the id, replacing one shown under the same id.</summary>
		public void Notify(int id, Notification notification)
		{
			// Unlike Android 8 and later, where a notification posted to a channel that was never
			// created is not shown, this stub shows and records it whatever its channel id.
			notification.Id = id;
			lock (_shown)
			{
				_shown.RemoveAll(n => n.Id == id);
				_shown.Add(notification);
			}
			DeviceStore.Record("notification", id + " " + notification.Title + ": " + notification.Text);
		}

		public void Cancel(int id)
		{
			lock (_shown) _shown.RemoveAll(n => n.Id == id);
		}

		internal void Forget()
		{
			lock (_channels) _channels.Clear();
			lock (_shown) _shown.Clear();
		}

		/// <summary>The device's user taps the notification shown under the id: its content intent is sent, and an auto-cancel one goes away.</summary>
		public void Open(int id)
		{
			Notification notification;
			lock (_shown) notification = _shown.LastOrDefault(n => n.Id == id);
			if (notification == null) throw new InvalidOperationException("No notification is shown under id " + id + ".");
			if (notification.AutoCancel) Cancel(id);
			notification.ContentIntent?.Send();
		}
	}

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance)
		{
			Id = id;
			Name = name;
			Importance = importance;
		}

		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public string Description { get; set; }
		public bool Vibration { get; private set; }
		public bool Lights { get; private set; }
		public bool BypassDnd { get; private set; }
		public Android.Net.Uri Sound { get; private set; }
		public Android.Media.AudioAttributes AudioAttributes { get; private set; }

		public void EnableVibration(bool vibration) => Vibration = vibration;

		public void EnableLights(bool lights) => Lights = lights;

		public void SetBypassDnd(bool bypassDnd) => BypassDnd = bypassDnd;

		public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes)
		{
			Sound = sound;
			AudioAttributes = audioAttributes;
		}
	}

	/// <summary>A notification as its builder made it.</summary>
	public class Notification : Java.Lang.Object
	{
		/// <summary>The id it was last shown under.</summary>
		public int Id { get; internal set; }
		public string ChannelId { get; internal set; }
		public string Title { get; internal set; }
		public string Text { get; internal set; }
		public Bundle Extras { get; internal set; }
		public PendingIntent ContentIntent { get; internal set; }
		public int SmallIcon { get; internal set; }
		public NotificationVisibility Visibility { get; internal set; }
		public bool AutoCancel { get; internal set; }
		public bool Ongoing { get; internal set; }
		public bool UsesChronometer { get; internal set; }
		public bool ChronometerCountDown { get; internal set; }
		public bool Colorized { get; internal set; }
		public bool LocalOnly { get; internal set; }
		public int Number { get; internal set; }
		public bool ShowWhen { get; internal set; }
		/// <summary>Milliseconds since 1970-01-01 UTC.</summary>
		public long When { get; internal set; }
		public int Priority { get; internal set; }
		public Android.Net.Uri Sound { get; internal set; }
		public long[] Vibrate { get; internal set; }

		public class Builder : Java.Lang.Object
		{
			readonly Notification _notification;

			public Builder(Context context, string channelId) => _notification = new Notification { ChannelId = channelId };

			public Builder SetAutoCancel(bool autoCancel) => Set(n => n.AutoCancel = autoCancel);
			public Builder SetContentIntent(PendingIntent intent) => Set(n => n.ContentIntent = intent);
			public Builder SetContentTitle(string title) => Set(n => n.Title = title);
			public Builder SetContentText(string text) => Set(n => n.Text = text);
			public Builder SetExtras(Bundle extras) => Set(n => n.Extras = extras);
			public Builder SetSmallIcon(int icon) => Set(n => n.SmallIcon = icon);
			public Builder SetVisibility(NotificationVisibility visibility) => Set(n => n.Visibility = visibility);
			public Builder SetChronometerCountDown(bool countDown) => Set(n => n.ChronometerCountDown = countDown);
			public Builder SetColorized(bool colorize) => Set(n => n.Colorized = colorize);
			public Builder SetLocalOnly(bool localOnly) => Set(n => n.LocalOnly = localOnly);
			public Builder SetNumber(int number) => Set(n => n.Number = number);
			public Builder SetOngoing(bool ongoing) => Set(n => n.Ongoing = ongoing);
			public Builder SetShowWhen(bool show) => Set(n => n.ShowWhen = show);
			public Builder SetWhen(long when) => Set(n => n.When = when);
			public Builder SetUsesChronometer(bool usesChronometer) => Set(n => n.UsesChronometer = usesChronometer);

			public Notification Build() => _notification;

			internal Builder Set(Action<Notification> set)
			{
				set(_notification);
				return this;
			}
		}
	}

	/// <summary>Keeps the intent, so that opening the notification (NotificationManager.Open or Send) starts it.</summary>
	public sealed class PendingIntent : Java.Lang.Object
	{
		readonly Context _context;

		PendingIntent(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			_context = context;
			RequestCode = requestCode;
			Intent = intent;
			Flags = flags;
		}

		public int RequestCode { get; }
		public Intent Intent { get; }
		public PendingIntentFlags Flags { get; }

		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
			=> new PendingIntent(context, requestCode, intent, flags);

		/// <summary>Starts the activity the intent names (a running SingleTop one gets it in OnNewIntent).</summary>
		public void Send() => _context.StartActivity(Intent);
	}
}

namespace AndroidX.Core.App
{
	public class NotificationCompat : Java.Lang.Object
	{
		public const int PriorityHigh = 1;
		public const int VisibilityPublic = 1;

		public class Builder : Java.Lang.Object
		{
			readonly Android.App.Notification.Builder _builder;

			public Builder(Context context, string channelId) => _builder = new Android.App.Notification.Builder(context, channelId);

			public Builder SetAutoCancel(bool autoCancel) => Set(n => n.AutoCancel = autoCancel);
			public Builder SetContentIntent(Android.App.PendingIntent intent) => Set(n => n.ContentIntent = intent);
			public Builder SetContentTitle(string title) => Set(n => n.Title = title);
			public Builder SetContentText(string text) => Set(n => n.Text = text);
			public Builder SetPriority(int priority) => Set(n => n.Priority = priority);
			public Builder SetSmallIcon(int icon) => Set(n => n.SmallIcon = icon);
			public Builder SetSound(Android.Net.Uri sound) => Set(n => n.Sound = sound);
			public Builder SetVibrate(long[] pattern) => Set(n => n.Vibrate = pattern);
			public Builder SetVisibility(int visibility) => Set(n => n.Visibility = (Android.App.NotificationVisibility)visibility);

			public Android.App.Notification Build() => _builder.Build();

			Builder Set(Action<Android.App.Notification> set)
			{
				_builder.Set(set);
				return this;
			}
		}
	}

	public class NotificationManagerCompat : Java.Lang.Object
	{
		NotificationManagerCompat() { }

		public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

		public void Notify(int id, Android.App.Notification notification) => Android.App.NotificationManager.Instance.Notify(id, notification);
	}
}

namespace AndroidX.Core.Content
{
	/// <summary>
	/// An empty class here. In AndroidX, FileProvider is a ContentProvider that serves the app's
	/// files through content URIs.
	/// </summary>
	public class FileProvider : Java.Lang.Object { }
}
