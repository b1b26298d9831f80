// Stand-in of ServiceStack.Client's WebServiceException (ServiceStack is not served here):
// a non-2xx answer of the service, with the ResponseStatus from its JSON body when it has one.
using System;

namespace ServiceStack
{
    public class WebServiceException : Exception
    {
        public WebServiceException() { }
        public WebServiceException(string message) : base(message) { }
        public WebServiceException(string message, Exception innerException) : base(message, innerException) { }

        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string ErrorCode { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
        public string ResponseBody { get; set; }
    }
}
