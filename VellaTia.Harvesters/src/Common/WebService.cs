using System;
using System.Net;
using System.Text;

namespace VellaTia.Common
{
    /// <summary>
    /// A web service at one address: GetResponse sends the query to it and returns the body.
    /// </summary>
    public abstract class WebService
    {
        protected WebService(Uri serviceUri)
        {
            ServiceUri = serviceUri;
        }

        public Uri ServiceUri { get; private set; }

        protected string GetResponse(string query)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString(new UriBuilder(ServiceUri) { Query = query }.Uri);
            }
        }
    }
}
