/*
 * An exception that carries a numeric status and, optionally, the exception that caused it, and
 * turns them into a string resource id for the message to show. MessageId sends statuses 400, 404
 * and 500 to the request error message. Any other status gives the connection error message when
 * the inner exception is exactly an UnknownHostException, and the server error message otherwise.
 */
using System;
using Java.Net;

namespace Dravevik
{
    [Serializable]
    public class APIException : Exception
    {
        /// <summary>
        /// The status set by the constructor that takes only an inner exception. MessageId handles
        /// it in its default branch.
        /// </summary>
        public const int UnknownStatusCode = 9000;
        /// <summary>
        /// The status used when a reply body cannot be read as JSON. It has no case of its own, so
        /// it ends in the default branch too.
        /// </summary>
        public const int JsonStatusCode = 1000;

        public APIException(int status)
        {
            StatusCode = status;
        }

        public APIException(int status, Exception e)
        {
            StatusCode = status;
            HttpException = e;
        }

        public APIException(Exception e)
        {
            HttpException = e;
            StatusCode = UnknownStatusCode;
        }

        public int StatusCode { get; private set; }
        public Exception HttpException { get; private set; }

        public int MessageId
        {
            get
            {
                // Every branch below assigns id, so this first value is never what gets returned.
                var id = Resource.String.GenericServerErrorMessage;

                switch (StatusCode)
                {
                    case 400:
                        id = Resource.String.GenericRequestErrorMessage;
                        break;
                    case 404:
                        id = Resource.String.GenericRequestErrorMessage;
                        break;
                    case 500:
                        id = Resource.String.GenericRequestErrorMessage;
                        break;
                    case UnknownStatusCode:
                    default:
                        // The type must match exactly, so a subclass of UnknownHostException gets
                        // the server message. A null inner exception does as well.
                        if (HttpException != null && HttpException.GetType() == typeof(UnknownHostException))
                        {
                            id = Resource.String.GenericConnectionErrorMessage;
                        }
                        else
                        {
                            id = Resource.String.GenericServerErrorMessage;
                        }
                        break;
                }

                return id;
            }
        }
    }
}
