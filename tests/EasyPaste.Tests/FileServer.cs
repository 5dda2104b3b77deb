/*
 * Finds a free port by briefly starting a TcpListener on loopback port 0, where the OS picks the
 * port, and builds the prefix URL from it. An HttpListener then takes that URL, and a loop on a
 * thread-pool task answers one request at a time. With a credential, every request is first
 * compared against a precomputed Basic header. Otherwise the URL path is mapped under root: an
 * existing file is returned and anything else gets 404. Dispose closes the listener, and the loop
 * then ends when the waiting GetContextAsync fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EasyPaste.Tests
{
    /// <summary>
    /// Serves the files of a folder over http on 127.0.0.1, .txt files with the given content type;
    /// with a credential, only to requests that give it by Basic authentication.
    /// </summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly string textContentType;
        /// <summary>
        /// Null when no credential was given, which turns the check off. Otherwise it is the whole
        /// header value, "Basic " plus Base64 of "user:password", compared by exact string
        /// equality.
        /// </summary>
        private readonly string authorization;
        public string Url { get; }

        public FileServer(string root, string textContentType = "text/plain", NetworkCredential credential = null)
        {
            this.root = root;
            this.textContentType = textContentType;
            if (credential != null) authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            // The probe is stopped before the HttpListener is started so that the HttpListener can
            // bind the same port.
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Started without awaiting so the constructor returns at once while requests are
            // served in the background.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose has closed the listener, the pending wait throws, and returning
                // here is how the loop stops.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The leading slash is trimmed so Path.Combine does not treat the part as rooted
                // and drop root. For example, "/a%20b.txt" becomes root joined with "a b.txt".
                string path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                // The credential is checked before the file lookup, so a request without the right
                // header gets 401 even for a missing file.
                if (authorization != null && context.Request.Headers["Authorization"] != authorization)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"database\"");
                }
                else if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    // EndsWith is case-sensitive here, so "x.TXT" is sent as
                    // application/octet-stream.
                    context.Response.ContentType = path.EndsWith(".txt") ? textContentType : "application/octet-stream";
                    context.Response.ContentLength64 = body.Length;
                    // A HEAD request gets the length header but no body.
                    if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Every branch reaches this Close, which ends the response, including the 401 and
                // 404 answers.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
