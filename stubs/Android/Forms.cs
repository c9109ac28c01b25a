// Stand-in for Xamarin.Forms.Platform.Android (the Android platform of Xamarin.Forms; there is no Android device here):
// Forms.Init, FormsAppCompatActivity and ExportRendererAttribute, with the platform services Xamarin.Forms needs to run
// on the device's main thread (Android.OS.Looper). Pages get no native views. Instead the platform follows the page the
// device shows (creating Shell content as Shell's renderer does, enabling the page, sending Appearing/Disappearing,
// finishing its scroll views' ScrollToAsync and recording "page: ..."), and answers alerts, action sheets and prompts
// from DeviceState.Answers, recording each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Android;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}

	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>
		/// Installs the platform services, Device.Info, the system resources and the properties store, registers the
		/// [ExportRenderer], [ExportEffect] and [Dependency] types of the loaded assemblies, and starts answering
		/// dialogs and following the page shown.
		/// </summary>
		public static void Init(Context activity, Bundle bundle)
		{
			if (IsInitialized) return;
			Device.PlatformServices = new PlatformServices();
			Device.Info = new ScreenInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, ResourcesProvider>();
			DependencyService.Register<IDeserializer, Deserializer>();
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			Dialogs.Subscribe();
			Looper.Idle += Screen.Update;
			IsInitialized = true;
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// Sends the loaded application start with the activity's first OnStart, sleep with OnStop and resume with the next
	/// OnStart, as Xamarin.Forms does on Android; Back goes to the main page first.
	/// </summary>
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		Application _application;
		bool _started, _asleep;

		public static int TabLayoutResource { get; set; }

		public static int ToolbarResource { get; set; }

		protected void LoadApplication(Application application)
		{
			_application = application ?? throw new ArgumentNullException(nameof(application));
			Application.SetCurrentApplication(application);
			Screen.Application = application;
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (_application == null) return;
			if (!_started) _application.SendStart();
			else if (_asleep) _application.SendResume();
			_started = true;
			_asleep = false;
		}

		protected override void OnStop()
		{
			base.OnStop();
			if (_application == null || _asleep) return;
			_asleep = true;
			_application.SendSleep();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (Screen.Application == _application) Screen.Application = null;
		}

		public override void OnBackPressed()
		{
			if (_application?.MainPage?.SendBackButtonPressed() == true) return;
			base.OnBackPressed();
		}
	}

	/// <summary>
	/// The pages the device shows: from the top modal page or the main page down through Shell, FlyoutPage and page
	/// containers (NavigationPage, TabbedPage) to the page on top. Checked whenever the main thread is idle.
	/// </summary>
	static class Screen
	{
		static readonly HashSet<ShellContent> _creating = new HashSet<ShellContent>();
		static List<Page> _shown = new List<Page>();

		/// <summary>The application loaded by the living FormsAppCompatActivity.</summary>
		internal static Application Application;

		internal static void Update()
		{
			var shown = new List<Page>();
			var page = Application?.MainPage;
			page = page?.Navigation.ModalStack.LastOrDefault() ?? page;
			while (page != null && !shown.Contains(page))
			{
				shown.Add(page);
				if (page is Shell shell)
				{
					var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
					// Created once, as Shell's renderer does; a content whose page throws is not tried again.
					if (content != null && _creating.Add(content))
					{
						((IShellContentController)content).GetOrCreateContent();
					}
					page = shell.CurrentPage;
				}
				else page = page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage;
			}
			if (shown.SequenceEqual(_shown)) return;
			var old = _shown;
			_shown = shown;
			var top = shown.LastOrDefault();
			if (top != null && top != old.LastOrDefault()) DeviceStore.Record("page", top.GetType().Name + (string.IsNullOrEmpty(top.Title) ? "" : " \"" + top.Title + "\""));
			foreach (var gone in old.AsEnumerable().Reverse().Where(p => !shown.Contains(p))) gone.SendDisappearing();
			foreach (var p in shown)
			{
				// The platform enables a page when it gives it a native view; pending alerts are sent then.
				((IVisualElementController)p).IsPlatformEnabled = true;
				if (old.Contains(p)) continue;
				FollowScrolls(p);
				p.SendAppearing();
			}
		}

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollView, object> _scrolls = new System.Runtime.CompilerServices.ConditionalWeakTable<ScrollView, object>();

		/// <summary>A shown page's scroll views scroll as their renderer does: to the place asked, then report it finished.</summary>
		static void FollowScrolls(Element element)
		{
			if (element is ScrollView scroll && !_scrolls.TryGetValue(scroll, out _))
			{
				_scrolls.Add(scroll, null);
				scroll.ScrollToRequested += (sender, e) =>
				{
					var to = e.Mode == ScrollToMode.Element ? scroll.GetScrollPositionForElement((VisualElement)e.Element, e.Position) : new Point(e.ScrollX, e.ScrollY);
					scroll.SetScrolledPosition(to.X, to.Y);
					scroll.SendScrollFinished();
				};
			}
			foreach (var child in ((IElementController)element).LogicalChildren) FollowScrolls(child);
		}
	}

	/// <summary>Alerts, action sheets and prompts are answered by the device's user: the next of DeviceState.Answers, else Cancel.</summary>
	static class Dialogs
	{
		static readonly object _subscriber = new object();

		internal static void Subscribe()
		{
			MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, Page.AlertSignalName, (page, args) =>
			{
				bool accept = Next() is string answer && answer == args.Accept;
				DeviceStore.Record("alert", $"{args.Title} | {args.Message} [{args.Accept}/{args.Cancel}] -> {(accept ? args.Accept : args.Cancel)}");
				Answer(() => args.SetResult(accept));
			});
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, Page.ActionSheetSignalName, (page, args) =>
			{
				string answer = Next() ?? args.Cancel;
				var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? new string[0]).Concat(new[] { args.Cancel }).Where(b => b != null);
				DeviceStore.Record("actionsheet", $"{args.Title} [{string.Join("/", buttons)}] -> {answer}");
				Answer(() => args.SetResult(answer));
			});
			MessagingCenter.Subscribe<Page, PromptArguments>(_subscriber, Page.PromptSignalName, (page, args) =>
			{
				string answer = Next();
				DeviceStore.Record("prompt", $"{args.Title} | {args.Message} [{args.Accept}/{args.Cancel}] -> {answer ?? args.Cancel}");
				Answer(() => args.SetResult(answer));
			});
		}

		static string Next() => DeviceStore.Answers.TryDequeue(out var answer) ? answer : null;

		static void Answer(Action setResult) => Looper.MainLooper.Post(setResult, 0);
	}

	sealed class PlatformServices : IPlatformServices
	{
		static readonly Handler _handler = new Handler(Looper.MainLooper);

		public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

		public string RuntimePlatform => Device.Android;

		public OSAppTheme RequestedTheme => DeviceStore.Theme;

		public void BeginInvokeOnMainThread(Action action) => _handler.Post(action);

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			void Tick()
			{
				if (callback()) _handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
			}
			_handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
		}

		public Ticker CreateTicker() => new LooperTicker();

		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

		public string GetHash(string input) => GetMD5Hash(input);

		public string GetMD5Hash(string input)
		{
			using (var md5 = MD5.Create()) return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		/// <summary>Xamarin.Forms' Android sizes.</summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				default: return 14;
			}
		}

		public Color GetNamedColor(string name) => Color.Default;

		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri);

		public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

		public void OpenUriAction(Uri uri) => DeviceStore.Record("launch", uri.ToString());

		public void QuitApplication() => global::Android.App.Activity.Top?.FinishAffinity();
	}

	/// <summary>Animation frames every 16 ms on the main thread while Xamarin.Forms has animations running.</summary>
	sealed class LooperTicker : Ticker
	{
		int _generation;
		bool _enabled;

		protected override void EnableTimer()
		{
			_enabled = true;
			int generation = ++_generation;
			void Tick()
			{
				if (!_enabled || generation != _generation) return;
				SendSignals();
				Looper.MainLooper.Post(Tick, 16);
			}
			Looper.MainLooper.Post(Tick, 16);
		}

		protected override void DisableTimer() => _enabled = false;
	}

	sealed class ScreenInfo : DeviceInfo
	{
		public ScreenInfo() => CurrentOrientation = DeviceStore.DisplayWidth > DeviceStore.DisplayHeight ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;

		public override Size PixelScreenSize => new Size(DeviceStore.DisplayWidth, DeviceStore.DisplayHeight);

		public override Size ScaledScreenSize => new Size(DeviceStore.DisplayWidth / ScalingFactor, DeviceStore.DisplayHeight / ScalingFactor);

		public override double ScalingFactor => DeviceStore.DisplayDensity;
	}

	sealed class ResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}

	/// <summary>Keeps Application.Properties in files/PropertyStore.forms under the device's data folder.</summary>
	sealed class Deserializer : IDeserializer
	{
		static readonly object _lock = new object();
		static readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

		static string PropertyStore => Path.Combine(Directory.CreateDirectory(Path.Combine(DeviceStore.DataFolder, "files")).FullName, "PropertyStore.forms");

		public Task<IDictionary<string, object>> DeserializePropertiesAsync()
		{
			lock (_lock)
			{
				try
				{
					if (!File.Exists(PropertyStore)) return Task.FromResult<IDictionary<string, object>>(null);
					using (var reader = XmlReader.Create(PropertyStore)) return Task.FromResult((IDictionary<string, object>)_serializer.ReadObject(reader));
				}
				catch (Exception e)
				{
					System.Diagnostics.Debug.WriteLine("Could not deserialize properties: " + e.Message);
					return Task.FromResult<IDictionary<string, object>>(null);
				}
			}
		}

		public Task SerializePropertiesAsync(IDictionary<string, object> properties)
		{
			lock (_lock)
			{
				try
				{
					using (var writer = XmlWriter.Create(PropertyStore + ".tmp")) _serializer.WriteObject(writer, new Dictionary<string, object>(properties));
					File.Copy(PropertyStore + ".tmp", PropertyStore, true);
				}
				catch (SerializationException e)
				{
					System.Diagnostics.Debug.WriteLine("Could not serialize properties: " + e.Message);
				}
			}
			return Task.CompletedTask;
		}
	}

	/// <summary>The application's isolated storage: files/.isolated under the device's data folder.</summary>
	sealed class IsolatedStorage : IIsolatedStorageFile
	{
		static string Full(string path) => Path.Combine(DeviceStore.DataFolder, "files", ".isolated", path);

		public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
			return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
		}
	}
}
