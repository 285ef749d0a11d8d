/*
 * Sends an SMS by emailing a gateway. A fixed pair of settings rows is serialized to JSON and read
 * back. EmailSMSBuilder then renders the To, Subject and Body sections from the number and text,
 * and SendEmail.SendMail delivers them. SMTP connection values come from the host's appSettings,
 * with a default wherever a key is absent. Every exception is caught and turned into a false
 * result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Email.Model;
using Newtonsoft.Json;


namespace Email
{
    public class SendSms
    {
        /// <summary>
        /// Returns true once a nonblank recipient address is built and SendMail delivers the message.
        /// Returns false if the address is blank, building it throws or SendMail fails.
        /// </summary>
        public static bool SendSMS(string dst_number, string text, string fbdst1 = null, string fbdst2 = null)
        {
            bool retcode = false;

            try
            {
                // The To row's key holds the whole address and its delimiters are empty, so the To
                // section becomes the cleaned number followed by the gateway domain. For example,
                // " 0412 345 678" becomes "0412345678@" plus the domain. The Body row is just the
                // message placeholder, so the body is the text itself.
                var rows = new List<SMSSettingsRow>
                               {
                                   new SMSSettingsRow
                                       {
                                           HeaderType = HeaderType.To.ToString(),
                                           Key = "{contact_number}@email.smsglobal.com",
                                           Value = "",
                                           ValueDelimiter = "",
                                           StringDelimiter = "",
                                       },
                                   new SMSSettingsRow
                                       {
                                           HeaderType = HeaderType.Body.ToString(),
                                           Key = "{message_text}",
                                           Value = "",
                                           ValueDelimiter = "",
                                           StringDelimiter = ""
                                       },
                               };

                // The rows reach EmailSMSBuilder through JSON and GetRows. UserId and
                // LastModifiedUtc are not read again in this method.
                var sms_settings = new SMSSettings
                {
                    UserId = Guid.NewGuid(),
                    SerializedRows = JsonConvert.SerializeObject(rows, Formatting.Indented),
                    LastModifiedUtc = DateTime.Now
                };


                // The host program's appSettings name the SMTP server; the values here are the defaults.
                var settings = ConfigurationManager.AppSettings;
                // int.Parse and bool.Parse throw on malformed appSettings values, and the catch
                // below turns that into false. The password passes through the encrypting setter
                // and is decrypted again when SendMail reads it.
                var email_settings = new EmailSettings
                {
                    FromEmail = settings["SmsFromEmail"] ?? "sms.sender@mail.example",
                    Host = settings["SmsSmtpHost"] ?? "smtp.gmail.com",
                    Port = int.Parse(settings["SmsSmtpPort"] ?? "587"),
                    User = settings["SmsSmtpUser"] ?? "sms.sender@mail.example",
                    Password = settings["SmsSmtpPassword"] ?? "<SMTP_PASSWORD>",
                    EnableSsl = bool.Parse(settings["SmsSmtpEnableSsl"] ?? "true"),
                    UsewindowsCredentials = false,
                    BodyPostfix = "",
                    BodyPrefix = "",
                    DefaultSubject = "Info",
                    SubjectPrefix = "",
                    LastModifiedUtc = DateTime.Now
                };

                var emailSmsBuilder = new EmailSMSBuilder(sms_settings.GetRows());

                var to_address = emailSmsBuilder.GenerateStringFor(HeaderType.To, dst_number, text);
                // No row is tagged Subject, so the subject is always an empty string.
                var subject = emailSmsBuilder.GenerateStringFor(HeaderType.Subject, dst_number, text);
                var body = emailSmsBuilder.GenerateStringFor(HeaderType.Body, dst_number, text);

                if (!string.IsNullOrWhiteSpace(to_address))
                {
                    retcode = SendEmail.SendMail(email_settings, to_address, subject, body);
                }
            }
            catch (Exception)
            {
                retcode = false;
            }

            return retcode;
        }
    }
}
