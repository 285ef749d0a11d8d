using System.Collections.Generic;

namespace Logging
{
	/// This implementation class disable all logging features. Instance of this class should be
	/// created and set to the Log global variable when loggin feature is not desired. 
	public class ZeroLogWriter : ILogWriter
	{
		///Perform nothing.
		public void Stop(bool join)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueErrorMessage(string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueWarningMessage(string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueInfoMessage(string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueErrorMessage(string[] categories, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueWarningMessage(string[] categories, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueInfoMessage(string[] categories, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueErrorMessage(byte[] image, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueWarningMessage(byte[] image, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueInfoMessage(byte[] image, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueErrorMessage(byte[] image, string[] categories, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueWarningMessage(byte[] image, string[] categories, string format, params object[] args)
		{
		}

		/// Perform nothing.
        ///
        /// @param[in] image This parameter is ignored.
        /// @param[in] categories This parameter is ignored.
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void EnqueueInfoMessage(byte[] image, string[] categories, string format, params object[] args)
		{
		}

		///Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void DebugEnqueueErrorMessage(string format, params object[] args)
		{
		}

		///Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void DebugEnqueueWarningMessage(string format, params object[] args)
		{
		}

		///Perform nothing.
        ///
        /// @param[in] format This parameter is ignored.
        /// @param[in] args This parameter is ignored.
		public void DebugEnqueueInfoMessage(string format, params object[] args)
		{
		}

		///Return LogMessageTag.Info
		public LogMessageTag LoggingLevel
		{
			get
			{
				// Always reports Info, whatever value was set.
				return LogMessageTag.Info;
			}

			// The assigned level is dropped.
			set
			{
				// do nothing
			}
		}


		/// <summary>
		/// Sink that drops every entry, so callers reading Sink never get null.
		/// </summary>
		private class NullSink : ILogEntrySink
		{
			public void SaveLogEntries(IEnumerable<ILogEntry> entries)
			{}

            /// Perform nothing.
            public void Dispose()
			{
			}

            /// Perform nothing.
            public void Close()
			{
			}
		}

		///Set the Sink property to an instance of a null-sink.
		ILogEntrySink _nullSink = new NullSink();
		/// <summary>
		/// Always returns the same null sink; assignments are ignored.
		/// </summary>
		public ILogEntrySink Sink
		{
			get
			{
				return _nullSink;
			}
			// The assigned sink is dropped and never disposed here.
			set
			{
				// do nothing
			}
		}
	}
}
