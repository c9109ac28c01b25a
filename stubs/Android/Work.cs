// Stand-in for AndroidX.Work (Xamarin.AndroidX.Work.Runtime; there is no Android device here): only the members this app
// uses. Enqueued periodic work runs its worker's DoWork on a thread-pool thread at once and again every period.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;

namespace AndroidX.Work
{
	public class WorkerParameters : Java.Lang.Object
	{
		internal WorkerParameters() { }
	}

	public abstract class ListenableWorker : Java.Lang.Object
	{
		protected ListenableWorker(Context appContext, WorkerParameters workerParams) => ApplicationContext = appContext;

		public Context ApplicationContext { get; }

		public class Result : Java.Lang.Object
		{
			readonly string _name;

			Result(string name) => _name = name;

			public static Result InvokeSuccess() => new Result("Success");

			public static Result InvokeRetry() => new Result("Retry");

			public override string ToString() => _name;
		}
	}

	public abstract class Worker : ListenableWorker
	{
		protected Worker(Context context, WorkerParameters workerParams) : base(context, workerParams) { }

		public abstract Result DoWork();
	}

	public class Constraints : Java.Lang.Object
	{
		Constraints() { }

		public static Constraints None { get; } = new Constraints();
	}

	public enum ExistingPeriodicWorkPolicy
	{
		Keep,
	}

	public class PeriodicWorkRequest : Java.Lang.Object
	{
		PeriodicWorkRequest(Type workerType, TimeSpan repeatInterval)
		{
			WorkerType = workerType;
			RepeatInterval = repeatInterval;
		}

		internal Type WorkerType { get; }

		/// <summary>At least 15 minutes, WorkManager's shortest period.</summary>
		internal TimeSpan RepeatInterval { get; }

		public class Builder : Java.Lang.Object
		{
			readonly Type _workerType;
			readonly TimeSpan _repeatInterval;

			Builder(Type workerType, TimeSpan repeatInterval)
			{
				_workerType = workerType;
				_repeatInterval = repeatInterval;
			}

			public static Builder From<TWorker>(TimeSpan repeatInterval) where TWorker : ListenableWorker
				=> new Builder(typeof(TWorker), repeatInterval);

			public Builder SetConstraints(Constraints constraints) => this;

			public PeriodicWorkRequest Build()
				=> new PeriodicWorkRequest(_workerType, _repeatInterval < TimeSpan.FromMinutes(15) ? TimeSpan.FromMinutes(15) : _repeatInterval);
		}
	}

	/// <summary>
	/// Keeps unique periodic work by name until it is cancelled. Each run creates the worker with (application context,
	/// parameters), calls DoWork off the main thread and records "work: name result"; an exception is recorded as a crash.
	/// </summary>
	public class WorkManager : Java.Lang.Object
	{
		static readonly WorkManager _instance = new WorkManager();
		readonly Dictionary<string, Timer> _work = new Dictionary<string, Timer>();

		WorkManager() { }

		public static WorkManager GetInstance(Context context) => _instance;

		public void EnqueueUniquePeriodicWork(string uniqueWorkName, ExistingPeriodicWorkPolicy existingPeriodicWorkPolicy, PeriodicWorkRequest periodicWork)
		{
			lock (_work)
			{
				if (_work.ContainsKey(uniqueWorkName)) return;
				Android.DeviceStore.Record("work", uniqueWorkName + " enqueued");
				_work[uniqueWorkName] = new Timer(_ => Run(uniqueWorkName, periodicWork.WorkerType), null, TimeSpan.Zero, periodicWork.RepeatInterval);
			}
		}

		public void CancelUniqueWork(string uniqueWorkName)
		{
			lock (_work)
			{
				if (!_work.TryGetValue(uniqueWorkName, out var timer)) return;
				_work.Remove(uniqueWorkName);
				timer.Dispose();
				Android.DeviceStore.Record("work", uniqueWorkName + " cancelled");
			}
		}

		internal static void Forget()
		{
			lock (_instance._work)
			{
				foreach (var timer in _instance._work.Values) timer.Dispose();
				_instance._work.Clear();
			}
		}

		static void Run(string name, Type workerType)
		{
			try
			{
				var worker = (Worker)Activator.CreateInstance(workerType, Android.App.Application.Context, new WorkerParameters());
				Android.DeviceStore.Record("work", name + " " + worker.DoWork());
			}
			catch (Exception e)
			{
				Android.DeviceStore.Crash(e);
			}
		}
	}
}
