using System;
using System.Collections.Generic;
using System.Net;

using SipStack.PacketModels.Sdp;
using RtpStack;
using RtpStack.Audio;

namespace SipStack.Core.TransactionOperations.Fixtures_InviteRelated
{
    /// <summary>
    /// Holds the media streams offered or answered for one INVITE exchange and does the
    /// offer/answer matching per RFC 3264; streams must be added before an offer or answer is
    /// built.
    /// </summary>
    public class OfferAnswerState
    {
        /// <summary>
        /// Shared by every instance and bumped on each offer or answer built, so every description
        /// built in this process gets a fresh version; the increment is not thread-safe.
        /// </summary>
        private static int _announcementVersionCnt = 1;

        /// <summary>
        /// Maps each local stream to the directionality this side would like; the value is the
        /// "local" input to the answer directionality table.
        /// </summary>
        private Dictionary<IMediaStream, MediaStreamMode> _streams;

        /// <summary>
        /// This function calculates the answerer's directionality based on the offerer's directionality and the 
        /// answerer's preferred directionality. This directionality defines the mode in which the answerer will use the 
        /// session media. The following table shows the mapping between remote and local directionality and the
        /// associated answer directionality:
        /// 
        ///                 Local    ->
        ///     Remote    sendrecv  sendonly   recvonly    inactive
        ///         |    +---------------------------------------------------+
        ///         v    |                                                   |
        ///     sendrecv |  sendrecv  sendonly   recvonly    inactive        |
        ///     sendonly |  recvonly  inactive   recvonly    inactive        |
        ///     recvonly |  sendonly  sendonly   inactive    inactive        |
        ///     inactive |  inactive  inactive   inactive    inactive        |
        ///              +---------------------------------------------------+
        ///      [derived from RFC-3264, Page-12]
        /// </summary>
        /// <param name="remote">Directionality of the Remote  (aka peer)</param>
        /// <param name="local">Preferred directionality of the Local entity (aka Self)</param>
        /// <returns></returns>
        private MediaStreamMode _calculateAnswerDirectionality(MediaStreamMode remote, MediaStreamMode local)
        {
            MediaStreamMode answerDirectionality = MediaStreamMode.inactive;
            // Either side being inactive forces inactive, which the table shows as its last row
            // and last column.
            if (remote != MediaStreamMode.inactive && local != MediaStreamMode.inactive)
            {
                switch (remote)
                {
                    case MediaStreamMode.recvonly:
                        switch (local)
                        {
                            case MediaStreamMode.recvonly:
                                answerDirectionality = MediaStreamMode.inactive;
                                break;
                            default:
                                // sendrecv, sendonly
                                answerDirectionality = MediaStreamMode.sendonly;
                                break;
                        }
                        break;
                    case MediaStreamMode.sendonly:
                        switch (local)
                        {
                            case MediaStreamMode.recvonly:
                            case MediaStreamMode.sendrecv:
                                answerDirectionality = MediaStreamMode.recvonly;
                                break;
                            case MediaStreamMode.sendonly:
                                answerDirectionality = MediaStreamMode.inactive;
                                break;
                            default:
                                // inactive
                                answerDirectionality = MediaStreamMode.inactive;
                                break;
                        }
                        break;
                    // Remote sendrecv falls through to here, so the answer just mirrors the local
                    // preference, e.g. local recvonly gives recvonly.
                    default:
                        // sendrecv
                        answerDirectionality = local;
                        break;
                }
            }
            return answerDirectionality;
        }

        public IPAddress Nic { get; private set; }

        public OfferAnswerState(IPAddress nic) 
        {
            Nic = nic;
            _streams = new Dictionary<IMediaStream, MediaStreamMode>();
        }

        /// <summary>
        /// Based on Section 5.1 of RFC-3264, this function takes the offer-SDP and returns an answer-SDP+OfferAnswerNegotiationResult
        /// </summary>
        /// <param name="offer_sdp_body"></param>
        /// <param name="session_name"></param>
        /// <returns></returns>
        public OfferAnswerNegotiationResult BuildAnswer(string offer_sdp_body, string session_name)
        {
            // parse the offer SDP
            Sdp offer_sdp = Sdp.ParseSdpDescription(offer_sdp_body);

            OfferAnswerNegotiationResult result = null;
            Sdp answer_base = new Sdp(Nic.ToString());
            answer_base.SessionName = session_name;
            // somewhat wasteful, but convenient :-/
            answer_base.SessionId = ((uint)DateTime.Now.Ticks).ToString();
            answer_base.AnnouncementVersion = _announcementVersionCnt++;
            answer_base.Timing = offer_sdp.Timing;

            ///// audio negotiation result subset
            IMediaStream ans_audioStream = null;
            AudioCodec ans_audioCodecPT = AudioCodec.G711a; // PT8 by default
            IPEndPoint ans_audioStreamIPEndPoint = null;
            MediaStreamMode ans_audioStreamMode = MediaStreamMode.inactive;
            ///// 

            // get the effective session-level connection-address per the offer-SDP
            IPAddress sessionAddress;
            // A missing or unparsable session-level c= line falls back to the o= address, and then
            // to IPAddress.Any, which later marks the stream as receive only.
            if (offer_sdp.Connection == null || !IPAddress.TryParse(offer_sdp.Connection.ConnectionAddress, out sessionAddress))
            {
                // fall back to the SDP address
                if (!IPAddress.TryParse(offer_sdp.Address, out sessionAddress))
                    sessionAddress = IPAddress.Any;
            }

            // Each offered m= line gets exactly one answer m= line in the same order, whether it
            // is accepted or rejected; the answer must keep the same number of media lines as the
            // offer.
            foreach (var media in offer_sdp.Media)
            {
                var audioStream = (IMediaStream) null;
                // Formats are walked in the offer's order, so the first offered payload type that
                // a local stream supports wins.
                foreach (var mediaFormat in media.MediaFormats)
                {
                    foreach (var myMediaStream in _streams.Keys)
                    {
                        switch (myMediaStream.MediaType)
                        {
                            case MediaType.Audio:
                                AudioStreamMetadata metadata = myMediaStream.Metadata<AudioStreamMetadata>();
                                // The offered payload number is cast straight to AudioCodec, so
                                // only static payload numbers can match; dynamic ones never match.
                                if (metadata.Codecs.Contains((AudioCodec)mediaFormat.FormatId))
                                {
                                    audioStream = myMediaStream;
                                    //////////// audio negotiation result subset
                                    if (ans_audioStream == null)
                                    {
                                        ans_audioStream = audioStream;
                                        ans_audioCodecPT = (AudioCodec)mediaFormat.FormatId;
                                    }
                                }
                                break;
                            default:
                                // Any non-audio stream registered locally makes this throw, which
                                // aborts the whole answer.
                                throw new NotImplementedException("Video streams have not been implemented yet!");
                        }

                        if (audioStream != null) break;
                    }

                    if (audioStream != null) break;
                }

                if (audioStream != null)
                {
                    // answer-> audio/video both are offered, agreed upon and answered with!
                    IPAddress address;

                    // get the effective media-stream level connection-address per the offer-SDP
                    if 
                    (
                        media.Connection == null || !IPAddress.TryParse(media.Connection.ConnectionAddress, // media-level connection address
                                                                                                        out address))
                        address = sessionAddress;

                    MediaStreamMode directionality = MediaStreamMode.inactive;
                    // get the effective offer-SDP mode per way compatibility rules defined in RFC-3264, Section 6.1
                    // Stream Directionality: Media stream directionality is derived by precedence order as follows:
                    //
                    //   1. Media level "a=sendrecv", "a=sendonly", "a=recvonly", "a=inactive" [Section 6.1 of RFC-3264]
                    //   2. Session-level "a=sendrecv", "a=sendonly", "a=recvonly", "a=inactive" [Section 6.1 of RFC-3264]
                    //   3. Otherwise the default is "sendrecv" (Section 6.1 of RFC-3264)
                    if (offer_sdp.Directionality != null)
                        //// `2 - session-level
                        directionality = (MediaStreamMode)offer_sdp.Directionality;
                    if (media.Directionality != null)
                        //// `1 - media-level
                        directionality = (MediaStreamMode)media.Directionality;
                    else if (offer_sdp.Directionality == null)
                    {
                        if (address != null && !address.Equals(IPAddress.Any))
                            directionality = MediaStreamMode.sendrecv;
                        else
                            directionality = MediaStreamMode.recvonly;
                    }

                    // update the answer SDP section based on the offered SDP
                    media.MediaFormats.Clear();
                    // ONLY send back, what I can handle! Do not send back more mediaFormats that I don't know to handle!
                    media.MediaFormats.Add(new SdpMediaFormat((int)ans_audioCodecPT));

                    // The offer's direction is the "remote" input; e.g. offer sendonly with local
                    // sendrecv gives recvonly.
                    ans_audioStreamMode = _calculateAnswerDirectionality(directionality, _streams[audioStream]);
                    // The remote RTP endpoint uses the offer's port, read before the port is
                    // overwritten with our own on the next lines.
                    ans_audioStreamIPEndPoint = new IPEndPoint(address, media.Port);

                    // update the audio negotiation result
                    // update the answer SDP section based on our resulting "Stream-Directionality"
                    media.Directionality = ans_audioStreamMode;
                    // The answer always advertises the local stream's inbound endpoint as IP4,
                    // even when that address is IPv6.
                    media.Port = audioStream.InboundEndpoint.Port;
                    media.Connection = new SdpConnectionInformation(audioStream.InboundEndpoint.Address.ToString()
                                                                , "IN", "IP4");

                    answer_base.Media.Add(media);
                }
                else
                {
                    // answer -> when doesn't offer, agree, or have anything 
                    media.Connection = new SdpConnectionInformation("0.0.0.0", "IN", "IP4");
                    // Port 0 rejects this media line under RFC 3264 while keeping its position in
                    // the answer.
                    media.Port = 0;
                    media.Directionality = MediaStreamMode.inactive;
                    answer_base.Media.Add(media);
                }
            }
                        
            // If nothing matched, the result is inactive with PCMA, no stream and a null endpoint;
            // callers must check the stream for null.
            result = new OfferAnswerNegotiationResult(ans_audioStreamMode,
                                                ans_audioCodecPT,
                                                ans_audioStream,
                                                ans_audioStreamIPEndPoint,
                                                answer_base.ToString()
            );
            return result;
        }

        public string BuildOffer(string session_name)
        {
            // the session
            Sdp sdp = new Sdp(this.Nic.ToString());
            sdp.SessionName = session_name;
            sdp.SessionId = ((uint)DateTime.Now.Ticks).ToString();
            sdp.AnnouncementVersion = _announcementVersionCnt++;
            // "0 0" is an unbounded session time.
            sdp.Timing = "0 0";
            // streams
            foreach (var kvp in this._streams)
            {
                MediaStreamMode mode = kvp.Value;
                IMediaStream myStream = kvp.Key;
                AudioStreamMetadata metadata = myStream.Metadata<AudioStreamMetadata>();
                IPEndPoint ep = myStream.InboundEndpoint;
                // media announcement
                SdpMediaAnnouncement media = new SdpMediaAnnouncement(ep.Port);
                media.Connection = new SdpConnectionInformation(ep.Address.ToString(), "IN", "IP4");
                media.Media = myStream.MediaType;
                media.Directionality = mode;

                switch (myStream.MediaType)
                {
                    case MediaType.Audio:
                        foreach (var codec in metadata.Codecs)
                        {
                            // format
                            SdpMediaFormat mediaFormat = new SdpMediaFormat((int) codec);
                            // add to media announcement
                            media.MediaFormats.Add(mediaFormat);
                        }
                        break;
                    default:
                        throw new NotImplementedException("Video streams have not been implemented yet!");
                }

                sdp.Media.Add(media);
            }
            return sdp.ToString();
        }

        public OfferAnswerNegotiationResult ProcessAnswer(string answer_sdp_body)
        {
            Sdp answer_sdp = Sdp.ParseSdpDescription(answer_sdp_body);
            OfferAnswerNegotiationResult result = null;

            foreach (var media in answer_sdp.Media)
            {
                var audioStream = (IMediaStream)null;
                var audioCodecPT = AudioCodec.G711a; // PT8 by default
                // Unlike BuildAnswer, the answer's format order decides here; the first answered
                // format that a local stream supports is taken.
                foreach (var mediaFormat in media.MediaFormats)
                {
                    foreach (var myMediaStream in _streams.Keys)
                    {
                        switch (myMediaStream.MediaType)
                        {
                            case MediaType.Audio:
                                AudioStreamMetadata metadata = myMediaStream.Metadata<AudioStreamMetadata>();
                                if (metadata.Codecs.Contains((AudioCodec)mediaFormat.FormatId))
                                {
                                    audioStream = myMediaStream;
                                    audioCodecPT = (AudioCodec)mediaFormat.FormatId;
                                }
                                break;
                            default:
                                throw new NotImplementedException("Video streams have not been implemented yet!");
                        }

                        if (audioStream != null) break;
                    }

                    if (audioStream != null) break;
                }

                if (audioStream != null)
                {
                    // yes, we have a stream for the answered formats that varied in order and preference to what we "offered"
                    // get the effective media-stream level connection-address per the answer-SDP
                    IPAddress addressFromAnswerSdp = IPAddress.Any;
                    // has a media-level connection declaration
                    if (media.Connection == null)
                    {
                        // does not have a media-level connection declaration, but *has* a session-level connection declaration
                        if (answer_sdp.Connection != null)
                            // could be either be an IPv4 or IPv6 address. Should be a valid setting.
                            if (!IPAddress.TryParse(answer_sdp.Connection.ConnectionAddress, out addressFromAnswerSdp))
                                addressFromAnswerSdp = IPAddress.Any;
                    }
                    else
                        // could be either be an IPv4 or IPv6 address. Should be a valid setting.
                        if (!IPAddress.TryParse(media.Connection.ConnectionAddress, out addressFromAnswerSdp))
                            addressFromAnswerSdp = IPAddress.Any;

                    // get the effective SDP Directionality of media stream based on the precedence outlined in RFC-3264, Section 6.1:
                    // Stream Directionality: Media stream directionality is derived by precedence order as follows:
                    //   1. Media level "a=sendrecv", "a=sendonly", "a=recvonly", "a=inactive" [Section 6.1 of RFC-3264]
                    //   2. Session-level "a=sendrecv", "a=sendonly", "a=recvonly", "a=inactive" [Section 6.1 of RFC-3264]
                    //   3. Otherwise the default is "sendrecv" (Section 6.1 of RFC-3264)
                    MediaStreamMode directionalityFromAnswerSdp = MediaStreamMode.inactive;
                    // With no direction attribute, an Any address or port 0 is read as the peer
                    // not receiving, so it counts as sendonly; otherwise the default is sendrecv.
                    if (answer_sdp.Directionality == null && media.Directionality == null
                            // The reason for setting the directionality of this media stream "sendonly" is basically
                            // because the specified ip-address doesn't look like a functional one 
                            // OR
                            // the ip-address is set to "any".
                            && (IPAddress.Any.Equals(addressFromAnswerSdp) || media.Port == 0))
                        directionalityFromAnswerSdp = MediaStreamMode.sendonly;
                    else if (answer_sdp.Directionality == null && media.Directionality == null)
                        directionalityFromAnswerSdp = MediaStreamMode.sendrecv;
                    // if the session-wide stream directionality has been set - use that
                    else if (answer_sdp.Directionality != null)
                        directionalityFromAnswerSdp = (MediaStreamMode)answer_sdp.Directionality;
                    // if the media level stream directionality has been set? use that!
                    if (media.Directionality != null)
                        directionalityFromAnswerSdp = (MediaStreamMode)media.Directionality;

                    // negotiate and save the agreed upon stream directionality...
                    MediaStreamMode finalAnswerStreamMode = _calculateAnswerDirectionality(directionalityFromAnswerSdp, _streams[audioStream]);

                    result = new OfferAnswerNegotiationResult(
                                        finalAnswerStreamMode, // need this to determine if we are starting TX, RX or both
                                        audioCodecPT, // need this to determine what codec to use, especially while decoding
                                        audioStream, // need this to for access to get the mediaStream
                                        new IPEndPoint(addressFromAnswerSdp, media.Port), // create the remote-rtp-endpoint
                                        answer_sdp_body);
                    // Only the first accepted media line is used.
                    break;
                }
            }
            // No accepted media line gives an inactive result with no stream and no endpoint.
            if (result == null)
            {
                result = new OfferAnswerNegotiationResult(
                    MediaStreamMode.inactive, // need this to determine if we are starting TX, RX or both
                    AudioCodec.G711a, // need this to determine what codec to use, especially while decoding
                    null, // no media stream, no null:-(
                    null,
                    answer_sdp_body);
            }
            return result;
        }

        public void AddStream(IMediaStream stream, MediaStreamMode mode)
        {
            // Dictionary.Add throws if the same stream is added twice.
            _streams.Add(stream, mode);
        }
    }
}
