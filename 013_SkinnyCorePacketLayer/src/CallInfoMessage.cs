/*
 * Holds the caller, called, redirecting and voicemail details of a call as strings and integers
 * mixed in one message. The field constructor allocates a fixed 388-byte image and writes all
 * twenty fields. The byte constructor lets the base class check the length and then reads the
 * fields back. ParsePacket and BuildPacket list the fields in one fixed order, and that order is
 * the wire layout.
 */
using System;

namespace SkinnyCore.PacketLayer
{
    public class CallInfoMessage : SkinnyPacketBase
    {
        protected override void ValidatePacketLength()
        {
            // The string fields make the length vary, so only a lower bound is checked: any image
            // of 80 bytes or more passes here.
            if (Image.Length < 80) { throw new Exception("Invalid CallInfo message length: " + Image.Length); }
        }

        protected override void ParsePacket()
        {
            // Wire order: four calling-party strings; line, call id and call type; four
            // original/redirecting strings; two reason codes; four voicemail strings; then call
            // instance, security status and restriction bits.
            PacketParser p = new PacketParser(Image);
            CallingPartyName = p.GetCString();
            CallingPartyNumber = p.GetCString();
            CallingPartyName2 = p.GetCString();
            CallingPartyNumber2 = p.GetCString();
            LineInstance = p.GetInt();
            CallIdentifier = p.GetInt();
            CallType = p.GetInt();
            OriginalCalledPartyName = p.GetCString();
            OriginalCalledPartyNumber = p.GetCString();
            LastRedirectingPartyName = p.GetCString();
            LastRedirectingPartyNumber = p.GetCString();
            OriginalCalledPartyRedirectReason = p.GetInt();
            LastRedirectingReason = p.GetInt();
            CallingPartyVoiceMailbox = p.GetCString();
            CalledPartyVoiceMailbox = p.GetCString();
            OriginalCalledPartyVoiceMailbox = p.GetCString();
            LastRedirectingVoiceMailbox = p.GetCString();
            CallInstance = p.GetInt();
            CallSecurityStatus = p.GetInt();
            PartyPIRestrictionBits = p.GetInt();
        }

        protected override void BuildPacket()
        {
            // Writes through a PacketParser over Image in exactly the order ParsePacket reads, so
            // moving, adding or removing a field means changing both methods together.
            PacketParser array = new PacketParser(Image);
            array.Add(CallingPartyName);
            array.Add(CallingPartyNumber);
            array.Add(CallingPartyName2);
            array.Add(CallingPartyNumber2);
            // The three integers sit after the first four strings, not at the start of the
            // payload.
            array.Add(LineInstance);
            array.Add(CallIdentifier);
            array.Add(CallType);
            array.Add(OriginalCalledPartyName);
            array.Add(OriginalCalledPartyNumber);
            array.Add(LastRedirectingPartyName);
            array.Add(LastRedirectingPartyNumber);
            // Both reason codes are written as raw integers; no enumeration maps them here.
            array.Add(OriginalCalledPartyRedirectReason);
            array.Add(LastRedirectingReason);
            // The four voicemail strings follow the reason codes and come before the three closing
            // integers.
            array.Add(CallingPartyVoiceMailbox);
            array.Add(CalledPartyVoiceMailbox);
            array.Add(OriginalCalledPartyVoiceMailbox);
            array.Add(LastRedirectingVoiceMailbox);
            array.Add(CallInstance);
            array.Add(CallSecurityStatus);
            // PartyPIRestrictionBits is the final field in both directions, matching the last read
            // in ParsePacket.
            array.Add(PartyPIRestrictionBits);
        }

        public override SkinnyPacketType PacketType { get { return SkinnyPacketType.CallInfoMessage; } }
        public override string Summary { get { return "Call Info"; } }
        public string CallingPartyName { get; private set; }
        public string CallingPartyNumber { get; private set; }
        public string CallingPartyName2 { get; private set; }
        public string CallingPartyNumber2 { get; private set; }
        public int LineInstance { get; private set; }
        public int CallIdentifier { get; private set; }
        public int CallType { get; private set; }
        public string OriginalCalledPartyName { get; private set; }
        public string OriginalCalledPartyNumber { get; private set; }
        public string LastRedirectingPartyName { get; private set; }
        public string LastRedirectingPartyNumber { get; private set; }
        /// <summary>
        /// Reason codes are kept as plain integers exactly as read or given.
        /// </summary>
        public int OriginalCalledPartyRedirectReason { get; private set; }
        public int LastRedirectingReason { get; private set; }
        public string CallingPartyVoiceMailbox { get; private set; }
        public string CalledPartyVoiceMailbox { get; private set; }
        public string OriginalCalledPartyVoiceMailbox { get; private set; }
        public string LastRedirectingVoiceMailbox { get; private set; }
        public int CallInstance { get; private set; }
        public int CallSecurityStatus { get; private set; }
        /// <summary>
        /// Stored as a raw integer; no bit meanings are decoded in this class.
        /// </summary>
        public int PartyPIRestrictionBits { get; private set; }

        /// <summary>
        /// The image size is fixed at 388 bytes whatever the string lengths. The base constructor
        /// allocates it and passes the 80-byte minimum before any field is set.
        /// </summary>
        public CallInfoMessage(string calling_party_name, string calling_party_number, string calling_party_name2,
            string calling_party_number2, int line_instance, int call_identifier, int call_type,
            string original_called_party_name, string original_called_party_number, string last_redirecting_party_name,
            string last_redirecting_party_number, int original_called_party_redirect_reason,
            int last_redirecting_reason, string calling_party_voice_mailbox, string called_party_voice_mailbox,
            string original_called_party_voice_mailbox, string last_redirecting_voice_mailbox, int call_instance,
            int call_security_status, int party_pi_restriction_bits) : base(388)
        {
            CallingPartyName = calling_party_name;
            CallingPartyNumber = calling_party_number;
            CallingPartyName2 = calling_party_name2;
            CallingPartyNumber2 = calling_party_number2;
            LineInstance = line_instance;
            CallIdentifier = call_identifier;
            CallType = call_type;
            OriginalCalledPartyName = original_called_party_name;
            OriginalCalledPartyNumber = original_called_party_number;
            LastRedirectingPartyName = last_redirecting_party_name;
            LastRedirectingPartyNumber = last_redirecting_party_number;
            OriginalCalledPartyRedirectReason = original_called_party_redirect_reason;
            LastRedirectingReason = last_redirecting_reason;
            CallingPartyVoiceMailbox = calling_party_voice_mailbox;
            CalledPartyVoiceMailbox = called_party_voice_mailbox;
            OriginalCalledPartyVoiceMailbox = original_called_party_voice_mailbox;
            LastRedirectingVoiceMailbox = last_redirecting_voice_mailbox;
            CallInstance = call_instance;
            CallSecurityStatus = call_security_status;
            PartyPIRestrictionBits = party_pi_restriction_bits;

            // Called last so the twenty assigned values, not the zero-filled buffer, end up in the
            // image.
            BuildPacket();
        }

        /// <summary>
        /// For received bytes the base constructor checks the 80-byte minimum, then calls
        /// ParsePacket to fill the properties.
        /// </summary>
        public CallInfoMessage(byte[] image) : base(image) { }
    }
}
