/*
 * Wraps one HTTP request read from a Connection and builds the response written back to it. The
 * constructor parses the buffered header bytes into verb, URL, a full Uri, headers and content
 * length, stores whether that worked in Valid, and moves the header stream to the first body byte.
 * Read then hands out those buffered body bytes before reading from the connection. Response
 * headers collect until SendHeaders writes the status line and headers once, and SendFile,
 * SendString and the error and redirect helpers all call it. ChunkedStream sends the headers when
 * it is created and then frames everything written to it as chunked transfer encoding.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;

namespace ZalnoNo.WebServer.Core {
    #region RequestData

    [Serializable]
    internal sealed class RequestData
    {
        internal RequestData (Connection connection, MemoryStream headerStream)
        {
            // _connection must be assigned before Parse, which reads Connection.IsSecure to pick
            // the Uri scheme.
            _connection = connection;
            _headerStream = headerStream;

            // Parse's result is only stored: an invalid request still gets a status and a response
            // header collection, so callers check Valid before using the parsed values.
            _valid = Parse ();

            _statusCode = Err.DOCUMENT_FOLLOWS;
            _responseHeaders = new WebHeaderCollection();
            // The Server header starts empty and is replaced in SendHeaders.
            _responseHeaders[HttpResponseHeader.Server] = "";
        }

        public Connection Connection {
            get { return _connection; }
        }

        public bool Valid {
            get { return _valid; }
        }

        public string Verb {
            get { return _verb; }
        }

        public string Url {
            get { return _url; }
        }

        public string Proto {
            get { return _proto; }
        }

        public Uri Uri {
           get { return _uri; }
        }

        public long ContentLength {
            get { return _contentLength; }
        }

        public X509Certificate SubjectCertificate
        {
            get { return _clientCertificate; }
            set { _clientCertificate = value; }
        }

        public X509Certificate IssuerCertificate
        {
            get { return _issuerCertificate; }
            set { _issuerCertificate = value; }
        }

        public string GetHeader (HttpRequestHeader header) {
            return _requestHeaders[header];
        }

        public string GetHeader (string name) {
            return _requestHeaders[name];
        }

        /// <summary>
        /// Returns every request header as a two-element [name, value] array, in the collection's
        /// key order; a name added more than once appears once, with the collection's comma-joined
        /// values.
        /// </summary>
        public string[][] GetUnknownRequestHeaders () {
            string[][] headers = new string[_requestHeaders.Count][];
            int i = 0;

            foreach (string key in _requestHeaders.AllKeys) {
                headers[i] = new string[2];
                headers[i][0] = key;
                headers[i][1] = _requestHeaders[key];
                i++;
            }

            return headers;
        }

        private bool Parse () {
            string line;

            // Reading starts from the first byte wherever the writer left the position, and the
            // reader decodes the bytes as UTF-8.
            _headerStream.Seek (0, SeekOrigin.Begin);

            StreamReader reader = new StreamReader (_headerStream, Encoding.UTF8);

            if ((line = reader.ReadLine ()) == null) {
                return false;
            }
            // Empty pieces are dropped, so a request line with doubled spaces still splits into
            // three parts; only two or three parts are accepted.
            string[] parts = line.Split (_spaces, StringSplitOptions.RemoveEmptyEntries);
            if (parts == null || parts.Length < 2 || parts.Length > 3) {
                return false;
            }

            _requestHeaders = new WebHeaderCollection();
            // Header lines are read up to the first empty line or the end of the data; Add throws
            // on a line it cannot take as a header, and that makes the whole request invalid.
            while ((line = reader.ReadLine ()) != null)
            {
                if (line.Length == 0) {
                    break;
                }
                try {
                    _requestHeaders.Add (line);
                }
                catch {
                    return false;
                }
            }

            // The verb is upper-cased, and a request line without a protocol is treated as
            // HTTP/1.0.
            _verb = parts[0].ToUpper();
            _url = parts[1];
            _proto = "HTTP/1.0";

            if (parts.Length == 3) {
                _proto = parts[2];

            } else if (parts.Length == 2 && parts[0] == "POST" && parts[1] == "HTTP/1.0") {
                // A two-part line of exactly "POST HTTP/1.0" has the protocol in the URL slot, so
                // the URL becomes "/" and the protocol stays HTTP/1.0; the check uses the verb
                // text as sent, so only upper-case POST matches.
                _url = "/";
            }

            string host = _requestHeaders[HttpRequestHeader.Host];

            if (host == null) {
                host = "localhost";     // for HTTP/1.0
            }

            // Construct full URL so that it can be parsed by Uri.
            if (_url.StartsWith ("/")) {
                try
                {
                    _uri = new Uri ((this.Connection.IsSecure ? "https://" : "http://") + host + _url);
                }
                catch {
                }
            }

            if (_uri == null) {
                return false;
            }

            string contentLength = _requestHeaders[HttpRequestHeader.ContentLength];

            if (contentLength != null) {
                try {
                    // Without a Content-Length header, _contentLength stays 0. A non-numeric value
                    // or one outside long's range makes the request invalid, and a negative value
                    // parses and is kept.
                    _contentLength = long.Parse (contentLength);
                }
                catch {
                    return false;
                }
            }

            // GetBuffer returns the stream's underlying array, which can be longer than the data
            // written, so the scan is bounded by Length and not by buf.Length; if no blank line is
            // found, Position is not set here.
            byte[] buf = _headerStream.GetBuffer();
            int limit = (int) _headerStream.Length;

            // The body starts after the first blank line. A CR LF CR LF ending matches at its
            // first LF and skips three bytes, and a bare LF LF ending skips two. The loop stops at
            // limit - 2 so that buf[i + 2] stays inside the written part of the buffer.
            for (int i = 0; i < limit - 2; i++) {
                if (buf[i] == 10 /*LF*/) {
                    if (buf[i + 1] == 13 /*CR*/ && buf[i + 2] == 10 /*LF*/) {
                        _headerStream.Position = i + 3;
                        break;
                    }
                    if (buf[i + 1] == 10) {
                        _headerStream.Position = i + 2;
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns at most count bytes and may return fewer: while buffered body bytes remain, a
        /// call returns only those even when the connection has more, so callers loop until they
        /// have the length they expect.
        /// </summary>
        public int Read ([In, Out] byte[] buffer, int offset, int count) {
            int n;

            if (_headerStream != null) {
                // The stream stays in the connection's domain when the request is copied into an
                // ASP.NET application's, where Read's buffer would not come back: the bytes are
                // taken from GetBuffer's return value.
                n = (int) Math.Min (count, _headerStream.Length - _headerStream.Position);
                if (n > 0) {
                    Array.Copy (_headerStream.GetBuffer (), _headerStream.Position, buffer, offset, n);
                    _headerStream.Position += n;
                    return n;
                }
                // Once the buffered bytes are used up, the stream is dropped, so this call and
                // every later one read straight from the connection.
                _headerStream = null;
            }

            n = _connection.Read (buffer, offset, count);

            return n;
        }

        /// <summary>
        /// No body is ever reported as preloaded, so the body is only obtained through Read.
        /// </summary>
        public bool IsEntireEntityBodyPreloaded () {
            return false;
        }

        public byte[] GetPreloadedEntityBody () {
            return new byte[0];
        }

        /// <summary>
        /// Returns the query without its leading "?"; for example, /a?x=1 gives "x=1", and an empty
        /// query gives defaultValue.
        /// </summary>
        public string GetQueryString (string defaultValue) {

            if (_uri.Query.Length == 0) {
                return defaultValue;
            }

            return _uri.Query.Substring (1);
        }

        public Location Location
         {
             get { return _location;  }
             set { _location = value; }
         }

        public string FilePath
         {
             get { return _filePath;  }
             set { _filePath = value; }
         }

        public string FilePathTranslated
         {
             get { return _filePathTranslated;  }
             set { _filePathTranslated = value; }
         }

        public string PathInfo
         {
             get { return _pathInfo;  }
             set { _pathInfo = value; }
         }

        public Authenticator.Credential Credential
         {
            get { return _credential;  }
            set { _credential = value; }
         }

        public int StatusCode {
            get { return _statusCode;  }
            set { _statusCode = value; }
        }

        public bool HeadersSent {
            get { return _connection.HeadersSent; }
        }

        public WebHeaderCollection Headers {
            get { return _requestHeaders; }
        }

        internal WebHeaderCollection ResponseHeaders {
            get { return _responseHeaders; }
        }

        /// <summary>
        /// Stores the value as a decimal string and replaces any earlier Content-Length.
        /// </summary>
        public void SetContentLength (long contentLength)
        {
            ResponseHeaders[HttpResponseHeader.ContentLength] = contentLength.ToString();
        }

        public void SetLastModified (DateTime timeUtc) {
            // The "R" format with the invariant culture gives the fixed HTTP date pattern whatever
            // the server's locale; no conversion is done, so callers pass a UTC time.
            ResponseHeaders[HttpResponseHeader.LastModified] = timeUtc.ToString ("R", DateTimeFormatInfo.InvariantInfo);
        }

        public void SetHeader (HttpResponseHeader header, string value) {
            ResponseHeaders[header] = value;
        }

        public void SetHeader (string header, string value) {
            ResponseHeaders[header] = value;
        }

        /// <summary>
        /// HeadersSent lives on the connection and is set before anything is written, so headers go
        /// out once and a second call throws HttpException even if the first write failed. Server
        /// and Date are set here and override any value a caller set.
        /// </summary>
        public void SendHeaders () {
            if (!HeadersSent) {

                _connection.HeadersSent = true;

                ResponseHeaders.Set (HttpResponseHeader.Server, UI.ServerName);
                ResponseHeaders.Set (HttpResponseHeader.Date, DateTime.Now.ToUniversalTime().ToString("R", DateTimeFormatInfo.InvariantInfo));

                // A chunked response gets Transfer-Encoding and no default length. Otherwise a
                // response with no Content-Length is declared empty, as when
                // CanSkipIfModifiedSince sends headers alone.
                if (_chunked) {
                    ResponseHeaders[HttpResponseHeader.TransferEncoding] = "chunked";
                } else if (ResponseHeaders[HttpResponseHeader.ContentLength] == null) {
                    ResponseHeaders[HttpResponseHeader.ContentLength] = "0";
                }

                // "close" is sent only when the connection will close after this response;
                // otherwise any Connection header set by a caller is removed.
                if (_connection.MustClose) {
                    ResponseHeaders.Set (HttpResponseHeader.Connection, "close");
                } else {
                    ResponseHeaders.Remove (HttpResponseHeader.Connection);
                }

                // The status line always says HTTP/1.1 whatever Proto the request carried, with
                // HttpWorkerRequest's description for the numeric status.
                string status = string.Format ("HTTP/1.1 {0} {1}\r\n", StatusCode, HttpWorkerRequest.GetStatusDescription (StatusCode));
                byte[] buffer = Encoding.UTF8.GetBytes(status);
                _connection.Write (buffer, 0, buffer.Length);

                buffer = ResponseHeaders.ToByteArray();
                _connection.Write (buffer, 0, buffer.Length);

                // Each sent response is logged to the console and, when the request has a Location
                // with a Logger, passed to that handler after the headers are written.
                Console.WriteLine("{0} {1} {2}", Verb, Url, StatusCode);

                IHandler logger = this.Location == null ? null : this.Location.Logger;
                if (logger != null) {
                    logger.Handle (this);
                }
            } else {
                throw new HttpException (Err.SERVER_ERROR, "ResponseHeaders already sent");
            }
        }

        public void Send100Continue ()
        {
            // Writes an interim response and flushes it so the client sees it at once; HeadersSent
            // is not touched, so SendHeaders can still follow.
            byte[] buffer = Encoding.UTF8.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            _connection.Write (buffer, 0, buffer.Length);
            _connection.Flush ();
        }

        public void SendRedirect (string url) {

            ResponseHeaders [HttpResponseHeader.Location] = url;

            // encode is false so the anchor in the body stays markup instead of being
            // HTML-encoded.
            SendError (Err.REDIRECT, string.Format ("The document has moved <A href=\"{0}\">here</a>.\r\n", url), false);
        }

        public void SendWWWAuthenticate (string wwwAuthenticate) {
            // A request body is read and thrown away before the challenge is sent, and the
            // connection is then marked to close. An Expect header containing "100" first gets an
            // interim 100 Continue so that the client sends the body. Example: ContentLength
            // 100000 uses a 65536-byte buffer and reads until 100000 bytes arrive or Read returns
            // 0 or less.
            if (ContentLength > 0) {
                string expect = GetHeader (HttpRequestHeader.Expect);

                if (!string.IsNullOrEmpty (expect) && expect.Contains ("100")) {
                    Send100Continue ();
                }

                byte[] buffer = new byte[(int) Math.Min (ContentLength, 65536)];
                long remaining = ContentLength;

                while (remaining > 0) {
                    int n = Read (buffer, 0, (int) Math.Min (remaining, buffer.Length));
                    if (n <= 0) {
                        break;
                    }
                    remaining -= n;
                }
                _connection.MustClose = true;
            }

            ResponseHeaders[HttpResponseHeader.WwwAuthenticate] = wwwAuthenticate;
            SendError (Err.AUTH_REQUIRED);
        }

        public void SendStream (Stream stream, long offset, long length) {
            // Seeks first, so the stream must support seeking, and offset counts from its start.
            stream.Seek (offset, SeekOrigin.Begin);

            SendStream (stream, length);
        }

        /// <summary>
        /// Copies up to length bytes in reads of at most 64 KB and returns quietly if the stream
        /// ends early. It writes only body bytes and never headers, so callers send the headers
        /// first. Example: length 100000 reads 65536 bytes, then 34464.
        /// </summary>
        public void SendStream (Stream stream, long length)
        {
            byte[] buffer = new byte[65536];

            while (length > 0) {
                int n = length > buffer.Length ? buffer.Length : (int)length;
                int x = stream.Read (buffer, 0, n);

                if (x == 0) return;

                _connection.Write (buffer, 0, x);
                length -= x;
            }
        }

        /// <summary>
        /// Sends a headers-only response with the USE_LOCAL_COPY status and returns true when
        /// If-Modified-Since is less than two seconds before timeUtc or after it. The header format
        /// carries whole seconds, which is what the window absorbs: a file time of 12:00:01.5
        /// against a header of 12:00:00 gives 1.5 s, so the file is skipped. A missing or
        /// unparsable header sends nothing and returns false.
        /// </summary>
        public bool CanSkipIfModifiedSince (DateTime timeUtc) {
            DateTime ifModifiedSince;

            string h = GetHeader (HttpRequestHeader.IfModifiedSince);

            if (h != null) {

                if (DateTime.TryParse (h, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out ifModifiedSince) &&
                        (timeUtc - ifModifiedSince) < TimeSpan.FromSeconds (2))
                {
                    StatusCode = Err.USE_LOCAL_COPY;
                    SendHeaders ();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An error while getting file info only drops the Last-Modified header. Only a missing
        /// file or directory becomes a not-found error page; other errors from opening the file
        /// propagate. The stream is closed in finally even if sending fails.
        /// </summary>
        public void SendFile (string fileName) {
            FileInfo finfo;

            try {
                finfo = new FileInfo(fileName);
                if (CanSkipIfModifiedSince (finfo.LastWriteTimeUtc)) {
                    return;
                }
            } catch {
                finfo = null;
            }

            FileStream fs;
            try {
                fs = new FileStream (fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            } catch (FileNotFoundException) {
                SendError (Err.NOT_FOUND);
                return;
            } catch (DirectoryNotFoundException) {
                SendError (Err.NOT_FOUND);
                return;
            }

            try {
                if (finfo != null) {
                    SetLastModified (finfo.LastWriteTimeUtc);
                }

                SetContentLength (fs.Length);

                SendHeaders ();

                SendStream (fs, 0, fs.Length);

            } finally {
                fs.Close();
            }
        }

        public void SendString (string str) {
            // Content-Length is the UTF-8 byte count and not the character count: "é" is one
            // character but two bytes.
            byte[] buf = Encoding.UTF8.GetBytes(str);

            // Content-Type is always text/html and replaces any earlier value.
            ResponseHeaders[HttpResponseHeader.ContentType] = "text/html";
            SetContentLength (buf.Length);

            SendHeaders ();

            _connection.Write (buf, 0, buf.Length);
        }

        public void SendError (int status) {
            SendError (status, null, true);
        }

        public void SendError (int status, string msg) {
            SendError (status, msg, true);
        }

        /// <summary>
        /// Builds a whole HTML page with the UI helpers. The title and heading come from the status
        /// description, then each line of msg goes in its own paragraph, HTML-encoded unless encode
        /// is false; a null msg gives just the heading. StatusCode is replaced and the page goes
        /// through SendString, so the headers must not have been sent yet.
        /// </summary>
        public void SendError (int status, string msg, bool encode) {
            StatusCode = status;

            string reason = HttpWorkerRequest.GetStatusDescription (status);

            StringBuilder sb = new StringBuilder();

            UI.BuildPageHeader (sb, string.Format("{0} {1}", status, reason));

            sb.AppendFormat ("    <h2>{0}</h2>\r\n", reason);

            if (msg != null) {

                StringReader reader = new StringReader (msg);

                string line;

                while ((line = reader.ReadLine()) != null) {

                    sb.Append ("<p class=\"info\">");

                    if (encode) {
                        sb.Append (HttpUtility.HtmlEncode (line));
                    } else {
                        sb.Append (line);
                    }

                    sb.Append ("</p>\r\n");
                }
                sb.Append ("<p></p>\r\n");
            }

            UI.BuildPageFooter (sb);

            SendString (sb.ToString());
        }

        /// <summary>
        /// Turns writes into chunked transfer encoding: bytes collect in a 64000-byte buffer, and
        /// each flush writes one chunk as a hex size line followed by the data.
        /// </summary>
        public class ChunkedStream : Stream
        {
            /// <summary>
            /// Marks the request as chunked and sends the headers at once, so the status and
            /// response headers must be set before construction; if the headers were already sent,
            /// this throws.
            /// </summary>
            public ChunkedStream (RequestData Request) {
                _request = Request;
                _request._chunked = true;

                _request.SendHeaders ();

                _first = true;
                _capacity = 64000;
                _buffer = new byte[_capacity];
            }

            public override bool CanRead {
                get { return false; }
            }

            public override bool CanWrite {
                get { return true; }
            }

            public override bool CanSeek {
                get { return false; }
            }

            public override long Length {
                get { return _length; }
            }

            /// <summary>
            /// Position and Length report only the bytes buffered since the last flush, not the
            /// total written.
            /// </summary>
            public override long Position {
                get { return  _length; }
                set { throw new NotSupportedException (); }
            }

            public override void Flush () {
                // An empty buffer is not flushed, since a zero-size chunk ends the body.
                if (_length > 0) {
                    FlushInternal (false);
                }
            }

            /// <summary>
            /// Each chunk after the first starts with CR LF, which ends the previous chunk's data,
            /// and the final call adds one more CR LF after its size line. Example: writing 300
            /// bytes and then calling Close writes "12c" CR LF and the data, then CR LF "0" CR LF
            /// CR LF.
            /// </summary>
            private void FlushInternal (bool final) {
                string eol;

                if (_first) {
                    eol = string.Format ("{0:x}\r\n", _length);
                    _first = false;
                }
                else {
                    eol = string.Format ("\r\n{0:x}\r\n", _length);
                }
                if (final) {
                    eol += "\r\n";
                }
                byte[] bc = Encoding.UTF8.GetBytes (eol);

                _request._connection.Write (bc, 0, bc.Length);
                _request._connection.Write (_buffer, 0, (int) _length);

                _length = 0;
                _capacity = _buffer.Length;
            }

            public override int Read (byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }

            public void Write (string line) {
                byte[] buffer = Encoding.UTF8.GetBytes (line);

                Write (buffer, 0, buffer.Length);
            }

            public void Write (string format, params object[] args) {
                byte[] buffer = Encoding.UTF8.GetBytes (string.Format (format, args));

                Write (buffer, 0, buffer.Length);
            }

            /// <summary>
            /// While the input is larger than the free space, the free space is filled and flushed.
            /// Example: with 63000 bytes buffered and 1000 free, writing 2500 copies 1000, flushes
            /// a 64000-byte chunk, then buffers the other 1500. Input that exactly fills the buffer
            /// stays there until the next write or flush.
            /// </summary>
            public override void Write (byte[] buffer, int offset, int count) {
                while (count > _capacity) {
                    int bytesWritten = _capacity;

                    Array.Copy (buffer, offset, _buffer, _length, bytesWritten);
                    _length += bytesWritten;
                    Flush ();

                    offset += bytesWritten;
                    count -= bytesWritten;
                }
                if (count > 0) {
                    Array.Copy (buffer, offset, _buffer, _length, count);
                    _length += count;
                    _capacity -= count;
                }
            }

            public override long Seek (long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }

            public override void SetLength (long value) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Flushes any pending data and then writes the zero-size last chunk; the connection
            /// itself is left open.
            /// </summary>
            public override void Close () {
                Flush ();
                FlushInternal (true);
            }

            private long _length;
            private RequestData _request;
            private byte[] _buffer;
            /// <summary>
            /// Free bytes left in _buffer; _length plus _capacity always equals the buffer's size.
            /// </summary>
            private int _capacity;
            /// <summary>
            /// True until the first chunk is written, so that chunk's size line has no leading CR
            /// LF.
            /// </summary>
            private bool _first;
        }

        /// <summary>
        /// Only the space character separates request-line parts, so a tab stays inside a part.
        /// </summary>
        private static readonly char[] _spaces = new char[] { ' ' };

        private Connection _connection;
        /// <summary>
        /// Holds the header bytes and any body bytes read along with them; Read sets it to null
        /// once those are used up.
        /// </summary>
        private MemoryStream _headerStream;

        private bool _valid;

        private string _verb;
        private string _url;
        private string _proto;
        private long _contentLength;

        private Uri _uri;

        private WebHeaderCollection _requestHeaders;

        /// <summary>
        /// Set only by ChunkedStream; it tells SendHeaders to send Transfer-Encoding instead of a
        /// default Content-Length.
        /// </summary>
        private bool _chunked;

        private WebHeaderCollection _responseHeaders;
        private int _statusCode;

        private X509Certificate _clientCertificate;
        private X509Certificate _issuerCertificate;

        private Location        _location;
        private string          _filePath;
        private string          _filePathTranslated;
        private string          _pathInfo;
        private Authenticator.Credential _credential;
    }
    #endregion
}
