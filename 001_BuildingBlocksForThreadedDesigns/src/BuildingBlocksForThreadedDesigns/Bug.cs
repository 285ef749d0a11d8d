/*
 * Exception thrown by ThreadedElement when its calling or state rules break.
 */
using System;

namespace BuildingBlocksForThreadedDesigns
{
	public class Bug : Exception
	{
		public Bug(string message): base(message)
		{
		}
	}
}
