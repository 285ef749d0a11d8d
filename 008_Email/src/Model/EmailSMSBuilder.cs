/*
 * Turns settings rows into the text for one message section: rows whose HeaderType string equals
 * the enum name are joined as key, value delimiter, value and string delimiter, then the
 * placeholders are filled with the number and message. A section with no matching rows yields an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Email.Model
{
    public class EmailSMSBuilder
    {
        private readonly List<SMSSettingsRow> _smsProperties;

        public string GenerateStringFor(HeaderType header, string number, string message)
        {
            string section = header.ToString();

            if (number == null) { number = string.Empty; }

            var email = new StringBuilder();

            foreach (SMSSettingsRow smsOp in _smsProperties.Where(op => op.HeaderType == section))
            {
                email.Append(smsOp.Key);
                email.Append(smsOp.ValueDelimiter);
                email.Append(smsOp.Value);
                
                // A delimiter made of the two characters backslash and n is written as a real line
                // break instead of being copied.
                if (smsOp.StringDelimiter != "\\n")
                {
                    email.Append(smsOp.StringDelimiter);
                }
                else
                {
                    email.AppendLine("");
                }
            }

            // Trims the number and removes its inner spaces, so " 04 12 345 " becomes "0412345".
            email.Replace("{contact_number}", number.Trim().Replace(" ",""));
            email.Replace("{message_text}", message);

            return email.ToString();
        }

        public EmailSMSBuilder(List<SMSSettingsRow> sms_options)
        {
            if (sms_options == null) { throw new Exception("Sms options passed to EmailSMSBuilder is null"); }
            _smsProperties = sms_options;
        }
    }
}
