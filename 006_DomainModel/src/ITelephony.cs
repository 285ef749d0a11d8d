/*
 * Defines the telephony service that builds registrations and outbound calls from a line
 * configuration, reports offered calls through InboundCall, and exposes default audio pipeline
 * factories.
 */
using System;
using BuildingBlocksForThreadedDesigns;
using RtpStack;
using RtpStack.Audio;

namespace DomainModel
{
	public interface ITelephony
	{
		ILineRegistration MakeRegistration (ITelephonyLineConfiguration telephony_configuration);
		ICall MakeCall (ITelephonyLineConfiguration telephony_configuration, string target_number);
		IDispatcher UaCoreDispatcher { get; }

		/// <summary>
		/// Handlers can set IsHandled on the arguments they receive.
		/// </summary>
		event EventHandler<InboundCallEventArgs> InboundCall;
		
		IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec { get; set; }
		IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec { get; set; }
		
		// Graceful shutdown.
		void ShutDown ();
	}
}
