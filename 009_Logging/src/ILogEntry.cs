using System;
using System.Collections.Generic;

namespace Logging
{
	/// This class is immutable.
	public interface ILogEntry
	{
		/// Read-only. The log message. A log entry attribute.
		string Message
		{
			get;
		}

		///Read-only. The log tag, the main category of a log entry. A log entry attribute.
		LogMessageTag Tag
		{
			get;
		}

		/// Read-only. Date and time of the log expressed by a number. A log entry attribute. Can be used to identify uniquely a log entry.
		long Timestamp
		{
			get;
		}

		/// Read-only. Date and time of the log. A log entry attribute. Can be used to identify uniquely a log entry.
		DateTime Date
		{
			get;
		}

		/// Read-only. The ID of the thread where the log is generated. A log entry attribute.
		int ThreadId
		{
			get;
		}

		///Read-only. The thread name of the thread where the log is generated. A log entry attribute.
		string ThreadName
		{
			get;
		}

		/// Read-only. The Windows' user name of the thread where the log is generated. A log entry attribute.
		string WindowsIdentity
		{
			get;
		}

		/// Read-only. The method signature where the log is generated. A log entry attribute. See ILogMethod.
		string MethodName
		{ 
			get; 
		}

		/// Read-only. The class signature where the log is generated. A log entry attribute. See ILogClass.
		string ClassName
		{ 
			get; 
		}

		/// Read-only. The assembly signature where the log is generated. A log entry attribute. ILogAssembly.
		string AssemblyName 
		{ 
			get; 
		}

		/// Read-only. Each log may be a child of one or more categories. See ILogCategory.
		IEnumerable<ILogCategory> Categories
		{
			get;
		}

		/// Read-only. Contains the image passed when logging, exist only when requested in the source.
		byte[] Image
		{
			get;
		}

		/// Read-only. The id of the session to which this log entry belongs.
		int SessionId
		{
			get;
		}

	}
}
