/*
 * Stores SMS settings rows as a JSON string and rebuilds SMSSettingsRow objects from it on each
 * GetRows call.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Policy;


namespace Email.Model
{
    public class SMSSettings
    {
        public string SerializedRows { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public Guid UserId { get; set; }

        public SMSSettings()
        {
            SerializedRows = "";
        }

        public List<SMSSettingsRow> GetRows()
        {
            // A blank or whitespace-only string gives an empty list and is never passed to the
            // JSON parser.
            if (!String.IsNullOrWhiteSpace(SerializedRows))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SMSSettingsRow>>(SerializedRows);
            }
            return new List<SMSSettingsRow>();
        }
    }
}
