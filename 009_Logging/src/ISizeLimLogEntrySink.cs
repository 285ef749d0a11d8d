/*
 * Disposable log entry sink whose maximum entry count can be read and set.
 */
using System;


namespace Logging
{
    public interface ISizeLimLogEntrySink: ILogEntrySink, IDisposable
    {
        int MaxEntryCount
        {
            get; set;
        }
    }
}
