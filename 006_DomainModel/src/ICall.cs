/*
 * Defines the contract for one call: control actions, line identities, observable state with a
 * change event, audio media hooks, and a Run method.
 */
using System;
using BuildingBlocksForThreadedDesigns.General;
using RtpStack;
using RtpStack.Audio;

namespace DomainModel
{
	public interface ICall
	{
		void Answer ();  
		void Hangup ();  
		void Hold ();    
		void Unhold ();  
		
		string RemoteLineId { get; } // Property
		string LocalLineId { get; } // Property
		/// <summary>
		/// Aliases share values, so a Talking or InCall state reads as Active.
		/// </summary>
		CallState State { get; }
		string Status {get;} // Diagnostic Status message for user.
		
		event EventHandler<StateChangeEventArgs<CallState>> StateChanged; // Event
		event EventHandler MediaStarted; // Event
		
		IMediaStream AudioStream { get; } // Property
		IMediaSink WholeCallRecorder { get; set; }
		// Diagnostic method.
		string GetDebugMessage(); 

		void Run ();
	}
}
