// Stand-in for Android.OS.Looper and Android.OS.Handler (Mono.Android; there is no Android device here): the device's
// main thread. Only what this app and its tests use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Android.OS
{
	/// <summary>
	/// The device's main (UI) thread and its message queue. Unlike Android's it needs no Prepare/Loop: the first use of
	/// <see cref="MainLooper"/> starts a dedicated background thread that runs messages for the rest of the process.
	/// Handler posts, Forms' Device.BeginInvokeOnMainThread/StartTimer, Essentials' MainThread and awaits made on this
	/// thread (its SynchronizationContext) all run here, in order. An exception a message throws is recorded
	/// (DeviceState.Crashes) instead of ending the process.
	/// Tests and the example: <see cref="Invoke{T}(Func{Task{T}})"/> (and overloads) runs code on the main thread and
	/// gives its result; <see cref="RunUntil"/> waits, off the main thread, until a condition holds there.
	/// </summary>
	public sealed class Looper
	{
		static readonly Lazy<Looper> _main = new Lazy<Looper>(() => new Looper());
		readonly List<(long Due, Action Action)> _queue = new List<(long, Action)>();
		readonly Stopwatch _clock = Stopwatch.StartNew();

		/// <summary>Runs on the main thread whenever its queue has nothing due (Android's IdleHandler).</summary>
		internal static event Action Idle;

		Looper()
		{
			Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			Thread.Start();
		}

		public static Looper MainLooper => _main.Value;

		public static Looper MyLooper() => _main.IsValueCreated && _main.Value.IsCurrentThread ? _main.Value : null;

		public Thread Thread { get; }

		public bool IsCurrentThread => Thread.CurrentThread == Thread;

		internal void Post(Action action, long delayMillis)
		{
			lock (_queue)
			{
				long due = _clock.ElapsedMilliseconds + Math.Max(0, delayMillis);
				int i = _queue.FindIndex(q => q.Due > due);
				_queue.Insert(i < 0 ? _queue.Count : i, (due, action));
				Monitor.Pulse(_queue);
			}
		}

		/// <summary>Runs <paramref name="function"/> on the main thread (at once when called there) and completes with its result.</summary>
		public Task<T> Invoke<T>(Func<Task<T>> function)
		{
			var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			async void Run()
			{
				try { result.SetResult(await function()); }
				catch (Exception e) { result.SetException(e); }
			}
			if (IsCurrentThread) Run(); else Post(Run, 0);
			return result.Task;
		}

		public Task Invoke(Func<Task> function) => Invoke<object>(async () => { await function(); return null; });

		public Task<T> Invoke<T>(Func<T> function) => Invoke(() => Task.FromResult(function()));

		public Task Invoke(Action action) => Invoke(() => { action(); return true; });

		/// <summary>
		/// Blocks the calling thread (not the main thread) until <paramref name="done"/>, checked on the main thread every
		/// 20 ms, returns true; false when <paramref name="timeout"/> passes first (a negative timeout waits for ever).
		/// </summary>
		public bool RunUntil(Func<bool> done, TimeSpan timeout)
		{
			if (IsCurrentThread) throw new InvalidOperationException("RunUntil blocks; call it off the main thread.");
			var watch = Stopwatch.StartNew();
			int Left() => timeout < TimeSpan.Zero ? Timeout.Infinite : (int)Math.Max(0, (timeout - watch.Elapsed).TotalMilliseconds);
			while (true)
			{
				var check = Invoke(done);
				if (!check.Wait(Left())) return false;
				if (check.Result) return true;
				if (Left() == 0) return false;
				Thread.Sleep(20);
			}
		}

		void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
			while (true)
			{
				Action next = null;
				lock (_queue)
				{
					if (DueIn() == 0)
					{
						next = _queue[0].Action;
						_queue.RemoveAt(0);
					}
				}
				if (next != null)
				{
					Run(next);
					continue;
				}
				Run(Idle);
				lock (_queue)
				{
					long wait = DueIn();
					if (wait != 0) Monitor.Wait(_queue, (int)Math.Min(wait, int.MaxValue));
				}
			}
		}

		/// <summary>Milliseconds until the first message is due; -1 when the queue is empty. Call under the lock.</summary>
		long DueIn() => _queue.Count == 0 ? -1 : Math.Max(0, _queue[0].Due - _clock.ElapsedMilliseconds);

		static void Run(Action action)
		{
			try { action?.Invoke(); }
			catch (Exception e) { DeviceStore.Crash(e); }
		}

		sealed class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper _looper;

			public LooperSynchronizationContext(Looper looper) => _looper = looper;

			public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state), 0);

			public override void Send(SendOrPostCallback d, object state)
			{
				if (_looper.IsCurrentThread) d(state);
				else _looper.Invoke(() => d(state)).Wait();
			}

			public override SynchronizationContext CreateCopy() => this;
		}
	}

	public class Handler : Java.Lang.Object
	{
		public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }

		public Handler(Looper looper) => Looper = looper;

		public Looper Looper { get; }

		public bool Post(Action action)
		{
			Looper.Post(action, 0);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Looper.Post(action, delayMillis);
			return true;
		}
	}
}
