/*
 * Runs a web server configuration in-process on a free loopback port and talks to it in raw
 * HTTP/1.1. TestServer wraps the caller's fragments in a one-listener config, calls Configure and
 * then Start, and calls Stop on dispose. HttpConnection writes a request, then parses the status
 * line, the headers and a body framed by chunked encoding or Content-Length into a Response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;
using ZalnoNo.WebServer.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoNo.Tests
{
    /// <summary>
    /// A Configuration started, as the program starts it, from a config text with one listener on
    /// a free loopback port.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        public readonly int Port;
        public readonly Configuration Configuration = new Configuration();

        public TestServer(string maps, string listenerAttributes = "", string more = "")
        {
            Port = FreePort();
            // Lets the maps fragment refer to the listener's port, which is only known once it has
            // been chosen here.
            maps = maps.Replace("{port}", Port.ToString());
            XmlDocument doc = new XmlDocument();
            // listenerAttributes go inside the listener's start tag and more becomes its child
            // content, so both must be well-formed XML or LoadXml throws.
            doc.LoadXml(string.Format("<configuration xmlns='urn:webserver-schema'>{0}<listener port='{1}' ipAddress='localhost' {2}>{3}</listener></configuration>",
                maps, Port, listenerAttributes, more));
            Configuration.Configure(doc);
            Configuration.Start();
        }

        public static int FreePort()
        {
            // Port 0 asks the OS for any free port, and the listener is stopped at once so the
            // server can bind the number it reported.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalnono-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public HttpConnection Connect()
        {
            return new HttpConnection(new TcpClient("127.0.0.1", Port).GetStream());
        }

        /// <summary>One request on a connection of its own.</summary>
        public Response Send(string method, string path, string headers = "", string body = "")
        {
            using (HttpConnection c = Connect())
                return c.Send(method, path, headers, body);
        }

        public void Dispose()
        {
            Configuration.Stop();
        }
    }

    sealed class Response
    {
        public int Status;
        public WebHeaderCollection Headers = new WebHeaderCollection();
        public string Body;
    }

    /// <summary>Raw HTTP/1.1 over one stream, so the tests see exactly what the server sends.</summary>
    sealed class HttpConnection : IDisposable
    {
        private readonly Stream _stream;

        public HttpConnection(Stream stream)
        {
            _stream = stream;
            // At 60000 ms, a read from a server that never answers fails with an IOException after
            // a minute instead of hanging the test.
            _stream.ReadTimeout = 60000;
        }

        public Response Send(string method, string path, string headers = "", string body = "")
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            // Content-Length is added only for a non-empty body, and every header in headers must
            // already end with CRLF because the blank line after them closes the head.
            if (content.Length > 0)
                headers += "Content-Length: " + content.Length + "\r\n";
            return SendRaw(string.Format("{0} {1} HTTP/1.1\r\nHost: localhost\r\n{2}\r\n", method, path, headers), content);
        }

        public Response SendRaw(string head, byte[] content = null)
        {
            byte[] h = Encoding.UTF8.GetBytes(head);
            _stream.Write(h, 0, h.Length);
            if (content != null)
                _stream.Write(content, 0, content.Length);
            _stream.Flush();
            return Read();
        }

        private Response Read()
        {
            Response r = new Response();
            string line = ReadLine();
            // The second space-separated token is the code, so "HTTP/1.1 404 Not Found" gives 404.
            r.Status = int.Parse(line.Split(' ')[1]);
            while ((line = ReadLine()).Length > 0)
                r.Headers.Add(line);
            MemoryStream body = new MemoryStream();
            // Each chunk is a hex size line and then that many bytes, so "1a" means 26 bytes.
            // skipBlank passes over the CRLF that ends the previous chunk, and a size of 0 ends
            // the body.
            if (r.Headers[HttpResponseHeader.TransferEncoding] == "chunked")
            {
                int size;
                while ((size = Convert.ToInt32(ReadLine(true), 16)) > 0)
                    Copy(body, size);
                // Consumes the blank line after the last chunk, which leaves the stream at the
                // start of the next response.
                ReadLine();
            }
            else
            {
                Copy(body, int.Parse(r.Headers[HttpResponseHeader.ContentLength] ?? "0"));
            }
            r.Body = Encoding.UTF8.GetString(body.ToArray());
            return r;
        }

        private void Copy(MemoryStream to, int count)
        {
            for (; count > 0; count--)
            {
                // Reads byte by byte so nothing past the body is taken, which keeps the next
                // response on a reused connection intact.
                int b = _stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                to.WriteByte((byte)b);
            }
        }

        /// <summary>A line; with skipBlank, blank lines before it are passed over.</summary>
        private string ReadLine(bool skipBlank = false)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = _stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    if (sb.Length == 0 && skipBlank)
                        continue;
                    break;
                }
                // Drops CR wherever it appears and turns each byte into one char, so only ASCII
                // reads back as sent.
                if (b != '\r')
                    sb.Append((char)b);
            }
            // End of stream before any byte of the line throws, while a partial last line is
            // returned.
            if (b < 0 && sb.Length == 0)
                throw new EndOfStreamException();
            return sb.ToString();
        }

        /// <summary>True when the server has closed the connection.</summary>
        public bool Closed()
        {
            // Reads and discards a byte if one arrives, and a read error such as the timeout also
            // counts as closed.
            try { return _stream.ReadByte() < 0; }
            catch (IOException) { return true; }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
