/*
 * Writes log entries to the console at once, on the caller's thread. The Enqueue overloads without
 * an image forward to the image-taking overloads. Those drop warnings and infos below the
 * configured level, build a LogEntry and hand it to _placeEntry. If building or writing fails, a
 * second Error entry in the logger's own category reports the failure. _placeEntry serializes
 * output through a lock that all instances share, and GetCaller walks the stack to find the method
 * to attach to the entry.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;

namespace Logging
{
	/// <summary>
	/// The <c>ConsoleLogQueue</c> is a log message queue that places 
	/// log messages from the calling code thread to the Windows Console.
	/// </summary>
	public class ConsoleLogQueue : ILogQueue
	{
		#region constants
		/// <summary>
		/// The name of the category for messages internal to the logger.
		/// </summary>
		private const string _logCategory = "LOG";
		#endregion

		#region members
		/// <summary>
		/// Synchronizer for writing log messages.
		/// </summary>
		private static object _syncObject = new object();
		/// <summary>
		/// The lowest message tag that is placed to the console.
		/// </summary>
		private LogMessageTag _loggingLevel = LogMessageTag.Info;
		#endregion

		#region methods
		/// <summary>
		/// Places an entry to the log queue.
		/// </summary>
		/// <param name="entry">Entry to place to the queue.</param>
		private void _placeEntry( ILogEntry entry )
		{
			// The lock object is static, so every instance shares it: the several writes and the
			// color change and restore below cannot interleave with output from another thread.
			lock( _syncObject )
			{
				// A null entry prints nothing, though the lock is still taken.
				if( entry != null )
				{
					// Saves the current color so it can be restored after the message is written
					// in its tag color.
					var color = Console.ForegroundColor;

					// The empty line separates consecutive entries.
					Console.WriteLine( "" );
					// Header is the entry date followed by the managed thread id, e.g. T'5':, with
					// no line break so the message follows on the same line.
					Console.Write( string.Format( "{0} T'{1}':", entry.Date, entry.ThreadId ) );

					// The three checks are independent. A tag other than Info, Warning or Error
					// leaves the color unchanged, so the message prints in the console's current
					// color.
					if (entry.Tag == LogMessageTag.Info)
					{
						Console.ForegroundColor = ConsoleColor.White;
					}
					if (entry.Tag == LogMessageTag.Warning)
					{
						Console.ForegroundColor = ConsoleColor.Yellow;
					}
					if (entry.Tag == LogMessageTag.Error)
					{
						Console.ForegroundColor = ConsoleColor.Red;
					}

					// Only this message text is colored. The trailing \n ends the header line
					// before the color is restored.
					Console.Write( string.Format( " {0}\n", entry.Message ) );
					Console.ForegroundColor = color;
					// ClassName and MethodName come from the entry's reflection data. When the
					// entry was built without a caller, both read 'No reflection info'.
					Console.WriteLine( string.Format( "{0} # {1}", entry.ClassName, entry.MethodName ) );
				}
			}
		}

		/// <summary>
		/// Tries to get caller of the log method instead of Logger class method.
		/// </summary>
		/// <returns>The first MethodBase instance that is not Logger class's method.</returns>
		internal static MethodBase GetCaller()
		{
			// Frame 0 is GetCaller itself, so thisType is ConsoleLogQueue. Types are compared by
			// their ToString names.
			Type thisType = new StackFrame(0).GetMethod().DeclaringType;
			StackTrace stackTrace = new StackTrace(true);
			MethodBase methodInfo = null ;

			// Stops at the first frame, from the top, declared outside ConsoleLogQueue. Example:
			// for EnqueueInfoMessage(string,...) calling the image overload, which calls
			// GetCaller, frames 0 to 2 belong to this class and frame 3, the code that called the
			// queue, is returned. If every frame belongs to this class, the last frame's method is
			// returned; with no frames, null.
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
		/// The byte[] cast picks the image overload, since a bare null would also fit the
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
		/// With four arguments the null binds to the image parameter of the image-and-categories
		/// overload.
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
		/// Error entries are never filtered by LoggingLevel. This overload records no caller, so
		/// the printed class and method are the placeholder text.
		/// </summary>
		public void EnqueueErrorMessage( byte[] image, string format, params object[] args )
		{
			// A null params array is treated as no arguments.
			if( args == null ) { args = new object[] {}; }
			
			string message;

			// With no arguments the format is used verbatim, so braces in it are not interpreted.
			// With arguments, string.Format runs before the try, so a format error reaches the
			// caller.
			if( args.Length == 0 ) { message = format; }
			else { message = string.Format( format, args ); }

			ILogEntry entry = null;
			// LogEntry throws ArgumentException for a null or empty message. For example, format
			// "" with no args lands in the catch, which logs a non-empty error text instead.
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
				// The fallback entry is always tagged Error, carries the LOG category and no
				// caller. An exception thrown while writing it is not caught.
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

		public void EnqueueWarningMessage( byte[] image, string format, params object[] args )
		{
			// Relies on the declared order of LogMessageTag: the warning is dropped when the
			// configured level compares above Warning. With the default level Info, warnings pass.
			if( _loggingLevel > LogMessageTag.Warning )
			{
				return;
			}

			if (args == null) { args = new object[] { }; }

			string message;

			if (args.Length == 0) { message = format; }
			else { message = string.Format(format, args); }

			ILogEntry entry = null;
			try
			{
				// Timestamp is passed as 0 and no Windows identity is given. Categories stay null
				// so LogEntry can derive them from LogCategory attributes on the caller.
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
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place WARNING MESSAGE to the queue. Message: {0}. Error: {1}", message, exception);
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
					image );
                
                _placeEntry( entry );
			}
		}

		public void EnqueueInfoMessage( byte[] image, string format, params object[] args )
		{
			// Info entries pass only while the level compares no higher than Info, which holds for
			// the default.
			if( _loggingLevel > LogMessageTag.Info )
			{
				return;
			}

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
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place INFO MESSAGE to the queue. Message: {0}. Error: {1}", message, exception);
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
					image );
                
                _placeEntry( entry );
			}
		}

		/// <summary>
		/// Unlike the image-only Error overload, this one resolves the caller through GetCaller.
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
				// LogEntry sorts and de-duplicates explicit categories. When they are null or
				// empty, LogEntry falls back to the caller's attributes.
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
			if( _loggingLevel > LogMessageTag.Warning )
			{
				return;
			}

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
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place WARNING MESSAGE to the queue. Message: {0}. Error: {1}", message, exception);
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
					image );
                
                _placeEntry( entry );
			}
		}

		public void EnqueueInfoMessage( byte[] image, string[] categories, string format, params object[] args )
		{
			if( _loggingLevel > LogMessageTag.Info )
			{
				return;
			}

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
				string entry_message = string.Format(@"An unexpected error occurred in the logger while attempting to place INFO MESSAGE to the queue. Message: {0}. Error: {1}", message, exception);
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
					image );
                
                _placeEntry( entry );
			}
		}

		/// <summary>
		/// The Debug variants do nothing in this queue: no entry is built or written.
		/// </summary>
		public void DebugEnqueueErrorMessage( string format, params object[] args )
		{}

		public void DebugEnqueueWarningMessage( string format, params object[] args )
		{}

		public void DebugEnqueueInfoMessage( string format, params object[] args )
		{}

		/// <summary>
		/// Read by the warning and info overloads on every call, so a change applies to the next
		/// message. It is not guarded by the lock.
		/// </summary>
		public LogMessageTag LoggingLevel
		{
			get { return _loggingLevel; }
			set { _loggingLevel = value; }
		}
		#endregion
	}
}
