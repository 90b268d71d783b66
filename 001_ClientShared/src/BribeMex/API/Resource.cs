/*
 * Base for any API object with an id; Save sends the object back to the server with a PATCH
 * through its client.
 */
using System;
using System.Net;
using System.Linq;

namespace BribeMex.API
{
    public class Resource : Base
    {
        public long id;

        public void Save()
        {
            var name = this.GetType().ToString().Split('.').Last();
            string url = "";

            // The switch uses the runtime type's short name, so only Document can be saved. Any
            // other type throws a BadRequest API exception before any request is made.
            switch (name)
            {
                case "Document":
                    url = "documents/" + this.id.ToString();
                    break;
                default:
                    var error = new Error();
                    error.message = "Save not implemented: " + name;
                    throw new BribeMex.API.Exception(HttpStatusCode.BadRequest, error);
            }

            // Client is null until SetClient runs, so Save needs that call first.
            this.Client.Request<Resource>("PATCH", url, this);
        }

    }
}
