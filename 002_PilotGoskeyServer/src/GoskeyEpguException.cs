/*
 * Error raised by GoskeyEpguClient when ESIA or EPGU answers with a failure or with unusable
 * content. For HTTP failures it also carries the response status code.
 */
using System;
using System.Net;

namespace PilotGoskeyServer
{
    public sealed class GoskeyEpguException : Exception
    {
        /// <summary>
        /// Null unless the exception was built from an HTTP response.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }

        public GoskeyEpguException(string message)
            : base(message)
        {
        }

        public GoskeyEpguException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public GoskeyEpguException(string message, HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
