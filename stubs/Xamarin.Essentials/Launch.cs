// Stand-in for Xamarin.Essentials' Launcher, PhoneDialer, Clipboard, Vibration and SecureStorage, the device build (the
// served package is only the reference build, which throws here). Only the members this app uses. Launches, calls,
// clipboard texts and vibrations are recorded (Android.DeviceState.Records), not performed; SecureStorage is
// Android.DeviceState.SecureStorage.
using System;
using System.Threading.Tasks;
using Android;

namespace Xamarin.Essentials
{
	/// <summary>Every URI opens (recorded as "launch: uri").</summary>
	public static class Launcher
	{
		public static Task<bool> CanOpenAsync(string uri) => CanOpenAsync(new Uri(uri));

		public static Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

		public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));

		public static Task OpenAsync(Uri uri)
		{
			DeviceState.Record("launch", uri.ToString());
			return Task.CompletedTask;
		}

		public static async Task<bool> TryOpenAsync(string uri)
		{
			await OpenAsync(uri);
			return true;
		}
	}

	public static class PhoneDialer
	{
		public static void Open(string number)
		{
			if (string.IsNullOrWhiteSpace(number)) throw new ArgumentNullException(nameof(number));
			DeviceState.Record("dial", number);
		}
	}

	public static class Clipboard
	{
		public static Task SetTextAsync(string text)
		{
			DeviceState.Record("clipboard", text);
			return Task.CompletedTask;
		}
	}

	public static class Vibration
	{
		public static void Vibrate(double duration) => DeviceState.Record("vibrate", duration + " ms");

		public static void Cancel() => DeviceState.Record("vibrate", "cancel");
	}

	public static class SecureStorage
	{
		public static Task<string> GetAsync(string key)
		{
			if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
			return Task.FromResult(DeviceState.SecureStorage.TryGetValue(key, out var value) ? value : null);
		}

		/// <summary>As on the device, a null value throws.</summary>
		public static Task SetAsync(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
			DeviceState.SecureStorage[key] = value ?? throw new ArgumentNullException(nameof(value));
			return Task.CompletedTask;
		}

		public static void RemoveAll() => DeviceState.SecureStorage.Clear();
	}
}
