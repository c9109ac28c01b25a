// Stand-in for Android.OS.Bundle and Android.OS.Build (Mono.Android; there is no Android device here): only the members
// this app uses. The device runs Android 13 (API 33).
using System.Collections.Generic;

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public bool ContainsKey(string key) => _values.ContainsKey(key);

		public void PutString(string key, string value) => _values[key] = value;

		public void PutInt(string key, int value) => _values[key] = value;

		public void PutBoolean(string key, bool value) => _values[key] = value;

		public string GetString(string key) => GetString(key, null);

		/// <summary>As on Android, the default is given only when the key is missing or holds null.</summary>
		public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

		public int GetInt(string key, int defaultValue) => _values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

		public bool GetBoolean(string key, bool defaultValue) => _values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
	}

	public class Build : Java.Lang.Object
	{
		public class VERSION : Java.Lang.Object
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}

	public enum BuildVersionCodes
	{
		O = 26,
		P = 28,
		Q = 29,
		R = 30,
		S = 31,
		Tiramisu = 33,
	}
}
