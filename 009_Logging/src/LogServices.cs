namespace Logging {
using System;
using System.Data.SQLite;
using System.Diagnostics;
using Logging.SQLite;

/// <summary>
/// Logging services.
/// </summary>
public static class LogServices {
    /// <summary>
    /// Returned by Log when neither a console queue nor a DefaultLogWriter exists, so callers can
    /// always log without a null check.
    /// </summary>
    static ZeroLogWriter       _zeroLogWriter       = new ZeroLogWriter();
    static DefaultLogWriter    _LogWriter           = null;
    static ILogQueue           _consoleLogQueue     = null;
    static string              _Path                = null;
    static bool                _shutdownInvoked     = false;
    /// <summary>
    /// Kept here so a limit set before any size-limited sink exists is applied once FileName
    /// creates one.
    /// </summary>
    static int                 _maxEntryCount       = 100000;

    /// <summary>
    /// A console queue takes precedence over the file writer in Log, and while it is set FileName
    /// and TextLogFileName ignore assignments.
    /// </summary>
    public static bool WriteToConsole {
        set {
            if (value)
                _consoleLogQueue = new ConsoleLogQueue();
            else
                _consoleLogQueue = null;
        }
    }

    public static void Shutdown()
    {
        // Restart only acts after this flag is set, so calling Restart without a prior Shutdown
        // does nothing.
        _shutdownInvoked = true;

        if( _LogWriter != null ) {
            // Stop(true) joins the logger thread, which closes the sink, so queued entries are
            // written before the writer is dropped.
            _LogWriter.Stop(true);
            _LogWriter = null;
        }
    }

    public static void Restart()
    {
        if (_shutdownInvoked)
        {
            _shutdownInvoked = false;
            if (_LogWriter != null)
                _LogWriter.Stop(true);
            // A new writer starts its own thread and timer, so NanosecondsSinceApplicationStart
            // counts from the restart, not from the first start.
            _LogWriter = new DefaultLogWriter(); // Restart the log writer...
            // Reopens the same path through the FileName setter, including its SQLite then text
            // fallback; a null or empty path leaves the new writer without a sink.
            FileName = _Path;
            LogServices.Log.EnqueueInfoMessage("Logging restarted.");
        }
    }

    /// <summary>
    /// Returns the number of nanoseconds since the current log session was
    /// created.
    /// </summary>
    public static long NanosecondsSinceApplicationStart {
        get {
            // Throws NullReferenceException when no DefaultLogWriter exists, i.e. before FileName
            // or TextLogFileName was set to a non-empty value, or after Shutdown.
            return _LogWriter.GetNanosecondsSinceInstantiation();
        }
    }

    /// <summary>
    /// Returns the number of seconds since the current log session was
    /// created.
    /// </summary>
    public static double SecondsSinceApplicationStart {
        get {
            // Nanoseconds divided by 1e9, e.g. 2500000000 ns gives 2.5 seconds.
            return ( (double) _LogWriter.GetNanosecondsSinceInstantiation() ) / 1e9;
        }
    }

    public static long TimeStampFrequency {
        get {
            return _LogWriter.TimeStampFrequency;
        }
    }

    /// <summary>
    /// Returns the instance of log writer.
    /// </summary>
    public static ILogQueue Log {
        [DebuggerStepThrough]
        get {
            // Check if we specifically requested to log to console.
            if (_consoleLogQueue != null)
                return _consoleLogQueue;
            else
            {
                if( _LogWriter != null )
                    return _LogWriter;
                else
                    return _zeroLogWriter;
            }
        }
    }

    /// <summary>
    /// Gets or sets the maximum amount of entries that can be stored in
    /// the current log file.
    /// If, when you set this, you get an instance that does not
    /// support data size limits, the value will be kept in a static
    /// variable.  When the log file property is set to a new file,
    /// this will be set in accordingly.
    /// </summary>
    public static int MaxEntryCount {
        get {
            ISizeLimLogEntrySink sinkAsSizeLimited = null;
            if (_LogWriter != null)
            {
                sinkAsSizeLimited = _LogWriter.Sink as ISizeLimLogEntrySink;
            }
            // Refreshes the cached value from the sink, so a later FileName change carries over
            // the limit the current sink actually holds.
            _maxEntryCount = sinkAsSizeLimited == null ? _maxEntryCount : sinkAsSizeLimited.MaxEntryCount;
            return _maxEntryCount;
        }
        set {
            ISizeLimLogEntrySink sinkAsSizeLimited = null;
            if (_LogWriter != null)
            {
                sinkAsSizeLimited = _LogWriter.Sink as ISizeLimLogEntrySink;
            }

            if (sinkAsSizeLimited != null)
            {
                sinkAsSizeLimited.MaxEntryCount = value;
                _maxEntryCount = value;
            }
            else
            {
                _maxEntryCount = value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the log file to be used for operations. When setting
    /// the property, if the new log file is invalid, the logging system
    /// will work anyway, but no logging will be done to a file.
    ///
    /// LOGGING IS NOT MULTITHREADING SAFE, DO NOT CHANGE THE FILENAME
    /// CONCURRENTLY FROM MULTIPLE THREADS. The new filename value must
    /// be set from one thread 100%
    /// </summary>
    public static string FileName {
        get {
            return _Path;
        }
        set {
            // While console logging is on, the path is not stored either, so a later Restart
            // reopens whatever path was held before.
            if (_consoleLogQueue != null)
                return;
            
            if (String.IsNullOrEmpty(value))
            {
                if (_LogWriter != null)
                {
                    // Setting the sink to null closes the old one; queued entries stay in memory
                    // because the logger thread waits while the sink is null.
                    _LogWriter.Sink = null;
                }
            }
            else
            {
                try
                {
                    if (_LogWriter == null)
                    {
                        _LogWriter = new DefaultLogWriter();
                    }
                    // The writer is created before the attempt, so the text fallback below can
                    // rely on _LogWriter being non-null.
                    _LogWriter.Sink = SQLiteLoggingFactory.CreateSink(value);
                    // Pushes the cached limit into the new sink, since a freshly created sink does
                    // not know it.
                    MaxEntryCount = _maxEntryCount;
                }
                catch (Exception)
                {
                    // If this fails, there was an error opening the log file.
                    // Try txt file
                    try
                    {
                        // Reached when the SQLite sink cannot be created or the limit cannot be
                        // applied; if this also fails, the previous sink stays in place.
                        _LogWriter.Sink = new TxtLogEntrySink(value);
                    }
                    catch (Exception)
                    {
                        //no further fallback provided
                    }
                }
            }
            // Stored even when both sinks failed, so Restart retries the same path.
            _Path = value;
        }
    }

    /// <summary>
    /// Shares _Path with FileName, so reading either returns the last path set through either one.
    /// </summary>
    public static string TextLogFileName {
        get {
            return _Path;
        }
        set {
            if (_consoleLogQueue != null)
                return;

            if (String.IsNullOrEmpty(value))
            {
                if (_LogWriter != null)
                {
                    _LogWriter.Sink = null;
                }
            }
            else
            {
                try
                {
                    if (_LogWriter == null)
                    {
                        _LogWriter = new DefaultLogWriter();
                    }
                    // Always a text sink; MaxEntryCount is not applied because no size-limited
                    // sink is created here.
                    _LogWriter.Sink = new TxtLogEntrySink(value as string);
                }
                catch (Exception)
                {
                }
            }
            _Path = value as string;
        }
    }
} // LogServices;

} // namespace;
