/*
 * Holds SMTP server connection details. As in EmailSettings, the password is kept encrypted
 * through UtilPasswordEncryption and decrypted on each read. If that fails, it reads as an empty
 * string.
 */
using System;


namespace Email.Model
{
    public class ServerCredentials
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
    }
}
