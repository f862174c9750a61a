/*
 * Exception for a failed job that adds a FailureReason, which only code in the same assembly can
 * set.
 */
using System;

namespace LightboxCoreImpl
{
    [Serializable]
    public class JobFailedException : Exception
    {
        public enum FailureReason
        {
            Unknown,
            UnsupportedFormat,
            InvalidVersion
        }

        public JobFailedException() : base()
        {
        }

        public JobFailedException(string message) : base(message)
        {
        }

        public JobFailedException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Defaults to Unknown unless internal code sets it after construction.
        /// </summary>
        public FailureReason Reason { get; internal set; }
    }
}
