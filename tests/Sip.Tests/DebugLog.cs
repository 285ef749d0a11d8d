// TEMPORARY (sipflake investigation): stack log and kamailio output to files when SIPFLAKE_LOG is set.
using System;
using System.IO;
static class DebugLog
{
    public static readonly string Dir = Environment.GetEnvironmentVariable("SIPFLAKE_LOG");
    static bool _on;
    public static void Init()
    {
        if (_on || string.IsNullOrEmpty(Dir)) return;
        _on = true;
        Directory.CreateDirectory(Dir);
        var w = new StreamWriter(Path.Combine(Dir, "stack.log"), true) { AutoFlush = true };
        Console.SetOut(TextWriter.Synchronized(w));
        Logging.LogServices.WriteToConsole = true;
    }
    public static void Note(string s)
    {
        if (_on) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " NOTE " + s);
    }
}
