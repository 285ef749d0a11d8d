using System;
using System.IO;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;

namespace Logging.SQLite
{
  // View  SQlite library: https://system.data.sqlite.org/index.html/doc/trunk/www/index.wiki
  // How to find the SQlite version: http://www.sqlite.org/faq.html#q24
  public static class SQLiteLoggingFactory
  {
    /// <summary>
    /// Runs once before any member of this class is used, so the handler is registered and the
    /// library is loaded before any sink or source is created.
    /// </summary>
    static SQLiteLoggingFactory()
    {
      System.AppDomain.CurrentDomain.AssemblyResolve += _handleAssemblyResolve;
      // Called directly with a made-up request so the embedded library is extracted and loaded up
      // front, not only when the runtime first fails to find it.
      _handleAssemblyResolve(null, new System.ResolveEventArgs("System.Data.SQLite"));
    }

    
    private static System.Reflection.Assembly _handleAssemblyResolve(object sender, ResolveEventArgs args)
    {
      System.Reflection.Assembly Result = null;

      // Appends the extraction folder to the process Path only once, so repeated resolve events do
      // not keep growing the variable. Where there is no "Path" variable (Linux), nothing is appended.
      string processPath = System.Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Process);
      if (processPath != null && !processPath.Contains(EmbeddedResourceManager.TempDir))
      {
        System.Environment.SetEnvironmentVariable("Path",
                                 System.Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Process) + ";" + EmbeddedResourceManager.TempDir,
                                 EnvironmentVariableTarget.Process);
      }

      // Any other assembly name returns null, which leaves the request to the remaining resolvers.
      if (args.Name.Contains("System.Data.SQLite"))
      {
        // Mono reads the library's dllmap (native e_sqlite3) from the .config file beside it.
        EmbeddedResourceManager.Extract("System.Data.SQLite.dll.config");
        Result = EmbeddedResourceManager.ExtractAssemblyFromResourcesAndLoad("System.Data.SQLite.dll");
      }

      return Result;
    }

    /// <summary>Creates a sqlite log-entry source</summary>
    /// <param name="path">The path of the sqlite data base</param>
    /// <returns>A log-entry source singleton instance</returns>
    public static SQLiteLogEntrySource CreateSource(string path)
    {
      return new SQLiteLogEntrySource(path);
    }

    /// <summary>Creates a sqlite log-entry sink</summary>
    /// <param name="path">The path of the sqlite data base</param>
    /// <returns>The newly created log-entry sink</returns>
    public static SQLiteLogEntrySink CreateSink(string path)
    {
      return new SQLiteLogEntrySink(path);
    }

    /// <summary>Creates a sqlite log-entry sink</summary>
    /// <returns>The newly created log-entry sink</returns>
    public static SQLiteLogEntrySink CreateSink()
    {
      return CreateSink(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.db3"));
    }
  }
}
