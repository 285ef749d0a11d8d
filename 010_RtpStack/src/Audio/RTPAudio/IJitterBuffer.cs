namespace RtpStack.Audio.RTPAudio
{
    public interface IJitterBuffer
    {
        // Indicates if the buffer has enough elements to play.
        // Useful when the buffer is first filled, after skipping
        // packets etc.. Otherwise you could feed an empty buffer to the 
        // sound card and the stream would be choppy and terrible!
        bool IsReady { get;}

        bool ImmediateDataAvailability { get;}

        /// <summary>
        /// Sequence number and timestamp let the buffer reorder packets and spot gaps.
        /// </summary>
        bool AddPacketData(int sequence_num, byte[] data, AudioCodec codec, uint timestamp);

        /// <summary>
        /// missed_packets_count reports gaps; additional_packet_available tells the caller it can
        /// read again at once.
        /// </summary>
        byte[] GetPacketData(out int missed_packets_count, out AudioCodec codec, out bool additional_packet_available);
    }
}
