/*
 * Test helpers shared by the other files. TestServer serves HTTP on the loopback address from a
 * caller-supplied handler, handling one request at a time on a background task until it is
 * disposed. TempDir gives each test a new folder that is deleted afterwards, along with a shortcut
 * for building, and optionally writing, paths inside it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BridaTec.Launcher.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 that answers each request with the handler's
    /// status and body; null from the handler is a 404.</summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, Tuple<int, byte[]>> _handler;

        public Uri BaseUri { get; }

        public TestServer(Func<HttpListenerRequest, Tuple<int, byte[]>> handler)
        {
            _handler = handler;
            // Binding to port 0 lets the OS choose a free port. The probe is stopped right away so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add(BaseUri.ToString());
            _listener.Start();
            // Serving runs in the background without being awaited, so the constructor returns
            // with the listener already started.
            Task.Run(Serve);
        }

        public static Tuple<int, byte[]> Text(string body, int status = 200)
        {
            return Tuple.Create(status, Encoding.UTF8.GetBytes(body));
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Requests are handled one at a time, since the next context is awaited only after
                // this response closes.
                Tuple<int, byte[]> answer = _handler(context.Request) ?? Text("", 404);
                context.Response.StatusCode = answer.Item1;
                // Content length is set before the body is written, and an empty body sends a zero
                // length.
                context.Response.ContentLength64 = answer.Item2.Length;
                context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>A fresh folder under the temp path, deleted on dispose.</summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Each instance gets a unique name, "bt-" plus a GUID without dashes, under the system
        /// temp path.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bt-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string File(string relative, string content = null)
        {
            string full = System.IO.Path.Combine(Path, relative);
            // With content, parent folders are created and the file is overwritten. Without
            // content, only the full path is returned and nothing is written.
            if (content != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                System.IO.File.WriteAllText(full, content);
            }
            return full;
        }

        public void Dispose()
        {
            // Deletion errors are swallowed, so a file a child process still has open does not
            // fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
