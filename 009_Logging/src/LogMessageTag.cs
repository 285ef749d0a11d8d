/*
 * Bit-flag message tags; Error is 3, the same bits as Info combined with Warning.
 */
namespace Logging
{
    public enum LogMessageTag
    {
        None = 0,
        Info = 1 << 0,
        Warning = 1 << 1,
        Error = 3
    }
}
