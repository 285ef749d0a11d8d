using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Logging.SearchConditionExpression;

namespace Logging
{
	/// An object source must implement this interface to retrieve log entries. 
	public interface ILogEntrySource : IDisposable
	{	

		/// From the available log entries, only those specified by the parameter expression are counted.
		///
		///@param[in] expression The filter to be applied. If it is null, then all log entries are counted.
		///
		///@return The number of log entries causing the given expression to an expression evaluating to true.
		int SelectCount(IExpression expression);

		/// From the available log entries, only those specified by the parameter expression are returned.
		/// The returned log entries are sorted decreasingly by date.
		/// 
		/// @param[in] expression The filter to be applied. If it is null, all log entries are included.
		/// @param[in] from The starting point of the log entries to be returned. Must be greater than or equal to zero.
		/// @param[in] count The number of entries to be returned. If it is less than zero, then all log entries satisfying the given expression is returned.
		/// 
		/// @return The log entries satisfying the parameter expression.
		IList<ILogEntry> SelectRowRange(IExpression expression, int from, int count);

		///Write all log entries causing the given expression to an expression evaluating to true to the given stream.
		///
		///@param[in] expression The filter to be applied.
		///@param[in/out] stream The stream where the log entries will be written.
		void WriteAllEntries(IExpression expression, StreamWriter stream);


		/// Read-only. Contains list of all log message categories (ILogCategory).
		/// 
		/// @return A list of log categories.
		IList<ILogCategory> GetLogCategories();

		/// Read-only. All distinct source assembly signatures (ILogAssembly) of the available log entries.
		/// 
		/// @return All source assembly signatures.
		IList<ILogAssembly> GetLogAssembly();

		/// Get all available log sessions.
		/// 
		/// @return A list of available log sessions.
		IList<ILogSession> GetLogSessions();

		///Delete the records of the log entries originating from the passed session object. Any related records are also deleted.
		///
		///@param[in] log_session The log session to be deleted.
		void DeleteLogSession(ILogSession log_session);

		///Permanently remove all log entry records in this source.
		void ClearSource();

		/// Close this source. No more source can be done using the same instance.
		void Close();
	}

}
