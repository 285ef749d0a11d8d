/*
 * Reassembles framed messages from arbitrary chunks of bytes and raises PacketReceived for each
 * complete frame. A frame is an 8-byte header (a length, then a word that must be zero) followed
 * by that many bytes, whose first word is the message id. AggregateBytes appends to a shared
 * buffer and resumes whichever state the factory was left in: scanning for a valid header, or
 * waiting until the announced number of bytes has arrived. After each frame the factory goes back
 * to header scanning and keeps draining the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SkinnyCore.PacketLayer
{
    public class SkinnyHeader
    {
        public static readonly int HeaderSize = 8;

        public int Length
        {
            get;
            private set;
        }
        public bool IsValid
        {
            get
            {
                // Length counts the message-id word, so it must cover at least that word and be
                // word-aligned; for example 8 passes, while 6 and 2 fail.
                return Length >= 4 && (Length%4 == 0) && (_reserved == 0);
            }
        }

        public SkinnyHeader(byte[] image)
        {
            Length = BitConverter.ToInt32(image, 0);
            _reserved = BitConverter.ToInt32(image, 4);
        }

        private int _reserved;
    }

    public class SkinnyPacketFactory
    {
        private enum FactoryState
        {
            LookingForHeader,
            ExtractingPacket
        }

        private void _extractHeader()
        {
            // An invalid header drops only one byte before the next offset is tried, so the stream
            // can resynchronize after stray bytes; with fewer than 8 bytes buffered, scanning
            // waits for more.
            while (_innerBuffer.Count >= SkinnyHeader.HeaderSize)
            {
                SkinnyHeader skinnyHeader = new SkinnyHeader(_innerBuffer.ToArray());
                if (skinnyHeader.IsValid)
                {
                    _packetSize = skinnyHeader.Length;
                    _currentState = FactoryState.ExtractingPacket;              
                    _innerBuffer.RemoveRange(0, SkinnyHeader.HeaderSize);
                    // The body may already be buffered, so extraction is tried at once; break ends
                    // this loop because _extractPacket resumes scanning itself.
                    _extractPacket();
                    break;
                }
                _innerBuffer.RemoveAt(0);
            }
        }

        private void _extractPacket()
        {
            // With too few bytes buffered, the state stays ExtractingPacket and the next
            // AggregateBytes call resumes here.
            if (_innerBuffer.Count >= _packetSize)
            {
                try
                {
                    Int32 data_type = BitConverter.ToInt32(_innerBuffer.ToArray(), 0);
                    // Ids that SkinnyPacketType does not name map to UnknownMessage, and named ids
                    // without a case below, such as SelectSoftKeysMessage or StopToneMessage, also
                    // reach the default branch.
                    SkinnyPacketType packet_type = Enum.IsDefined(typeof(SkinnyPacketType), data_type) ? 
                                                (SkinnyPacketType)data_type : 
                                                SkinnyPacketType.UnknownMessage;

                    SkinnyPacketBase packet;
                    byte[] packet_data = new byte[_packetSize];
                    _innerBuffer.CopyTo(0,packet_data, 0,_packetSize);
                    // The frame leaves the buffer whether or not it parses.
                    _innerBuffer.RemoveRange(0, _packetSize);

                    // For example, a header of 08 00 00 00 00 00 00 00 followed by 03 00 00 00 05
                    // 00 00 00 gives length 8 and id 3, so an 8-byte image is handed to
                    // KeyPadButtonMessage.
                    switch (packet_type)
                    {
                        case SkinnyPacketType.RegisterMessage:
                            packet = new RegisterMessage(packet_data); break;
                        case SkinnyPacketType.CapabilitiesResponse:
                            packet = new CapabilitiesResponse(packet_data); break;
                        case SkinnyPacketType.KeyPadButtonMessage:
                            packet = new KeyPadButtonMessage(packet_data); break;
                        case SkinnyPacketType.StartMediaTransmission:
                            packet = new StartMediaTransmission(packet_data); break;
                        case SkinnyPacketType.CallStateMessage:
                            packet = new CallStateMessage(packet_data); break;
                        default:
                            packet = new UnknownMessage(packet_data); break;
                    }                                       

                    if (PacketReceived != null)
                        PacketReceived(packet);
                }
                catch (Exception )
                {

                }
                finally
                {
                    // Whether the frame completed or threw, in its constructor or in a handler,
                    // scanning resumes so that frames already buffered behind it are still
                    // delivered.
                    _currentState = FactoryState.LookingForHeader;
                    _extractHeader();
                }
            }

        }

        /// <summary>
        /// Raised with each packet parsed from the aggregated bytes, in order.
        /// </summary>
        public event Action<SkinnyPacketBase> PacketReceived;

        /// <summary>
        /// Accepts any chunk size, including partial headers, and any resulting PacketReceived
        /// calls happen synchronously inside this call.
        /// </summary>
        public void AggregateBytes(byte[] bytes_on_wire)
        {
            _innerBuffer.AddRange(bytes_on_wire);

            if (_currentState == FactoryState.LookingForHeader)
                _extractHeader();
            else
                _extractPacket();
        }

        /// <summary>
        /// Discards buffered bytes, including a partly received frame; _packetSize needs no reset
        /// because it is set whenever a valid header is found.
        /// </summary>
        public void Reset()
        {
            _currentState = FactoryState.LookingForHeader;
            _innerBuffer.Clear();
        }

        public SkinnyPacketFactory()
        {
            _currentState = FactoryState.LookingForHeader;
            _innerBuffer = new List<Byte>();
        }

        private FactoryState _currentState;
        private List<Byte> _innerBuffer;
        /// <summary>
        /// The frame length from the last valid header, meaningful only while the state is
        /// ExtractingPacket.
        /// </summary>
        private int _packetSize;
    }
}
