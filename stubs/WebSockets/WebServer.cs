// Stand-in for the WebSockets library's server: listens on this machine's loopback address, secures
// each connection with the certificate and hands the request's path to the service factory.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WebSockets.Common;

namespace WebSockets
{
    public class WebServer : IDisposable
    {
        private readonly IServiceFactory _serviceFactory;

        private readonly IWebSocketLogger _logger;

        private TcpListener _listener;

        public WebServer(IServiceFactory serviceFactory, IWebSocketLogger logger)
        {
            _serviceFactory = serviceFactory;
            _logger = logger;
        }

        public void Listen(int port, X509Certificate2 certificate)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client, certificate)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Dispose stopped the listener.
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                using (SslStream stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    // Request line "GET /path HTTP/1.1", then headers up to an empty line.
                    string[] requestLine = ReadLine(stream).Split(' ');
                    while (ReadLine(stream).Length > 0)
                    {
                    }
                    _serviceFactory.CreateInstance(requestLine.Length > 1 ? requestLine[1] : "/").Respond(stream);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(typeof(WebServer), ex);
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    throw new EndOfStreamException("Connection closed before the request ended");
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}
