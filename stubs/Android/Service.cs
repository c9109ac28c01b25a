// Stand-in for Android.App.Service and its relatives, Android.OS.IBinder and Android.OS.Environment (Mono.Android; there
// is no Android device here): only the members this app uses. Also DeviceParts.Reset, the stand-in's reset for a new device.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.OS
{
	public interface IBinder { }

	public static class Environment
	{
		public static string DirectoryPictures => "Pictures";
	}
}

namespace Android
{
	/// <summary>
	/// A new device for the parts of the stand-in outside DeviceStore: forgets the running services, the notifications and
	/// channels, and the enqueued work (for DeviceState.Reset). The hub's registrations stay: they are in the cloud.
	/// </summary>
	internal static class DeviceParts
	{
		internal static void Reset()
		{
			Android.App.Service.Forget();
			Android.App.NotificationManager.Instance.Forget();
			AndroidX.Work.WorkManager.Forget();
		}
	}
}

namespace Android.App
{
	public enum StartCommandResult
	{
		NotSticky = 2,
		Sticky = 1,
	}

	[Flags]
	public enum StartCommandFlags
	{
		Redelivery = 1,
		Retry = 2,
	}

	/// <summary>
	/// A started service. Start (behind Context.StartService) creates the class the intent names when none of it runs and
	/// calls OnStartCommand on the main thread after the current message; Stop (behind Context.StopService) calls
	/// OnDestroy of the running one. Only one instance of a class runs at a time, as on Android.
	/// </summary>
	public abstract class Service : ContextWrapper
	{
		static readonly Dictionary<Type, Service> _running = new Dictionary<Type, Service>();
		static int _startId;

		public abstract IBinder OnBind(Intent intent);

		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

		public virtual void OnDestroy() { }

		internal static void Start(Intent intent) => Looper.MainLooper.Post(() =>
		{
			var type = intent.ComponentType;
			if (!_running.TryGetValue(type, out var service))
			{
				service = (Service)Activator.CreateInstance(type, true);
				_running[type] = service;
				DeviceStore.Record("service", type.Name + " started");
			}
			service.OnStartCommand(intent, 0, ++_startId);
		}, 0);

		/// <summary>True when a service of the intent's class was running (it is destroyed after the current message).</summary>
		internal static bool Stop(Intent intent)
		{
			var type = intent.ComponentType;
			Looper.MainLooper.Post(() =>
			{
				if (!_running.TryGetValue(type, out var service)) return;
				_running.Remove(type);
				DeviceStore.Record("service", type.Name + " stopped");
				service.OnDestroy();
			}, 0);
			return _running.ContainsKey(type);
		}

		internal static void Forget() => Looper.MainLooper.Post(_running.Clear, 0);
	}

	public abstract class IntentService : Service { }

	public class DownloadManager : Java.Lang.Object { }
}
