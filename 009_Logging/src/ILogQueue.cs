using System;
using System.Linq;

namespace Logging
{
	/// This interface must be implemented by classes requiring notions of queues, priority, categorized log, and log sink.
	public interface ILogQueue
	{
		// Just make the same signature with Enqueue methods.
		// Do not inherit from ILogger to note offset the "single responsibility" principle.
		/// See ILogger.
		void EnqueueErrorMessage(string format, params object[] args);

		// See ILogger.
		void EnqueueWarningMessage(string format, params object[] args);

		// See ILogger.
		void EnqueueInfoMessage(string format, params object[] args);

		// See ILogger.
		void EnqueueErrorMessage(string[] categories, string format, params object[] args);

		// See ILogger.
		void EnqueueWarningMessage(string[] categories, string format, params object[] args);

		// See ILogger.
		void EnqueueInfoMessage(string[] categories, string format, params object[] args);

		// See ILogger.
		void EnqueueErrorMessage(byte[] image, string format, params object[] args);

		// See ILogger.
		void EnqueueWarningMessage(byte[] image, string format, params object[] args);

		// See ILogger.
		void EnqueueInfoMessage(byte[] image, string format, params object[] args);

		// See ILogger.
		void EnqueueErrorMessage(byte[] image, string[] categories, string format, params object[] args);

		// See ILogger.
		void EnqueueWarningMessage(byte[] image, string[] categories, string format, params object[] args);

		// See ILogger.
		void EnqueueInfoMessage(byte[] image, string[] categories, string format, params object[] args);


        /// This method is used to log debug messages.
        /// 
        /// @param[in] format The format of the log message. This can be in the same format as in the System.String.Format.  
        ///                    For example, "This is a {0}." 
        /// 
        /// @param[in] args An array of objects to be formatted. For example, "Error!".
        void DebugEnqueueErrorMessage(string format, params object[] args);

        /// This method is used to log debug messages.
        /// 
        /// @param[in] format The format of the log message. This can be in the same format as in the System.String.Format.  
        ///                    For example, "This is a {0}." 
        /// 
        /// @param[in] args An array of objects to be formatted. For example, "Warning...".
        void DebugEnqueueWarningMessage(string format, params object[] args);

        /// This method is used to log debug messages.
        /// 
        /// @param[in] format The format of the log message. This can be in the same format as in the System.String.Format.  
        ///                    For example, "This is a {0}." 
        /// 
        /// @param[in] args An array of objects to be formatted. For example, "Information...".
		void DebugEnqueueInfoMessage(string format, params object[] args);

		/// Get/set the level of messages to log. Only messages compliant to this setting are saved.
		LogMessageTag LoggingLevel
		{
			// Messages below this level are not saved.
			get; 
			set;
		}
	}
}
