using System;
using System.Windows.Threading;
using System.Threading;

namespace BuildingBlocksForThreadedDesigns.Extensions
{
	public static class DispatcherExtensions
	{
		/// <summary>
		/// Runs the action synchronously on the dispatcher thread and rethrows any exception on the
		/// caller. Calling this from a thread the dispatcher is itself blocked on would deadlock. A
		/// dispatcher whose thread has ended drops the action, and the caller gets
		/// InvalidOperationException instead of waiting for it.
		/// </summary>
		public static void Invoke(this IDispatcher disp, Action action)
		{
			if (disp.IsInvokeRequired)
			{
				Exception error = null;
				ManualResetEvent evt = new ManualResetEvent(false);
				disp.BeginInvoke(() =>
					{
						try
						{
							action();
						}
						catch (Exception e)
						{
							error = e;
						}
						finally
						{
							evt.Set();
						}
					});
				while (!evt.WaitOne(100))
				{
					if (!disp.Thread.IsAlive)
						throw new InvalidOperationException("The dispatcher thread has ended; the action was not run.");
				}
				evt.Dispose();
				if (error != null)
				{
					// Rethrowing here replaces the original stack trace with this frame.
					throw error;
				}
			}
			else
			{
				action();
			}
		}
	}
}
