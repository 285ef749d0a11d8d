/*
 * Holds a trimmed method name and its required owning class.
 */
using System;

namespace Logging
{
    public class LogMethod : ILogMethod
    {
        public string MethodName { get; private set; }

        public ILogClass Class { get; private set; }

        public LogMethod( string method_name, ILogClass log_class )
        {
            // Null, empty or whitespace-only names throw ArgumentNullException. Valid names are
            // stored trimmed.
            if (String.IsNullOrEmpty(method_name) || String.IsNullOrEmpty(method_name.Trim()))
            {
                throw new ArgumentNullException("method_name");
            }
            if (Object.ReferenceEquals(null, log_class))
            {
                throw new ArgumentNullException("log_class");
            }

            MethodName = method_name.Trim();
            // The method is not added to log_class.Methods here.
            Class = log_class;
        }
    }
}
