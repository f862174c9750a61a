/*
 * Exception type that is serializable and carries only a message and an optional inner exception.
 */
using System;

namespace LightboxCoreImpl
{
    [Serializable]
    public class InternalServerException : Exception
    {
        public InternalServerException() : base()
        {
        }

        public InternalServerException(string message) : base(message)
        {
        }

        public InternalServerException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
