/*
 * Maps each request path to a file under the web root and returns a service that writes one
 * complete HTTP response for it. CreateInstance does the path resolution, the reading and the
 * logging, while FileService only formats the status line, headers and body onto whatever stream
 * the server hands it.
 */
using System;
using System.IO;
using System.Text;
using WebSockets;
using WebSockets.Common;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Serves the files under webRoot: 200 with the file's bytes, or 404 when the path names no file there.
    /// </summary>
    public class ServiceFactory : IServiceFactory
    {
        private readonly string _webRoot;

        private readonly IWebSocketLogger _logger;

        public ServiceFactory(string webRoot, IWebSocketLogger logger)
        {
            // Resolved once to a full path so that the prefix check in CreateInstance compares two
            // normalized paths.
            _webRoot = Path.GetFullPath(webRoot);
            _logger = logger;
        }

        public IService CreateInstance(string path)
        {
            // The leading slash is trimmed because Path.Combine returns the second argument alone
            // when it is rooted; "/a%20b.txt" becomes "a b.txt" under the root.
            string file = Path.GetFullPath(Path.Combine(_webRoot, Uri.UnescapeDataString(path).TrimStart('/')));
            // A path that resolves outside the root, such as "/../x", fails the prefix check, so
            // it gets a null body and a 404, as does a missing file.
            byte[] body = file.StartsWith(_webRoot) && File.Exists(file) ? File.ReadAllBytes(file) : null;
            _logger.Information(typeof(ServiceFactory), "GET {0} {1}", path, body != null ? 200 : 404);
            return new FileService(body);
        }

        private class FileService : IService
        {
            private readonly byte[] _body;

            public FileService(byte[] body)
            {
                _body = body;
            }

            public void Respond(Stream stream)
            {
                // A null body means 404 and is sent as zero bytes, so the header reads "HTTP/1.1
                // 404 Not Found", "Content-Length: 0" and "Connection: close".
                byte[] body = _body ?? new byte[0];
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + (_body != null ? "200 OK" : "404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
