/*
 * Exception ThreadedElement throws when Start or Stop is called in the wrong state; the
 * constructors pass straight through to Exception.
 */
using System;

namespace BuildingBlocksForThreadedDesigns
{
	public class InvalidStateOperationException : Exception
	{
		public InvalidStateOperationException()
			: base()
		{
		}

		public InvalidStateOperationException(string message)
			: base(message)
		{
		}

		public InvalidStateOperationException(string message, Exception cause)
			: base(message, cause)
		{
		}
	}
}
