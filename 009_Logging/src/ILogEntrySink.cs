using System;
using System.Collections.Generic;

namespace Logging
{
	/// An object sink must implement this interface to serve as the storage of Log entries.
	public interface ILogEntrySink : IDisposable
	{
		/// Save the entries in the given parameter.
		/// 
		/// @param[in] entries The list of entries to be saved.
		///
		void SaveLogEntries(IEnumerable<ILogEntry> entries);

		///Close the log entry sink. No more entries can be saved using the same instance.
		void Close();
	}
}
