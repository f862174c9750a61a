/*
 * Serializable exception for a job that is still running, with only the standard message and inner
 * constructors.
 */
using System;

namespace LightboxCoreImpl
{
    [Serializable]
    public class JobInProgressException : Exception
    {
        public JobInProgressException() : base()
        {
        }

        public JobInProgressException(string message) : base(message)
        {
        }

        public JobInProgressException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
