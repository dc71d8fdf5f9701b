/*
 * Wraps a failed HTTP call's status code and raw body in an exception. It tries to read the body
 * as JSON error details, and appends their message, when present, to the exception's Message.
 */
using Newtonsoft.Json;
using System;
using System.Net;

namespace valmetra.Standard.Api.Client
{
    public class ApiException
        : Exception
    {
        public ApiException(string message, Exception innerException, string body, HttpStatusCode statusCode)
            : base(message, innerException)
        {
            this.StatusCode = statusCode;
            this.RawResponse = body;

            // A body that is null or not valid JSON for ApiExceptionInfo leaves that property null
            // instead of making the constructor throw.
            try
            {
                ApiExceptionInfo = JsonConvert.DeserializeObject<ApiExceptionInfo>(body);
            }
            catch
            {
                //nothing to do
            }

            if (ApiExceptionInfo != null && string.IsNullOrEmpty(ApiExceptionInfo.ExceptionMessage) == false)
            {
                message = message + " (" + ApiExceptionInfo.ExceptionMessage + ")";
            }
            _message = message;
        }

        private readonly string _message;
        public override string Message => _message;



        public HttpStatusCode StatusCode { get; private set; }
        public string RawResponse { get; private set; }
        public ApiExceptionInfo ApiExceptionInfo { get; private set; }
    }
}
