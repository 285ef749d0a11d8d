/*
 * Contracts shared by SIP dialogs and transactions. IDialogContext hands a dialog the services it
 * runs on: transport, synchronized timer, dispatcher, DNS, media factories and default audio
 * pipelines, its transaction container, route set, allowed methods and user agent string.
 * ITransactionContainer registers and removes transactions. ITransactionContext carries one
 * dialog's tags, Call-ID, URIs and route set, produces CSeq numbers and builds request routing
 * information.
 */
using System.Net;
using BuildingBlocksForThreadedDesigns;
using HeartBeat;
using NetworkingUtils.Dns;
using RtpStack;
using RtpStack.Audio;
using SipStack.Transport;
using SIPSorcery.SIP;

namespace SipStack.Core
{
    public interface IDialogContext
    {
        TransportManager TransportManager { get; }
        ISynchronizedTimer Timer { get; }
        IDispatcher UaCoreDispatcher { get; }
        DNSManager DnsManager { get; }
        /// <summary>
        /// Returns the media stream factory for the given local network interface address.
        /// </summary>
        IMediaStreamFactory GetMediaFactory(IPAddress nic);
        IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec { get; }
        IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec { get; }
        ITransactionContainer TransactionContainer { get; }
        SIPRouteSet RouteSet { get; }
        AllowedMethodsCollection AllowedSipMethods { get; }
        string UserAgent { get; }
        StatelessUas StatelessUas { get; }
        bool IsSecure { get; set; }
    }


    public interface ITransactionContainer
    {
        void AddTransaction(Transaction t);
        void RemoveTransaction(Transaction t);
    }

    public interface ITransactionContext
    {
        string LocalTag { get; set; }
        string RemoteTag { get; set; }
        string CallId { get; }
        SIPRouteSet RouteSet { get; set; }
        IDialogContext DialogContext { get; }
        int GenerateCSeq();
        SIPURI RemoteTarget { get; set; }
        SIPURI RemoteUri { get; set; }
        SIPURI LocalUri { get; set; }
        string LocalDisplayName { get; }
        RequestRouteInformation BuildRequestRoutingInformation();
    }   
}
