/*
 * Exception built from an HTTP response; its message shows the numeric status code and reason
 * phrase, and it exposes the response and its originating request.
 */
using System;
using System.Net.Http;

namespace DalraBex.Mobile.Common
{
    public class RestException 
        : Exception
    {
        public RestException(HttpResponseMessage response)
            : base($"The server answered {(int?)response?.StatusCode} {response?.ReasonPhrase}")
            => Response = response;

        #region Instance Properties

        public HttpRequestMessage Request => Response?.RequestMessage;

        public HttpResponseMessage Response { get; }

        #endregion
    }
}
