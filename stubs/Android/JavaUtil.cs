// Stand-in for Java.Lang exceptions, Java.Util.Timer/TimerTask, Java.IO and Java.Net (Mono.Android; there is no Java VM
// here): only the members this app uses.
using Android.OS;

namespace Java.Lang
{
	public class Throwable : System.Exception
	{
		public Throwable() { }

		public Throwable(string message) : base(message) { }
	}

	public class Exception : Throwable
	{
		public Exception() { }

		public Exception(string message) : base(message) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }

		public RuntimeException(string message) : base(message) { }
	}

	public class IllegalStateException : RuntimeException
	{
		public IllegalStateException() { }

		public IllegalStateException(string message) : base(message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException() { }

		public IllegalArgumentException(string message) : base(message) { }
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string pathname) => AbsolutePath = System.IO.Path.GetFullPath(pathname);

		public string AbsolutePath { get; }
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }

		public IOException(string message) : base(message) { }
	}
}

namespace Java.Net
{
	public class SocketException : Java.IO.IOException
	{
		public SocketException() { }

		public SocketException(string message) : base(message) { }
	}

	public class ConnectException : SocketException
	{
		public ConnectException() { }

		public ConnectException(string message) : base(message) { }
	}
}

namespace Java.Util
{
	/// <summary>
	/// java.util.Timer with fixed-delay repeats, run through the device's main looper (not a timer thread): each run is a
	/// main thread message, and the next is posted period milliseconds after a run returns.
	/// </summary>
	public class Timer : Java.Lang.Object
	{
		readonly System.Collections.Generic.List<TimerTask> _tasks = new System.Collections.Generic.List<TimerTask>();
		readonly Handler _handler = new Handler(Looper.MainLooper);

		/// <summary>As java.util.Timer: a negative delay or a period not above 0 is refused, and a task runs on one schedule only once.</summary>
		public void Schedule(TimerTask task, long delay, long period)
		{
			if (delay < 0) throw new Java.Lang.IllegalArgumentException("Negative delay.");
			if (period <= 0) throw new Java.Lang.IllegalArgumentException("Non-positive period.");
			lock (task)
			{
				if (task.State != TimerTask.Virgin) throw new Java.Lang.IllegalStateException("Task already scheduled or cancelled");
				task.State = TimerTask.Scheduled;
			}
			lock (_tasks) _tasks.Add(task);
			void Tick()
			{
				if (task.State != TimerTask.Scheduled) return;
				task.Run();
				_handler.PostDelayed(Tick, period);
			}
			_handler.PostDelayed(Tick, delay);
		}

		/// <summary>Removes the cancelled tasks from this timer; returns how many.</summary>
		public int Purge()
		{
			lock (_tasks) return _tasks.RemoveAll(t => t.State == TimerTask.Cancelled);
		}
	}

	public abstract class TimerTask : Java.Lang.Object
	{
		internal const int Virgin = 0, Scheduled = 1, Cancelled = 2;

		internal int State;

		public abstract void Run();

		/// <summary>Stops further runs; true when the task was scheduled (false when it never was or already was cancelled).</summary>
		public virtual bool Cancel()
		{
			lock (this)
			{
				bool wasScheduled = State == Scheduled;
				State = Cancelled;
				return wasScheduled;
			}
		}
	}
}
