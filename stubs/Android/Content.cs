// Stand-in for Android.Content and Android.Content.PM (Mono.Android; there is no Android device here): only the members
// this app uses.
using System;
using Android.OS;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public virtual Context ApplicationContext => Android.App.Application.Context;

		public const string NotificationService = "notification";
		public const string InputMethodService = "input_method";

		/// <summary>Starts the activity the intent names, after the current message, with its lifecycle (see Activity).
		/// An intent for another app (an action and a URI) is recorded as "launch: action uri [package]".</summary>
		public virtual void StartActivity(Intent intent)
		{
			if (intent.ComponentType != null) Android.App.Activity.Start(intent);
			else DeviceStore.Record("launch", $"{intent.Action} {intent.Data} {intent.Package}".Trim());
		}

		public virtual Java.Lang.Object GetSystemService(string name) => name == NotificationService ? Android.App.NotificationManager.Instance
			: name == InputMethodService ? (Java.Lang.Object)Android.Views.InputMethods.InputMethodManager.Instance : null;

		public virtual ComponentName StartService(Intent service)
		{
			Android.App.Service.Start(service);
			return new ComponentName();
		}

		public virtual bool StopService(Intent service) => Android.App.Service.Stop(service);

		public virtual Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(System.IO.Path.Combine(DeviceStore.DataFolder, "external", type ?? ""));

		public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;

		/// <summary>Every app the code asks for is installed on this phone.</summary>
		public virtual Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
	}

	public class ContextWrapper : Context { }

	public class ComponentName : Java.Lang.Object { }

	public class ActivityNotFoundException : Java.Lang.Exception { }

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";

		public Intent(Context packageContext, Type type) => ComponentType = type;

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public string Action { get; }

		public Android.Net.Uri Data { get; }

		public string Package { get; private set; }

		public Intent SetPackage(string packageName)
		{
			Package = packageName;
			return this;
		}

		public ComponentName ResolveActivity(Android.Content.PM.PackageManager pm) => new ComponentName();

		/// <summary>The class the intent starts.</summary>
		internal Type ComponentType { get; }

		public ActivityFlags Flags { get; set; }

		/// <summary>Null until extras are put, as on Android.</summary>
		public Bundle Extras { get; private set; }

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent PutExtras(Bundle extras)
		{
			Extras = extras;
			return this;
		}

		/// <summary>Null removes them all.</summary>
		public Intent ReplaceExtras(Bundle extras)
		{
			Extras = extras;
			return this;
		}
	}

	[Flags]
	public enum ActivityFlags
	{
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		ClearTop = 0x04000000,
	}
}

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object { }

	public enum Permission
	{
		Denied = -1,
		Granted = 0,
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3,
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400,
	}
}

namespace Android.Views
{
	[Flags]
	public enum SoftInput
	{
		AdjustResize = 0x10,
	}
}
