/*
 * Event arguments carrying one reference-type value, set at construction and read through
 * Reference.
 */
using System;

namespace BuildingBlocksForThreadedDesigns.General
{
	public class RefEventArgs<T> : EventArgs
		where T : class
	{
		T _reference;
		public T Reference
		{
			get
			{
				return _reference;
			}
		}
		public RefEventArgs(T reference)
		{
			_reference = reference;
		}
	}
}
