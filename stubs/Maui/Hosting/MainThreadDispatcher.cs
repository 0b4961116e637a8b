// Stands in for the UI-thread dispatcher of the MAUI platform layer (the WinUI DispatcherQueue, the Mac main
// queue): one thread with a work queue and a SynchronizationContext over it, set with DispatcherProvider.SetCurrent.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace PeldaTia.Stubs.Maui.Hosting;

internal sealed class MainThreadDispatcher : IDispatcher, IDispatcherProvider
{
	static readonly Lazy<MainThreadDispatcher> _instance = new(() => new MainThreadDispatcher());

	readonly BlockingCollection<Action> _queue = new();
	readonly Thread _thread;

	MainThreadDispatcher()
	{
		_thread = new Thread(Loop) { IsBackground = true, Name = "MAUI main thread (stand-in)" };
		_thread.Start();
	}

	public static MainThreadDispatcher Instance => _instance.Value;

	public bool IsDispatchRequired => Thread.CurrentThread != _thread;

	public bool Dispatch(Action action)
	{
		_queue.Add(action);
		return true;
	}

	public bool DispatchDelayed(TimeSpan delay, Action action)
	{
		_ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
		return true;
	}

	public IDispatcherTimer CreateTimer() => new Timer(this);

	// Like the platforms' providers: only the main thread has a dispatcher.
	public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

	void Loop()
	{
		SynchronizationContext.SetSynchronizationContext(new Context(this));
		foreach (var action in _queue.GetConsumingEnumerable())
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				// An exception from queued work is written to standard error and the loop goes on,
				// whereas on the platforms an unhandled exception on the UI thread ends the app.
				Console.Error.WriteLine($"[stand-in] Unhandled exception on the main thread: {ex}");
			}
		}
	}

	sealed class Context(MainThreadDispatcher dispatcher) : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

		public override void Send(SendOrPostCallback d, object? state)
		{
			if (!dispatcher.IsDispatchRequired)
			{
				d(state);
				return;
			}
			using var done = new ManualResetEventSlim();
			dispatcher.Dispatch(() =>
			{
				try
				{
					d(state);
				}
				finally
				{
					done.Set();
				}
			});
			done.Wait();
		}

		public override SynchronizationContext CreateCopy() => this;
	}

	sealed class Timer(MainThreadDispatcher dispatcher) : IDispatcherTimer
	{
		System.Threading.Timer? _timer;

		public TimeSpan Interval { get; set; }

		public bool IsRepeating { get; set; } = true;

		public bool IsRunning { get; private set; }

		public event EventHandler? Tick;

		public void Start()
		{
			if (IsRunning)
			{
				return;
			}
			IsRunning = true;
			_timer = new System.Threading.Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
		}

		public void Stop()
		{
			IsRunning = false;
			_timer?.Dispose();
			_timer = null;
		}

		void OnTick()
		{
			if (!IsRunning)
			{
				return;
			}
			if (!IsRepeating)
			{
				Stop();
			}
			Tick?.Invoke(this, EventArgs.Empty);
		}
	}
}
