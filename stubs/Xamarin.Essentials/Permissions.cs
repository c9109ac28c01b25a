// Stand-in for Xamarin.Essentials.Permissions and its exceptions, the device build (the served package is only the
// reference build, which throws here). Only the members this app uses. The user grants every permission except those
// a test denies (Android.DeviceState.Deny); requests are answered at once and recorded ("permission: ...").
using System;
using System.Threading.Tasks;
using Android;

namespace Xamarin.Essentials
{
	public static class Permissions
	{
		public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();

		public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();

		internal static void EnsureGranted<TPermission>() where TPermission : BasePermission
		{
			if (DeviceState.IsDenied(typeof(TPermission))) throw new PermissionException($"{typeof(TPermission).Name} permission was not granted: {PermissionStatus.Denied}");
		}

		public abstract class BasePermission
		{
			public abstract Task<PermissionStatus> CheckStatusAsync();

			public abstract Task<PermissionStatus> RequestAsync();
		}

		public abstract class BasePlatformPermission : BasePermission
		{
			public override Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(DeviceState.IsDenied(GetType()) ? PermissionStatus.Denied : PermissionStatus.Granted);

			/// <summary>As on Android, a request must come from the main thread.</summary>
			public override async Task<PermissionStatus> RequestAsync()
			{
				if (!MainThread.IsMainThread) throw new PermissionException("Permission request must be invoked on main thread.");
				var status = await CheckStatusAsync();
				DeviceState.Record("permission", $"{GetType().Name} -> {status}");
				return status;
			}
		}

		public class CalendarRead : BasePlatformPermission { }

		public class CalendarWrite : BasePlatformPermission { }

		public class Camera : BasePlatformPermission { }

		public class ContactsRead : BasePlatformPermission { }

		public class ContactsWrite : BasePlatformPermission { }

		public class LocationWhenInUse : BasePlatformPermission { }

		public class LocationAlways : BasePlatformPermission { }

		public class Photos : BasePlatformPermission { }

		public class Sms : BasePlatformPermission { }

		public class StorageRead : BasePlatformPermission { }

		public class StorageWrite : BasePlatformPermission { }
	}

	public enum PermissionStatus { Unknown = 0, Denied = 1, Disabled = 2, Granted = 3, Restricted = 4 }

	public class PermissionException : UnauthorizedAccessException
	{
		public PermissionException(string message) : base(message) { }
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
		public FeatureNotSupportedException() { }
	}

	public class FeatureNotEnabledException : InvalidOperationException { }
}
