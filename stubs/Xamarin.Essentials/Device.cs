// Stand-in for Xamarin.Essentials' device and app information, the device build (the served package is only the
// reference build, which throws here): AppInfo, Battery, Connectivity, DeviceDisplay, DeviceInfo, VersionTracking,
// FileSystem and the Android Platform entry points. Only the members this app uses; the values come from
// Android.DeviceState, and enums keep the real package's values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
	public static class AppInfo
	{
		public static string Name => DeviceState.AppName;

		public static string PackageName => DeviceState.AppPackageName;

		public static string VersionString => DeviceState.AppVersion;

		public static AppTheme RequestedTheme => (AppTheme)DeviceStore.Theme;

		/// <summary>
		/// The request is only recorded as "settings: app". The real call opens the app's settings
		/// screen in Android's Settings.
		/// </summary>
		public static void ShowSettingsUI() => DeviceState.Record("settings", "app");
	}

	public enum AppTheme { Unspecified = 0, Light = 1, Dark = 2 }

	public static class Battery
	{
		public static double ChargeLevel => DeviceState.BatteryChargeLevel;

		public static BatteryState State => DeviceState.BatteryState;

		public static BatteryPowerSource PowerSource => DeviceState.BatteryPowerSource;

		/// <summary>
		/// This is always Off in this stub. The real property reads the system's power-saver state.
		/// </summary>
		public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;

		public static event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged;

		internal static void OnChanged(BatteryInfoChangedEventArgs args) => BatteryInfoChanged?.Invoke(null, args);
	}

	public enum BatteryState { Unknown = 0, Charging = 1, Discharging = 2, Full = 3, NotCharging = 4, NotPresent = 5 }

	public enum BatteryPowerSource { Unknown = 0, Battery = 1, AC = 2, Usb = 3, Wireless = 4 }

	public enum EnergySaverStatus { Unknown = 0, On = 1, Off = 2 }

	public class BatteryInfoChangedEventArgs : EventArgs
	{
		public BatteryInfoChangedEventArgs(double level, BatteryState state, BatteryPowerSource source)
		{
			ChargeLevel = level;
			State = state;
			PowerSource = source;
		}

		public double ChargeLevel { get; }

		public BatteryState State { get; }

		public BatteryPowerSource PowerSource { get; }
	}

	public static class Connectivity
	{
		public static NetworkAccess NetworkAccess => DeviceState.NetworkAccess;

		/// <summary>Wi-Fi while there is any network, else none.</summary>
		public static IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.None ? new ConnectionProfile[0] : new[] { ConnectionProfile.WiFi };

		public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

		internal static void OnChanged(ConnectivityChangedEventArgs args) => ConnectivityChanged?.Invoke(null, args);
	}

	public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

	public enum ConnectionProfile { Unknown = 0, Bluetooth = 1, Cellular = 2, Ethernet = 3, WiFi = 4 }

	public class ConnectivityChangedEventArgs : EventArgs
	{
		public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
		{
			NetworkAccess = access;
			ConnectionProfiles = connectionProfiles;
		}

		public NetworkAccess NetworkAccess { get; }

		public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
	}

	public static class DeviceDisplay
	{
		/// <summary>
		/// This is only a stored flag in this stub. In the real library, setting it turns the
		/// window's keep-screen-on flag on or off for the current activity.
		/// </summary>
		public static bool KeepScreenOn { get; set; }

		public static DisplayInfo MainDisplayInfo => DeviceState.Display;

		public static event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;

		internal static void OnChanged(DisplayInfoChangedEventArgs args) => MainDisplayInfoChanged?.Invoke(null, args);
	}

	public readonly struct DisplayInfo
	{
		public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation)
		{
			Width = width;
			Height = height;
			Density = density;
			Orientation = orientation;
			Rotation = rotation;
		}

		public double Width { get; }

		public double Height { get; }

		public double Density { get; }

		public DisplayOrientation Orientation { get; }

		public DisplayRotation Rotation { get; }
	}

	public enum DisplayOrientation { Unknown = 0, Portrait = 1, Landscape = 2 }

	public enum DisplayRotation { Unknown = 0, Rotation0 = 1, Rotation90 = 2, Rotation180 = 3, Rotation270 = 4 }

	public class DisplayInfoChangedEventArgs : EventArgs
	{
		public DisplayInfoChangedEventArgs(DisplayInfo displayInfo) => DisplayInfo = displayInfo;

		public DisplayInfo DisplayInfo { get; }
	}

	/// <summary>A Pixel 7 on Android 13.</summary>
	public static class DeviceInfo
	{
		public static string Model => "Pixel 7";

		public static string Manufacturer => "Google";

		public static string Name => "Pixel 7";

		public static string VersionString => "13";

		public static DevicePlatform Platform => new DevicePlatform("Android");

		public static DeviceIdiom Idiom => new DeviceIdiom("Phone");

		public static DeviceType DeviceType => DeviceType.Physical;
	}

	public enum DeviceType { Unknown = 0, Physical = 1, Virtual = 2 }

	public readonly struct DevicePlatform
	{
		readonly string _name;

		internal DevicePlatform(string name) => _name = name;

		public override string ToString() => _name ?? string.Empty;
	}

	public readonly struct DeviceIdiom
	{
		readonly string _name;

		internal DeviceIdiom(string name) => _name = name;

		public override string ToString() => _name ?? string.Empty;
	}

	/// <summary>The versions of the app launched on this device, kept in its data folder ("files/versiontracking").</summary>
	public static class VersionTracking
	{
		static readonly object _lock = new object();
		static string _trackedIn;
		static List<string> _history;
		static bool _firstEver, _firstForVersion;

		/// <summary>Records the version once per start of the app (DeviceState.OpenApp with no activity alive) and data folder.</summary>
		public static void Track()
		{
			lock (_lock)
			{
				string launch = DeviceState.DataFolder + "#" + DeviceStore.AppStarts;
				if (_trackedIn == launch) return;
				_trackedIn = launch;
				string file = Path.Combine(FileSystem.AppDataDirectory, "versiontracking");
				_history = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
				_firstEver = _history.Count == 0;
				_firstForVersion = !_history.Contains(CurrentVersion);
				if (_firstForVersion) _history.Add(CurrentVersion);
				File.WriteAllLines(file, _history);
			}
		}

		public static bool IsFirstLaunchEver
		{
			get { Track(); return _firstEver; }
		}

		public static bool IsFirstLaunchForCurrentVersion
		{
			get { Track(); return _firstForVersion; }
		}

		public static string CurrentVersion => AppInfo.VersionString;

		public static string PreviousVersion
		{
			get { Track(); lock (_lock) return _history.Count >= 2 ? _history[_history.Count - 2] : null; }
		}

		public static string FirstInstalledVersion
		{
			get { Track(); lock (_lock) return _history.FirstOrDefault(); }
		}

		public static IEnumerable<string> VersionHistory
		{
			get { Track(); lock (_lock) return _history.ToArray(); }
		}
	}

	/// <summary>The app's folders, under the device's data folder.</summary>
	public static class FileSystem
	{
		public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(DeviceState.DataFolder, "files")).FullName;

		public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(DeviceState.DataFolder, "cache")).FullName;
	}

	public static class Platform
	{
		static bool _initialized;

		/// <summary>
		/// This only notes that Init ran, ignoring the activity and bundle, so CurrentActivity then
		/// comes from Activity.Top. The real Init keeps the activity and follows the application's
		/// activity lifecycle.
		/// </summary>
		public static void Init(Activity activity, Bundle bundle) => _initialized = true;

		/// <summary>Permission requests are answered at once here (DeviceState), so there is nothing to pass on.</summary>
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

		/// <summary>The activity on top, once Init was called.</summary>
		public static Activity CurrentActivity => _initialized ? Activity.Top : null;

		public static Context AppContext => Android.App.Application.Context;
	}
}
