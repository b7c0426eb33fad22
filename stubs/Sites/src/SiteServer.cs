// Stand-in for the coupon web sites and the update server, which can't be reached here: an HTTP
// proxy on 127.0.0.1 that answers every request from the file www/HOST/PATH beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Sites
{
    public class SiteServer : IDisposable
    {
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>
        {
            { ".jpg", "image/jpeg" }, { ".png", "image/png" }, { ".zip", "application/zip" }, { ".ver", "text/plain; charset=utf-8" }
        };

        readonly TcpListener m_Listener;
        readonly string m_Root;

        public SiteServer(string root, int port)
        {
            m_Root = root;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        static void Main(string[] args)
        {
            new SiteServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"), int.Parse(args[0]));
            Console.WriteLine("Sites: proxy on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = m_Listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(state => Answer(client));
                }
            }
            catch (SocketException)
            {
                // Stopped by Dispose.
            }
        }

        /// <summary>Reads "GET http://HOST/PATH HTTP/1.1" and its headers, and sends the file or 404.</summary>
        void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var url = new Uri(reader.ReadLine().Split(' ')[1]);
                // The headers are read only to reach the blank line that ends the request head.
                // The method and every header are ignored, so a HEAD or POST gets the same reply
                // as a GET, unlike a real HTTP server.
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                var path = Uri.UnescapeDataString(url.AbsolutePath);
                var file = Path.Combine(m_Root, url.Host, path.TrimStart('/') + (path.EndsWith("/") ? "index.html" : ""));
                string contentType;
                if (!ContentTypes.TryGetValue(Path.GetExtension(file), out contentType))
                {
                    contentType = "text/html; charset=utf-8";
                }
                var found = File.Exists(file);
                var body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not Found");
                var head = string.Format("HTTP/1.1 {0}\r\nContent-Type: {1}\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                    found ? "200 OK" : "404 Not Found", found ? contentType : "text/plain", body.Length);
                stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }
    }
}
