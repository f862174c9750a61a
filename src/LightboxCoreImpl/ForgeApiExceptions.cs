/*
 * Defines two exception types for API calls: one that carries an integer status code alongside the
 * usual message and inner exception, and one for deserialization failures that only forwards the
 * base constructors.
 */
using System;

namespace LightboxCoreImpl
{
    /// <summary>
    /// API Request Exception
    /// Containing the API status code
    /// </summary>
    public class ApiRequestException : Exception
    {
        /// <summary>
        /// Read-only after construction; it is 0 whenever a constructor is called without a status
        /// code.
        /// </summary>
        public int StatusCode { get; }

        public ApiRequestException(int statusCode = 0) : base()
        {
            StatusCode = statusCode;
        }

        public ApiRequestException(string message, int statusCode = 0) : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The status code comes last and is optional, so callers can wrap an inner exception
        /// without supplying one.
        /// </summary>
        public ApiRequestException(string message, Exception inner, int statusCode = 0) : base(message, inner)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// API Deserialization Exception
    /// </summary>
    public class DeserializationException : Exception
    {
        public DeserializationException() : base()
        {
        }

        public DeserializationException(string message) : base(message)
        {
        }

        public DeserializationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
