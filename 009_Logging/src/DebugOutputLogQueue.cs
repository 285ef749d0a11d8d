/*
 * Accepts the same log calls as the console queue, on the caller's thread, but its _placeEntry
 * only sets the console foreground color to white for Info entries and writes no text. Each
 * Enqueue overload without an image forwards to an image-taking overload. That overload formats
 * the message, builds a LogEntry with the stack-derived caller and passes it on. A failure to
 * build the entry produces a fallback Error entry in the LOG category. LoggingLevel is not
 * consulted, so every message is processed whatever its tag.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace Logging
{
	/// <summary>
	/// The <c>DebugOutputLogQueue</c> is a log message queue that handles 
	/// log messages on the calling code thread.
	/// </summary>
	public class DebugOutputLogQueue : ILogQueue
	{
		#region constants
		/// <summary>
		/// The name of the category for messages internal to the logger.
		/// </summary>
		private const string _logCategory = "LOG";
		#endregion

		#region members
		private readonly string _addInfo;
		#endregion

		#region methods
		/// <summary>
		/// No lock is taken here, unlike the console queue.
		/// </summary>
		private void _placeEntry( ILogEntry entry )
		{
			// Any exception here is swallowed, so the catch blocks in the Enqueue methods only see
			// failures from building the entry or from GetCaller.
			try
			{
				if( entry != null )
				{
					// Only Info changes state. Warning and Error entries leave the console as it
					// is, and the color is not restored afterwards.
					if( entry.Tag == LogMessageTag.Info )
					{
						Console.ForegroundColor = ConsoleColor.White;
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Tries to get caller of the log method instead of Logger class method.
		/// </summary>
		/// <returns>The first MethodBase instance that is not Logger class's method.</returns>
		internal static MethodBase GetCaller()
		{
			// Frame 0 is this method, so the comparison type is DebugOutputLogQueue, compared by
			// ToString name.
			Type thisType = new StackFrame(0).GetMethod().DeclaringType;
			StackTrace stackTrace = new StackTrace(true);
			MethodBase methodInfo = null ;

			// Returns the first method outside this class: a call through
			// EnqueueWarningMessage(string,...) yields the method that called that overload. If no
			// frame lies outside, the last frame's method is returned; with zero frames, null.
			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				StackFrame framefirst = stackTrace.GetFrame(i);
				methodInfo = framefirst.GetMethod();
            
				if (methodInfo.DeclaringType.ToString() != thisType.ToString())
				{
					break;
				}
			}

			return methodInfo;
		}
		#endregion

		#region ILogQueue
		/// <summary>
		/// The byte[] cast selects the image overload, since a bare null would also fit the
		/// categories overload.
		/// </summary>
		public void EnqueueErrorMessage( string format, params object[] args )
		{
			EnqueueErrorMessage( (byte[])null, format, args );
		}

		public void EnqueueWarningMessage( string format, params object[] args )
		{
			EnqueueWarningMessage( (byte[])null, format, args );
		}

		public void EnqueueInfoMessage( string format, params object[] args )
		{
			EnqueueInfoMessage( (byte[])null, format, args );
		}

		/// <summary>
		/// With four arguments the null binds to the image parameter of the categories overload.
		/// </summary>
		public void EnqueueErrorMessage( string[] categories, string format, params object[] args )
		{
			EnqueueErrorMessage( null, categories, format, args );
		}

		public void EnqueueWarningMessage( string[] categories, string format, params object[] args )
		{
			EnqueueWarningMessage( null, categories, format, args );
		}

		public void EnqueueInfoMessage( string[] categories, string format, params object[] args )
		{
			EnqueueInfoMessage( null, categories, format, args );
		}

		/// <summary>
		/// This overload attaches no caller, so the entry reports placeholder reflection text.
		/// Errors are never filtered.
		/// </summary>
		public void EnqueueErrorMessage( byte[] image, string format, params object[] args )
		{
			if( args == null ) { args = new object[] {}; }
			
			string message;

			// With no arguments the format is the message verbatim. Otherwise string.Format runs
			// before the try, so a format error propagates to the caller.
			if( args.Length == 0 ) { message = format; }
			else { message = string.Format( format, args ); }

			ILogEntry entry = null;
			// An empty message makes the LogEntry constructor throw. The catch turns this into a
			// fallback entry whose text is never empty.
			try
			{
				entry = new LogEntry(
					message,
					LogMessageTag.Error,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					null,
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
			catch( Exception exception )
			{
				// The fallback is tagged Error with the LOG category, whatever the original tag.
				string entry_message = string.Format( @"An unexpected error occurred in the logger while attempting to place ERROR MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		/// <summary>
		/// Unlike the console queue, warnings are not checked against LoggingLevel.
		/// </summary>
		public void EnqueueWarningMessage( byte[] image, string format, params object[] args )
		{
			if (args == null) { args = new object[] { }; }

			string message;

			if (args.Length == 0) { message = format; }
			else { message = string.Format(format, args); }

			ILogEntry entry = null;
			try
			{
				// Timestamp 0 and a null identity are passed; the ten-argument LogEntry
				// constructor sets the session id to -1.
				entry = new LogEntry(
					message,
					LogMessageTag.Warning,
					Thread.CurrentThread.ManagedThreadId,
					Thread.CurrentThread.Name,
					null,
					DateTime.Now,
					0,
					null,
					GetCaller(),
					image);

				_placeEntry(entry);
			}
			catch (Exception exception)
			{
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place WARNING MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		public void EnqueueInfoMessage( byte[] image, string format, params object[] args )
		{
			if (args == null) { args = new object[] { }; }

			string message;

			if (args.Length == 0) { message = format; }
			else { message = string.Format(format, args); }

			ILogEntry entry = null;
			try
			{
				entry = new LogEntry(
					message,
					LogMessageTag.Info,
					Thread.CurrentThread.ManagedThreadId,
					Thread.CurrentThread.Name,
					null,
					DateTime.Now,
					0,
					null,
					GetCaller(),
					image);

				_placeEntry(entry);
			}
			catch (Exception exception)
			{
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place INFO MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		/// <summary>
		/// LogEntry sorts and de-duplicates the categories given here. When they are null or empty,
		/// it later derives them from LogCategory attributes on the caller.
		/// </summary>
		public void EnqueueErrorMessage( byte[] image, string[] categories, string format, params object[] args )
		{
			if( args == null ) { args = new object[] {}; }

			string message;
			
			if( args.Length == 0 ) { message = format; }
			else { message = string.Format( format, args ); }

			ILogEntry entry = null;
			try
			{
				entry = new LogEntry(
					message,
					LogMessageTag.Error,
                    Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
					null,
					DateTime.Now,
					0,
					categories,
					GetCaller(),
					image);
                
                _placeEntry( entry );
			}
			catch( Exception exception )
			{
				string entry_message = string.Format( @"An unexpected error occurred in the logger while attempting to place ERROR MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
                    Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		public void EnqueueWarningMessage( byte[] image, string[] categories, string format, params object[] args )
		{
			if (args == null) { args = new object[] { }; }

			string message;

			if (args.Length == 0) { message = format; }
			else { message = string.Format(format, args); }

			ILogEntry entry = null;
			try
			{
				entry = new LogEntry(
					message,
					LogMessageTag.Warning,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					categories,
					GetCaller(),
					image);

				_placeEntry(entry);
			}
			catch (Exception exception)
			{
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place WARNING MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
                    Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		public void EnqueueInfoMessage( byte[] image, string[] categories, string format, params object[] args )
		{
			if (args == null) { args = new object[] { }; }

			string message;

			if (args.Length == 0) { message = format; }
			else { message = string.Format(format, args); }

			ILogEntry entry = null;
			try
			{
				entry = new LogEntry(
					message,
					LogMessageTag.Info,
					Thread.CurrentThread.ManagedThreadId,
					Thread.CurrentThread.Name,
					null,
					DateTime.Now,
					0,
					categories,
					GetCaller(),
					image);

				_placeEntry(entry);
			}
			catch (Exception exception)
			{
				string entry_message = string.Format( @"An unexpected error occurred in the logger while attempting to place INFO MESSAGE to the queue. Message: {0}. Error: {1}", message, exception );
				entry = new LogEntry(
					entry_message,
					LogMessageTag.Error,
					Thread.CurrentThread.ManagedThreadId,
                    Thread.CurrentThread.Name,
                    null,
					DateTime.Now,
					0,
					new string[] { _logCategory },
					(MethodBase)null,
					image);
                
                _placeEntry( entry );
			}
		}

		/// <summary>
		/// The Debug variants are empty: nothing is built or written.
		/// </summary>
		public void DebugEnqueueErrorMessage( string format, params object[] args )
		{}

		public void DebugEnqueueWarningMessage( string format, params object[] args )
		{}

		public void DebugEnqueueInfoMessage( string format, params object[] args )
		{}

		/// <summary>
		/// Auto-property starting at default(LogMessageTag). No method in this class reads it.
		/// </summary>
		public LogMessageTag LoggingLevel
		{
			get;
			set;
		}
		#endregion

		/// <summary>
		/// The parameterless constructor stores an empty string.
		/// </summary>
		public DebugOutputLogQueue()
		{
			_addInfo = "";
			
		}

		/// <summary>
		/// Stores add_info as given, including null.
		/// </summary>
		public DebugOutputLogQueue(string add_info)
		{
			_addInfo = add_info;
		}

	}
}
