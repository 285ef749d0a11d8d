/*
 * Extension methods that call an event delegate only when it has subscribers; the non-generic form
 * passes EventArgs.Empty.
 */
using System;

namespace BuildingBlocksForThreadedDesigns.Extensions
{
	public static class EventExtensions
	{
		public static void Raise<T>(this EventHandler<T> @event, object sender, T args) where T : EventArgs
		{
			if (@event != null)
			{
				@event(sender, args);
			}
		}

		public static void Raise(this EventHandler @event, object sender)
		{
			if (@event != null)
			{
				@event(sender, EventArgs.Empty);
			}
		}
	}
}
