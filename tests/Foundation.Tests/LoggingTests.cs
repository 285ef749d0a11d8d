/*
 * Exercises the logging library end to end: the process-wide LogServices writer with its SQLite
 * and text sinks, sinks and sources made by SQLiteLoggingFactory and read back through search
 * expression trees, and the stop path of DefaultLogWriter. Each test makes its own temporary
 * directory with NewDir and deletes it at its end. Tests that use LogServices point it at a file
 * first and call Shutdown in a finally block, so the queued entries reach the sink before the file
 * is read. Conditions are trees: AnyExpression or AnyLogEntryExpression hold operands, and
 * ExistCategoryExpression wraps category predicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Logging;
using Logging.SearchConditionExpression;
using Logging.SQLite;
using Xunit;

public class LoggingTests
{
    /// <summary>
    /// Returns a new directory under the temp path, named with a GUID in "N" format (32 hex digits,
    /// no hyphens), so one run never finds another run's files.
    /// </summary>
    static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "foundation-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void LogServicesWritesSQLiteAndSourceReadsBackFilteredNewestFirst()
    {
        string dir = NewDir();
        string db = Path.Combine(dir, "calls.db3");
        // One second before any entry is logged, so the Date >= start condition further down
        // should hold for every entry of this run.
        DateTime start = DateTime.Now.AddSeconds(-1);
        LogServices.FileName = db;
        try
        {
            // Fifteen entries in all: on each pass, a warning in categories Net and NET, an info
            // in Net and a warning in Media, with the pass number filling {0}.
            for (int i = 0; i < 5; i++)
            {
                LogServices.Log.EnqueueWarningMessage(new[] { "Net", "NET" }, "net warning {0}", i);
                LogServices.Log.EnqueueInfoMessage(new[] { "Net" }, "net info {0}", i);
                LogServices.Log.EnqueueWarningMessage(new[] { "Media" }, "media warning {0}", i);
            }
        }
        finally
        {
            // Stops the writer thread after the queued entries are written.
            LogServices.Shutdown();
        }

        // The SQLite sink was used, not the text fallback.
        Assert.Empty(Directory.GetFiles(dir, "*.txt"));
        using (var source = SQLiteLoggingFactory.CreateSource(db))
        {
            var netWarnings = new AnyExpression();
            var category = new ExistCategoryExpression();
            category.Operands.AddLast(new CategoryPredicateExpression(CategoryPredicateExpression.ECategoryField.Category, ERelationalOperator.Equal, "NET"));
            netWarnings.Operands.AddLast(category);
            netWarnings.Operands.AddLast(new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Tag, ERelationalOperator.Equal, LogMessageTag.Warning));

            // A count of five means both operands must hold: one NET warning per pass, while the
            // media warnings and net infos are left out.
            Assert.Equal(5, source.SelectCount(netWarnings));
            // Rows come newest first, so row 0 is "net warning 4" and a page starting at row 1
            // holds 3, 2 and 1.
            var page = source.SelectRowRange(netWarnings, 1, 3);
            Assert.Equal(new[] { "net warning 3", "net warning 2", "net warning 1" }, page.Select(e => e.Message).ToArray());
            Assert.All(page, e => Assert.Equal(LogMessageTag.Warning, e.Tag));

            // Braces in a text constant beside a category condition make valid SQL.
            var braces = new AnyExpression();
            // The same category node is reused in a second tree; no entry has this message, so 0
            // is expected and the point is that the query runs.
            braces.Operands.AddLast(category);
            braces.Operands.AddLast(new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Message, ERelationalOperator.Equal, "net {warning} 1"));
            Assert.Equal(0, source.SelectCount(braces));

            // Date and Timestamp constants make valid SQL.
            var recent = new AnyLogEntryExpression();
            recent.Operands.AddLast(new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Date, ERelationalOperator.GreaterOrEqual, start));
            // Timestamps are ticks, so every entry's value is above 0L.
            recent.Operands.AddLast(new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Timestamp, ERelationalOperator.GreaterOrEqual, 0L));
            // SelectCount(null) counts every entry, so equal counts mean both predicates held for
            // all of them.
            Assert.Equal(source.SelectCount(null), source.SelectCount(recent));
            // A date one day ahead matches nothing.
            Assert.Equal(0, source.SelectCount(new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Date, ERelationalOperator.Greater, DateTime.Now.AddDays(1))));

            // Clearing removes the sessions with their entries.
            source.ClearSource();
            Assert.Equal(0, source.SelectCount(null));
        }
        // Reached only when every assertion passed; a failing run leaves the directory behind.
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Builds an Info entry whose date is also its timestamp (as ticks), with one category and this
    /// method's own MethodInfo. It is private and static, hence NonPublic | Static.
    /// </summary>
    static LogEntry Entry(string message, DateTime date, string category)
    {
        return new LogEntry(message, LogMessageTag.Info, 1, "main", "user", date, date.Ticks, new[] { category }, typeof(LoggingTests).GetMethod("Entry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static), null);
    }

    [Fact]
    public void EntriesAfterARollBelongToTheNewFilesSessionAndCategoriesAndDatesSelectThem()
    {
        string dir = NewDir();
        string db = Path.Combine(dir, "roll.db3");
        // A fixed hour of a fixed day. The first batch is dated a day earlier; the second batch is
        // dated 10:00, 11:00 and 12:00.
        DateTime day = new DateTime(2026, 3, 1, 10, 0, 0);
        using (var sink = SQLiteLoggingFactory.CreateSink(db))
        {
            // With room for 20 entries, the first batch fills the file exactly. The second batch
            // starts a new file, and the 20 earlier entries are found in roll.old0.db3.
            sink.MaxEntryCount = 20;
            sink.SaveLogEntries(Enumerable.Range(0, 20).Select(i => Entry("before " + i, day.AddDays(-1), "NET")).ToList());
            sink.SaveLogEntries(Enumerable.Range(0, 3).Select(i => Entry("after " + i, day.AddHours(i), "ROLL")).ToList());
            // Closed here and disposed again by the using block.
            sink.Close();
        }
        using (var old = SQLiteLoggingFactory.CreateSource(Path.Combine(dir, "roll.old0.db3")))
            Assert.Equal(20, old.SelectCount(null));
        using (var source = SQLiteLoggingFactory.CreateSource(db))
        {
            var roll = new ExistCategoryExpression();
            roll.Operands.AddLast(new CategoryPredicateExpression(CategoryPredicateExpression.ECategoryField.Category, ERelationalOperator.Equal, "ROLL"));
            // A row count of -1 takes every matching row.
            var entries = source.SelectRowRange(roll, 0, -1);
            Assert.Equal(3, entries.Count);
            // Single() also checks that the new file holds exactly one session.
            ILogSession session = source.GetLogSessions().Single();
            Assert.All(entries, e => Assert.Equal(session.Id, e.SessionId));

            // Date conditions go in as parameters and compare with the stored dates.
            var fromEleven = new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Date, ERelationalOperator.GreaterOrEqual, day.AddHours(1));
            // AddHours(1) is 11:00, so 11:00 and 12:00 match and come newest first.
            Assert.Equal(new[] { "after 2", "after 1" }, source.SelectRowRange(fromEleven, 0, -1).Select(e => e.Message).ToArray());
            var beforeEleven = new LogEntryPredicateExpression(LogEntryPredicateExpression.ELogEntryField.Date, ERelationalOperator.Less, day.AddHours(1));
            // Only "after 0" at 10:00 is earlier; the count of 1 also shows the day-old entries
            // are not in this file.
            Assert.Equal(1, source.SelectCount(beforeEleven));

            // Deleting the only session removes all of its entries.
            source.DeleteLogSession(session);
            Assert.Equal(0, source.SelectCount(null));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TextSinkWritesEntriesAndKeepsLogsOfOneSecondApart()
    {
        string dir = NewDir();
        string log = Path.Combine(dir, "calls");
        // A base name: files appear as calls-<stamp>.txt.
        LogServices.TextLogFileName = log;
        try
        {
            LogServices.Log.EnqueueErrorMessage("text sink error {0}", 42);
        }
        finally
        {
            LogServices.Shutdown();
        }
        // Single() checks that the first log made exactly one file.
        string first = Directory.GetFiles(dir, "calls-*.txt").Single();
        Assert.Contains("text sink error 42", File.ReadAllText(first));

        // A second log started a second later gets its own file.
        string stamp = DateTime.Now.ToString("yyyy-MMM-dd_HH.mm.ss");
        while (DateTime.Now.ToString("yyyy-MMM-dd_HH.mm.ss") == stamp)
            System.Threading.Thread.Sleep(20);
        // Opening and closing the sink is enough to create its file.
        using (var sink = new TxtLogEntrySink(log))
            sink.Close();
        Assert.Equal(2, Directory.GetFiles(dir, "calls-*.txt").Length);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Every save throws, so the writer can never empty its queue.
    /// </summary>
    class FailingSink : ILogEntrySink
    {
        public void SaveLogEntries(IEnumerable<ILogEntry> entries) { throw new IOException("disk full"); }
        public void Close() { }
        public void Dispose() { }
    }

    [Fact]
    public void StopReturnsWhileTheSinkKeepsFailing()
    {
        var writer = new DefaultLogWriter { Sink = new FailingSink() };
        writer.EnqueueInfoMessage("never saved");
        // Stop(true) runs on a pool thread so that the test can limit its wait to ten seconds
        // instead of hanging.
        var stop = Task.Run(() => writer.Stop(true));
        try
        {
            Assert.True(stop.Wait(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Without a sink the thread leaves, so a failed run does not keep the test host alive.
            writer.Sink = null;
            stop.Wait();
        }
    }
}
