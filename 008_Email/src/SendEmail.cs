using System;
using System.Net;
using System.Net.Mail;
using Email.Model;


namespace Email
{
    public class SendEmail
    {
        /// <summary>
        /// Returns false on any exception, such as a null settings object or an SMTP error. The
        /// caller gets no error detail.
        /// </summary>
        public static bool SendMail(EmailSettings sendprms, string to_address, string subject, string body)
        {
            bool retcode = false;
            try
            {
                SmtpClient SmtpServer = new SmtpClient(sendprms.Host, sendprms.Port);

                
                // Assigning Credentials further down replaces whatever this flag set, so the
                // explicit user and password are the ones used.
                SmtpServer.UseDefaultCredentials = sendprms.UsewindowsCredentials;
                SmtpServer.EnableSsl = sendprms.EnableSsl;
                
                SmtpServer.Credentials = new System.Net.NetworkCredential(sendprms.User, sendprms.Password);

                MailMessage mail = new MailMessage(sendprms.FromEmail, to_address);
                mail.Subject = subject;
                mail.Body = body;
                SmtpServer.Send(mail);

                retcode = true;
            }
            catch (Exception)
            {
                retcode = false;
            }
            return retcode;
        }
    }
}
