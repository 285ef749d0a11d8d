/*
 * Carries an offered inbound call to InboundCall handlers, with a settable IsHandled flag.
 */
using BuildingBlocksForThreadedDesigns.General;

namespace DomainModel
{
	public class InboundCallEventArgs : RefEventArgs<ICall>
	{
		public bool IsHandled {get; set;}

		public InboundCallEventArgs(ICall call) : base (call) {}
	}
}
