/*
 * Log queue whose entries go to a sink that can be swapped at runtime, with a Stop operation.
 */
namespace Logging
{
    public interface ILogWriter: ILogQueue
    {
        ILogEntrySink Sink
        {
            get;
            set;
        }
        void Stop(bool join);
    }
}
