/*
 * Writes batches of log entries into an SQLite file, linking each entry to its session, categories
 * and optional image, and rolls the file over once a row count is reached. The constructor
 * resolves the path and builds the file from an embedded SQL script when the file is missing or
 * lacks the LogEntry table. It then opens a connection and reads the current row count.
 * SaveLogEntries lazily creates a session row and loads the category cache, inserts the batch in
 * one transaction, then adds the batch size to the counter. When the counter reaches
 * MaxEntryCount, the file is renamed to a numbered .oldN.db3 name, a fresh file is created, and
 * the session and category cache are cleared for the next batch.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Logging.SQLite
{
  /// <summary>
  /// Log-entry sink implementation that saves a batch of log entries into a sqlite database file.
  /// The sqlite database file keeps an upper bound number of log-entries and drops the rest of them.
  /// </summary>
  public class SQLiteLogEntrySink : ISizeLimLogEntrySink, ILogEntrySink, IDisposable
  {
    #region Public - Methods / Properties

    /// <returns>The path of the sqlite data base.</returns>
    public string TargetPath => _strTargetPath;

    public TimeSpan DeleteEntriesOlderThan { get; set; }

    /// <summary>
    /// The setter rejects zero and negative values with InvalidOperationException; the constructor
    /// sets the default of 1000.
    /// </summary>
    public int CheckObsoleteEntryCount
    {
      get => _checkObsoleteEntryCount;
      set
      {
        if (value <= 0)
        {
          throw new System.InvalidOperationException("value <= 0!");
        }
        _checkObsoleteEntryCount = value;
      }
    }

    /// <summary>
    /// Roll-over threshold compared against the running row count in _shrinkLogEntries; the default
    /// is 100000, and zero or negative values throw InvalidOperationException.
    /// </summary>
    public int MaxEntryCount
    {
      get => _maxEntryCount;
      set
      {
        if (value <= 0)
        {
          throw new System.InvalidOperationException("value <= 0!");
        }
        _maxEntryCount = value;
      }
    }

    /// <summary>Saves bulk of log entries into the database.</summary>
    /// <param name="entries">bulk of log entries to save.</param>
    public void SaveLogEntries(IEnumerable<ILogEntry> entries)
    {
      if (entries == null)
      {
        throw new ArgumentNullException();
      }

      // After more than 10 batches have failed as a whole, every later call returns at once and
      // writes nothing; _failCount is not reset anywhere in this class.
      if (_failCount > 10)
      {
        return;
      }

      try
      {
        // The session row must exist first because every entry row stores _session.Id; after a
        // roll-over _session is null again, so the next batch opens a new session in the new file.
        if (_session == null)
        {
          _createSession();
        }

        // Loads existing categories once per file so _getCategoryId can reuse their ids instead of
        // inserting duplicate rows.
        if (!_isCategoryFilled)
        {
          _fillCategoryDictionary();
        }

        IDbCommand cmd = _connection.CreateCommand();
        // The trailing SELECT last_insert_rowid() makes ExecuteScalar return the new row's id,
        // which the category and image rows below store as their LOGENTRYID.
        cmd.CommandText =
          "INSERT INTO LogEntry (SESSIONID, MESSAGE, TAG, \"TIMESTAMP\", \"DATE\", THREADID, THREADNAME, WINDOWSIDENTITY, METHODNAME, CLASSNAME, ASSEMBLYNAME ) VALUES (@SESSIONID, @MESSAGE, @TAG, @TIMESTAMP, @DATE, @THREADID, @THREADNAME, @WINDOWSIDENTITY, @METHODNAME, @CLASSNAME, @ASSEMBLYNAME );SELECT last_insert_rowid();";
        _addParameter(cmd, "@SESSIONID", DbType.Int32);
        _addParameter(cmd, "@MESSAGE", DbType.String);
        _addParameter(cmd, "@TAG", DbType.Int32);
        _addParameter(cmd, "@TIMESTAMP", DbType.Int64);
        _addParameter(cmd, "@DATE", DbType.DateTime);
        _addParameter(cmd, "@THREADID", DbType.Int32);
        _addParameter(cmd, "@THREADNAME", DbType.String);
        _addParameter(cmd, "@WINDOWSIDENTITY", DbType.String);
        _addParameter(cmd, "@METHODNAME", DbType.String);
        _addParameter(cmd, "@CLASSNAME", DbType.String);
        _addParameter(cmd, "@ASSEMBLYNAME", DbType.String);

        // One link command is prepared and reused for every category of every entry; only its
        // parameter values change.
        IDbCommand bcmd = _connection.CreateCommand();
        bcmd.CommandText =
          "INSERT INTO CATEGORYLOGENTRY (CATEGORYID, LOGENTRYID ) VALUES (@CATEGORYID, @LOGENTRYID) ";
        _addParameter(bcmd, "@CATEGORYID", DbType.Int32);
        _addParameter(bcmd, "@LOGENTRYID", DbType.Int32);

        // All inserts of the batch share this transaction, so the batch is written in one commit.
        IDbTransaction transaction = _connection.BeginTransaction();
        int nFailCounter = 0;
        int nLastEntryID = 0;
        foreach (var entry in entries)
        {
          try
          {
            ((IDataParameter)cmd.Parameters["@SESSIONID"]).Value = _session.Id;
            ((IDataParameter)cmd.Parameters["@MESSAGE"]).Value = _trim(entry.Message, 10000) + "";
            ((IDataParameter)cmd.Parameters["@TAG"]).Value = (int)entry.Tag;
            ((IDataParameter)cmd.Parameters["@TIMESTAMP"]).Value = entry.Timestamp;
            ((IDataParameter)cmd.Parameters["@DATE"]).Value = entry.Date;
            ((IDataParameter)cmd.Parameters["@THREADID"]).Value = entry.ThreadId;
            ((IDataParameter)cmd.Parameters["@THREADNAME"]).Value = _trim(entry.ThreadName, 200);
            ((IDataParameter)cmd.Parameters["@WINDOWSIDENTITY"]).Value = _trim(entry.WindowsIdentity, 100);
            ((IDataParameter)cmd.Parameters["@METHODNAME"]).Value = _trim(entry.MethodName, 100);
            ((IDataParameter)cmd.Parameters["@CLASSNAME"]).Value = _trim(entry.ClassName, 100);
            ((IDataParameter)cmd.Parameters["@ASSEMBLYNAME"]).Value = _trim(entry.AssemblyName, 1000);

            nLastEntryID = Convert.ToInt32(cmd.ExecuteScalar());

            // A null category list is skipped, and categories with null or empty names are skipped
            // one by one, so they create no Category row.
            if (entry.Categories != null)
            {
              foreach (ILogCategory category in entry.Categories)
              {
                if (string.IsNullOrEmpty(category.Category))
                  continue;
                ((IDataParameter)bcmd.Parameters["@CATEGORYID"]).Value = _getCategoryId(category);
                ((IDataParameter)bcmd.Parameters["@LOGENTRYID"]).Value = nLastEntryID;
                bcmd.ExecuteNonQuery();
              }
            }
            // Images go to LOGSBLOB through a command built per image, whose parameter size is set
            // to the image length.
            if (entry.Image != null)
            {
              IDbCommand blobCmd = _connection.CreateCommand();
              blobCmd.CommandText = "INSERT INTO LOGSBLOB (LOGENTRYID, DATA ) VALUES (@LOGENTRYID, @DATA) ";
              _addParameter(blobCmd, "@LOGENTRYID", DbType.Int32);
              _addParameter(blobCmd, "@DATA", DbType.Binary, entry.Image.Length);
              ((IDataParameter)blobCmd.Parameters["@LOGENTRYID"]).Value = nLastEntryID;
              ((IDataParameter)blobCmd.Parameters["@DATA"]).Value = entry.Image;
              blobCmd.ExecuteNonQuery();
            }

            // Reset on every success, so only more than 10 failures in a row end the loop; an
            // isolated failure just skips that entry.
            nFailCounter = 0;
          }
          catch (Exception e)
          {
            Console.Out.WriteLine(e.ToString());
            nFailCounter++;
            if (nFailCounter > 10)
              break;
          }
        }

        // Commits even when the loop broke early, so entries written before the failures are kept
        // and the rest of the batch is dropped.
        transaction.Commit();
        // Counts the whole batch by enumerating entries again, including skipped ones. For
        // example, a counter at 99,500 with a batch of 600 gives 100,100, which reaches the
        // default 100000 and rolls the file.
        _shrinkLogEntries(entries.Count());
      }
      catch (Exception e)
      {
        // A failure outside the per-entry handler, such as creating the session or committing, is
        // written to the console and counts toward the 10-batch limit.
        Console.Out.WriteLine(e.ToString());
        _failCount++;
      }
    }

    private void _addParameter(IDbCommand dbCommand, string strParameterName, DbType dbType)
    {
      IDbDataParameter dbParameter = dbCommand.CreateParameter();
      dbParameter.DbType = dbType;
      dbParameter.ParameterName = strParameterName;
      dbCommand.Parameters.Add(dbParameter);
    }
    /// <summary>
    /// Overload that also sets Size, used for the binary image parameter.
    /// </summary>
    private void _addParameter(IDbCommand dbCommand, string strParameterName, DbType dbType, int size)
    {
      IDbDataParameter dbParameter = dbCommand.CreateParameter();
      dbParameter.DbType = dbType;
      dbParameter.ParameterName = strParameterName;
      dbParameter.Size = size;
      dbCommand.Parameters.Add(dbParameter);
    }

    /// <summary>
    /// Closes the sink. You must call this method when no more
    /// log entries are being saved into this sink.
    /// </summary>
    public void Close()
    {
      // A second Close throws ObjectDisposedException; a Dispose after it does nothing.
      Dispose(true);
    }
    #endregion



    #region Construction / Destruction
    /// <summary>Initializes the sink.</summary>
    /// <param name="log_file_path">Path of the log database file</param>
    internal SQLiteLogEntrySink(string log_file_path)
    {
      // Defaults are set before the path is resolved; the public setters can change them
      // afterwards.
      DeleteEntriesOlderThan = TimeSpan.FromDays(365);
      _checkObsoleteEntryCount = 1000;
      _maxEntryCount = 100000;

      // An empty or null path falls back to Log.db3 in the machine-wide application data folder.
      if (string.IsNullOrEmpty(log_file_path))
      {
        _strTargetPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Log.db3");
      }
      else
      {
        // A path without an extension gets .db3: logs/app becomes logs/app.db3, while
        // logs/app.sqlite is kept as is.
        if (string.IsNullOrEmpty(Path.GetExtension(log_file_path)))
        {
          log_file_path = Path.ChangeExtension(log_file_path, ".db3");
        }
        _strTargetPath = Path.GetFullPath(log_file_path); // Do not rely on the current directory when calling this constructor
      }

      // Creates missing parent folders so SQLiteConnection.CreateFile can place the file there.
      string log_directory = Path.GetDirectoryName(_strTargetPath);

      if (!Directory.Exists(log_directory))
      {
        Directory.CreateDirectory(log_directory);
      }

      // An existing file that fails the table check is removed and rebuilt from the script, and a
      // missing file is only built. _checkIfDatabaseIsIntact may already have deleted the file,
      // and File.Delete does not throw for a missing file.
      if (_checkIfDatabaseExists())
      {
        if (!_checkIfDatabaseIsIntact())
        {
          _deleteMainDatabaseFile();
          _copyEmptyDatabase();
        }
      }
      else
      {
        _copyEmptyDatabase();
      }

      // The counter starts from the rows already in the file, so a reopened file rolls over at the
      // same total as if it had stayed open.
      _openConnection();
      _readEntryCount();
    }

    /// <summary>Releases unmanaged resources and performs other cleanup operations before the
    /// <see cref="SQLiteLogEntrySink"/> is reclaimed by garbage collection.
    /// </summary>
    ~SQLiteLogEntrySink()
    {
      // On the finalizer path the sink is marked disposed but the connection is left alone, since
      // other managed objects may already have been finalized.
      Dispose(false);
    }

    protected virtual void Dispose(bool called_by_dispose)
    {
      // lock(this) serializes concurrent disposal calls; only the first one closes the connection
      // and suppresses finalization.
      lock(this)
      {
        if (!_bDisposed)
        {
          _bDisposed = true;
          if (called_by_dispose)
          {
            if (!ReferenceEquals(null, _connection))
            {
              _connection.Close();
              _connection = null;
            }

            GC.SuppressFinalize(this);
          }
        }
        else
        {
          throw new ObjectDisposedException("SQLiteLogEntrySink");
        }
      }
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
      if (!_bDisposed)
        Dispose(true);
    }
    #endregion



    #region Private - Methods / Properties
    private void _openConnection()
    {
      _connection = new SQLiteConnection();
      _connection.ConnectionString = "Data Source = " + _strTargetPath;
      _connection.Open();
      using (IDbCommand cmd = _connection.CreateCommand())
      {
        cmd.CommandText = @"PRAGMA journal_mode = OFF;
                PRAGMA synchronous = 0;
                PRAGMA cache_size = 20000;
                PRAGMA count_changes = OFF;
                PRAGMA temp_store = 2";
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// count(*) comes back as a 64-bit integer, hence the cast to long; the counter is left
    /// unchanged if nothing is returned.
    /// </summary>
    private void _readEntryCount()
    {
      using (IDbCommand cmd = _connection.CreateCommand())
      {
        cmd.CommandText = "SELECT count(*) FROM LogEntry";
        object o = cmd.ExecuteScalar();
        if (o != null)
        {
          _writtenEntryCounter = (long)o;
        }
      }
    }

    private bool _checkIfDatabaseExists()
    {
      return File.Exists(_strTargetPath);
    }

    /// <summary>
    /// Treats the file as intact only when it opens and sqlite_master lists a table named LOGENTRY.
    /// A file that opens but lacks that table is deleted here. Any exception, such as a file that
    /// is not a database, is written to the console and returns false without deleting.
    /// </summary>
    private bool _checkIfDatabaseIsIntact()
    {
      bool bResult = true;
      try
      {
        using (IDbConnection connection = new SQLiteConnection("Data Source = " + _strTargetPath))
        {
          connection.Open();
          using (IDbCommand cmd = connection.CreateCommand())
          {
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'LOGENTRY';";
            bResult = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
          }
        }

        if (!bResult)
        {
          _deleteMainDatabaseFile();
        }
      }
      catch (Exception ex)
      {
        bResult = false;
        Console.Out.WriteLine(ex.ToString());
      }

      return bResult;
    }

    /// <summary>
    /// Creates the file if it is absent and runs the embedded CreateDatabase.sql script over it in
    /// one ExecuteNonQuery. On any failure the file is deleted and the exception is swallowed, so
    /// callers, including the retry loop in _rollDatabase, normally see no exception.
    /// </summary>
    private void _copyEmptyDatabase()
    {
      try
      {
        if (!File.Exists(_strTargetPath))
        {
          SQLiteConnection.CreateFile(_strTargetPath);
        }

        StreamReader reader = EmbeddedResourceManager.ExtractStreamReaderFromResourcesAndLoad("CreateDatabase.sql");
        string strInitSql = reader.ReadToEnd();
        using (IDbConnection connection = new SQLiteConnection())
        {
          connection.ConnectionString = "Data Source = " + _strTargetPath;
          IDbCommand cmd = connection.CreateCommand();
          cmd.CommandText = strInitSql;
          connection.Open();
          cmd.ExecuteNonQuery();
        }
      }
      catch
      {
        File.Delete(_strTargetPath);
      }
    }

    private void _deleteMainDatabaseFile()
    {
      File.Delete(_strTargetPath);
    }

    /// <summary>
    /// Rebuilds the cache that maps lower-case names to ids from the Category table; when two rows
    /// differ only in case, the first one read keeps its id. The flag is set before the query runs.
    /// </summary>
    private void _fillCategoryDictionary()
    {
      _isCategoryFilled = true;
      _mapCategories.Clear();

      IDbCommand cmd = _connection.CreateCommand();
      cmd.CommandText = "Select Id,Category FROM Category;";
      using (IDataReader reader = cmd.ExecuteReader())
      {
        while (reader.Read())
        {
          string strKey = reader["Category"].ToString().ToLower();
          if (!_mapCategories.ContainsKey(strKey))
          {
            _mapCategories.Add(strKey, Convert.ToInt32(reader["Id"]));
          }
        }
      }
    }

    /// <summary>
    /// Looks up the category case-insensitively after cutting it to 100 characters, so Network and
    /// NETWORK share one id. An unknown name is inserted with its original casing, and the new
    /// rowid is cached under the lower-case key.
    /// </summary>
    private int _getCategoryId(ILogCategory log_category)
    {
      if (log_category == null)
        throw new ArgumentNullException("log_category");

      string category = _trim(log_category.Category, 100);
      if (_mapCategories.ContainsKey(category.ToLower()))
      {
        return _mapCategories[category.ToLower()];
      }

      IDbCommand cmd = _connection.CreateCommand();
      cmd.CommandText = "INSERT INTO Category(Category) VALUES (@Category);SELECT last_insert_rowid();";
      _addParameter(cmd, "@Category", DbType.String);
      ((IDataParameter)cmd.Parameters["@Category"]).Value = category;
      int nCategoryId = Convert.ToInt32(cmd.ExecuteScalar());
      _mapCategories.Add(category.ToLower(), nCategoryId);
      return nCategoryId;
    }

    /// <summary>
    /// Throws if a session already exists, so it must be called only while _session is null. The
    /// new Session row's id, read through last_insert_rowid, is stored on _session and written into
    /// every entry row until the next roll-over.
    /// </summary>
    private void _createSession()
    {
      if (_session != null)
      {
        throw new InvalidOperationException("Session already created");
      }
      _session = LogSession.Create();

      IDbCommand cmd = _connection.CreateCommand();
      cmd.CommandText =
        "INSERT INTO Session (StartDate, AdditionalInfo) VALUES (@StartDate, @AdditionalInfo);SELECT last_insert_rowid();";
      _addParameter(cmd, "@StartDate", DbType.DateTime);
      _addParameter(cmd, "@AdditionalInfo", DbType.String);

      ((IDataParameter)cmd.Parameters["@StartDate"]).Value = _session.StartDate;
      ((IDataParameter)cmd.Parameters["@AdditionalInfo"]).Value = _trim(_session.AdditionalInfo, 10000);
      _session.Id = Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Checks the number of log-entries when a batch of log-entries is saved and uses the
    /// roll-database technique if necessary.
    /// </summary>
    /// <param name="written_entry_count">The number of log-entries included in the batch of entries.</param>
    private void _shrinkLogEntries(int written_entry_count)
    {
      _writtenEntryCounter += written_entry_count;      // Increase the bad-news counter.
      if (_writtenEntryCounter >= _maxEntryCount) // The bad-news counter has taken more than the maximum...
      {
        _rollDatabase();                          // Roll the database! Save the bad-news into another database and drop every thing in the mail database.

        // The main database has been shrinked. Do not call "SQLite vacuum" each
        // time some entries are dropped because it takes a lot of time to do this.
      }
    }

    /// <summary>
    /// Returns an empty string for null or empty input, otherwise at most n leading characters, so
    /// _trim("abcdef", 3) gives "abc" and these columns never receive null.
    /// </summary>
    private string _trim(string s, int n)
    {
      string strTrimmed = string.Empty;
      if (!string.IsNullOrEmpty(s))
      {
        if (s.Length <= n) strTrimmed = s; else strTrimmed = s.Substring(0, n);
      }

      return strTrimmed;
    }

    /// <summary>
    /// Moves the current file aside, then recreates and reopens the main file. The move is retried
    /// up to 10 times, 100 ms apart, and after the tenth failure the method goes on without a move.
    /// </summary>
    private void _rollDatabase()
    {
      {
        int nTryCount = 10;
        while (nTryCount > 0)
        {
          try
          {
            // The connection is closed before the rename so it no longer holds the file open.
            if (!ReferenceEquals(null, _connection))
            {
              _connection.Close();
              GC.Collect();
            }

            // Picks the first unused archive name: with Log.old0.db3 and Log.old1.db3 present,
            // Log.db3 is moved to Log.old2.db3. The search stops at .old1000.
            string strfileName = Path.ChangeExtension(_strTargetPath, ".old0.db3");

            int i = 0;
            while (File.Exists(strfileName) && i < 1000)
            {
              i++;
              strfileName = Path.ChangeExtension(_strTargetPath, ".old" + i.ToString() + ".db3");
            }

            File.Move(_strTargetPath, strfileName);

            nTryCount = 0;
          }
          catch
          {
            System.Threading.Thread.Sleep(100);
            nTryCount--;
          }
        }
      }

      {
        // Recreation is retried the same way, although _copyEmptyDatabase handles its own errors.
        int mTryCount = 10;
        while (mTryCount > 0)
        {
          try
          {
            _copyEmptyDatabase();
            mTryCount = 0;
          }
          catch
          {
            System.Threading.Thread.Sleep(100);
            mTryCount--;
          }
        }
      }
      _openConnection();
      // Reset so counting restarts for the new file, which gets its own session and categories.
      _writtenEntryCounter = 0;
      _session = null;
      _isCategoryFilled = false;
    }
    #endregion




    #region Private - Methods / Properties
    private bool _bDisposed;
    private string _strTargetPath = null;
    private IDbConnection _connection;
    /// <summary>
    /// Maps lower-case category names to Category row ids for the current file only.
    /// </summary>
    private Dictionary<string, int> _mapCategories = new Dictionary<string, int>();
    private LogSession _session = null;
    /// <summary>
    /// Cleared on roll-over so the next batch reloads the cache from the new file.
    /// </summary>
    private bool _isCategoryFilled = false;
    private int _checkObsoleteEntryCount;
    private int _maxEntryCount;
    /// <summary>
    /// Rows in the current file as tracked by this sink: it starts at the count read on open, grows
    /// by each batch size and is reset to 0 on roll-over.
    /// </summary>
    private long _writtenEntryCounter;
    /// <summary>
    /// Number of batches that failed as a whole; once it passes 10, SaveLogEntries stops writing.
    /// </summary>
    private int _failCount = 0;
    #endregion
  }
}
