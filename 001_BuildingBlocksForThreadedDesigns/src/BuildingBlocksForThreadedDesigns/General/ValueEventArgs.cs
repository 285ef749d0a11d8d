/*
 * Event arguments carrying one value-type payload, set at construction and read-only afterwards.
 */
using System;

namespace BuildingBlocksForThreadedDesigns.General
{
	public class ValueEventArgs<T> : EventArgs
		where T : struct
	{
		T _value;
		public T Value
		{
			get
			{
				return _value;
			}
		}
		public ValueEventArgs(T value)
		{
			_value = value;
		}
	}
}
