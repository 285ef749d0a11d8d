/*
 * Base class for a component whose work runs on its own thread, guarded by a state machine. Start
 * moves Stopped to Pending and spawns the thread. The subclass's ThreadProc calls SetStartedState
 * to reach Started. Stop moves Started to Pending and calls HandleStopCondition so that ThreadProc
 * returns. The thread's exit always sets Stopped. Transitions happen under one per-instance lock
 * and are reported through StateChanged outside it. Exceptions escaping ThreadProc are reported
 * through ThreadErrorOccurred on the element's own thread.
 */
using Logging;
using System;
using System.Threading;

namespace BuildingBlocksForThreadedDesigns
{
	public interface IThreadedElement
	{
		void Start();

		void Stop();

		event EventHandler<ThreadedElementStateChangedEventArgs> StateChanged;

		ThreadedElementState State { get; }

		event EventHandler<ThreadedElementErrorEventArgs> ThreadErrorOccurred;
	}

	public class ThreadedElementStateChangedEventArgs : EventArgs
	{
		ThreadedElementState _oldState;
		ThreadedElementState _newState;

		public ThreadedElementState OldState
		{
			get
			{
				return _oldState;
			}
		}

		public ThreadedElementState NewState
		{
			get
			{
				return _newState;
			}
		}

		public ThreadedElementStateChangedEventArgs(ThreadedElementState old_state, ThreadedElementState new_state)
		{
			_oldState = old_state;
			_newState = new_state;
		}
	}

	public class ThreadedElementErrorEventArgs : EventArgs
	{
		Exception _error;
		public Exception Error
		{
			get
			{
				return _error;
			}
		}
		public ThreadedElementErrorEventArgs(Exception error)
		{
			if (error == null)
			{
				throw new ArgumentNullException("ThreadedElementErrorEventArgs..ctor: passed in reference must not be null!");
			}
			_error = error;
		}
	}

	[LogCategory("Debug", "Trace")]
	public abstract class ThreadedElement : IThreadedElement
	{
		/// <summary>
		/// Static, so it counts elements of every ThreadedElement subclass together.
		/// </summary>
		static int _elementCount = 0;
		object _criticalSection;
		static object _elementCountCritSection = new Object();

		EventHandler<ThreadedElementErrorEventArgs> _threadErrorOccurredEventHandlers;
		EventHandler<ThreadedElementStateChangedEventArgs> _stateChangedEventHandlers;

		System.Threading.Thread _thread;
		ThreadedElementState _currentState;

		string _name;

		ILogQueue _logQueue;

		/// <summary>
		/// Returns an empty suffix for the first element created and "_N" afterwards. For example,
		/// elements named "A", "B" and "C", created in that order, become "A", "B_1" and "C_2".
		/// </summary>
		static string _getIndexStr()
		{
			string out_str = "";
			lock (_elementCountCritSection)
			{
				if (_elementCount != 0)
				{
					out_str = "_" + _elementCount.ToString();
				}
				_elementCount++;
			}
			return out_str;
		}

		/// <summary>
		/// Copies the delegate under the lock and invokes it outside, so handlers run without
		/// holding the lock and may subscribe, unsubscribe or call Start and Stop.
		/// </summary>
		void _fireStateChanged(ThreadedElementState old_state, ThreadedElementState new_state)
		{
			EventHandler<ThreadedElementStateChangedEventArgs> h = null;
			lock (_criticalSection)
			{
				h = _stateChangedEventHandlers;
			}
			if (h != null)
				h(this, new ThreadedElementStateChangedEventArgs(old_state, new_state));
		}

		/// <summary>
		/// If ThreadProc throws before SetStartedState, the old state reported is Pending. If it
		/// returns after Stop, the old state is also Pending, and otherwise it is Started. The
		/// finally block runs in each case, so the element always ends in Stopped with a
		/// StateChanged event.
		/// </summary>
		void _threadProc()
		{
			try
			{
				ThreadProc();
			}
			catch (Exception e)
			{
				FireThreadErrorOccurred(e);
			}
			finally
			{
				ThreadedElementState old_state;
				lock (_criticalSection)
				{
					old_state = _currentState;
					_currentState = ThreadedElementState.Stopped;
				}
				_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Stopped", _name);
				_fireStateChanged(old_state, ThreadedElementState.Stopped);
			}
		}

		protected abstract void HandleStopCondition();

		protected abstract void ThreadProc();

		/// <summary>
		/// Must run on the element's thread, and any other thread gets a Bug. If _thread is null,
		/// meaning Start was never called, the resulting NullReferenceException is also turned into
		/// a Bug. Subscriber exceptions are logged rather than rethrown, so a failing handler
		/// cannot end the element's thread.
		/// </summary>
		protected void FireThreadErrorOccurred(Exception error)
		{
			bool validation_error = false;
			try
			{
				if (Thread.CurrentThread.ManagedThreadId != _thread.ManagedThreadId)
				{
					throw new Bug("ThreadedElement.FireThreadErrorOccurred: method call condition validation failed. The method must be called on the element's thread only! The element's thread was running when the call to FireThreadErrorOccurred was despacthed. Check that you raise the ThreadErrorOccurred event within the element's thread context and nowhere else!");
				}
			}
			catch (NullReferenceException)
			{
				validation_error = true;
			}
			if (validation_error)
			{
				throw new Bug("ThreadedElement.FireThreadErrorOccurred: method call condition validation failed. The method must be called on the element's thread only! The element's thread was not even created when the call to FireThreadErrorOccurred was despacthed. Check that you raise the ThreadErrorOccurred event within the element's thread context and nowhere else!");
			}
			EventHandler<ThreadedElementErrorEventArgs> h = null;
			lock (_criticalSection)
			{
				h = _threadErrorOccurredEventHandlers;
			}
			if (h != null)
				try
				{
					h(this, new ThreadedElementErrorEventArgs(error));
				}
				catch (Exception e)
				{
					_logQueue.EnqueueErrorMessage("An exception has been caught at wrong place. " + e.ToString());
				}
		}

		protected ILogQueue LogQueue
		{
			get
			{
				return _logQueue;
			}
		}


		/// <summary>
		/// The subclass calls this from ThreadProc once its work is running. Calling it twice, or
		/// from any state but Pending, raises Bug.
		/// </summary>
		protected void SetStartedState()
		{
			lock (_criticalSection)
			{
				if (_currentState == ThreadedElementState.Pending)
					_currentState = ThreadedElementState.Started;
				else
					throw new Bug("ThreadedElement's state machine validation failed. A transition to the Started state can only be made from the Pending state! Fix it momentarily!");
			}
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Started", _name);
			_fireStateChanged(ThreadedElementState.Pending, ThreadedElementState.Started);
		}

		public event EventHandler<ThreadedElementStateChangedEventArgs> StateChanged
		{
			add
			{
				lock (_criticalSection)
				{
					_stateChangedEventHandlers += value;
				}
			}
			remove
			{
				lock (_criticalSection)
				{
					_stateChangedEventHandlers -= value;
				}
			}
		}

		public event EventHandler<ThreadedElementErrorEventArgs> ThreadErrorOccurred
		{
			add
			{
				lock (_criticalSection)
				{
					_threadErrorOccurredEventHandlers += value;
				}
			}
			remove
			{
				lock (_criticalSection)
				{
					_threadErrorOccurredEventHandlers -= value;
				}
			}
		}

		/// <summary>
		/// The state check and the move to Pending share one lock, so of two concurrent Start calls
		/// only one passes. The Pending event fires on the caller's thread before the worker thread
		/// exists.
		/// </summary>
		public void Start()
		{
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Start() dispatched", _name);
			lock (_criticalSection)
			{
				if (_currentState != ThreadedElementState.Stopped)
				{
					throw new InvalidStateOperationException("ThreadedElement.Start: the method was called while the object is in " + _currentState.ToString() + " state. The object must be in Stopped state when a call to Start is dispatched.");
				}
				_currentState = ThreadedElementState.Pending;
			}
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Pending", _name);
			_fireStateChanged(ThreadedElementState.Stopped, ThreadedElementState.Pending);
			// A fresh Thread is made on every Start, so an element that has stopped can be started
			// again.
			_thread = new Thread(_threadProc);
			_thread.Name = _name;
			_thread.Start();
		}

		/// <summary>
		/// Does not wait for the thread. It moves to Pending and asks the subclass to end
		/// ThreadProc, and the move to Stopped comes later from the thread's finally block. Calling
		/// it while Pending, including before SetStartedState, throws.
		/// </summary>
		public void Stop()
		{
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Stop() dispatched", _name);

			lock (_criticalSection)
			{
				if (_currentState != ThreadedElementState.Started)
				{
					throw new InvalidStateOperationException("ThreadedElement.Stop: the method was called while the object is in " + _currentState.ToString() + " state. The object must be in Started state when a call to Stop is dispatched.");
				}
				_currentState = ThreadedElementState.Pending;
			}
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Pending", _name);
			_fireStateChanged(ThreadedElementState.Started, ThreadedElementState.Pending);
			HandleStopCondition();
		}

		public ThreadedElementState State
		{
			get
			{
				return _currentState;
			}
		}
		

		/// <summary>
		/// A null name passes the empty-string test and is caught by the later null check.
		/// </summary>
		public ThreadedElement(ILogQueue log_queue, String name)
		{
			_criticalSection = new Object();
			if (name == String.Empty)
			{
				throw new ArgumentException("name == String.Empty!");
			}
			if (log_queue == null)
			{
				throw new ArgumentNullException("log_queue == null!");
			}
			if (name == null)
			{
				throw new ArgumentNullException("name == null!");
			}
			_name = name + _getIndexStr();
			_logQueue = log_queue;
			_logQueue.EnqueueInfoMessage("ThreadedElement \"{0}\" Created", _name);
		}
	}
}
