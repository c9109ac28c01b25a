// Stand-in for Android.Media, Android.Net, Android.Util and Android.Content.Res (Mono.Android; there is no Android device
// here): only the members this app uses. Sounds and log lines are recorded, not played or sent to logcat.
using Android.Content;

namespace Android.Media
{
	public enum RingtoneType
	{
		Notification = 2,
	}

	public enum AudioUsageKind
	{
		Notification = 5,
	}

	public static class RingtoneManager
	{
		public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
	}

	public class AudioAttributes : Java.Lang.Object
	{
		public AudioUsageKind Usage { get; private set; }

		public class Builder : Java.Lang.Object
		{
			readonly AudioAttributes _attributes = new AudioAttributes();

			public Builder SetUsage(AudioUsageKind usage)
			{
				_attributes.Usage = usage;
				return this;
			}

			public AudioAttributes Build() => _attributes;
		}
	}

	/// <summary>Start records "sound: resource id".</summary>
	public class MediaPlayer : Java.Lang.Object
	{
		readonly int _resId;

		MediaPlayer(int resId) => _resId = resId;

		/// <summary>Null for resource id 0, as Android gives for a resource it cannot open.</summary>
		public static MediaPlayer Create(Context context, int resId) => resId == 0 ? null : new MediaPlayer(resId);

		public void SetVolume(float leftVolume, float rightVolume) { }

		public void Start() => DeviceStore.Record("sound", _resId.ToString());
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		readonly string _text;

		Uri(string text) => _text = text;

		public static Uri Parse(string uriString) => new Uri(uriString);

		public override string ToString() => _text;
	}
}

namespace Android.Util
{
	/// <summary>Each line is recorded as "log: D/tag: message".</summary>
	public static class Log
	{
		public static int Debug(string tag, string msg) => Write("D", tag, msg);

		public static int Info(string tag, string msg) => Write("I", tag, msg);

		static int Write(string level, string tag, string msg)
		{
			DeviceStore.Record("log", level + "/" + tag + ": " + msg);
			return msg?.Length ?? 0;
		}
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		/// <summary>The screen's density times the font scale.</summary>
		public float ScaledDensity => (float)DeviceStore.DisplayDensity * Android.Content.Res.Resources.System.Configuration.FontScale;
	}
}

namespace Android.Content.Res
{
	public class Configuration : Java.Lang.Object
	{
		public float FontScale { get; set; } = 1;
	}

	/// <summary>The device's one set of resources (app resources are not packaged here).</summary>
	public class Resources : Java.Lang.Object
	{
		Resources() { }

		public static Resources System { get; } = new Resources();

		public Configuration Configuration { get; } = new Configuration();

		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
	}
}

namespace Android.Provider
{
	// Only so that `using Android.Provider;` in the head resolves.
	static class NamespaceAnchor { }
}

namespace Android.Icu.Number
{
	// Only so that `using Android.Icu.Number;` in the head resolves.
	static class NamespaceAnchor { }
}
