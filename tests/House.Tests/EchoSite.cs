/*
 * Runs a small HTTP server on a background thread for the page fetch tests; the tests read back
 * the request details it echoes in the response body. Each request gets one answer, built from its
 * path, and the loop ends when Dispose closes the listener. MissingRequests is the only state the
 * tests read, and it is changed from the server thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace House.Tests
{
    /// <summary>
    /// A site for the page fetch test that answers with what it received: the path, Referer,
    /// User-Agent, X-Test, Cookie and Accept-Encoding, gzipped when asked. /login sets a cookie,
    /// /moved redirects to /echo, and /missing answers 404 and counts its requests.
    /// </summary>
    public sealed class EchoSite : IDisposable
    {
        public const string Site = "http://127.0.0.1:18766/";
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Updated with Interlocked on the server thread while the test thread reads it.
        /// </summary>
        public int MissingRequests;

        public EchoSite()
        {
            _listener.Prefixes.Add(Site);
            _listener.Start();
            // A background thread does not keep the test process alive if Dispose is never called.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once Dispose closes the
                    // listener, which is how this loop ends.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string path = request.Url.AbsolutePath;
                if (path == "/missing")
                {
                    Interlocked.Increment(ref MissingRequests);
                    response.StatusCode = 404;
                }
                else if (path == "/moved")
                {
                    // Redirect sets a redirect status with a Location header pointing at /echo.
                    response.Redirect(Site + "echo");
                }
                else
                {
                    if (path == "/login")
                    {
                        response.AddHeader("Set-Cookie", "sid=42; path=/");
                    }
                    string encoding = request.Headers["Accept-Encoding"];
                    // Missing headers are null and string.Join writes them as empty fields, so a
                    // bare request gives "/echo||agent|||" and each field keeps its position.
                    byte[] body = Encoding.UTF8.GetBytes(string.Join("|", path, request.Headers["Referer"], request.UserAgent,
                        request.Headers["X-Test"], request.Headers["Cookie"], encoding));
                    if (encoding != null && encoding.Contains("gzip"))
                    {
                        MemoryStream zipped = new MemoryStream();
                        // The gzip stream has to be disposed before ToArray, or its final block
                        // and trailer are not yet in the buffer.
                        using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
                        {
                            gzip.Write(body, 0, body.Length);
                        }
                        body = zipped.ToArray();
                        response.AddHeader("Content-Encoding", "gzip");
                    }
                    response.OutputStream.Write(body, 0, body.Length);
                }
                // Closing the response sends it, so a 404 with no body still reaches the client.
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
