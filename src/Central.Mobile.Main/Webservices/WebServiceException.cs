using System;

namespace Central.Mobile.Main.Webservices
{
    // An error the server reported (HTTP 500 {"Message": "..."}), as opposed to a WebException: the server could not be reached.
    public class WebServiceException : Exception
    {
        public WebServiceException(string message) : base(message)
        {
        }
    }
}
