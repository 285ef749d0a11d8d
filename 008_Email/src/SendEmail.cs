/*
 * Sends one plain message over SMTP using the host, port, security and sender settings from
 * EmailSettings. It reports success as a boolean instead of throwing.
 */
using System;
using System.Net;
using System.Net.Mail;
using Email.Model;


namespace Email
{
    public class SendEmail
    {
        public static bool SendMail(EmailSettings email_settings, string to_address, string subject, string body)
        {
            bool retcode = false;
            try
            {
                SmtpClient smtp_client = new SmtpClient(email_settings.Host, email_settings.Port);

                
                smtp_client.UseDefaultCredentials = email_settings.UsewindowsCredentials;
                smtp_client.EnableSsl = email_settings.EnableSsl;
                
                // The password comes through the EmailSettings getter, so it is decrypted at this
                // point.
                smtp_client.Credentials = new System.Net.NetworkCredential(email_settings.User, email_settings.Password);

                MailMessage mail = new MailMessage(email_settings.FromEmail, to_address);
                mail.Subject = subject;
                mail.Body = body;
                smtp_client.Send(mail);

                retcode = true;
            }
            catch (Exception)
            {
                // Any failure returns false and discards the exception detail. This includes an
                // invalid address rejected by the MailMessage constructor, a bad host or an SMTP
                // error.
                retcode = false;
            }
            return retcode;
        }
    }
}
