// Part of the device stand-in (there is no Android device here), not of Xamarin.Essentials: the one place where tests
// and the example set the device's state, act as its user, and read what it recorded. It lives in this assembly so
// that it can hold Essentials' types; what Mono.Android records is kept there (Android.DeviceStore) and shown here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Xamarin.Essentials;

namespace Android
{
	/// <summary>
	/// The device.
	/// <para>Records: <see cref="Records"/> lists, in order, lines "kind: text" for what the device showed or was asked to
	/// do: activity (started), page (the page on top changed), alert, actionsheet, prompt (each with its answer), launch
	/// (Launcher, Device.OpenUri), map, dial, clipboard, vibrate, settings (AppInfo.ShowSettingsUI), permission (requests
	/// and their answers), crash (an exception a main thread message threw; also in <see cref="Crashes"/>), and what the
	/// other stand-ins record (toasts, notifications...). <see cref="Recorded"/> is raised for each line, on
	/// the thread that records it.</para>
	/// <para>The user: <see cref="Answers"/> answers the next dialogs (for an alert the button text, its Accept giving true;
	/// for an action sheet the button text; for a prompt the text entered; none left: Cancel). <see cref="OpenApp"/>
	/// taps the app's icon, <see cref="PressHome"/> and <see cref="PressBack"/> press those buttons.</para>
	/// <para>State: setters raise the matching Essentials event on the main thread when the value changes. Defaults: a
	/// 1080x2340 phone at density 2.75, light theme, internet on Wi-Fi, battery at 80% discharging, no GPS fix, every
	/// permission granted, empty secure storage, and a new temporary data folder.</para>
	/// </summary>
	public static class DeviceState
	{
		static NetworkAccess _networkAccess;
		static DisplayInfo _display;

		static readonly ConcurrentDictionary<Type, bool> _denied = new ConcurrentDictionary<Type, bool>();

		static DeviceState() => SetDefaults();

		public static IReadOnlyList<string> Records => DeviceStore.Records;

		public static event Action<string> Recorded
		{
			add => DeviceStore.Recorded += value;
			remove => DeviceStore.Recorded -= value;
		}

		public static IReadOnlyList<Exception> Crashes => DeviceStore.Crashes;

		public static ConcurrentQueue<string> Answers => DeviceStore.Answers;

		/// <summary>Opens the app: brings back its top activity, or starts its [Activity(MainLauncher = true)] class.</summary>
		public static void OpenApp() => Looper.MainLooper.Post(Activity.OpenApp, 0);

		/// <summary>The top activity pauses and stops (the app sleeps).</summary>
		public static void PressHome() => Looper.MainLooper.Post(Activity.PressHome, 0);

		/// <summary>The top activity gets OnBackPressed (Forms: the main page's back button handling first).</summary>
		public static void PressBack() => Looper.MainLooper.Post(Activity.PressBack, 0);

		/// <summary>The app's private folder (FileSystem.AppDataDirectory is its "files", the Forms properties are kept there).</summary>
		public static string DataFolder
		{
			get => DeviceStore.DataFolder;
			set => DeviceStore.DataFolder = value;
		}

		/// <summary>Sets one of the app's stored Application.Properties before it starts (as editing its saved settings would).</summary>
		public static void SetAppProperty(string key, object value)
		{
			var store = new Xamarin.Forms.Platform.Android.Deserializer();
			var properties = store.DeserializePropertiesAsync().Result ?? new Dictionary<string, object>();
			properties[key] = value;
			store.SerializePropertiesAsync(properties).Wait();
		}

		/// <summary>What SecureStorage holds.</summary>
		public static ConcurrentDictionary<string, string> SecureStorage { get; } = new ConcurrentDictionary<string, string>();

		/// <summary>The user denies this permission (checks and requests answer Denied); every other one is granted.</summary>
		public static void Deny<TPermission>() where TPermission : Permissions.BasePermission => _denied[typeof(TPermission)] = true;

		public static void Grant<TPermission>() where TPermission : Permissions.BasePermission => _denied.TryRemove(typeof(TPermission), out _);

		internal static bool IsDenied(Type permission) => _denied.ContainsKey(permission);

		/// <summary>The GPS fix Geolocation gives (a copy, stamped now); null: no fix. Set IsFromMockProvider for a mock location.</summary>
		public static Location Location { get; set; }

		public static NetworkAccess NetworkAccess
		{
			get => _networkAccess;
			set
			{
				if (_networkAccess == value) return;
				_networkAccess = value;
				var args = new ConnectivityChangedEventArgs(value, Connectivity.ConnectionProfiles);
				Looper.MainLooper.Post(() => Connectivity.OnChanged(args), 0);
			}
		}

		public static double BatteryChargeLevel { get; private set; }

		public static BatteryState BatteryState { get; private set; }

		public static BatteryPowerSource BatteryPowerSource { get; private set; }

		/// <summary>Sets the battery (charge level 0 to 1) and raises Battery.BatteryInfoChanged.</summary>
		public static void SetBattery(double chargeLevel, BatteryState state, BatteryPowerSource powerSource)
		{
			BatteryChargeLevel = chargeLevel;
			BatteryState = state;
			BatteryPowerSource = powerSource;
			var args = new BatteryInfoChangedEventArgs(chargeLevel, state, powerSource);
			Looper.MainLooper.Post(() => Battery.OnChanged(args), 0);
		}

		/// <summary>The main display, in pixels; setting it (e.g. rotating) raises DeviceDisplay.MainDisplayInfoChanged.</summary>
		public static DisplayInfo Display
		{
			get => _display;
			set
			{
				if (_display.Equals(value)) return;
				_display = value;
				DeviceStore.DisplayWidth = value.Width;
				DeviceStore.DisplayHeight = value.Height;
				DeviceStore.DisplayDensity = value.Density;
				Looper.MainLooper.Post(() => DeviceDisplay.OnChanged(new DisplayInfoChangedEventArgs(value)), 0);
			}
		}

		/// <summary>
		/// The system theme (the user's dark mode); setting it raises Application.RequestedThemeChanged on the main thread,
		/// as Xamarin.Forms does on Android when the configuration changes.
		/// </summary>
		public static AppTheme RequestedTheme
		{
			get => (AppTheme)DeviceStore.Theme;
			set
			{
				if (RequestedTheme == value) return;
				DeviceStore.Theme = (Xamarin.Forms.OSAppTheme)value;
				var args = new Xamarin.Forms.AppThemeChangedEventArgs(DeviceStore.Theme);
				Looper.MainLooper.Post(() => Xamarin.Forms.Application.Current?.TriggerThemeChanged(args), 0);
			}
		}

		/// <summary>The installed app, as AppInfo and VersionTracking see it.</summary>
		public static string AppName { get; set; } = "DalraBex Mobile";

		public static string AppPackageName { get; set; } = "com.dratelor.dalrabex.mobile";

		public static string AppVersion { get; set; } = "1.0.0";

		/// <summary>
		/// A new device: destroys the activities, forgets records, crashes and answers, takes a new data folder and puts
		/// the state back to the defaults, raising no events. Call it between tests, with the app's work finished.
		/// </summary>
		public static void Reset()
		{
			if (Looper.MyLooper() == null) Looper.MainLooper.Invoke(Activity.DestroyAll).Wait();
			else Activity.DestroyAll();
			DeviceStore.Clear();
			DeviceParts.Reset();
			SetDefaults();
		}

		static void SetDefaults()
		{
			SecureStorage.Clear();
			_denied.Clear();
			Location = null;
			_networkAccess = NetworkAccess.Internet;
			BatteryChargeLevel = 0.8;
			BatteryState = BatteryState.Discharging;
			BatteryPowerSource = BatteryPowerSource.Battery;
			DeviceStore.Theme = Xamarin.Forms.OSAppTheme.Light;
			_display = new DisplayInfo(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
			DeviceStore.DisplayWidth = _display.Width;
			DeviceStore.DisplayHeight = _display.Height;
			DeviceStore.DisplayDensity = _display.Density;
		}

		internal static void Record(string kind, string text) => DeviceStore.Record(kind, text);
	}
}
