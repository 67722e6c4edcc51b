/*
 * A WebClient that gives each request base.GetWebRequest creates a timeout in milliseconds, 60000
 * unless the constructor is given one.
 */
using System.Net;

namespace SelreRex
{
    public class WebDownload : WebClient
    {
        //Time in milliseconds
        public int Timeout { get; set; }

        public WebDownload() : this(60000) { }

        public WebDownload(int timeout)
        {
            this.Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var req = base.GetWebRequest(address);
            // A null request passes through unchanged.
            if (req != null)
            {
                req.Timeout = this.Timeout;
            }
            return req;
        }
    }
}
