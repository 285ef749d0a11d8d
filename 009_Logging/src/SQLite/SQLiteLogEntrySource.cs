/*
 * Reads log entries from an SQLite database over one connection that the constructor opens. Each
 * query method makes a fresh SQLiteVisitor, lets the search expression visit it to build a WHERE
 * clause and a parameter dictionary, then runs the visitor's SQL with those parameters bound by
 * _addParameters. SelectRowRange turns rows into IdentifiableLogEntry objects that keep a
 * reference to this source and their row id, which ReadImage later uses to fetch the image.
 * WriteAllEntries reads the same row shape and writes it as CSV. Close and Dispose both go through
 * Dispose(bool), which throws ObjectDisposedException on any call after the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;

using System.Data;
using System.Data.SQLite;

namespace Logging.SQLite
{
	/// This class implements the ILogEntrySource interface to access the log
	/// entries stored in an SQLite3 database.
	public class SQLiteLogEntrySource : ILogEntrySource, IImageReader
	{
		///This member is used to indicate that this instance has already been disposed. When it is set to true, trying to use the instance raises an ObjectDisposedException.
		private bool _bDisposed = false;

		///This variable caches the database connection provided by the Open method.
		private IDbConnection _connection = null;

		///Create an instance of SqlLiteLogEntrySource.
		///
		///@param[in] path The path to the SQLite3 database that contains the logs.
		public SQLiteLogEntrySource(string path)
		{
			_connection = new SQLiteConnection();
			// Path.GetFullPath resolves a relative path against the current directory, so
			// "logs.db" becomes an absolute file path in the connection string.
			_connection.ConnectionString = @"Data Source = " + Path.GetFullPath(path);

			_connection.Open();

			//turn on foreign key support
			IDbCommand command = _connection.CreateCommand();
			command.CommandText = @"PRAGMA foreign_keys = true;";
			command.ExecuteNonQuery();
		}

		/// See ILogEntrySource.SelectCount.
		public int SelectCount(Logging.SearchConditionExpression.IExpression expression)
		{
			SQLiteVisitor visitor = new SQLiteVisitor();
			// A null expression leaves the visitor empty, so the query gets no WHERE clause and
			// counts every row.
			if (! object.ReferenceEquals(null,expression)) expression.Accept(visitor);
			
			using(IDbCommand command = _connection.CreateCommand())
			{
				command.CommandText = visitor.GetSelectCountSqlQuery();
				// The query text names Int64 and DateTime constants as @p0, @p1 and so on, so
				// these parameters must be bound before the command runs.
				_addParameters(command, visitor);
				// The scalar comes back boxed and need not be an Int32. Convert.ToInt32 accepts
				// any numeric box, where a direct (int) cast would throw.
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		///See ILogEntrySource.SelectRowRange.
		public IList<ILogEntry> SelectRowRange(
			Logging.SearchConditionExpression.IExpression expression
			, int from
			, int count              
			)
		{
			SQLiteVisitor visitor = new SQLiteVisitor();
			if (! object.ReferenceEquals(null,expression)) expression.Accept(visitor);

			// LIMIT and OFFSET are added only when count > 0 and from >= 0. For example, from 20
			// and count 10 give " LIMIT 10 OFFSET 20", which is rows 21 to 30 in newest-first
			// order.
			string strSqlQuery = visitor.GetSelectRowRangeSqlQuery(from, count);
			List<ILogEntry> list = new List<ILogEntry>();

			try
			{
				using(IDbCommand command = _connection.CreateCommand())
				{
					command.CommandText = strSqlQuery;
					_addParameters(command, visitor);
					using(IDataReader reader = command.ExecuteReader())
					{
						while(reader.Read())
						{
							LogMessageTag eLogMessageType;

							// The indexes follow the column list built in SQLiteVisitor: Id,
							// Message, Tag, SessionId, AssemblyName, ClassName, MethodName, Date,
							// Timestamp, ThreadId, ThreadName, WindowsIdentity. Enum.TryParse also
							// accepts the stored numeric text, so "2" maps to the tag whose value
							// is 2; text it cannot parse becomes LogMessageTag.None.
							list.Add(
									new IdentifiableLogEntry(
										reader.GetInt32(0), //LogEntry.Id
										reader.GetString(1), // LogEntry.MESSAGE
										Enum.TryParse(reader[2].ToString(),out eLogMessageType) ? eLogMessageType : LogMessageTag.None, // LogEntry.Tag
									    reader.GetInt32(9), // LogEntry.ThreadId
									    reader.GetString(10), // LogEntry.ThreadName
									    reader.GetString(11), // LogEntry.WindowsIdentity
										reader.GetDateTime(7), // LogEntry.DATE
										reader.GetInt64(8), // LogEntry.TIMESTAMP
										new string[0], //categories, left blank
										reader.GetString(4), // LogEntry.AssemblyName
										reader.GetString(5), // LogEntry.ClassName
										reader.GetString(6), // LogEntry.MethodName
										this,
										reader.GetInt32(3) //LogEntry.SessionId
										)
								);
						}
					}
				}
			}
			catch(Exception ex)
			{
				// Any failure is rethrown as a plain Exception whose message carries both the SQL
				// text and the inner message.
				throw new Exception( string.Format("An execution of the query {0} caused the error: {1}", strSqlQuery, ex.Message) );
			}



			return list;

		}

		///See ILogEntrySource.WriteAllEntries.
		public void WriteAllEntries(Logging.SearchConditionExpression.IExpression expression, System.IO.StreamWriter stream)
		{
			SQLiteVisitor visitor = new SQLiteVisitor();
			if (! object.ReferenceEquals(null,expression)) expression.Accept(visitor);

			// A count of -1 suppresses the LIMIT clause, so every matching row is written, newest
			// first.
			string strSqlQuery = visitor.GetSelectRowRangeSqlQuery(0,-1);

			// The header order differs from the select order, so each field below is read by its
			// column index rather than in sequence.
			stream.WriteLine("SessionId,Date,Level,AssemblyName,ClassName,MethodName,Message,ThreadId,ThreadName,WindowsIdentity");

			try
			{
				using(IDbCommand command = _connection.CreateCommand())
				{
					command.CommandText = strSqlQuery;
					_addParameters(command, visitor);
					using(IDataReader reader = command.ExecuteReader())
					{
						while(reader.Read())
						{
							//write SessionId
							stream.Write(_adjustToCsv(reader[3].ToString())); 
							stream.Write(",");
							//write Date
							stream.Write(_adjustToCsv(reader[7].ToString())); 
							stream.Write(",");
							//write Level
							stream.Write(_adjustToCsv(reader[2].ToString())); 
							stream.Write(",");
							//write AssemblyName
							stream.Write(_adjustToCsv(reader[4].ToString())); 
							stream.Write(",");
							//write ClassName
							stream.Write(_adjustToCsv(reader[5].ToString())); 
							stream.Write(",");
							//write MethodName
							stream.Write(_adjustToCsv(reader[6].ToString())); 
							stream.Write(",");
							//write Message
							stream.Write(_adjustToCsv(reader[1].ToString())); 
							stream.Write(",");
							//write ThreadId
							stream.Write(_adjustToCsv(reader[9].ToString())); 
							stream.Write(",");
							//write ThreadName
							stream.Write(_adjustToCsv(reader[10].ToString())); 
							stream.Write(",");
							//write WindowsIdentity
							stream.Write(_adjustToCsv(reader[11].ToString())); 

							stream.WriteLine(); 

						}
					}
				}
			}
			catch(Exception ex)
			{
				throw new Exception( string.Format("An execution of the query {0} caused the error: {1}", strSqlQuery, ex.Message) );
			}



		}

		///Hands the visitor's parameters to the command that runs its query.
		private void _addParameters(IDbCommand command, SQLiteVisitor visitor)
		{
			foreach (KeyValuePair<string, object> parameter in visitor.Parameters)
			{
				IDbDataParameter dbParameter = command.CreateParameter();
				dbParameter.ParameterName = parameter.Key;
				dbParameter.Value = parameter.Value;
				command.Parameters.Add(dbParameter);
			}
		}

		/// <summary>
		/// Doubles each quote and wraps the value in quotes, so commas and line breaks stay inside
		/// one field. For example, say "hi" becomes "say ""hi""".
		/// </summary>
		private string _adjustToCsv(string value)
		{
			StringBuilder adjustedValue = new StringBuilder(value);
			adjustedValue.Replace("\"","\"\""); // take care of double quote
			adjustedValue.Insert(0,"\"");
			adjustedValue.Append("\"");

			return adjustedValue.ToString();
		}

		///See ILogEntrySource.GetLogCategories.
		public IList<ILogCategory> GetLogCategories()
		{
			List<ILogCategory> listCategories = new List<ILogCategory>();

			using(IDbCommand command = _connection.CreateCommand())
			{
				command.CommandText = "SELECT Id, Category FROM Category";
				using(IDataReader reader = command.ExecuteReader())
				{
					while(reader.Read()) listCategories.Add( new LogCategory(reader.GetString(1)) );
				}
			}

			return listCategories;
		}

		///See ILogEntrySource.GetLogAssembly.
		public IList<ILogAssembly> GetLogAssembly()
		{
			List<ILogAssembly> listAssemblies = new List<ILogAssembly>();

			using(IDbCommand command = _connection.CreateCommand())
			{
				// The rows are distinct and sorted, so the assembly, class and method tree can be
				// built in one pass by comparing each row with the previous one.
				command.CommandText = "SELECT DISTINCT AssemblyName, ClassName, MethodName FROM LogEntry ORDER BY AssemblyName, ClassName, MethodName";
				using(IDataReader reader = command.ExecuteReader())
				{
					string strLastProcessedAssemblyName = string.Empty; 
					string strLastProcessedClassName = string.Empty; 
					string strLastProcessedMethodName = string.Empty; 

					LogAssembly lastProcessedAssembly = null;
					LogClass lastProcessedClass = null;
					LogMethod lastProcessedMethod = null;

					bool bIsAssemblyStillUnchanged = false;
					bool bIsClassStillUnchanged = false;
					bool bIsMethodStillUnchanged = false;

					string strMayBeChangedFItem = string.Empty;

					while(reader.Read())
					{
						strMayBeChangedFItem = reader.GetString(0); // AssemblyName
						// Trace for rows (A,C1,m1), (A,C1,m2), (A,C2,m1), (B,C2,m1). The second
						// row adds only method m2. The third adds class C2, and its m1 is forced
						// new because the class changed. The fourth starts assembly B and re-adds
						// C2 and m1 under it, even though the class name matches, because the
						// assembly changed.
						bIsAssemblyStillUnchanged = string.Equals(strLastProcessedAssemblyName,strMayBeChangedFItem,System.StringComparison.Ordinal);
						if (! bIsAssemblyStillUnchanged)
						{
							strLastProcessedAssemblyName = strMayBeChangedFItem;
							lastProcessedAssembly = new LogAssembly( strLastProcessedAssemblyName );
							listAssemblies.Add( lastProcessedAssembly );
						}

						strMayBeChangedFItem = reader.GetString(1); // ClassName
						bIsClassStillUnchanged = string.Equals(strLastProcessedClassName,strMayBeChangedFItem,System.StringComparison.Ordinal);
						// A changed assembly forces a new class even when the class name equals
						// the previous one, because the class object must belong to the new
						// assembly.
						if (! bIsAssemblyStillUnchanged || ! bIsClassStillUnchanged)
						{
							strLastProcessedClassName = strMayBeChangedFItem;
							lastProcessedClass = new LogClass( strLastProcessedClassName, lastProcessedAssembly);
							lastProcessedAssembly.Classes.Add(lastProcessedClass);
						}

						strMayBeChangedFItem = reader.GetString(2); // MethodName
						bIsMethodStillUnchanged = string.Equals(strLastProcessedMethodName,strMayBeChangedFItem,System.StringComparison.Ordinal);
						if (! bIsAssemblyStillUnchanged || ! bIsClassStillUnchanged || ! bIsMethodStillUnchanged)
						{
							strLastProcessedMethodName = strMayBeChangedFItem;
							lastProcessedMethod = new LogMethod( strLastProcessedMethodName, lastProcessedClass);
							lastProcessedClass.Methods.Add(lastProcessedMethod);
						}

					}
				}
			}

			return listAssemblies;
		}

		///See ILogEntrySource.GetLogSessions.
		public IList<ILogSession> GetLogSessions()
		{
			List<ILogSession> listSessions = new List<ILogSession>();

			using(IDbCommand command = _connection.CreateCommand())
			{
				// Sessions are listed with the most recent start date first.
				command.CommandText = "SELECT Id, AdditionalInfo, StartDate FROM Session ORDER BY StartDate DESC";
				using(IDataReader reader = command.ExecuteReader())
				{
					while(reader.Read())
					{
						listSessions.Add( 
								new LogSession
								{ 
									Id = reader.GetInt32(0),
									AdditionalInfo = reader.GetString(1), 
									StartDate = reader.GetDateTime(2) 
								}
							);
					}
				}
			}

			return listSessions;
		}

		///See ILogEntrySource.DeleteLogSession.
		public void DeleteLogSession(ILogSession log_session)
		{
			if (! object.ReferenceEquals(log_session,null))
			{
				// A null session or a negative Id deletes nothing.
				if (log_session.Id >= 0)
				{
					using(IDbCommand command = _connection.CreateCommand())
					{
						// The Id is an int, so only its digits enter the SQL text.
						command.CommandText = string.Format(@"DELETE FROM Session WHERE (Id={0})", log_session.Id);
						command.ExecuteNonQuery();
					}

				}
			}
		}

		///See ILogEntrySource.ClearSource.
		public void ClearSource()
		{
			using(IDbCommand command = _connection.CreateCommand())
			{
				command.CommandText = "DELETE FROM Session";
				command.ExecuteNonQuery();
				command.CommandText = "SELECT Id, Category FROM Category";
				command.ExecuteNonQuery();
			}
		}

		///See ILogEntrySource.Close.
		public void Close()
		{
			Dispose();
		}

		///IImageReader.ReadImage
		byte[] IImageReader.ReadImage(ILogEntry log_entry)
		{
			// Only entries built by SelectRowRange carry the row id needed to find the image.
			IdentifiableLogEntry id_log_entry = log_entry as IdentifiableLogEntry;
			if (object.ReferenceEquals(null,id_log_entry)) 
			{
				throw new ArgumentException("The passed in log entry type is not IdentifiableLogEntry. This source cannot read BLOB associated with the passed in entry. The passed in entry type is " + log_entry.GetType(), "log_entry");
			}

			byte[] data = null;
			using(IDbCommand getData_command = _connection.CreateCommand())
			{
				getData_command.CommandText = string.Format("SELECT Data FROM LogsBlob WHERE LogentryId='{0}'", id_log_entry.Id);
				// When no LogsBlob row matches, ExecuteScalar yields null and the method returns
				// null.
				data = (byte[])getData_command.ExecuteScalar();
			}

			return data;
		}

		///See IDisposable.
		protected virtual void Dispose(bool called_by_dispose)
		{
			if (! _bDisposed)
			{
				_bDisposed = true;
				
				// On the finalizer path the connection is left alone, since other managed objects
				// may already have been finalized.
				if (called_by_dispose && ! object.ReferenceEquals(null, _connection))
				{
					_connection.Close();
					_connection = null;
				}
			}
			else
			{
				// Any call after the first ends here, including Dispose after Close.
				throw new ObjectDisposedException("SqlLiteLogEntrySource");
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// Suppressing finalization stops the finalizer from later calling Dispose(false) and
			// reaching the ObjectDisposedException branch.
			GC.SuppressFinalize(this);
		}

		~SQLiteLogEntrySource()
		{
			// This runs only if Dispose was never called. It marks the instance disposed without
			// closing the connection.
			Dispose(false);
		}

	}
}
