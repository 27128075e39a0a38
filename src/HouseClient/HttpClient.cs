/*
 * The project's browsing client: a WebClient whose requests share one cookie container, ask for
 * gzip or deflate while IsGip is set, carry UserAgent, and whose last response stays in Response.
 */
using System;
using System.Net;
using System.Text;

namespace HouseClient
{
    public class HttpClient : WebClient
    {
        private CookieContainer _cookies;

        /// <summary>
        /// While true a request asks for gzip/deflate and the answer is decompressed.
        /// </summary>
        public bool IsGip = true;

        /// <summary>
        /// Sent as the request's User-Agent when not null.
        /// </summary>
        public string UserAgent;

        /// <summary>
        /// The last response received.
        /// </summary>
        public WebResponse Response;

        /// <summary>
        /// Null cookies means a new container.
        /// </summary>
        public HttpClient(CookieContainer cookies, Encoding encoding)
        {
            _cookies = cookies ?? new CookieContainer();
            Encoding = encoding;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.CookieContainer = _cookies;
                if (IsGip)
                {
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                if (UserAgent != null)
                {
                    httpRequest.UserAgent = UserAgent;
                }
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            Response = base.GetWebResponse(request);
            return Response;
        }

        /// <summary>
        /// A new client sharing the cookie container, with empty headers.
        /// </summary>
        public HttpClient Clone()
        {
            HttpClient client = new HttpClient(_cookies, Encoding);
            client.IsGip = IsGip;
            client.UserAgent = UserAgent;
            return client;
        }
    }
}
