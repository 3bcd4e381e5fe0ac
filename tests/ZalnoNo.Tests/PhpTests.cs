/*
 * Runs one PHP script through the php handler for both GET and POST. It checks that the query,
 * form body, cookie, a header set by the script and a status code set by the script all reach the
 * response.
 */
using System.IO;
using Xunit;

namespace ZalnoNo.Tests
{
    public class PhpTests
    {
        [Fact]
        public void ScriptsRunThroughTheEngineForGetAndPost()
        {
            string dir = TestServer.TempDir();
            File.WriteAllText(Path.Combine(dir, "echo.php"),
                "<?php header('X-Script: echo'); if (isset($_POST['code'])) http_response_code((int)$_POST['code']);\n" +
                "echo $_SERVER['REQUEST_METHOD'], ' q=', $_GET['q'] ?? '', ' name=', $_POST['name'] ?? '', ' c=', $_COOKIE['c'] ?? '';");
            // The second location maps a virtual path straight to the script file, so "/echo/more"
            // runs echo.php with "/more" beyond it.
            string maps = string.Format("<map><location virtualPath='/' physicalPath='{0}' handler='php'/><location virtualPath='/echo' physicalPath='{1}' handler='php'/></map>", dir, Path.Combine(dir, "echo.php"));
            using (var server = new TestServer(maps))
            {
                Response get = server.Send("GET", "/echo.php?q=hi%20there", "Cookie: c=oat\r\n");
                Assert.Equal(200, get.Status);
                Assert.Equal("GET q=hi there name= c=oat", get.Body);
                Assert.Equal("echo", get.Headers["X-Script"]);

                // The form body is percent-encoded UTF-8, and the script sets the 201 status from
                // the posted code field.
                Response post = server.Send("POST", "/echo.php?q=1", "Content-Type: application/x-www-form-urlencoded\r\n", "name=J%C3%BCrgen&code=201");
                Assert.Equal(201, post.Status);
                Assert.Equal("POST q=1 name=Jürgen c=", post.Body);

                Assert.Equal(404, server.Send("GET", "/missing.php").Status);
                // A request below the file-mapped location still runs the script, this time with
                // no query, form or cookie.
                Assert.Equal("GET q= name= c=", server.Send("GET", "/echo/more").Body);
            }
        }
    }
}
