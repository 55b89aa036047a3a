/*
 * Exception for failed API calls that carries a details string and an HTTP status code beside the
 * message; GetObjectData writes both under the keys ApiDetails and HttpStatusCode, then lets the
 * base Exception add its own data.
 */
namespace CydeRel.Services
{
    using System;
    using System.Net;
    using System.Runtime.Serialization;

    public class ApiException : Exception
    {
        public string ApiDetails { get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }

        public ApiException(string message, string details, HttpStatusCode httpStatusCode)
            : base(message)
        {
            this.ApiDetails = details;
            this.HttpStatusCode = httpStatusCode;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue("ApiDetails", this.ApiDetails, typeof(string));
            info.AddValue("HttpStatusCode", this.HttpStatusCode, typeof(HttpStatusCode));
            base.GetObjectData(info, context);
        }
    }
}
