/*
 * Exception for failed eView API calls, carrying the HTTP status and the server's error code; a
 * null code is stored as an empty string.
 */
using System;
using System.Net;

namespace pl.elmetix.eViewCore
{
    public sealed class EViewApiException : Exception
    {
        public EViewApiException(HttpStatusCode statusCode, string message, string code = "") : base(message)
        {
            StatusCode = statusCode;
            Code = code ?? "";
        }

        public HttpStatusCode StatusCode { get; }
        public string Code { get; }
    }
}
