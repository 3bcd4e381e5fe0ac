using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZalnoNo.Tests
{
    /// <summary>
    /// The program started as the README starts it (mono-service, the shipped config.xml, ZalnoNo.dll
    /// from the GAC), with its XMLA application behind a handler="aspx" location.
    /// </summary>
    public class ProgramTests
    {
        private static void Run(string file, string args)
        {
            Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void XmlaServiceAnswersSoapThroughTheStartedProgram()
        {
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../004_ZalnoNoWebServer/bin"));
            string lockFile = Path.Combine(Path.GetTempPath(), "zalnono-test-" + Guid.NewGuid().ToString("N") + ".lock");
            Run("mono-service", string.Format("-l:{0} -d:{1} {1}/ZalnoNoWebServer.exe", lockFile, bin));
            try
            {
                TcpClient client = null;
                for (int i = 0; client == null && i < 100; i++)
                {
                    try { client = new TcpClient("127.0.0.1", 8080); }
                    catch (SocketException) { Thread.Sleep(200); }
                }
                Assert.NotNull(client);
                using (HttpConnection c = new HttpConnection(client.GetStream()))
                {
                    Response r = c.Send("POST", "/xmla/Service.asmx",
                        "Content-Type: text/xml; charset=utf-8\r\nSOAPAction: \"urn:schemas-microsoft-com:xml-analysis:Execute\"\r\n",
                        "<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body><Execute xmlns='urn:schemas-microsoft-com:xml-analysis'>" +
                        "<Command><Statement>SELECT name FROM customers ORDER BY id</Statement></Command>" +
                        "<Properties><PropertyList><UserName>test</UserName><Password>shop</Password></PropertyList></Properties></Execute></soap:Body></soap:Envelope>");
                    Assert.Equal(200, r.Status);
                    Assert.Contains("<row><name>Ann</name></row><row><name>Bo</name></row>", r.Body);
                }
            }
            finally
            {
                Run("sh", string.Format("-c \"kill $(cat {0}); while kill -0 $(cat {0}) 2>/dev/null; do sleep 0.2; done; rm -f {0}\"", lockFile));
            }
        }
    }
}
