// Stand-in for Android.App (Mono.Android; there is no Android device here): the application, activities with their
// lifecycle and back stack, and the attributes the app puts on its classes. Only the members this app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public class Application : ContextWrapper
	{
		static readonly Lazy<Application> _context = new Lazy<Application>(() => new Application());

		public static Context Context => _context.Value;
	}

	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1,
	}

	/// <summary>
	/// An activity on the device's back stack. StartActivity creates the class the intent names after the current main
	/// thread message and runs its lifecycle as Android does: the activity on top pauses, the new one is created, started
	/// and resumed (or only destroyed when it finished in OnCreate), then the old top stops, and is destroyed when it is
	/// finishing or NoHistory. A SingleTop launch (attribute or flag) of the top activity's class calls its OnNewIntent
	/// instead (Intent keeps the first intent, as on Android); ClearTop first destroys the activities above an existing
	/// one of that class. Finish takes the activity off the stack and resumes the one below. All on the main thread.
	/// </summary>
	public class Activity : ContextWrapper
	{
		enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }

		static readonly List<Activity> _stack = new List<Activity>();
		State _state;

		public Intent Intent { get; set; }

		Android.Views.Window _window;

		public Android.Views.Window Window => _window ?? (_window = new Android.Views.Window(this));

		/// <summary>No view has the focus: there is no soft keyboard on this device.</summary>
		public Android.Views.View CurrentFocus => null;

		public bool IsFinishing { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState) { }

		protected virtual void OnStart() { }

		protected virtual void OnRestart() { }

		protected virtual void OnResume() { }

		protected virtual void OnPause() { }

		protected virtual void OnStop() { }

		protected virtual void OnDestroy() { }

		protected virtual void OnNewIntent(Intent intent) { }

		protected virtual void OnSaveInstanceState(Bundle outState) { }

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		/// <summary>The user pressed Back; the activity finishes.</summary>
		public virtual void OnBackPressed() => Finish();

		public virtual void Finish()
		{
			if (IsFinishing) return;
			IsFinishing = true;
			Looper.MainLooper.Post(() => Remove(this), 0);
		}

		public virtual void FinishAffinity()
		{
			foreach (var activity in Enumerable.Reverse(Stack)) activity.Finish();
		}

		/// <summary>The activity on top of the back stack that is not finishing; null when none.</summary>
		internal static Activity Top => Stack.LastOrDefault(a => !a.IsFinishing);

		static Activity[] Stack
		{
			get { lock (_stack) return _stack.ToArray(); }
		}

		internal static void Start(Intent intent) => Looper.MainLooper.Post(() => Launch(intent), 0);

		static void Launch(Intent intent)
		{
			_inBackground = false;
			var type = intent.ComponentType;
			var attribute = type.GetCustomAttribute<ActivityAttribute>();
			bool singleTop = (intent.Flags & ActivityFlags.SingleTop) != 0 || attribute?.LaunchMode == LaunchMode.SingleTop;
			var existing = Stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
			if ((intent.Flags & ActivityFlags.ClearTop) != 0 && existing != null)
			{
				foreach (var above in Stack.SkipWhile(a => a != existing).Skip(singleTop ? 1 : 0).Reverse()) above.Destroy(true);
			}
			var top = Top;
			if (top != null && top.GetType() == type && singleTop)
			{
				top.Pause();
				top.OnNewIntent(intent);
				top.Resume();
				return;
			}
			top?.Pause();
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			lock (_stack) _stack.Add(activity);
			DeviceStore.Record("activity", type.Name);
			activity._state = State.Created;
			activity.OnCreate(null);
			if (activity.IsFinishing)
			{
				activity.Destroy(false);
				top?.Resume();
				return;
			}
			activity.Resume();
			if (top == null) return;
			top.Stop();
			if (top.IsFinishing || top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) top.Destroy(true);
		}

		static void Remove(Activity activity)
		{
			if (!Stack.Contains(activity)) return;
			bool wasTop = Stack.Last() == activity;
			activity.Pause();
			if (wasTop && !_inBackground) Enumerable.Reverse(Stack).Skip(1).FirstOrDefault()?.Resume();
			activity.Destroy(false);
		}

		void Resume()
		{
			if (_state == State.Created || _state == State.Stopped)
			{
				if (_state == State.Stopped) OnRestart();
				_state = State.Started;
				OnStart();
			}
			if (_state == State.Started || _state == State.Paused)
			{
				_state = State.Resumed;
				OnResume();
			}
		}

		void Pause()
		{
			if (_state != State.Resumed) return;
			_state = State.Paused;
			OnPause();
		}

		void Stop()
		{
			Pause();
			if (_state != State.Started && _state != State.Paused) return;
			if (!IsFinishing) OnSaveInstanceState(new Bundle());
			_state = State.Stopped;
			OnStop();
		}

		void Destroy(bool finish)
		{
			IsFinishing |= finish;
			Stop();
			lock (_stack) _stack.Remove(this);
			if (_state == State.Destroyed) return;
			_state = State.Destroyed;
			OnDestroy();
		}

		static bool _inBackground;

		/// <summary>The user pressed Home: the top activity pauses and stops.</summary>
		internal static void PressHome()
		{
			_inBackground = true;
			Top?.Stop();
		}

		/// <summary>The user pressed Back: the top activity gets OnBackPressed.</summary>
		internal static void PressBack() => Top?.OnBackPressed();

		/// <summary>
		/// The user opened the app from its icon: the top activity comes back when the app is on the stack, otherwise the
		/// app starts anew (as a new process would) with the class marked [Activity(MainLauncher = true)] in the loaded
		/// assemblies.
		/// </summary>
		internal static void OpenApp()
		{
			_inBackground = false;
			if (Top != null)
			{
				Top.Resume();
				return;
			}
			DeviceStore.AppStarts++;
			var launcher = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
			{
				try { return a.GetExportedTypes(); }
				catch { return new Type[0]; }
			}).First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Launch(new Intent(Application.Context, launcher));
		}

		/// <summary>Destroys every activity, top first (a new device).</summary>
		internal static void DestroyAll()
		{
			_inBackground = false;
			foreach (var activity in Enumerable.Reverse(Stack)) activity.Destroy(true);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool Exported { get; set; }
		public bool NoHistory { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) => Actions = actions;

		public string[] Actions { get; }
	}
}
