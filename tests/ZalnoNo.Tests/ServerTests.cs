/*
 * Tests the web server in-process through TestServer, and the zip reader and writer directly. Each
 * test writes fixture files into its own temporary folder, builds an XML map of locations pointing
 * at them, starts a server, and checks status, headers and body of the responses. Files and
 * WithLocations build that map. Digest computes a client's digest authorization from a 401
 * challenge. MakeCertificate and Run produce a self-signed certificate with openssl for the TLS
 * test. UnseekableStream forces the platform's zip writer to use data descriptors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZalnoNo.Zip;

namespace ZalnoNo.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh temporary folder.
        /// </summary>
        private readonly string _dir = TestServer.TempDir();

        /// <summary>
        /// Writes the fixture files on every call and returns a map with a single root location.
        /// The more argument is pasted in as raw attributes, so "allowPUT='true'" ends up inside
        /// the location element.
        /// </summary>
        private string Files(bool allowBrowse = true, string more = "")
        {
            File.WriteAllText(Path.Combine(_dir, "hello.txt"), "hello world");
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllText(Path.Combine(_dir, "sub", "page.html"), "<p>page</p>");
            return string.Format("<map><location virtualPath='/' physicalPath='{0}' allowBrowse='{1}' {2}/></map>",
                _dir, allowBrowse ? "true" : "false", more);
        }

        /// <summary>The files' map with more locations in it.</summary>
        private string WithLocations(string locations)
        {
            // Inserts the extra location elements just before the closing map tag of the single
            // map that Files returns.
            return Files().Replace("</map>", locations + "</map>");
        }

        [Fact]
        public void ServesAFileWithItsMimeTypeAndAFolderListing()
        {
            using (var server = new TestServer(Files()))
            {
                Response file = server.Send("GET", "/hello.txt");
                Assert.Equal(200, file.Status);
                Assert.Equal("hello world", file.Body);
                // The content type is expected to come from the file's extension.
                Assert.Equal("text/plain", file.Headers["Content-Type"]);

                Response folder = server.Send("GET", "/");
                Assert.Equal(200, folder.Status);
                Assert.Contains("Index of /", folder.Body);
                Assert.Contains("<a href=\"hello.txt\">hello.txt</a>", folder.Body);
                // Folders are linked with a trailing slash and shown without it.
                Assert.Contains("<a href=\"sub/\">sub</a>", folder.Body);

                Directory.CreateDirectory(Path.Combine(_dir, "a&b"));
                // The folder name holds an ampersand, sent as %26, and must come back HTML-escaped
                // in the listing's heading.
                Assert.Contains("<h2>Index of /a&amp;b/</h2>", server.Send("GET", "/a%26b/").Body);
            }
        }

        [Fact]
        public void AnswersNotModifiedAndNotFound()
        {
            using (var server = new TestServer(Files()))
            {
                // The server's own Last-Modified value is sent back unchanged, so its date format
                // need not be parsed here.
                string lastModified = server.Send("GET", "/hello.txt").Headers["Last-Modified"];
                Response cached = server.Send("GET", "/hello.txt", "If-Modified-Since: " + lastModified + "\r\n");
                Assert.Equal(304, cached.Status);
                Assert.Equal("", cached.Body);

                Assert.Equal(404, server.Send("GET", "/missing.txt").Status);
            }
        }

        [Fact]
        public void FolderRedirectsToItsIndexPageAndListsOnlyWithAllowBrowse()
        {
            // The index page is written before the map is built with browsing off. The root then
            // redirects to the page, and "sub", which has no index, is refused with 403.
            File.WriteAllText(Path.Combine(_dir, "index.html"), "<p>index</p>");
            using (var server = new TestServer(Files(false)))
            {
                Response index = server.Send("GET", "/");
                Assert.Equal(302, index.Status);
                Assert.Equal("/index.html", index.Headers["Location"]);

                Assert.Equal(403, server.Send("GET", "/sub/").Status);
            }
        }

        [Fact]
        public void SubFolderAskedForWithoutItsSlashRedirectsToIt()
        {
            using (var server = new TestServer(Files()))
            {
                // A folder asked for without its slash gets a 302 redirect to the same path with
                // the slash added.
                Response r = server.Send("GET", "/sub");
                Assert.Equal(302, r.Status);
                Assert.Equal("/sub/", r.Headers["Location"]);
            }
        }

        [Fact]
        public void RedirectSentBeforeALocationIsFoundKeepsItsBody()
        {
            // The extra location's virtual path ends in a slash, so "/sub" is redirected before
            // any location is chosen. The redirect must still carry its "document has moved" body.
            string maps = WithLocations(string.Format("<location virtualPath='/sub/' physicalPath='{0}'/>", Path.Combine(_dir, "sub")));
            using (var server = new TestServer(maps))
            {
                Response r = server.Send("GET", "/sub");
                Assert.Equal(302, r.Status);
                Assert.Equal("/sub/", r.Headers["Location"]);
                Assert.Contains("The document has moved", r.Body);
            }
        }

        [Fact]
        public void WebDavVerbsChangeTheFolderWhereAllowed()
        {
            using (var server = new TestServer(Files(true, "allowPUT='true' allowDELETE='true'")))
            {
                // PUT writes the request body to the mapped file, and the assertion checks the
                // file on disk.
                Assert.Equal(200, server.Send("PUT", "/new.txt", "", "put body").Status);
                Assert.Equal("put body", File.ReadAllText(Path.Combine(_dir, "new.txt")));

                Assert.Equal(200, server.Send("MKCOL", "/col/").Status);
                Assert.True(Directory.Exists(Path.Combine(_dir, "col")));

                Response options = server.Send("OPTIONS", "/");
                Assert.Equal("1", options.Headers["DAV"]);
                // Allow is expected to be exactly "OPTIONS, GET", even though this location
                // permits PUT and DELETE.
                Assert.Equal("OPTIONS, GET", options.Headers["Allow"]);

                // Depth 0 describes only the folder itself, so the new file must not appear. Depth
                // 1 adds the direct children but not the files inside "sub".
                Response shallow = server.Send("PROPFIND", "/", "Depth: 0\r\n");
                Assert.Equal(207, shallow.Status);
                Assert.DoesNotContain("new.txt", shallow.Body);
                Response deep = server.Send("PROPFIND", "/", "Depth: 1\r\n");
                Assert.Contains("<D:href>/new.txt</D:href>", deep.Body);
                Assert.Contains("<D:href>/col/</D:href>", deep.Body);
                Assert.DoesNotContain("page.html", deep.Body);

                File.WriteAllText(Path.Combine(_dir, "R&D.txt"), "x");
                // A file name with an ampersand must be escaped in the multistatus body, or
                // LoadXml throws and the test fails.
                new System.Xml.XmlDocument().LoadXml(server.Send("PROPFIND", "/", "Depth: 1\r\n").Body);
                // A PROPFIND on a folder path without its slash still lists the folder's children.
                Assert.Contains("<D:href>/sub/page.html</D:href>", server.Send("PROPFIND", "/sub", "Depth: 1\r\n").Body);

                Assert.Equal(200, server.Send("DELETE", "/new.txt").Status);
                Assert.False(File.Exists(Path.Combine(_dir, "new.txt")));
                // The second DELETE finds no file and gets 404.
                Assert.Equal(404, server.Send("DELETE", "/new.txt").Status);
            }
        }

        [Fact]
        public void PutAndDeleteAreForbiddenByDefault()
        {
            using (var server = new TestServer(Files()))
            {
                // Without allowPUT and allowDELETE both verbs get 403, and the assertions below
                // confirm that nothing on disk changed.
                Assert.Equal(403, server.Send("PUT", "/new.txt", "", "x").Status);
                Assert.Equal(403, server.Send("DELETE", "/hello.txt").Status);
                Assert.True(File.Exists(Path.Combine(_dir, "hello.txt")));
                Assert.False(File.Exists(Path.Combine(_dir, "new.txt")));
            }
        }

        [Fact]
        public void PathBelowAFileIsItsPathInfo()
        {
            using (var server = new TestServer(Files(true, "allowPUT='true'")))
            {
                // "/more" below an existing file is treated as that file's path info rather than a
                // new resource, so the request is refused even though PUT is allowed.
                Assert.Equal(403, server.Send("PUT", "/hello.txt/more", "", "x").Status);
                Assert.Equal(403, server.Send("MKCOL", "/hello.txt/more").Status);
            }
        }

        private static string Md5(string s)
        {
            // Returns the lowercase hex MD5 of the ASCII bytes without dashes, the form that
            // digest authentication compares.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Reads the realm and nonce out of the challenge's WWW-Authenticate header. It computes
        /// HA1 = MD5(user:realm:password) and HA2 = MD5(GET:uri), then response =
        /// MD5(HA1:nonce:00000001:cnonce:auth:HA2) with a fresh cnonce. The method is fixed to GET
        /// and the nonce count to 00000001. The returned header line ends in CRLF, ready to pass as
        /// extra headers.
        /// </summary>
        private static string Digest(Response challenge, string user, string password, string uri)
        {
            string header = challenge.Headers["WWW-Authenticate"];
            string realm = Regex.Match(header, "realm=\"([^\"]*)\"").Groups[1].Value;
            string nonce = Regex.Match(header, "nonce=\"([^\"]*)\"").Groups[1].Value;
            string ha1 = Md5(user + ":" + realm + ":" + password), ha2 = Md5("GET:" + uri), cnonce = Guid.NewGuid().ToString("N");
            string response = Md5(ha1 + ":" + nonce + ":00000001:" + cnonce + ":auth:" + ha2);
            return string.Format("Authorization: Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", qop=auth, nc=00000001, cnonce=\"{5}\", response=\"{4}\"\r\n",
                user, realm, nonce, uri, response, cnonce);
        }

        [Fact]
        public void DigestAuthenticationAdmitsTheRequiredUserAndGroup()
        {
            // One location requires a named user and the other a group. The user elements follow
            // the map, and groups are given as a comma-separated list.
            string maps = WithLocations(string.Format("<location virtualPath='/sub/' physicalPath='{0}' requireUser='alice'/><location virtualPath='/staff/' physicalPath='{0}' requireGroup='staff'/>", Path.Combine(_dir, "sub")))
                + "<user name='alice' password='secret'/><user name='bob' password='pw' groups='staff, ops'/>";
            using (var server = new TestServer(maps))
            {
                Response challenge = server.Send("GET", "/sub/page.html");
                Assert.Equal(401, challenge.Status);
                // The realm is expected to be the location's virtual path.
                Assert.StartsWith("Digest realm=\"/sub/\"", challenge.Headers["WWW-Authenticate"]);

                string authorization = Digest(challenge, "alice", "secret", "/sub/page.html");
                Response ok = server.Send("GET", "/sub/page.html", authorization);
                Assert.Equal(200, ok.Status);
                Assert.Equal("<p>page</p>", ok.Body);
                // Sending the same authorization again, with the same nonce and nonce count, is
                // expected to be refused.
                Assert.Equal(401, server.Send("GET", "/sub/page.html", authorization).Status);

                Assert.Equal(401, server.Send("GET", "/sub/page.html", Digest(challenge, "alice", "wrong", "/sub/page.html")).Status);
                // A valid login for a different user is refused on a location that requires one
                // named user.
                Assert.Equal(401, server.Send("GET", "/sub/page.html", Digest(challenge, "bob", "pw", "/sub/page.html")).Status);

                // The staff location is asked first without credentials, so the digest uses that
                // location's realm and nonce.
                Response staff = server.Send("GET", "/staff/page.html");
                Assert.Equal(200, server.Send("GET", "/staff/page.html", Digest(staff, "bob", "pw", "/staff/page.html")).Status);
                Assert.Equal(401, server.Send("GET", "/staff/page.html", Digest(staff, "alice", "secret", "/staff/page.html")).Status);
            }
        }

        [Fact]
        public void LocationRedirectReplacesPercentWithTheRestOfThePath()
        {
            string maps = WithLocations("<location virtualPath='/old/' redirect='http://example.test/new/%'/><location virtualPath='/gone/' redirect='/hello.txt'/>");
            using (var server = new TestServer(maps))
            {
                Response r = server.Send("GET", "/old/a/b.txt");
                Assert.Equal(302, r.Status);
                Assert.Equal("http://example.test/new/a/b.txt", r.Headers["Location"]);

                Assert.Equal("/hello.txt", server.Send("GET", "/gone/").Headers["Location"]);
                Assert.Equal(404, server.Send("GET", "/gone/more").Status);
            }
        }

        [Fact]
        public void VirtualHostIsChosenByTheHostHeader()
        {
            string other = TestServer.TempDir();
            File.WriteAllText(Path.Combine(other, "hello.txt"), "other site");
            // The unnamed map from Files comes first, and a second map named "other" serves
            // another folder. The vhost element picks that map for one Host value.
            string maps = Files() + string.Format("<map name='other'><location virtualPath='/' physicalPath='{0}'/></map>", other);
            using (var server = new TestServer(maps, "", "<vhost host='site.test' map='other'/>"))
            using (HttpConnection c = server.Connect())
            {
                // SendRaw lets the test set the Host header. An unknown host is expected to fall
                // back to the first map, and both requests share one connection.
                Assert.Equal("other site", c.SendRaw("GET /hello.txt HTTP/1.1\r\nHost: site.test\r\n\r\n").Body);
                Assert.Equal("hello world", c.SendRaw("GET /hello.txt HTTP/1.1\r\nHost: another.test\r\n\r\n").Body);
            }
        }

        private string MakeCertificate()
        {
            string pem = Path.Combine(_dir, "cert.pem"), key = Path.Combine(_dir, "key.pem"), pfx = Path.Combine(_dir, "cert.pfx");
            // Makes a key and a self-signed certificate for CN=localhost that stay valid for two
            // days.
            Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout {0} -out {1}", key, pem));
            // Packs the key and certificate into a PKCS#12 file, protected with the password that
            // the ssl attributes pass to the server. -legacy selects openssl's older PKCS#12
            // encryption.
            Run("openssl", string.Format("pkcs12 -export -legacy -inkey {0} -in {1} -out {2} -passout pass:test", key, pem, pfx));
            return pfx;
        }

        private static void Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // the child. A nonzero exit code fails the test.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void RequireSslIsForbiddenOnPlainAndServedOverTls()
        {
            string maps = WithLocations(string.Format("<location virtualPath='/sub/' physicalPath='{0}' requireSSL='true'/>", Path.Combine(_dir, "sub")));
            using (var plain = new TestServer(maps))
                Assert.Equal(403, plain.Send("GET", "/sub/page.html").Status);

            string ssl = string.Format("sslCertificateFile='{0}' sslCertificatePassword='test'", MakeCertificate());
            using (var server = new TestServer(maps, ssl))
            {
                // The callback accepts any server certificate because it is self-signed. The
                // client asks for TLS 1.2 and skips the revocation check.
                var tls = new SslStream(new TcpClient("127.0.0.1", server.Port).GetStream(), false, (s, c, ch, e) => true);
                tls.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                using (var c = new HttpConnection(tls))
                {
                    Response r = c.Send("GET", "/sub/page.html");
                    Assert.Equal(200, r.Status);
                    Assert.Equal("<p>page</p>", r.Body);
                }
            }
        }

        [Fact]
        public void RequestLogHasTheW3CFieldsAndTheStatus()
        {
            // logFile is a prefix: the file name gets the day in yyyyMMdd form and ".log". The
            // file is read only after the using block has disposed the server.
            string log = Path.Combine(_dir, "logs", "access");
            using (var server = new TestServer(Files(true, "logFile='" + log + "'")))
            {
                server.Send("GET", "/hello.txt?a=1", "User-Agent: test agent\r\n");
                server.Send("GET", "/missing.txt");
            }
            string[] lines = File.ReadAllLines(log + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Equal("#Fields: date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip cs(User-Agent) cs(Referer) sc-status", lines[0]);
            string[] first = lines[1].Split(' ');
            // Each line has the twelve fields named in the header, separated by spaces.
            Assert.Equal(12, first.Length);
            Assert.Equal(new[] { "127.0.0.1", "GET", "/hello.txt", "a=1" }, new[] { first[2], first[3], first[4], first[5] });
            // Empty fields are written as "-", and the space in the user agent is written as "+".
            Assert.Equal(new[] { "-", "127.0.0.1", "test+agent", "-", "200" }, new[] { first[7], first[8], first[9], first[10], first[11] });
            // first[6] is the server port, so the second line must show the same port and end with
            // the 404 status.
            Assert.EndsWith(" /missing.txt - " + first[6] + " - 127.0.0.1 - - 404", lines[2]);
        }

        [Fact]
        public void ResourceHandlerServesAnEmbeddedResource()
        {
            // The test expects "/res/Mimetypes.txt" to be served from the ZalnoNo assembly's
            // embedded resources under the given namespace, and a missing name to give 404.
            string maps = WithLocations("<location virtualPath='/res' handler='resource' assembly='ZalnoNo' namespace='ZalnoNo.WebServer.Core'/>");
            using (var server = new TestServer(maps))
            {
                Response r = server.Send("GET", "/res/Mimetypes.txt");
                Assert.Equal(200, r.Status);
                Assert.Contains("text/html html", r.Body);
                Assert.Equal(404, server.Send("GET", "/res/Missing.txt").Status);
            }
        }

        [Fact]
        public void ZipHandlerServesAFileAndAFolderListing()
        {
            string zip = Path.Combine(_dir, "site.zip");
            // The archive holds explicit directory entries, including one whose name has an
            // ampersand, plus a file in a folder and one at the root.
            ZipWriter writer = new ZipWriter(zip);
            writer.AddDirectory("docs", DateTime.Now);
            writer.AddDirectory("a&b", DateTime.Now);
            writer.Add(Encoding.ASCII.GetBytes("zipped page"), "docs/page.html");
            writer.Add(Encoding.ASCII.GetBytes("zipped hello"), "hello.txt");
            writer.Close();
            string indexed = Path.Combine(_dir, "indexed.zip");
            // A second archive holds only an index page, so its root is expected to redirect to
            // that page.
            writer = new ZipWriter(indexed);
            writer.Add(Encoding.ASCII.GetBytes("zipped index"), "index.html");
            writer.Close();
            string maps = WithLocations(string.Format("<location virtualPath='/zip/' physicalPath='{0}' handler='zip'/><location virtualPath='/indexed/' physicalPath='{1}' handler='zip'/>", zip, indexed));
            using (var server = new TestServer(maps))
            {
                Response file = server.Send("GET", "/zip/docs/page.html");
                Assert.Equal(200, file.Status);
                Assert.Equal("zipped page", file.Body);
                Assert.Equal("text/html", file.Headers["Content-Type"]);

                Response folder = server.Send("GET", "/zip/docs/");
                Assert.Equal(200, folder.Status);
                Assert.Contains("<a href=\"page.html\">page.html</a>", folder.Body);
                // In a zip root listing the link text keeps the directory's trailing slash.
                Assert.Contains("<a href=\"docs/\">docs/</a>", server.Send("GET", "/zip/").Body);
                Assert.Equal(404, server.Send("GET", "/zip/missing.txt").Status);
                Assert.Contains("<h2>Index of /zip/a&amp;b/</h2>", server.Send("GET", "/zip/a%26b/").Body);
                Assert.Equal("/indexed/index.html", server.Send("GET", "/indexed/").Headers["Location"]);
            }
        }

        [Fact]
        public void ZipEntriesReadBackStoredDeflatedAndWithAPassword()
        {
            string zip = Path.Combine(_dir, "entries.zip");
            // Joining 200 nulls gives 199 spaces, and each space becomes "compressible ". That
            // repeated text is easy to deflate.
            string text = string.Join(" ", new string[200]).Replace(" ", "compressible ");
            ZipWriter writer = new ZipWriter(zip);
            // Compress and Password apply to the entries added after them, so only secret.txt is
            // encrypted.
            writer.Compress = false;
            writer.Add(Encoding.ASCII.GetBytes(text), "stored.txt");
            writer.Compress = true;
            writer.Add(Encoding.ASCII.GetBytes(text), "deflated.txt");
            writer.Password = "pw";
            writer.Add(Encoding.ASCII.GetBytes(text), "secret.txt");
            writer.Close();

            ZipReader reader = new ZipReader(zip);
            Assert.Equal(ZipMethod.Stored, reader.Files["stored.txt"].Method);
            Assert.Equal(ZipMethod.Deflated, reader.Files["deflated.txt"].Method);
            Assert.Equal(ZipFlags.Encrypted, reader.Files["secret.txt"].Flags & ZipFlags.Encrypted);
            Assert.Equal(text, ReadEntry(reader, "stored.txt"));
            Assert.Equal(text, ReadEntry(reader, "deflated.txt"));
            // Opening the encrypted entry without a password must throw ZipException. Once the
            // password is set, the same entry reads back.
            Assert.Throws<ZipException>(() => ReadEntry(reader, "secret.txt"));
            reader.Password = "pw";
            Assert.Equal(text, ReadEntry(reader, "secret.txt"));
            reader.Close();
        }

        [Fact]
        public void ZipEntriesWithDataDescriptorsAndUtf8NamesReadBack()
        {
            string zip = Path.Combine(_dir, "streamed.zip");
            string text = string.Join(" ", new string[200]).Replace(" ", "streamed ");
            // The platform's ZipArchive cannot seek back over the wrapped stream, so it writes a
            // data descriptor after the entry. The non-ASCII name checks that UTF-8 names are read
            // back.
            using (FileStream file = File.Create(zip))
            using (var archive = new System.IO.Compression.ZipArchive(new UnseekableStream(file), System.IO.Compression.ZipArchiveMode.Create))
            using (var entry = new StreamWriter(archive.CreateEntry("café.txt").Open()))
                entry.Write(text);
            ZipReader reader = new ZipReader(zip);
            Assert.Equal(ZipFlags.HasDataDescriptor, reader.Files["café.txt"].Flags & ZipFlags.HasDataDescriptor);
            Assert.Equal(text, ReadEntry(reader, "café.txt"));
            reader.Close();
        }

        /// <summary>A stream that can't seek, so a writer has to use data descriptors.</summary>
        private sealed class UnseekableStream : Stream
        {
            private readonly Stream _inner;
            public UnseekableStream(Stream inner) { _inner = inner; }
            /// <summary>
            /// CanRead is false, so ZipArchive in Create mode only writes through this wrapper.
            /// </summary>
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { _inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { _inner.Write(buffer, offset, count); }
        }

        private static string ReadEntry(ZipReader reader, string name)
        {
            // Opens the entry's stream and decodes it as ASCII. The test texts contain only ASCII.
            using (Stream s = reader.Open(reader.Files[name]))
                return new StreamReader(s, Encoding.ASCII).ReadToEnd();
        }

        [Fact]
        public void ZipHandlerAnswersConcurrentRequestsEachWithItsEntry()
        {
            string zip = Path.Combine(_dir, "many.zip");
            ZipWriter writer = new ZipWriter(zip);
            // Sixteen entries, each 50000 copies of one letter, so a body mixed up with another
            // entry's shows up as a wrong letter.
            for (int i = 0; i < 16; i++)
                writer.Add(Encoding.ASCII.GetBytes(new string((char)('a' + i), 50000)), i + ".txt");
            writer.Close();
            string maps = WithLocations(string.Format("<location virtualPath='/zip/' physicalPath='{0}' handler='zip'/>", zip));
            using (var server = new TestServer(maps))
            {
                string[] bodies = new string[16];
                Thread[] threads = new Thread[16];
                for (int i = 0; i < 16; i++)
                {
                    // Each thread captures its own copy of the index, not the loop variable that
                    // keeps changing.
                    int n = i;
                    threads[i] = new Thread(() => bodies[n] = server.Send("GET", "/zip/" + n + ".txt").Body);
                    threads[i].Start();
                }
                for (int i = 0; i < 16; i++)
                {
                    // Each thread is joined before its body is checked.
                    threads[i].Join();
                    Assert.Equal(new string((char)('a' + i), 50000), bodies[i]);
                }
            }
        }

        [Fact]
        public void ZipEntryDated1980ReadsBackWithItsDate()
        {
            string zip = Path.Combine(_dir, "old.zip");
            // Zip timestamps store seconds in two-second steps, so an even seconds value like 30
            // can come back exactly. The year is the first one the zip date field can hold.
            DateTime date = new DateTime(1980, 6, 15, 10, 20, 30);
            ZipWriter writer = new ZipWriter(zip);
            writer.Add(new MemoryStream(Encoding.ASCII.GetBytes("old")), "old.txt", date, FileAttributes.Normal);
            writer.Close();
            ZipReader reader = new ZipReader(zip);
            Assert.Equal(date, reader.Files["old.txt"].FileTime);
            reader.Close();
        }

        [Fact]
        public void ProxyForwardsToAnotherLocationOfTheSameServer()
        {
            // The "+" in the file name checks that %2B in the url parameter decodes to "+" and not
            // to a space. The PHP page echoes the Accept header that the proxy sends.
            File.WriteAllText(Path.Combine(_dir, "a+b.txt"), "plus");
            File.WriteAllText(Path.Combine(_dir, "accept.php"), "<?php echo $_SERVER['HTTP_ACCEPT'];");
            // The doubled braces leave a literal {port} in the map text. The "/fetch" location
            // takes its target from the url query parameter.
            string maps = WithLocations(string.Format("<location virtualPath='/proxy/' handler='proxy' prefix='http://127.0.0.1:{{port}}/sub/'/><location virtualPath='/fetch' handler='proxy'/><location virtualPath='/php/' physicalPath='{0}' handler='php'/>", _dir));
            using (var server = new TestServer(maps))
            {
                Assert.Equal("plus", server.Send("GET", "/fetch?url=http%3A%2F%2F127.0.0.1%3A" + server.Port + "%2Fa%2Bb.txt").Body);
                // With force=RDF, the request reaching the PHP page is expected to carry
                // "application/rdf+xml" as its Accept header.
                Assert.Equal("application/rdf+xml", server.Send("GET", "/fetch?force=RDF&url=http://127.0.0.1:" + server.Port + "/php/accept.php").Body);

                Response r = server.Send("GET", "/proxy/page.html");
                Assert.Equal(200, r.Status);
                Assert.Equal("<p>page</p>", r.Body);
                Assert.Equal("text/html", r.Headers["Content-Type"]);
                Assert.Equal(404, server.Send("GET", "/proxy/missing.html").Status);
            }
        }

        [Fact]
        public void KeepAliveSettingAndBadRequestLine()
        {
            try
            {
                // With keepAlive off, the response must say "Connection: close" and the server
                // must close the connection.
                using (var server = new TestServer(Files() + "<settings keepAlive='false'/>"))
                using (HttpConnection c = server.Connect())
                {
                    Assert.Equal("close", c.Send("GET", "/hello.txt").Headers["Connection"]);
                    Assert.True(c.Closed());
                }
            }
            finally
            {
                // Starts a server with keepAlive on again, so tests that run later see keep-alive
                // restored.
                new TestServer(Files() + "<settings keepAlive='true'/>").Dispose();
            }
            using (var server = new TestServer(Files()))
            {
                using (HttpConnection c = server.Connect())
                {
                    Response first = c.Send("GET", "/hello.txt");
                    // By default no Connection header is sent, and a second request on the same
                    // connection is answered.
                    Assert.Null(first.Headers["Connection"]);
                    Assert.Equal("hello world", c.Send("GET", "/hello.txt").Body);
                }
                using (HttpConnection c = server.Connect())
                {
                    // A malformed request line gets 400 with a body and "Connection: close".
                    Response bad = c.SendRaw("NONSENSE\r\n\r\n");
                    Assert.Equal(400, bad.Status);
                    Assert.Contains("Bad Request", bad.Body);
                    Assert.Equal("close", bad.Headers["Connection"]);
                }
                using (HttpConnection c = server.Connect())
                    Assert.Equal(400, c.SendRaw("GET /hello.txt HTTP/1.1\r\nHost: localhost\r\nNoColon\r\n\r\n").Status);
            }
        }

        [Fact]
        public void PauseAnswersServiceUnavailableUntilContinue()
        {
            using (var server = new TestServer(Files()))
            {
                // While the configuration is paused, requests get 503. Continue restores normal
                // answers.
                server.Configuration.Pause();
                Assert.Equal(503, server.Send("GET", "/hello.txt").Status);
                server.Configuration.Continue();
                Assert.Equal(200, server.Send("GET", "/hello.txt").Status);
            }
        }
    }
}
