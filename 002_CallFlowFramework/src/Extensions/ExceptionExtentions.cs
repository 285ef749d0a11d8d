/*
 * Classifies an exception as terminal: true for stack overflow, out of memory or thread abort, and
 * false for every other type.
 */
using System;
using System.Threading;

namespace CallFlowFramework.Extensions
{
    static class ExceptionExtentions
    {
        public static bool IsTerminal(this Exception @this)
        {
            return (@this is StackOverflowException ||
                    @this is OutOfMemoryException ||
                    @this is ThreadAbortException);
        }
    }
}
