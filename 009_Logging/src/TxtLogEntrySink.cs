using System;
using System.Collections.Generic;

using System.IO;

namespace Logging
{
	/// This implementation class implements text file log entries sink. The log entries are stored in text files.
	public class TxtLogEntrySink : ILogEntrySink
	{
		///Initialized by the class constructor to indicate that this instance is not disposed.
		private bool _bDisposed = false;
		///Caches the target path passed to the class constructor.
		private string _targetPath;

		///Caches the stream (of file) passed to the class constructor.
		private StreamWriter _stream;

		///This method attempts to create directory if it does not already exists.
		private void _createPathIfRequired()
		{
			// The directory is taken from the full path built by the constructor, so it is never
			// relative.
			string pathDirectory = Path.GetDirectoryName(_targetPath);
			if (! Directory.Exists(pathDirectory))
			{
				Directory.CreateDirectory(pathDirectory);
			}
		}

		/// See ILogEntrySink.SaveLogEntries.
		public void SaveLogEntries(IEnumerable<ILogEntry> entries)
		{
			// Each entry is written and flushed on its own, and a failure on one entry is printed
			// to the console and does not stop the rest.
			if (object.ReferenceEquals(null,entries)) throw new ArgumentNullException();
	

			string strCategories;

			foreach(ILogEntry entry in entries)
			{
				try
				{
					strCategories = "";
					foreach (ILogCategory category in entry.Categories)
					{
						// Categories are joined with ", ", giving an empty bracket pair when an
						// entry has none.
						if (strCategories != "") strCategories += ", ";
						strCategories += category.Category;
					}

					_stream.WriteLine(
						string.Format(
							"{0}\t{1}\t{2}::{3}.{4}\t{5}\t[{6}]\t{7}:{8}",
							entry.Date, //0
							entry.Tag, //1
							entry.AssemblyName, //2
							entry.ClassName, //3
							entry.MethodName,
							entry.Message, 
							strCategories,//6
							entry.ThreadId, 
							entry.ThreadName)
						);

					// Flushing after each entry keeps the file current if the process ends without
					// Close.
					_stream.Flush();
				}
				catch(Exception ex)
				{
					Console.Out.WriteLine(ex.ToString());
				}
			}
		}

		///See ILogEntrySink.close.
		public void Close()
		{
			Dispose(true);
		}

		///Create a file on the given path to serve as the text file log entries sink.
		///
		///@param[in] log_file_path The log file path.
		public TxtLogEntrySink(string log_file_path)
		{
			// A null or empty path falls back to a file named Log under the common application
			// data folder.
			if (string.IsNullOrEmpty(log_file_path))
			{
				//set to default value
				log_file_path = Path.Combine(
					@Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
							"Log");
			}

			// The time stamp makes each sink write a new file. For example, Log becomes
			// Log-2011-Mar-05_14.30.12.txt.
			log_file_path = log_file_path + "-" + DateTime.Now.ToString("yyyy-MMM-dd_HH.mm.ss"); 
			// The extension is appended after the stamp, so the seconds of the time are kept.
			log_file_path = log_file_path + ".txt";

			_targetPath = Path.GetFullPath(log_file_path);
			_createPathIfRequired();

			_stream = File.CreateText(_targetPath);

			_stream.WriteLine(
				string.Format(
					"{0}\t{1}\t{2}::{3}.{4}\t{5}\t[{6}]\t{7}:{8}",
					"Date",
					"Tag",
					"AssemblyName",
					"ClassName",
					"MethodName",
					"Message",
					"categories",
					"ThreadId", 
					"ThreadName"
				)
			);

			_stream.WriteLine("-----------------------------------------------------------------------------------------------------------\r\n");

		}

		///See IDisposable.
		protected virtual void Dispose(bool called_by_dispose)
		{
			// The lock makes Dispose and Close safe to race each other; a second Close gets
			// ObjectDisposedException, and a Dispose after Close does nothing.
			lock(this)
			{
				if (! _bDisposed)
				{
					_bDisposed = true;

					try
					{
						// Errors while closing the file are swallowed so disposal always
						// completes.
						_stream.Close();
					}
					catch(Exception) { }

					if (called_by_dispose)
					{
						// Finalization is suppressed only on the explicit dispose path.
						GC.SuppressFinalize(this);
					}

				}
				else
				{
					throw new ObjectDisposedException("TxtLogEntrySink");
				}
			}

		}

		/// See IDisposable.
		public void Dispose()
		{
			if (!_bDisposed)
				Dispose(true);
		}

		/// See finalizer.
		~TxtLogEntrySink()
		{
			// The finalizer still closes the stream.
			Dispose(false);
		}


	}
}
