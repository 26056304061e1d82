/*
 * Serves laid content over HTTP on a free loopback port for the player to talk to. Lay and Files
 * set answers by path, Answer serves them and logs every request, and Received checks the log.
 * Each accepted request starts the wait for the next, and Dispose stops the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Priridex.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers each path with the content laid under it (404
    /// where there is none) and records each request as "METHOD PATH BODY".
    /// </summary>
    sealed class TestCms : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by absolute path such as "/files/page.html", and matched exactly, so query strings
        /// do not take part.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Requests are added on listener threads under a lock on this list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public TestCms()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port; it is released at once, so the caller can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Lay(string path, string text)
        {
            Files[path] = Encoding.UTF8.GetBytes(text);
        }

        public bool Received(string start)
        {
            lock (Requests) return Requests.Exists(r => r.StartsWith(start));
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // The next accept is started before this request is handled, so requests that
                // overlap are still answered.
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                // After Close, EndGetContext throws, and the callback simply ends.
                return;
            }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(context.Request.HttpMethod + " " + path + " " + body);
            byte[] data;
            // A path with nothing laid gets a 404 with an empty body.
            context.Response.StatusCode = Files.TryGetValue(path, out data) ? 200 : 404;
            data = data ?? new byte[0];
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
