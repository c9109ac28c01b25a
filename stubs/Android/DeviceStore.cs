// Part of the device stand-in (there is no Android device here): what the device records and the device state that
// Mono.Android's own code reads. Tests and the example use its public face, Android.DeviceState (stubs/Xamarin.Essentials),
// which also holds the state that Essentials reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Android
{
	internal static class DeviceStore
	{
		static readonly object _lock = new object();
		static readonly List<string> _records = new List<string>();
		static readonly List<Exception> _crashes = new List<Exception>();
		static string _dataFolder;

		/// <summary>The device user's answers to the next alerts, action sheets and prompts (none left: Cancel).</summary>
		internal static readonly ConcurrentQueue<string> Answers = new ConcurrentQueue<string>();

		internal static event Action<string> Recorded;

		/// <summary>The main screen's size in pixels and its density (pixels per Forms unit).</summary>
		internal static double DisplayWidth = 1080, DisplayHeight = 2340, DisplayDensity = 2.75;

		/// <summary>The system theme (light or dark) the device asks apps for.</summary>
		internal static Xamarin.Forms.OSAppTheme Theme = Xamarin.Forms.OSAppTheme.Light;

		/// <summary>How often the app was opened from its icon with no activity alive (a new process on a phone).</summary>
		internal static int AppStarts;

		internal static string DataFolder
		{
			get { lock (_lock) return _dataFolder ?? UseDataFolder(Path.Combine(Path.GetTempPath(), "android-device-" + Guid.NewGuid().ToString("N"))); }
			set { lock (_lock) UseDataFolder(value); }
		}

		/// <summary>As on a phone, the app's personal folder (Environment.SpecialFolder.Personal: on .NET for Unix the XDG documents
		/// folder, else HOME/Documents) and HOME are its "files" folder.</summary>
		static string UseDataFolder(string folder)
		{
			_dataFolder = Directory.CreateDirectory(folder).FullName;
			string files = Directory.CreateDirectory(Path.Combine(_dataFolder, "files")).FullName;
			Environment.SetEnvironmentVariable("HOME", files);
			Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
			return _dataFolder;
		}

		internal static string[] Records
		{
			get { lock (_lock) return _records.ToArray(); }
		}

		internal static Exception[] Crashes
		{
			get { lock (_lock) return _crashes.ToArray(); }
		}

		internal static void Record(string kind, string text)
		{
			string line = kind + ": " + text;
			lock (_lock) _records.Add(line);
			Recorded?.Invoke(line);
		}

		internal static void Crash(Exception e)
		{
			lock (_lock) _crashes.Add(e);
			Record("crash", e.GetType().Name + ": " + e.Message);
		}

		/// <summary>Forgets the records, crashes and answers, and takes a new data folder.</summary>
		internal static void Clear()
		{
			lock (_lock)
			{
				_records.Clear();
				_crashes.Clear();
				_dataFolder = null;
			}
			while (Answers.TryDequeue(out _)) { }
		}
	}
}
