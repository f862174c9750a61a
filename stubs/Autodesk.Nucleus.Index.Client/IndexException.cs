// Stand-in for the error of Autodesk's index client package: an error answer of the index service.
using System;
using System.Collections.Generic;

namespace Autodesk.Nucleus.Index.Client.V2
{
    public class IndexException : Exception
    {
        public IndexException(string message, int statusCode, IReadOnlyDictionary<string, IEnumerable<string>> headers) : base(message)
        {
            StatusCode = statusCode;
            Headers = headers;
        }

        public int StatusCode { get; }

        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }
    }
}
