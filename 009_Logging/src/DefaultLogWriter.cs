/*
 * Queues log entries from any thread and writes them in batches to a replaceable sink on one
 * background thread, which the constructor starts. The Enqueue methods format the message, drop
 * warnings and info below the logging level, capture thread, identity, time and calling method,
 * and append a LogEntry to _innerQueue. The worker copies the whole queue, saves the copy through
 * the sink under _criticalSection, and only then removes that many entries. _innerQueue is also
 * the monitor for every wait and pulse, so Sink, Stop and Flush wake the worker or blocked
 * producers through it. Stop ends the loop, and the worker closes the sink itself.
 */
namespace Logging {
using System;
using System.Collections.Generic;
using System.Threading;
using System.Data.SQLite;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using Logging.SQLite;

public class DefaultLogWriter : ILogWriter, ILogQueue {
    private const string   _logCategory		 = "LOG";   // Do not change this name,
                                                        // otherwise it may not be
                                                        // possible to retrieve log
                                                        // entries concering the log's
                                                        // machinery.
    private const int _maxSameErrors = 20; // Reduces log size by removing same errors after 20 occurances.
    /// <summary>
    /// Guards _sink on the save path, in the Sink setter, in Flush and at thread exit, so the sink
    /// is not closed or swapped while SaveLogEntries runs. Where both locks are nested, this one is
    /// taken before _innerQueue; code that nests them must keep that order.
    /// </summary>
    private object _criticalSection;
    private Thread _thread;
    /// <summary>
    /// Minimum level for warnings and info: those calls return early when this compares greater
    /// than their own tag. Errors are never filtered by it.
    /// </summary>
    private LogMessageTag _loggingLevel = LogMessageTag.Info;
    /// <summary>
    /// Set by Stop and read by the worker under _innerQueue's lock; once true, the worker writes
    /// the batch it holds, leaves the loop and closes the sink.
    /// </summary>
    private bool _stop;
    private bool _isRemovingSameErrors;
    /// <summary>
    /// True while Flush waits for the queue to empty. _placeEntry blocks during this window, so new
    /// entries cannot keep Flush waiting forever.
    /// </summary>
    private bool _isFlushing;
    private ILogEntrySink _sink;
    /// <summary>
    /// Holds entries that have not been saved yet. An entry stays queued while the sink writes it
    /// and is removed only after the save succeeds, so a failed save leaves the same batch to be
    /// tried again.
    /// </summary>
    private Queue<ILogEntry> _innerQueue;
    /// <summary>
    /// Locked on itself, so concurrent error calls count duplicates safely.
    /// </summary>
    private Dictionary<string, int> _sameErrorsCount = new Dictionary<string, int>();

    private HighResTimer _precisionTimer;
    /// <summary>
    /// Timer ticks per nanosecond, used to turn a tick difference into nanoseconds.
    /// </summary>
    private double _precisionTimerDivisorForNanoseconds;

    //runtime logging statistics
    private LogMessageTag _loggingLevel1;
    private long _errorCount;
    private long _warningCount;
    private long _infoCount;

    /// <summary>
    /// Tries to obtain current Windows user identity for the current thread.
    /// </summary>
    string _getWindowsIdentity() {
        // Returned unchanged if reading the identity throws.
        string logWindowsId = "Not obtained";
        try {
            logWindowsId = Thread.CurrentPrincipal.Identity.Name;

            // A principal without a name yields an empty string; the process user and domain are
            // used instead, in the form user@DOMAIN.
            if (string.IsNullOrEmpty(logWindowsId)) {
                logWindowsId = Environment.UserName + "@" + Environment.UserDomainName;
            } // if 
        } catch (Exception ex) {
            Console.Out.WriteLine(ex.ToString());
            // do nothing, we're in logging....
        } // catch;

        return logWindowsId;
    } // _getWindowsIdentity();

    /// <summary>
    /// Blocks while a Flush is in progress, then appends the entry and pulses so that a worker
    /// waiting for a non-empty queue wakes up.
    /// </summary>
    void _placeEntry(ILogEntry entry) {
        lock (_innerQueue) {
            while (_isFlushing) Monitor.Wait(_innerQueue);
            _innerQueue.Enqueue(entry);
            Monitor.PulseAll(_innerQueue);
        } // lock;
    } // _placeEntry();

    /// <summary>
    /// Worker loop run on _thread. Each pass copies the queue, saves the copy outside the queue
    /// lock, then dequeues exactly that many items. Entries that arrive during the save sit behind
    /// the copied ones, because the copy is taken from the front and Dequeue removes from the
    /// front.
    /// </summary>
    void _loggerThreadProcedure() {
        Console.Out.WriteLine("Logger thread has been started.");

        while (true) {
            try {
                ILogEntry[] logEntriesToProcess = null;
                bool shouldStop = false;

                lock (_innerQueue) {
                    // Sleeps while there is nothing to write or no sink to write to. Entries
                    // logged before any sink is assigned wait here until the Sink setter pulses.
                    while ((_innerQueue.Count == 0 || _sink == null) && !_stop) {
                        Monitor.Wait(_innerQueue);
                    }

                    // Check whether Stop has been requested.
                    if (_stop) shouldStop = true;

                    if (_innerQueue.Count > 0) {
                        // ToArray copies without removing, so producers can keep adding while the
                        // save runs.
                        logEntriesToProcess = _innerQueue.ToArray();
                        Monitor.PulseAll(_innerQueue);
                    } // if 
                } // lock;

                //
                // Writes new entry into tha ERROR LOG
                // 
                if (logEntriesToProcess != null) {
                    // The sink may be cleared between the two locks. In that case nothing is
                    // dequeued, and the batch waits for the next sink.
                    bool dbIsNull = false;
                    lock (_criticalSection) {
                        if (_sink != null) {
                            Thread.Sleep(10);
                            // If SaveLogEntries throws, control jumps to the catch and skips the
                            // dequeue below, so the batch stays queued.
                            _sink.SaveLogEntries(logEntriesToProcess);
                        } else
                            dbIsNull = true;
                    } // lock;

                    //
                    // Remove entries we managed to process.
                    //
                    if (!dbIsNull) {
                        lock (_innerQueue) {
                            // Removes as many items as were saved; the loop variable only counts.
                            // Example: 3 entries are copied and 2 more arrive during the save, so
                            // the queue holds 5; removing 3 leaves the 2 new ones.
                            foreach (var e in logEntriesToProcess) {
                                _innerQueue.Dequeue();
                            } // foreach;
                            // Wakes Flush, which waits for Count to reach zero.
                            Monitor.PulseAll(_innerQueue);
                        }
                    } // if 
                } // if
                
                // Stop takes effect only after the batch captured in the same pass has been
                // written, so entries queued before Stop are saved.
                if (shouldStop) break;
            } catch (Exception ex) {
                Console.Out.WriteLine(ex.ToString());
                // While stopping or flushing, entries the sink rejects are dropped rather than retried.
                lock (_innerQueue) {
                    // Outside a stop or flush, the failed batch is kept, and the next pass tries
                    // it again.
                    if (_stop || _isFlushing) {
                        _innerQueue.Clear();
                        Monitor.PulseAll(_innerQueue);
                    }
                    if (_stop) break;
                } // lock;
            } // catch;
        } // while;



            // the logging thread must close the logging storage:
        try {
            // Taking _criticalSection makes Close wait for any Sink setter already in progress.
            // Clearing _sink afterwards means later reads of Sink see no open sink.
            lock (_criticalSection) {
                if (_sink != null) {
                    _sink.Close();
                    _sink = null;
                }
            }
        } catch (Exception ex) {
            Console.WriteLine(ex.ToString());
        } // catch;

        Console.Out.WriteLine("Logger thread has been stopped.");
    } // _loggerThreadProcedure();


    /// <summary>
    /// Walks the stack from the top and returns the first method whose declaring type differs from
    /// that of frame 0, which is this method's own class. This skips the Enqueue overloads and
    /// yields the application method that called them. If every frame belongs to this class, the
    /// last frame's method is returned, and with no frames the result is null.
    /// </summary>
    internal static MethodBase GetCaller()
    {
        string ownerType = new StackFrame(0).GetMethod().DeclaringType.ToString();
        var stackTrace = new StackTrace(true);
        MethodBase callingMethod = null;

        for (int i = 0 ; i < stackTrace.FrameCount ; i++) {
            StackFrame sf = stackTrace.GetFrame(i);
            callingMethod = sf.GetMethod();

            if (callingMethod.DeclaringType.ToString() != ownerType) {
                string fname = callingMethod.DeclaringType.ToString();
                break;
            }
        } // for;

        return callingMethod;
    } // GetCaller();

    /// <summary>
    /// Blocks the caller until the worker has saved and removed every queued entry. It returns at
    /// once when no sink is set, because the queue would not drain then. If a save throws during
    /// the wait, the worker clears the queue, which also ends the wait.
    /// </summary>
    internal void Flush() {
        bool dbIsNull;
        lock (_criticalSection) {
            dbIsNull = _sink == null;
        }
        if (!dbIsNull)
        {
            lock (_innerQueue)
            {
                _isFlushing = true;

                while (_innerQueue.Count != 0)
                {
                    Monitor.Wait(_innerQueue);
                } // while;
                _isFlushing = false;

                Monitor.PulseAll(_innerQueue);
            } // lock;
        }
    } // Flush();

    /// <summary>
    /// Gets or sets the log entry sink for this logger instance.
    /// </summary>
    public ILogEntrySink Sink {
        get {
            return _sink;
        }
        // Closes the previous sink only when a different one replaces it, so assigning the same
        // instance again keeps it open, and assigning null closes the old one. The pulse wakes the
        // worker so that entries held while no sink was set get written.
        set {
            lock (_criticalSection) {
                if (_sink != null && _sink != value) {
                    _sink.Close();
                }

                _sink = value;

                if (_sink != null) {
                    lock (_innerQueue) {
                        Monitor.PulseAll(_innerQueue);
                    } // lock;
                } // if;
            } // lock;
        }
    } // Sink;

    /// <summary>
    /// With join true, the caller blocks until the worker has written its last batch and closed the
    /// sink.
    /// </summary>
    public void Stop(bool join) {
        _stop = true;
        lock (_innerQueue) {
            Monitor.PulseAll( _innerQueue);
        }
        if (join) {
            _thread.Join();
        }
    } // Stop();

    /// <summary>
    /// The six overloads without an image pass a null image on to the matching overload below.
    /// </summary>
    public void EnqueueErrorMessage( string format, params object[] args) {
        EnqueueErrorMessage((byte[]) null, format, args);
    } 

    public void EnqueueWarningMessage( string format, params object[] args) {
        EnqueueWarningMessage((byte[]) null, format, args);
    } 

    public void EnqueueInfoMessage( string format, params object[] args) {
        EnqueueInfoMessage((byte[]) null, format, args);
    } 

    public void EnqueueErrorMessage( string[] categories, string format, params object[] args) {
        EnqueueErrorMessage((byte[]) null, categories, format, args);
    }

    public void EnqueueWarningMessage( string[] categories, string format, params object[] args) {
        EnqueueWarningMessage((byte[]) null, categories, format, args);
    }

    public void EnqueueInfoMessage( string[] categories, string format, params object[] args) {
        EnqueueInfoMessage((byte[]) null, categories, format, args);
    }

    /// <summary>
    /// Errors ignore LoggingLevel. When IsRemovingSameErrors is on, repeats are counted per format
    /// string rather than per formatted text, so calls with different args count as the same error.
    /// With the limit of 20, calls 1 to 19 log normally, call 20 logs with " (limit exceeded)"
    /// appended to the format, and call 21 and later return without logging.
    /// </summary>
    public void EnqueueErrorMessage(byte[] image, string format, params object[] args) {
        if (args == null) {
            args = new object[0];
        }

        if (IsRemovingSameErrors) lock (_sameErrorsCount) {
            if (_sameErrorsCount.ContainsKey(format)) {
                int fcount = _sameErrorsCount[format] + 1;
                _sameErrorsCount[format] = fcount;
                if (fcount == _maxSameErrors)
                    format += " (limit exceeded)";
                if (fcount > _maxSameErrors) return;
            } else {
                _sameErrorsCount[format] = 1;
            } // if;
        } // if

        string errorMessage;

        // With no args the format is used word for word, so any braces in it are never parsed by
        // string.Format.
        if (args.Length == 0) {
            errorMessage = format;
        } else {
            errorMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try {
            entry = new LogEntry( 
                errorMessage, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                null,
                GetCaller(),
                image
            );

            _placeEntry(entry);
        } catch (Exception ex) {
            // If building or queuing the entry throws, a second Error entry is queued instead. It
            // carries the LOG category, no caller, the original message and the exception text.
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place ERROR MESSAGE to the queue. " +
                "Message: " + errorMessage + ". Error: " + ex;

            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
            );

            _placeEntry(entry);

        } // catch;
    }

    /// <summary>
    /// Returns before any formatting when LoggingLevel compares greater than Warning.
    /// </summary>
    public void EnqueueWarningMessage(byte[] image, string format, params object[] args) {
        if ( _loggingLevel > LogMessageTag.Warning )
            return;

        if (args == null) {
            args = new object[0];
        }

        string warningMessage;

        if (args.Length == 0) {
            warningMessage = format;
        } else {
            warningMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try {
            entry = new LogEntry( 
                warningMessage, 
                LogMessageTag.Warning,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                null,
                GetCaller(),
                image
                );

            _placeEntry( entry);
        } catch (Exception ex) {
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place WARNING MESSAGE to the queue. " +
                "Message: " + warningMessage + ". Error: " + ex;

            // The report of the failure is tagged Error, even though the original entry was a
            // warning.
            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
            );

            _placeEntry(entry);


        } // catch;
    } 

    /// <summary>
    /// Returns before any formatting when LoggingLevel compares greater than Info.
    /// </summary>
    public void EnqueueInfoMessage(byte[] image, string format, params object[] args) {
        if ( _loggingLevel > LogMessageTag.Info )
            return;

        if (args == null) {
            args = new object[0];
        }

        string infoMessage;

        if (args.Length == 0) {
            infoMessage = format;
        } else {
            infoMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try {
            entry = new LogEntry( 
                infoMessage,
                LogMessageTag.Info,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                null,
                GetCaller(),
                image
            );

            _placeEntry(entry);
        } catch (Exception ex) {
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place INFO MESSAGE to the queue. " +
                "Message: " + infoMessage + ". Error: " + ex;

            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
                );

            _placeEntry(entry);

        } // catch;
    } 

    /// <summary>
    /// Same as the image overload above, but it passes the caller's categories and does not apply
    /// the IsRemovingSameErrors counting.
    /// </summary>
    public void EnqueueErrorMessage(byte[] image, string[] categories, string format, params object[] args)
    {
        if (args == null) {
            args = new object[0];
        }

        string errorMessage;

        if (args.Length == 0) {
            errorMessage = format;
        } else {
            errorMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try
        {
            entry = new LogEntry( 
                errorMessage, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                categories,
                GetCaller(),
                image
                );

            _placeEntry(entry);
        } catch (Exception ex) {
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place ERROR MESSAGE to the queue. " +
                "Message: " + errorMessage + ". Error: " + ex;

            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
                );

            _placeEntry(entry);
        } // catch;
    }

    /// <summary>
    /// Same level check and fallback as the warning overload without categories, with the caller's
    /// categories attached.
    /// </summary>
    public void EnqueueWarningMessage(byte[] image, string[] categories, string format, params object[] args)
    {
        if (_loggingLevel > LogMessageTag.Warning)
            return;

        if (args == null) {
            args = new object[0];
        }

        string warningMessage;

        if (args.Length == 0) {
            warningMessage = format;
        } else {
            warningMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try {
            entry = new LogEntry( 
                warningMessage, 
                LogMessageTag.Warning,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                categories,
                GetCaller(),
                image
                );

            _placeEntry( entry);
        } catch (Exception ex) {
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place WARNING MESSAGE to the queue. " +
                "Message: " + warningMessage + ". Error: " + ex;

            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
            );

            _placeEntry(entry);


        } // catch;
    }

    /// <summary>
    /// Same level check and fallback as the info overload without categories, with the caller's
    /// categories attached.
    /// </summary>
    public void EnqueueInfoMessage(byte[] image, string[] categories, string format, params object[] args)
    {
        if (_loggingLevel > LogMessageTag.Info)
            return;

        if (args == null) {
            args = new object[0];
        }

        string infoMessage;

        if (args.Length == 0) {
            infoMessage = format;
        } else {
            infoMessage = string.Format(format, args);
        } // else

        ILogEntry entry = null;
        
        try {
            entry = new LogEntry( 
                infoMessage,
                LogMessageTag.Info,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                categories,
                GetCaller(),
                image
                );

            _placeEntry( entry);
        } catch (Exception ex) {
            string msg =
                "An unexpected error occurred in the logger while attempting to " +
                "place INFO MESSAGE to the queue. " +
                "Message: " + infoMessage + ". Error: " + ex;

            entry = new LogEntry( 
                msg, 
                LogMessageTag.Error,
                Thread.CurrentThread.ManagedThreadId,
                Thread.CurrentThread.Name,
                _getWindowsIdentity(),
                DateTime.Now,
                GetNanosecondsSinceInstantiation(),
                new string[] {_logCategory},
                (MethodBase) null,
                image
                );

            _placeEntry(entry);

        } // catch;
    }

    /// <summary>
    /// Logs in Error level.
    /// </summary>
    public void DebugEnqueueErrorMessage(string format, params object[] args) {
    }

    /// <summary>
    /// Logs in Warning level.
    /// </summary>
    public void DebugEnqueueWarningMessage(string format, params object[] args) {
    }

    /// <summary>
    /// Logs in Info level.
    /// </summary>
    public void DebugEnqueueInfoMessage(string format, params object[] args) {
    }

    /// <summary>
    /// Read by producers without locking; a change applies to the next warning or info call.
    /// </summary>
    public LogMessageTag LoggingLevel {
        get {
            return _loggingLevel;
        }
        set {
            _loggingLevel = value;
        }
    }

    /// <summary>
    /// Switching this off stops the counting but keeps the existing counts, so switching it on
    /// again resumes from them.
    /// </summary>
    public bool IsRemovingSameErrors {
        get {
            return _isRemovingSameErrors;
        }
        set {
            _isRemovingSameErrors = value;
        }
    }

    /// <summary>
    /// Divides the ticks elapsed since the timer's start value by ticks per nanosecond and
    /// truncates the result to a whole number.
    /// </summary>
    public long GetNanosecondsSinceInstantiation() {
          return (long) ( ( _precisionTimer.Value - _precisionTimer.StartValue ) 
                          / _precisionTimerDivisorForNanoseconds );
    }

    public long TimeStampFrequency{
        get {
            return _precisionTimer.Frequency;
        }
    }

    /// <summary>
    /// Includes the batch currently being saved, since entries leave the queue only after a
    /// successful save.
    /// </summary>
    public int QueueSize {
        get {
            return _innerQueue.Count;
        }
    }

    /// <summary>
    /// The worker starts at once and, with no sink yet, waits; entries logged in the meantime are
    /// kept until Sink is set.
    /// </summary>
    public DefaultLogWriter() {
        _criticalSection = new object();
        _stop = false;
        _innerQueue = new Queue<ILogEntry>();

        _thread = new Thread(_loggerThreadProcedure);
        _thread.Name = "Logger Thread";

        _precisionTimer = new HighResTimer();
        // Example: a Frequency of 3,000,000 ticks per second gives 0.003 ticks per nanosecond, so
        // 6,000 elapsed ticks become 2,000,000 ns.
        _precisionTimerDivisorForNanoseconds = _precisionTimer.Frequency / 1e9;

        _thread.Start();
    }

} // class DefaultLogWriter;
} // namespace;
