/*
 * Defines the exception type for SECS errors; it carries a message and adds no state of its own.
 */
namespace Exceptions
{
    using System;

    internal class SecsException : ApplicationException
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SecsException(string message)
            : base(message)
        {
        }
    }
}
