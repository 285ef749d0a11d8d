/*
 * Gives callers one IDispatcher contract over either a WPF Dispatcher or a dedicated worker
 * thread. OwnThreadDispatcher starts its thread in the constructor. BeginInvoke enqueues under a
 * single lock and pulses that thread, which runs the actions one at a time in FIFO order. Shutdown
 * sets a flag and wakes the thread so its loop ends and the leftover queue is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Logging;
using static Logging.LogServices;

namespace BuildingBlocksForThreadedDesigns
{
	public enum ThreadedElementState
	{
		Stopped, Pending, Started
	}

	public interface IDispatcher
	{
		void BeginInvoke(Action action);
		bool IsInvokeRequired { get; }
		Thread Thread { get; }
	}

	public class WindowsDispatcherWrapper: IDispatcher
	{
		public Dispatcher WindowsDispatcher { get; private set; }
		
		public void BeginInvoke(Action action)
		{
			WindowsDispatcher.BeginInvoke(action);
		}
		
		public bool IsInvokeRequired
		{
			get
			{
				return Thread.CurrentThread.ManagedThreadId != WindowsDispatcher.Thread.ManagedThreadId;
			}
		}
		
		public System.Threading.Thread Thread
		{
			get
			{
				return WindowsDispatcher.Thread;
			}
		}
		
		public WindowsDispatcherWrapper(Dispatcher dispatcher)
		{
			WindowsDispatcher = dispatcher;
		}
	}

	public class OwnThreadDispatcher : IDispatcher
	{
		Thread _thread;
		Queue<Action> _dispatcherQueue;
		object _criticalSection;
		bool _terminationSignal;
		/// <summary>
		/// Waits on the monitor while the queue is empty, then takes one action under the lock and
		/// runs it after releasing the lock, so a long action never blocks BeginInvoke callers. An
		/// exception from an action is logged and the loop goes on. If Shutdown comes while items
		/// are queued, one more action can be dequeued and run before the loop exits.
		/// </summary>
		void _threadProc()
		{
			Log.EnqueueInfoMessage("Thread started");
			try
			{
				while (!_terminationSignal)
				{
					Action activity = null;
					lock (_criticalSection)
					{
						while (!_terminationSignal && _dispatcherQueue.Count == 0)
						{
							Monitor.Wait(_criticalSection);
						}
						if (_dispatcherQueue.Count > 0)
							activity = _dispatcherQueue.Dequeue();
					}
					if (activity != null)
					{
						try
						{
							activity();
						}
						catch (Exception e)
						{
							Log.EnqueueErrorMessage("The following error was not handled: " + e.ToString());
						}
					}
				}
			}
			finally
			{
				_dispatcherQueue.Clear();
				Log.EnqueueInfoMessage("Thread terminated");
			}
		}

		public void Shutdown()
		{
			lock (_criticalSection)
			{
				_terminationSignal = true;
				Monitor.PulseAll(_criticalSection);
			}
		}


		public void BeginInvoke(Action action)
		{
			lock (_criticalSection)
			{
				_dispatcherQueue.Enqueue(action);
				// Logs only at every 1024th pending item, for example at 1024 and 2048, not on
				// each enqueue past the limit.
				if (_dispatcherQueue.Count >= 1024 && (_dispatcherQueue.Count % 1024) == 0)
				{
					Log.EnqueueErrorMessage("Dispatcher queue is too large: {0} Thread: {1}", _dispatcherQueue.Count, _thread.Name);
				}
				Monitor.PulseAll(_criticalSection);
			}
		}

		public bool IsInvokeRequired
		{
			get
			{
				return Thread.CurrentThread.ManagedThreadId != _thread.ManagedThreadId;
			}
		}

		public Thread Thread
		{
			get
			{
				return _thread;
			}
		}

		public OwnThreadDispatcher(string thread_name = "OwnThreadDispatcher")
		{
			_dispatcherQueue = new Queue<Action>();
			_criticalSection = new object();
			_thread = new Thread(_threadProc);
			_thread.Name = thread_name;
			_thread.Start();
		}
	}
}
