// Stand-in for Android.Content and Android.Content.PM (Mono.Android; there is no Android device here): only the members
// this app uses.
using System;
using Android.OS;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public virtual Context ApplicationContext => Android.App.Application.Context;

		/// <summary>Starts the activity the intent names, after the current message, with its lifecycle (see Activity).</summary>
		public virtual void StartActivity(Intent intent) => Android.App.Activity.Start(intent);
	}

	public class ContextWrapper : Context { }

	public class Intent : Java.Lang.Object
	{
		public Intent(Context packageContext, Type type) => ComponentType = type;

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
