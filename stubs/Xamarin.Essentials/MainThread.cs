// Stand-in for Xamarin.Essentials.MainThread, the device build (the served package is only the reference build, which
// throws here): the main thread is the device's Android.OS.Looper thread. Only the members this app uses.
using System;
using System.Threading.Tasks;
using Android.OS;

namespace Xamarin.Essentials
{
	public static class MainThread
	{
		public static bool IsMainThread => Looper.MainLooper.IsCurrentThread;

		/// <summary>Runs the action at once on the main thread, else posts it there.</summary>
		public static void BeginInvokeOnMainThread(Action action)
		{
			if (IsMainThread) action();
			else Looper.MainLooper.Post(action, 0);
		}

		public static Task InvokeOnMainThreadAsync(Action action)
		{
			if (IsMainThread)
			{
				action();
				return Task.CompletedTask;
			}
			return InvokeOnMainThreadAsync(() => { action(); return true; });
		}

		public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
		{
			if (IsMainThread) return Task.FromResult(func());
			var result = new TaskCompletionSource<T>();
			BeginInvokeOnMainThread(() =>
			{
				try { result.TrySetResult(func()); }
				catch (Exception e) { result.TrySetException(e); }
			});
			return result.Task;
		}

		public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
		{
			if (IsMainThread) return funcTask();
			return InvokeOnMainThreadAsync<object>(async () => { await funcTask().ConfigureAwait(false); return null; });
		}

		public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
		{
			if (IsMainThread) return funcTask();
			var result = new TaskCompletionSource<T>();
			BeginInvokeOnMainThread(async () =>
			{
				try { result.TrySetResult(await funcTask().ConfigureAwait(false)); }
				catch (Exception e) { result.TrySetException(e); }
			});
			return result.Task;
		}
	}
}
