using System;
using BuildingBlocksForThreadedDesigns.General;

namespace DomainModel
{
	/// <summary>
	/// Registers one line; LineId is what calls to and from that line use.
	/// </summary>
	public interface ILineRegistration
	{
		void Register ();
		void Unregister ();
		RegistrationState State { get; }
		/// <summary>
		/// Raised on each RegistrationState change.
		/// </summary>
		event EventHandler<StateChangeEventArgs<RegistrationState>> StateChanged;
		
		// Provides the ID needed to make / receive calls
		string LineId { get; }
	}
}
