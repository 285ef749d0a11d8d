using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.Net.Sockets;

using HeartBeat;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using NetworkingUtils.Stun;
using NetworkingUtils.Dns;
using DomainModel;
using RtpStack;
using RtpStack.Audio;
using Logging;


using skinny_stack.Core;
using skinny_stack.Transport;

namespace skinny_stack
{
    /// <summary>
    /// One instance owns the dispatcher thread, the clock, DNS and STUN, and the phones keyed by
    /// device id.
    /// </summary>
    public class SkinnyStack : skinny_stack.Core.ISkinnyClientContext
    {
        private UInt16 _rtpPortRangeLowBound = 1024;
        private UInt16 _rtpPortRangeHighBound = 65534;
        private bool _rtpPortRangeUseEvenPorts = true;

        // other objects
        private Object _eventLock;
        private SkinnyTransportManager _transportManager;
        private ITimeSource _timeSrc;
        private Dictionary<IPAddress, IMediaStreamFactory> _mediaFactoryMap;
        private Dictionary<string, SkinnyClient> _phones;
        private EventHandler<InboundCallEventArgs> _emergedCallEvent;

        public ISynchronizedTimer Timer { get; private set; }
        public IDispatcher UaCoreDispatcher { get; private set; }

        #region ISkinnyClientContext interface methods

        /// <summary>
        /// Factories are cached per interface address, so a change to the RTP port range only
        /// reaches interfaces first used afterwards.
        /// </summary>
        IMediaStreamFactory Core.ISkinnyClientContext.GetMediaFactory(IPAddress nic)
        {
            IMediaStreamFactory result = null;

            if (_mediaFactoryMap.ContainsKey(nic))
            {
                result = _mediaFactoryMap[nic];
            }
            else
            {
                result = new UdpMediaStreamFactory(nic, StunManager, 0, 0, _rtpPortRangeLowBound, _rtpPortRangeHighBound, _rtpPortRangeUseEvenPorts, 5);
                _mediaFactoryMap.Add(nic, result);
            }

            return result;
        }

        SkinnyTransportManager Core.ISkinnyClientContext.TransportManager
        {
            get { return _transportManager; }
        }

        #endregion

        /* subscribe SkinnyStack.EmergedCall event to receive the emerged calls */
        #region Event and handling methods
        public event EventHandler<InboundCallEventArgs> EmergedCall
        {
            add
            {
                // Subscription and raising share one lock so a handler list is never changed
                // during a raise.
                lock (_eventLock)
                {
                    _emergedCallEvent += value;
                }
            }

            remove
            {
                lock (_eventLock)
                {
                    _emergedCallEvent -= value;
                }
            }
        }

        private void _handleEmergedCall(object sender, InboundCallEventArgs e)
        {
            lock (_eventLock)
            {
                // Handlers run while the lock is held, so a handler that subscribes from another
                // thread will wait for it.
                _emergedCallEvent.Raise(this, e);
            }
        }

        private void _degugLogMessage(string format, params object[] args)
        {
        }
        #endregion

        #region Public methods

        public SkinnyStack()
        {
            _eventLock = new Object();

            // set the default audio transmitter/receiver spec
            DefaultAudioReceiverSpec = new NullAudioReceiverPipelineFactory();
            DefaultAudioTransmitterSpec = new NullAudioTransmitterSpecification();

            // set the media factory map
            _mediaFactoryMap = new Dictionary<IPAddress, IMediaStreamFactory>();

            // set the phone dictionary
            _phones = new Dictionary<String, SkinnyClient>();

            // initialize the timing elements
            UaCoreDispatcher = new OwnThreadDispatcher("Skinny Core Dispatcher");
            // A clock ticking every 500 ms drives the timer, so timeouts fire no finer than that.
            _timeSrc = new TimeSource(LogServices.Log, "Skinny Core Time-Src");   // raw clock

            // create and start the time source with a preferable resolution of 500ms
            _timeSrc.Resolution = TimeSpan.FromMilliseconds(500);
            _timeSrc.Start();

            // Timer callbacks are posted to the core dispatcher, which keeps them on the same
            // thread as the stack work.
            Timer = new SynchronizedTimer(LogServices.Log, _timeSrc, UaCoreDispatcher);

            // initialize the dns manager
            DnsManager = new DNSManager(UaCoreDispatcher, 1);

            StunManager = new StunClientManager(Timer, DnsManager);

            // initialize the transport manager
            _transportManager = new SkinnyTransportManager(UaCoreDispatcher);

            IsSecure = false;
        }

        /* called by external code */
        public SkinnyClient CreateSkinnyClient(string uccm_address, int uccm_port, string device_id, SkinnyDeviceType device_type)
        {
            SkinnyClient phone = null;
            // A client that is not registered (e.g. Failed) is dropped and rebuilt, while a
            // registered one is handed back for reuse.
            if (_phones.TryGetValue(device_id, out phone))
            {
                if (phone.RegState != RegistrationState.Registered)
                {
                    // The old client stays subscribed to EmergedCall, so its events still reach
                    // this stack.
                    _phones.Remove(device_id);
                    phone = null;
                }
            }

            if (!_phones.TryGetValue(device_id, out phone))
            {
                _degugLogMessage("Creating skinny client for {0}:{1}", uccm_address, uccm_port);
                IPAddress server_address = null;
                
                _degugLogMessage("Attempting to parse the address");
                try
                {
                    // Literal IP addresses are tried first; a failure is only logged so that the
                    // name lookup below gets its turn.
                    server_address = IPAddress.Parse(uccm_address);
                }
                catch (Exception e)
                {
                    LogServices.Log.EnqueueErrorMessage("Can not convert the {0} address: {1}", uccm_address, e);
                }

                _degugLogMessage("After parse attempt the address is {0}", server_address);

                if (server_address == null)
                {
                    try                     // maybe the address is an FQDN
                    {
                        // Only IPv4 results are taken; First throws when none exist, and that
                        // lands in the catch.
                        server_address = System.Net.Dns.GetHostEntry(uccm_address).AddressList.Where<IPAddress>
                            (ip => ip.AddressFamily == AddressFamily.InterNetwork).First();
                    }
                    catch (Exception e)
                    {
                        LogServices.Log.EnqueueErrorMessage("Can not resolve the {0} address: {1}", uccm_address, e);
                    }
                }

                // if the server_address was successfully formed
                if (server_address != null)
                {
                    // When both attempts fail, no client is made and null is returned.
                    IPEndPoint uccm_ep = new IPEndPoint(server_address, uccm_port);
                    phone = new SkinnyClient(uccm_ep, device_id, device_type, this);
                    phone.EmergedCall += _handleEmergedCall;
                    _phones.Add(device_id, phone);
                }
            }

            return phone;
        }

        /* api for creating and outgoing call */
        public ICall CreateCall(string device_id, string target_number)
        {
            ICall result = null;
            SkinnyClient phone = null;

            // This only checks that a client exists for the id, not that it is registered.
            if (!_phones.TryGetValue(device_id, out phone))
            {
                LogServices.Log.EnqueueErrorMessage("Skipping the attempt to MakeCall on a non-registered SkinnyClient <{0}>", device_id);
            }
            else
            {
                result = phone.MakeCall(target_number);
            }

            return result;
        }

        /* This is a hack and will go: It allows SkinnyTelephony, which implements ITelephony to set
         * default audio specifications */
        public IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec { get; set; }
        public IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec { get; set; }

        /* This is a hack. SkinnyTelephony needs static information from the manager in order to set the
         * IsSecure property of SSRC */
        public bool IsSecure { get; set; }

        /* This is a hack which is needed to pass on the STUN manager to the MediaStreamFacotry to
         * create discovered addresses */
        public StunClientManager StunManager { get; private set; }

        public DNSManager DnsManager { get; private set; }

        #region Port configuration methods

        /// <summary>
        /// Only media factories created after this call use the new range.
        /// </summary>
        public void SetRtpPortRange(UInt16 rtp_port_range_low_bound, UInt16 rtp_port_range_high_bound, bool use_even_ports = true)
        {
            _rtpPortRangeLowBound = rtp_port_range_low_bound;
            _rtpPortRangeHighBound = rtp_port_range_high_bound;
            _rtpPortRangeUseEvenPorts = use_even_ports;
        }

        #endregion

        public void ShutDown()
        {
            _degugLogMessage("SkinnyStack: Shutting down transport manager threads");
            // Shutdown order: transport threads, the clock, DNS, then the dispatcher last, since
            // the others may still post work to it.
            _transportManager.ShutDownThreads(true);

            // shutdown the timer
            _degugLogMessage("SkinnyStack: Stopping time source");
            _timeSrc.Stop();

            _degugLogMessage("SkinnyStack: Shutting down dns manager threads");
            DnsManager.ShutDownThreads(true);

            // we are creating our own thread dispatcher and, therefore, have to shut it down
            OwnThreadDispatcher dispatcher = UaCoreDispatcher as OwnThreadDispatcher;
            if (dispatcher != null)
            {
                _degugLogMessage("SkinnyStack: Shutting down windows dispatcher");
                dispatcher.Shutdown();
            }

            _degugLogMessage("SkinnyStack: Shutdown complete");
        }
        #endregion
    }
}
