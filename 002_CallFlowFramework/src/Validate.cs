using System;
using System.Threading;

namespace CallFlowFramework
{
    /// <summary>
    /// Provides an expressive methodology for argument validation.
    /// </summary>
    public class Validate
    {
        /// <summary>
        /// Asserts that the provided argument is not null.
        /// </summary>
        /// <exception cref="System.ArgumentNullException"/>
        public static void ArgumentNotNull(object arg)
        {
            // The text is passed as paramName, not as the message.
            if (arg == null)
                throw new ArgumentNullException("Argument validation failed.");
        }

        /// <summary>
        /// Asserts that the provided argument is not null or empty.
        /// </summary>
        /// <exception cref="System.ArgumentException"/>
        public static void ArgumentNotNullOrEmpty(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                throw new ArgumentException("Argument validation failed.");
        }

        /// <summary>
        /// Asserts that the provided argument is not null or devlivers an error message.
        /// </summary>
        /// <exception cref="System.NullReferenceException"/>
        public static void AssertNotNull(object arg, string assertion_statement)
        {
            // This throws NullReferenceException, unlike the ArgumentNotNull helpers, and includes
            // the statement in the message.
            if (arg == null)
                throw new NullReferenceException(
                    string.Format("Argument validation failed: {0}", assertion_statement));
        }

        /// <summary>
        /// Asserts that the current thread's name is 'Virtual User Thread'. Use this method to verify that an operation is indeed taking place on the correct thread.
        /// </summary>
        /// <exception cref="System.InvalidOperationException"/>
        public static void ThreadOperation(Thread correct_thread, string correct_thread_name = "Virtual User Thread")
        {
            // The thread is checked by reference. The name is only used in the message.
            if (Thread.CurrentThread != correct_thread)
                throw new InvalidOperationException(
                    string.Format("The operation has been delivered on an invalid thread. The excpected thread is '{0}'.", correct_thread_name));
        }
    }
}
