/*
 * Drives one phone device's registration and calls over a Skinny connection. Register asks the
 * transport manager for a TCP transport to the call manager address. When _HandleTransportReady
 * receives it, the client subscribes to packets and sends Register. _HandlePacketReceived then
 * walks the handshake: RegisterAck starts keep-alives and sends IPPort, CapabilitiesRequest is
 * answered with audio codecs and a line status request, and LineStat marks the device Registered.
 * Later packets are routed by ID to SkinnyCall objects in _calls, which CallStateMessage creates,
 * binds to a pending MakeCall or removes on hang-up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using DomainModel;
using HeartBeat;
using Logging;
using RtpStack.Audio;
using skinny_stack.PacketModels;
using skinny_stack.TelephonyModel;
using skinny_stack.Transport;

namespace skinny_stack.Core
{
  /// <summary>
  /// Each SkinnyCall it creates is constructed with this client as its ISkinnyCallContext.
  /// </summary>
  public class SkinnyClient : ISkinnyCallContext
  {
    /// <summary>
    /// Supplies the timer, transport manager and media factories; Register and packet handling use
    /// it without null checks, so it has to be set.
    /// </summary>
    public ISkinnyClientContext ClientContext {get; private set;}
    public string DeviceID {get; private set;}
    /// <summary>
    /// Null until the first LineStat packet arrives; after that it holds the directory number that
    /// packet carried.
    /// </summary>
    public string DirectoryNumber
    {
      get
      {
        return _directory_number;
      }
    }
    public SkinnyDeviceType DeviceType {get; private set;}

    /// <summary>
    /// Assigning the current value does nothing. A real change is logged with the last received
    /// packet type and raises RegStateChanged with the old state, the new state and that reason
    /// text.
    /// </summary>
    public RegistrationState RegState
    {
      get
      {
        return _registration_state;
      }
      private set
      {
        if(_registration_state != value)
        {
          var old_state = _registration_state;
          var reason = string.Format("RegistrationState goes from {0} to {1}. Last received packet : {2}",
            old_state, value, LastReceivedPacket);
          _degugLogMessage("{0}: {1}", ToString(), reason);
          _registration_state = value;
          // Raised after the field is updated, so handlers that read RegState already see the new
          // value.
          _stateChangedEvent.
            Raise(this, new StateChangeEventArgs<RegistrationState>(old_state, value, reason));
        }
      }
    }

    /// <summary>
    /// Type name of the most recent packet; for RegisterReject and CallState the reason or call
    /// state is appended, and the RegState setter quotes this text.
    /// </summary>
    public string LastReceivedPacket {get; private set;}

    #region Firing events
    /// <summary>
    /// Subscribing and unsubscribing take _eventLock, the same lock _FireEmergedCall holds while
    /// raising EmergedCall.
    /// </summary>
    public event EventHandler<StateChangeEventArgs<RegistrationState>> RegStateChanged
    {
      add
      {
        lock(_eventLock)
        {
          _stateChangedEvent += value;
        }          
      }
      remove
      {
        lock(_eventLock)
        {
          _stateChangedEvent -= value;
        }
      }
    }

    public event EventHandler<InboundCallEventArgs> EmergedCall
    {
      add
      {
        lock(_eventLock)
        {
          _emergedCallEvent += value;
        }
      }
      remove
      {
        lock(_eventLock)
        {
          _emergedCallEvent -= value;
        }
      }
    }
    #endregion

    /// <summary>
    /// Only acts from Unregistered, so calling it again while InProgress, Registered or Failed does
    /// nothing. The state moves to InProgress before the transport is requested, which is what
    /// later makes _HandleTransportReady send Register.
    /// </summary>
    public void Register()
    {
      if(RegState == RegistrationState.Unregistered)
      {
        RegState = RegistrationState.InProgress;
        _GetTransport();
      }
    }

    /// <summary>
    /// Only acts from Registered; it sends Unregister and leaves the state at LeaveInProgress.
    /// </summary>
    public void Unregister()
    {
      if(RegState == RegistrationState.Registered)
      {
        RegState = RegistrationState.LeaveInProgress;
        _transport.BeginSendPacket(new SkinnyPacket_Unregister(), null);
      }
    }

    /// <summary>
    /// At most one outbound call can be pending: a second attempt before the first is bound logs an
    /// error and returns null. The new call is not put in _calls here, because it has no call ID
    /// until an OffHook CallState arrives.
    /// </summary>
    public ICall MakeCall(string target_number)
    {
      ICall result = null;
      if(_pending_outbound_call != null)
      {
        LogServices.Log.EnqueueErrorMessage("{0}: Skipping an attempt to make two outbound calls at once", ToString());
      }
      else
      {
        // Only the target number is known at this point; the line instance and call ID are filled
        // in by UpdateRequisites later.
        _pending_outbound_call = new SkinnyCall(this, DeviceID, target_number);
        result = _pending_outbound_call;
      }
      return result;
    }

    /// <summary>
    /// The packet is dropped silently while no transport is held, whether none has been received
    /// yet or it was cleared after a failure.
    /// </summary>
    public void SendPacket(ISkinnyPacket packet)
    {
      if(_transport != null)
      {
        _transport.BeginSendPacket(packet, null);
      }
    }

    /// <summary>
    /// The media factory is looked up by the local IP address of the signaling transport. The
    /// result is null when the context returns nothing or an object that is not an
    /// IMediaStreamFactory.
    /// </summary>
    public RtpStack.IMediaStream GetAudioStream()
    {
      var factory = ClientContext.GetMediaFactory(_transport.LocalEndpoint.Address) as RtpStack.IMediaStreamFactory;
      return factory != null ? 
        factory.CreateAudioStream(ClientContext.DefaultAudioReceiverSpec, ClientContext.DefaultAudioTransmitterSpec) : null;
    }

    /// <summary>
    /// Returns "SkinnyClient" followed by the device ID, which prefixes every log line this class
    /// writes.
    /// </summary>
    public override string ToString()
    {
      return _str_id;
    }

    private void _degugLogMessage(string format, params object[] args)
    {
    }

    /// <summary>
    /// Callback from TransportManager.CreateTransport. A non-null transport is kept and subscribed
    /// to, and Register goes out only while the state is still InProgress. A null transport is
    /// treated as failure: the state becomes Failed, keep-alives stop and every tracked call is
    /// forced OnHook and dropped.
    /// </summary>
    private void _HandleTransportReady(ISkinnyTransport transport, object state)
    {
      _degugLogMessage("{0}: TransportReady received, transport={1}", ToString(), transport);
      if(transport != null)
      {
        _transport = transport;
        _transport.PacketReceived += _HandlePacketReceived;
        if(RegState == RegistrationState.InProgress)
        {
          // Announces the device ID, the transport's local IP address and the device type to the
          // call manager.
          _transport.BeginSendPacket(new SkinnyPacket_Register(
            DeviceID, 0, 1, transport.LocalEndpoint.Address, (int)DeviceType, 0), null);
        }
      }
      else
      {
        _transport = null;
        RegState = RegistrationState.Failed;
        // Stops the keep-alive timer that RegisterAck scheduled.
        ClientContext.Timer.Unschedule(_keep_aliver, false);
        _ClearCalls();
      }
    }

    /// <summary>
    /// Runs for each packet the transport raises. Null event args or a null packet are ignored, and
    /// every other packet first records its type in LastReceivedPacket.
    /// </summary>
    private void _HandlePacketReceived(object sender, RefEventArgs<ISkinnyPacket> e)
    {
      _degugLogMessage("{0}: PacketReceived, transport={1}, Packet={2}",
        ToString(), sender,
        e
          == null ? "NullE" : e.Reference
            == null ? "NullRef" : e.Reference.Summary
              == null ? "NullSum" : e.Reference.Summary);

      if((e != null) && (e.Reference != null))
      {
        SkinnyCall call = null;
        LastReceivedPacket = e.Reference.PacketType.ToString();
        switch(e.Reference.PacketType)
        {
          // Schedules keep-alives at the interval the server sends, taken as seconds, then reports
          // the transport's local port.
          case SkinnyPacketType.RegisterAckMessage:
            ClientContext.Timer.Schedule(
              TimeSpan.FromSeconds(((SkinnyPacket_RegisterAck)e.Reference).KeepAliveInterval),
              _keep_aliver);
            if(_transport != null)
            {
              _transport.BeginSendPacket(new SkinnyPacket_IPPort((short)_transport.LocalEndpoint.Port), null);
            }
            else
            {
              LogServices.Log.EnqueueErrorMessage("{0}: Can not build IPPort because transport is not ready",
                ToString());
            }
            break;
          case SkinnyPacketType.RegisterRejectMessage:
            // The transport is removed from the manager and shut down, and the server's reason
            // text is appended to LastReceivedPacket and logged.
            ClientContext.TransportManager.RemoveTransportIfExists(_transport);
            LastReceivedPacket = LastReceivedPacket + " with reason " +
              ((SkinnyPacket_RegisterReject)e.Reference).DisplayText;
            LogServices.Log.EnqueueWarningMessage("{0}: Register was rejected with reason {1}",
              ToString(),
              ((SkinnyPacket_RegisterReject)e.Reference).DisplayText);
            _transport.Shutdown();
            break;
          case SkinnyPacketType.KeepAliveAckMessage:
            // Only the arrival time is stored.
            _lastKeepAliveAckMessageTime = DateTime.Now;
            break;
          // The line status reply finishes registration: it supplies the directory number and sets
          // Registered, which raises RegStateChanged.
          case SkinnyPacketType.LineStatMessage:
            var line = (SkinnyPacket_LineStat)e.Reference;
            if(line != null)
            {
              _directory_number = line.DirNumber;
              RegState = RegistrationState.Registered;
            }
            break;
          case SkinnyPacketType.CapabilitiesRequest:
            var audio_stream = GetAudioStream();
            if((audio_stream != null) && (_transport != null))
            {
              var metadata = audio_stream.Metadata<AudioStreamMetadata>();
              if((metadata != null) && (metadata.Codecs != null))
              {
                var skinny_payloads = new List<SkinnyPayload>();
                foreach(var codec in metadata.Codecs)
                {
                  var payload = SkinnyPayload.FromAudioCodec(codec, metadata.GetDefaultSamplingRateSps(codec));
                  if(payload != null)
                  {
                    skinny_payloads.Add(payload);
                  }
                }
                _transport.BeginSendPacket(new SkinnyPacket_CapabilitiesResponse(skinny_payloads.ToArray()), null);
                _transport.BeginSendPacket(new SkinnyPacket_LineStatRequest(1), null);
                _transport.BeginSendPacket(new SkinnyPacket_RegisterAvailableLines(2), null);
              }
            }
            break;
          // Media packets look the call up by ConferenceID in _calls, whose keys are CallState
          // call IDs. An entry that is missing or null gets an error ack that carries the
          // pass-through party ID.
          case SkinnyPacketType.OpenReceiveChannel:
            var open_rx_chn = (SkinnyPacket_OpenReceiveChannel)e.Reference;
            call = null;
            if(_calls.TryGetValue(open_rx_chn.ConferenceID, out call) && (call != null))
            {
              call.AcknowledgeReceiveChannel(open_rx_chn.PassThruPartyID);
            }
            else
            {
              LogServices.Log.EnqueueErrorMessage("{0}: Can not acknowledge receive channel for ConfID {1}: No call with this ID found",
                ToString(), open_rx_chn.ConferenceID);
              SendPacket(new SkinnyPacket_OpenReceiveChannelAck(
                SkinnyMediaStatus.ErrInvalidCallReference,
                null, 0, open_rx_chn.PassThruPartyID));
            }
            break;
          case SkinnyPacketType.StartMediaTransmission:
            // An unknown conference is answered with an ack that echoes the conference ID, party
            // ID and remote address from the request.
            var start_media = (SkinnyPacket_StartMediaTransmission)e.Reference;
            call = null;
            if(_calls.TryGetValue(start_media.ConferenceID, out call) && (call != null))
            {
              call.StartMedia(
                start_media.PayloadCode,
                start_media.PassThruPartyID,
                start_media.MsPerPacket,
                new System.Net.IPEndPoint(
                  start_media.RemoteAddress, start_media.RemotePort));
            }
            else
            {
              LogServices.Log.EnqueueErrorMessage("{0}: Can not start media for ConfID {1}: No call with this ID found",
                ToString(), start_media.ConferenceID);
              SendPacket(new SkinnyPacket_StartMediaTransmissionAck(
                start_media.ConferenceID,
                start_media.PassThruPartyID,
                start_media.ConferenceID,
                start_media.RemoteAddress,
                0,
                5));
            }
            break;
          case SkinnyPacketType.CloseReceiveChannel:
            var close_receiver = (SkinnyPacket_CloseReceiveChannel)e.Reference;
            call = null;
            if(_calls.TryGetValue(close_receiver.ConferenceID, out call) && (call != null))
            {
            }
            else
            {
              LogServices.Log.EnqueueErrorMessage("{0}: Can not close receiver for ConfID {1}: No call with this ID found",
                ToString(), close_receiver.ConferenceID);
            }
            break;
          case SkinnyPacketType.StopMediaTransmission:
            var stop_media = (SkinnyPacket_StopMediaTransmission)e.Reference;
            call = null;
            if(_calls.TryGetValue(stop_media.ConferenceID, out call) && (call != null))
            {
              call.StopMedia();
            }
            else
            {
              LogServices.Log.EnqueueErrorMessage("{0}: Can not stop media for ConfID {1}: No call with this ID found",
                ToString(), stop_media.ConferenceID);
            }
            break;
          case SkinnyPacketType.CallStateMessage:
            var call_state = (SkinnyPacket_CallState)e.Reference;
            LastReceivedPacket = LastReceivedPacket + " : CallState = " + call_state.CallState;
            // A call ID not yet in _calls starts a call unless its state is OnHook or Unknown;
            // those two are skipped because they cannot begin one.
            if(!_calls.ContainsKey(call_state.CallID))
            {
              if (
                SkinnyCallState.OnHook == call_state.CallState ||
                SkinnyCallState.Unknown == call_state.CallState
                )
              {
                LogServices.Log.EnqueueWarningMessage("{0}: Skinny.{1} is not expected to start a new call. Skipping.",
                  ToString(), call_state.CallState);
                break;
              }
              else
              {
                // An OffHook on a new call ID is taken as the answer to MakeCall. For example,
                // MakeCall("1001") followed by CallState(OffHook, CallID 7) stores the pending
                // call under key 7, gives it line instance and state, and clears the pending slot
                // so a new MakeCall is allowed.
                if((_pending_outbound_call != null) && (SkinnyCallState.OffHook == call_state.CallState))
                {
                  _calls.Add(call_state.CallID, _pending_outbound_call);
                  _pending_outbound_call.UpdateRequisites(call_state.LineInstance, call_state.CallID, call_state.CallState);
                  _pending_outbound_call = null;
                  break;
                }
                else
                {
                  // Any other first state, or OffHook with nothing pending, becomes an inbound
                  // call. Its state is set before EmergedCall fires, so handlers see it.
                  var inbound_call = new SkinnyCall(this, DeviceID, call_state.LineInstance, call_state.CallID);
                  _calls.Add(call_state.CallID, inbound_call);
                  inbound_call.SccpCallState = call_state.CallState;
                  _FireEmergedCall(inbound_call);
                  break;
                }
              }
            }
            else
            {
              // For a known ID the new state is passed to the call first. OnHook or Unknown then
              // drops the call from _calls, so later media packets for it are answered as unknown.
              _calls[call_state.CallID].SccpCallState = call_state.CallState;
              if(
                  (SkinnyCallState.OnHook == call_state.CallState) ||
                  (SkinnyCallState.Unknown == call_state.CallState))
              {
                _degugLogMessage("{0}: Removing {1} on hangup", ToString(), _calls[call_state.CallID]);
                _calls.Remove(call_state.CallID);
                _degugLogMessage("{0}: {1} call(s) left", ToString(), _calls.Count);
              }
            }
            break;
          case SkinnyPacketType.KeyPadButtonMessage:
            // Keypad digits, and the dialed numbers below, reach a call only if its CallID is
            // tracked; otherwise they are dropped without a log.
            var button_pressed = (e.Reference as SkinnyPacket_KeypadButton);
            call = null;
            if((button_pressed != null) && _calls.TryGetValue(button_pressed.CallID, out call) && (call != null))
            {
              call.ProcessDTMFSymbol(button_pressed.Button);
            }
            break;
          case SkinnyPacketType.DialedNumberMessage:
            var dialed_num = (e.Reference as SkinnyPacket_DialedNumberMessage);
            call = null;
            if((dialed_num != null) && _calls.TryGetValue(dialed_num.CallID, out call) && (call != null))
            {
              call.SetRemoteLineId(dialed_num.CalledPartyNumber);
              break;
            }
            break;
          case SkinnyPacketType.DynCallInfoMessage:
            var info_message = (e.Reference as SkinnyPacket_DynCallInfoMessage);
            call = null;
            if((info_message != null) && _calls.TryGetValue(info_message.CallID, out call) && (call != null))
            {
              // Maps the calling and called numbers to local and remote by direction. On an
              // inbound call the called party is this line; on an outbound call the calling party
              // is. Other call types change nothing.
              switch (info_message.CallType)
              {
                case SkinnyPacket_DynCallInfoMessage.CallTypes.InBoundCall:
                  call.SetLocalLineId(info_message.CalledPartyNumber);
                  call.SetRemoteLineId(info_message.CallingPartyNumber);
                  break;
                case SkinnyPacket_DynCallInfoMessage.CallTypes.OutBoundCall:
                  call.SetLocalLineId(info_message.CallingPartyNumber);
                  call.SetRemoteLineId(info_message.CalledPartyNumber);
                  break;
                default:
                  break;
              }
            }
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Run by the timer through _keep_aliver. Nothing is sent while there is no transport, and the
    /// send time is recorded only when a packet goes out.
    /// </summary>
    private void _SendKeepAlive()
    {
      if(_transport != null)
      {
        _transport.BeginSendPacket(new SkinnyPacket_KeepAlive(), null);
        _lastKeepAliveMessageTime = DateTime.Now;
      }
    }

    /// <summary>
    /// Requests a new TCP transport only when none is held. The transport is not returned here; it
    /// arrives later through the _HandleTransportReady callback.
    /// </summary>
    private void _GetTransport()
    {
      if(_transport == null)
      {
        ClientContext.TransportManager.CreateTransport(_uccm_address, SkinnyTransportType.TCP, _HandleTransportReady, null);
      }
    }

    /// <summary>
    /// Sets each call's state to OnHook before the map is emptied.
    /// </summary>
    private void _ClearCalls()
    {
      foreach(var call in _calls.Values)
      {
        if(call != null)
        {
          call.SccpCallState = SkinnyCallState.OnHook;
        }
      }
      _calls.Clear();
    }

    /// <summary>
    /// Raises the event while holding _eventLock, so subscriptions cannot change during the raise;
    /// a handler that blocks keeps that lock held.
    /// </summary>
    private void _FireEmergedCall(ICall call)
    {
      lock(_eventLock)
      {
        _emergedCallEvent.Raise(this, new InboundCallEventArgs(call));
      }
    }

    /// <summary>
    /// Starts Unregistered with no transport and no calls, and nothing is sent until Register. The
    /// keep-alive timeout object is built once and reused for every Schedule and Unschedule.
    /// </summary>
    public SkinnyClient(
      IPEndPoint call_manager_address, string device_id, SkinnyDeviceType device_type,
      ISkinnyClientContext ctx)
    {
      _str_id = string.Format("SkinnyClient{0}", device_id);
      _eventLock = new object();
      _registration_state = RegistrationState.Unregistered;
      _transport = null;
      ClientContext = ctx;
      DeviceID = device_id;
      DeviceType = device_type;
      _uccm_address = call_manager_address;
      _keep_aliver = new RelayTimeoutable(_SendKeepAlive, null, false);
      _calls = new Dictionary<int, SkinnyCall>();
      _pending_outbound_call = null;
    }

    #region Private data
    private object _eventLock;
    private RegistrationState _registration_state;
    private EventHandler<StateChangeEventArgs<RegistrationState>> _stateChangedEvent;
    private EventHandler<InboundCallEventArgs> _emergedCallEvent;
    private ISkinnyTransport _transport;
    private IPEndPoint _uccm_address;
    private RelayTimeoutable _keep_aliver;
    /// <summary>
    /// Keyed by the server's CallID; media packets look calls up by ConferenceID in this same map.
    /// </summary>
    private Dictionary<int, SkinnyCall> _calls;
    /// <summary>
    /// Set by MakeCall and cleared when an OffHook CallState binds it to a call ID.
    /// </summary>
    private SkinnyCall _pending_outbound_call;
    private DateTime _lastKeepAliveMessageTime;
    private DateTime _lastKeepAliveAckMessageTime;
    private string _str_id;
    private string _directory_number;
    #endregion
  }
}
