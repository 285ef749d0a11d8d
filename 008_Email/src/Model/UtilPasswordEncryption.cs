/*
 * Protects and unprotects strings with Windows DPAPI at machine scope, storing the protected bytes
 * as Base64. The text is encoded as UTF-8 first. Data protected on one machine can be unprotected
 * there by any user, but not on another machine. Both methods return an empty string for null or
 * empty input and for any exception, so failures are silent.
 */
using System.Security.Cryptography;
using System.Text;


namespace Email.Model
{
    public class UtilPasswordEncryption
    {
        public static string Encrypt(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return "";
                }

                var ascii = new UTF8Encoding();
                var clearbytes = ascii.GetBytes(input);
                var sensitiveData = ProtectedData.Protect(clearbytes, null, DataProtectionScope.LocalMachine);

                return System.Convert.ToBase64String(sensitiveData);
            }
            catch
            {
                return "";
            }
        }

        public static string Decrypt(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return "";
                }
                var ascii = new UTF8Encoding();
                
                // Input that is not valid Base64 throws here and ends up as an empty string.
                var encryptedBytes = System.Convert.FromBase64String(input);
                var clearbytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                
                var output = ascii.GetString(clearbytes);
                return output;
            }
            catch
            {
                return "";
            }
        }
    }
}
