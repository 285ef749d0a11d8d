using System;
using System.Windows.Threading;
using System.Threading;

namespace BuildingBlocksForThreadedDesigns.Extensions
{
	public static class DispatcherExtensions
	{
		/// <summary>
		/// Runs the action synchronously on the dispatcher thread and rethrows any exception on the
		/// caller. Calling this from a thread the dispatcher is itself blocked on would deadlock.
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
				evt.WaitOne();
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
