/*
 * Event arguments holding an old state, a new state and a reason text, each set once by the
 * constructor.
 */
using System;

namespace BuildingBlocksForThreadedDesigns.General
{
	public class StateChangeEventArgs<T>: EventArgs
	{
		public T OldState { get; private set; }
		public T NewState { get; private set; }
		public string Reason {get; private set;}

		public StateChangeEventArgs(T old_state, T new_state, String reason)
		{
			OldState = old_state;
			NewState = new_state;
			Reason = reason;
		}
	}
}
