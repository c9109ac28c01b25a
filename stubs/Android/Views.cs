// Stand-in for Android.Views, Android.Views.InputMethods, Android.Widget and Android.Text (Mono.Android; there is no
// Android device here, and nothing is drawn): only the members this app uses.
using System;
using Android.Content;
using Android.OS;

namespace Android.Views
{
	[Flags]
	public enum WindowManagerFlags
	{
		Fullscreen = 0x400,
	}

	public class WindowManagerLayoutParams : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; set; }
	}

	/// <summary>An activity's window: keeps its flags and bar colours.</summary>
	public class Window : Java.Lang.Object
	{
		internal Window(Context context) => DecorView = new View(context);

		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
		public View DecorView { get; }
		public int StatusBarColor { get; private set; }
		public int NavigationBarColor { get; private set; }
		public int NavigationBarDividerColor { get; set; }

		public void SetStatusBarColor(Android.Graphics.Color color) => StatusBarColor = color;

		public void SetNavigationBarColor(Android.Graphics.Color color) => NavigationBarColor = color;
	}

	public class View : Java.Lang.Object
	{
		sealed class Token : IBinder { }

		public View(Context context) => Context = context;

		public Context Context { get; }
		public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;
		public IBinder WindowToken { get; } = new Token();
		public bool LongClickable { get; set; }

		/// <summary>No native view is pressed here, so it is never raised.</summary>
		public event EventHandler<LongClickEventArgs> LongClick { add { } remove { } }

		public void ClearFocus() { }

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) => Handled = handled;

			public bool Handled { get; set; }
		}
	}

	public class ViewGroup : View
	{
		public ViewGroup(Context context) : base(context) { }
	}
}

namespace Android.Views.InputMethods
{
	public enum HideSoftInputFlags
	{
		None = 0,
	}

	/// <summary>Context.GetSystemService(Context.InputMethodService). There is no soft keyboard: hiding it does nothing.</summary>
	public class InputMethodManager : Java.Lang.Object
	{
		internal static readonly InputMethodManager Instance = new InputMethodManager();

		InputMethodManager() { }

		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => false;
	}
}

namespace Android.Text
{
	public class TextPaint : Android.Graphics.Paint { }
}

namespace Android.Widget
{
	public class TextView : Android.Views.View
	{
		public TextView(Context context) : base(context) { }

		/// <summary>Android's default text size, 14 sp.</summary>
		public Android.Text.TextPaint Paint { get; } = new Android.Text.TextPaint { TextSize = 14 * Android.Content.Res.Resources.System.DisplayMetrics.ScaledDensity };
	}
}
