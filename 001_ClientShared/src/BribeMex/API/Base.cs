/*
 * Defines the shared pieces of the API model: an exception that carries an HTTP status and an
 * error object, a base class holding a client and a status code, a paged list wrapper, and a list
 * request that renders its fields as a query string. List<T>.SetClient hands its client down to
 * each item derived from Resource, so objects decoded from a list can make their own calls
 * afterwards.
 */
using System;
using System.Net;
using System.Linq;

namespace BribeMex.API
{
    /// <summary>
    /// Thrown with the HTTP status and the server's error object; ToString passes the error through
    /// Json.Encode so its type, message and param appear together.
    /// </summary>
    public class Exception : System.Exception
    {
        public HttpStatusCode Code;
        public Error Error;

        public Exception(HttpStatusCode code, Error error)
        {
            this.Code = code;
            this.Error = error;
        }

        public override string ToString()
        {
            return "Code: " + this.Code.ToString() + " Error: " + Json.Encode(this.Error);
        }
    }

    public class Error
    {
        public string type;
        public string message;
        public object param;
    }

    public class Base
    {
        /// <summary>
        /// Set through SetClient; Resource.Save and the Document helpers call through it, so it
        /// must be set before any of them run.
        /// </summary>
        protected Client Client;
        protected HttpStatusCode StatusCode;

        public void SetStatusCode(HttpStatusCode code)
        {
            this.StatusCode = code;
        }

        public HttpStatusCode GetStatusCode()
        {
            return this.StatusCode;
        }

        public virtual void SetClient(Client client)
        {
            this.Client = client;
        }

        /// <summary>
        /// Returns default(T), which is null for reference types and zero for numeric types.
        /// </summary>
        public static T Get<T>()
        {
            return default(T);
        }
    }

    public class List<T> : Base
    {
        public string cursor;
        public System.Collections.Generic.List<T> result;

        public override void SetClient(Client client)
        {
            this.Client = client;

            if (result != null)
            {
                foreach (var item in result)
                {
                    // IsSubclassOf is false for Resource itself, so an item whose runtime type is
                    // exactly Resource is skipped, as is any item that does not derive from
                    // Resource.
                    if (item.GetType().IsSubclassOf(typeof(Resource))) (item as Resource).SetClient(client);
                }
            }
        }
    }

    public class ListRequest : Base
    {
        public int limit;
        public string cursor;
        public string filter;
        public string query;

        /// <summary>
        /// Parameters come out in the order q, filter, cursor, limit, and only set ones appear. For
        /// example, query "a b" with limit 20 gives "q=a%20b&amp;limit=20". When nothing is set the
        /// result is an empty string, and a limit of zero or less is left out.
        /// </summary>
        public string ToQuery()
        {
            var query = new System.Collections.Generic.List<string>();
            if (!String.IsNullOrEmpty(this.query)) query.Add("q=" + Escape(this.query));
            if (!String.IsNullOrEmpty(this.filter)) query.Add("filter=" + Escape(this.filter));
            if (!String.IsNullOrEmpty(this.cursor)) query.Add("cursor=" + Escape(this.cursor));
            if (this.limit > 0) query.Add("limit=" + this.limit.ToString());

            return String.Join("&", query);
        }

        static string Escape(string value)
        {
            // Example: a space becomes %20, while "type:5|name" comes back unchanged because %3A
            // and %7C are turned back into their characters.
            return Uri.EscapeDataString(value).Replace("%3A", ":").Replace("%7C", "|"); // the filter's separators stay as they are
        }
    }
}
