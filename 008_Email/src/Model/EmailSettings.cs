/*
 * Holds SMTP connection and message-formatting settings. The password is stored only in protected
 * form: the setter keeps the output of UtilPasswordEncryption.Encrypt and the getter decrypts on
 * each read. If decryption fails, the password reads back as an empty string.
 */
using System;


namespace Email.Model
{
    public class EmailSettings
    {
        private string _password;

        public String Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }

        public string Password
        {
            get { return UtilPasswordEncryption.Decrypt(_password); }
            set { _password = UtilPasswordEncryption.Encrypt(value); }
        }

        public bool EnableSsl { get; set; }
        public bool UsewindowsCredentials { get; set; }
        public string FromEmail { get; set; }
        public string DefaultSubject { get; set; }
        public string SubjectPrefix { get; set; }
        public string BodyPrefix { get; set; }
        public string BodyPostfix { get; set; }
        public System.DateTime LastModifiedUtc { get; set; }
    }
}
