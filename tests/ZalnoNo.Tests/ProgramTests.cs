/*
 * Starts the real service executable with mono-service, waits until its port accepts connections,
 * runs a test against it over raw HTTP, and stops it again. WithProgram owns that lifetime: the
 * lock file named with -l receives the service's process id, and the finally block reads it back
 * to kill the process. One test uses the bin folder as built, serving the XMLA service; the other
 * copies the executable into a fresh folder with its own config.xml and a free port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZalnoNo.Tests
{
    /// <summary>
    /// The program started as the README starts it (mono-service, the config.xml beside the exe,
    /// ZalnoNo.dll from the GAC), with ASP.NET applications behind handler="aspx" locations.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Three levels up from the test output folder, then into the web server project's bin
        /// folder.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../ZalnoNo.WebServer/bin"));

        private static void Run(string file, string args)
        {
            // Waits only for the mono-service launcher to exit. The readiness loop in WithProgram
            // then waits for the service itself.
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>Runs test while the program in bin is started and answers on port.</summary>
        private static void WithProgram(string bin, int port, Action test)
        {
            // Each run gets its own lock file, so programs started by different tests don't share
            // a process id file.
            string lockFile = Path.Combine(Path.GetTempPath(), "zalnono-test-" + Guid.NewGuid().ToString("N") + ".lock");
            Run("mono-service", string.Format("-l:{0} -d:{1} {1}/ZalnoNoWebServer.exe", lockFile, bin));
            try
            {
                TcpClient client = null;
                // Polls up to 100 times with 200 ms between tries, about 20 seconds, before the
                // assertion below fails.
                for (int i = 0; client == null && i < 100; i++)
                {
                    try { client = new TcpClient("127.0.0.1", port); }
                    catch (SocketException) { Thread.Sleep(200); }
                }
                Assert.NotNull(client);
                client.Close();
                test();
            }
            finally
            {
                // Kills the process whose id is in the lock file and waits until it is gone, so
                // its port is free for the next test. Then it removes the lock file.
                Run("sh", string.Format("-c \"kill $(cat {0}); while kill -0 $(cat {0}) 2>/dev/null; do sleep 0.2; done; rm -f {0}\"", lockFile));
            }
        }

        [Fact]
        public void XmlaServiceAnswersSoapThroughTheStartedProgram()
        {
            // This uses the configuration shipped in Bin, so the test relies on that program
            // listening on 8080.
            WithProgram(Bin, 8080, () =>
            {
                using (HttpConnection c = new HttpConnection(new TcpClient("127.0.0.1", 8080).GetStream()))
                {
                    // The SOAPAction header names the Execute method. The credentials go in the
                    // PropertyList, which is read by Properties.ReadXml.
                    Response r = c.Send("POST", "/xmla/Service.asmx",
                        "Content-Type: text/xml; charset=utf-8\r\nSOAPAction: \"urn:schemas-microsoft-com:xml-analysis:Execute\"\r\n",
                        "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><Execute xmlns='urn:schemas-microsoft-com:xml-analysis'>" +
                        "<Command><Statement>SELECT name FROM customers ORDER BY id</Statement></Command>" +
                        "<Properties><PropertyList><UserName>test</UserName><Password>shop</Password></PropertyList></Properties></Execute></soap:Body></soap:Envelope>");
                    Assert.Equal(200, r.Status);
                    Assert.Contains("<row><name>Ann</name></row><row><name>Bo</name></row>", r.Body);

                    // This is the HTTP GET form of an asmx method, with its argument taken from
                    // the query string.
                    Response get = c.Send("GET", "/xmla/Service.asmx/HelloWorld?v=x");
                    Assert.Equal(200, get.Status);
                    Assert.Contains("Hello world! (x)", get.Body);
                }
            });
        }

        [Fact]
        public void AspNetPageSeesTheClientsAddress()
        {
            string bin = TestServer.TempDir(), site = TestServer.TempDir();
            int port = TestServer.FreePort();
            // The copy runs with its own config.xml, so this test controls the handler, the site
            // folder and the port.
            File.Copy(Path.Combine(Bin, "ZalnoNoWebServer.exe"), Path.Combine(bin, "ZalnoNoWebServer.exe"));
            File.WriteAllText(Path.Combine(bin, "config.xml"), string.Format(
                "<configuration xmlns='urn:webserver-schema'><map><location virtualPath='/' physicalPath='{0}' handler='aspx'/></map><listener port='{1}' ipAddress='localhost'/></configuration>",
                site, port));
            File.WriteAllText(Path.Combine(site, "ip.aspx"), "<%@ Page Language=\"C#\" %><%= Request.UserHostAddress %>");
            WithProgram(bin, port, () =>
            {
                TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.7"), 0));
                client.Connect("127.0.0.1", port);
                using (HttpConnection c = new HttpConnection(client.GetStream()))
                    Assert.Equal("127.0.0.7", c.Send("GET", "/ip.aspx").Body);
            });
        }
    }
}
