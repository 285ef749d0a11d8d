/*
 * Imports the winmm timeBeginPeriod call, which requests a finer Windows timer resolution in
 * milliseconds.
 */
using System.Runtime.InteropServices;
namespace RtpStack.Utils
{
    public static class MediaUtils
    {
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint MM_BeginPeriod(uint uMilliseconds);
    }
}
