/*
 * Checks the panel's http method and its update methods against a separate server process that
 * echoes requests and reports the version passed to it. WithServer starts the server before the
 * panel and kills it once the test ends. Echo unwraps the panel's reply: an HTTP status and a body
 * that holds the server's JSON account of the request it got.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace ElbeRa.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// The address and port the panel is allowed to reach; the tests below call no other port.
        /// </summary>
        const string Url = "http://127.0.0.1:18431";

        static Dictionary<string, object> Echo(object data)
        {
            var reply = (Dictionary<string, object>)data;
            // A status that is not 200 fails here, before the body is parsed.
            Assert.Equal(200, reply["status"]);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)reply["body"]);
        }

        // The panel, started by the host stand-in, with the server stand-in answering latest.
        static void WithServer(string latest, System.Action<PanelRun> test)
        {
            using (var server = PanelRun.Server(latest))
            using (var panel = new PanelRun())
            {
                // The finally kills the server even when an assertion throws, before the panel is
                // disposed.
                try { test(panel); }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void HttpGetAndPostReachTheServer()
        {
            WithServer("0.2.5", panel =>
            {
                var get = Echo(PanelRun.Ok(panel.Call("http", new { url = Url + "/api/ping" })));
                Assert.Equal("GET", get["method"]);
                Assert.Equal("/api/ping", get["path"]);
                // The lower-case "post" is sent as "POST", as the check below shows.
                var post = Echo(PanelRun.Ok(panel.Call("http", new
                {
                    url = Url + "/api/jobs", method = "post", body = "{\"n\":1}",
                    headers = new Dictionary<string, object> { { "Authorization", "Bearer abc" }, { "X-Trace", "7" }, { "Content-Type", "text/plain" } }
                })));
                Assert.Equal("POST", post["method"]);
                Assert.Equal("{\"n\":1}", post["body"]);
                // StartsWith allows a suffix after the media type, such as a charset parameter.
                Assert.StartsWith("text/plain", (string)post["contentType"]);
                Assert.Equal("Bearer abc", post["authorization"]);
                // The echoed header names are in lower case, so X-Trace is looked up as x-trace.
                Assert.Equal("7", ((Dictionary<string, object>)post["headers"])["x-trace"]);
            });
        }

        [Fact]
        public void HttpOutsideTheServerOrWithNoServerFails()
        {
            using (var panel = new PanelRun())
            {
                var other = panel.Call("http", new { url = "http://127.0.0.2:18431/api/ping" });
                Assert.Equal("只能连接图醒服务器", other["error"]);
                // This URL starts with the allowed address as a string but names another host, so
                // a plain prefix test would let it through.
                Assert.Equal("只能连接图醒服务器", panel.Call("http", new { url = Url + ".evil/x" })["error"]);
                // Nothing listens on the configured port: an error reply, not a hang.
                Assert.False((bool)panel.Call("http", new { url = Url + "/api/ping" })["ok"]);
                // update.status needs the server too, so it fails the same way.
                Assert.False((bool)panel.Call("update.status")["ok"]);
            }
        }

        [Fact]
        public void UpdateStatusTellsTheNewerVersion()
        {
            WithServer("0.3.0", panel =>
            {
                var status = (Dictionary<string, object>)PanelRun.Ok(panel.Call("update.status"));
                Assert.Equal("0.2.4", status["current"]);
                Assert.Equal("0.3.0", status["latest"]);
                // available is true because 0.3.0 is newer than the panel's 0.2.4.
                Assert.Equal(true, status["available"]);
            });
        }

        [Fact]
        public void UpdateStartRunsTheInstallerWhichWaitsForTheHost()
        {
            WithServer("0.2.5", panel =>
            {
                // A version that contains a path is refused, and the error text repeats the value
                // that was given.
                Assert.Equal("版本号无效：../0.2.5", panel.Call("update.start", new { version = "../0.2.5" })["error"]);
                Assert.Equal(true, PanelRun.Ok(panel.Call("update.start", new { version = "0.2.5" })));
                var installed = Path.Combine(panel.Home, "update", "installed.txt");
                // The installer is already downloaded, as ElbeRa-<version>.exe under the update
                // folder, when update.start replies.
                Assert.True(File.Exists(Path.Combine(panel.Home, "update", "ElbeRa-0.2.5.exe")));
                System.Threading.Thread.Sleep(1000);
                // After a second, with the host still running, nothing has been installed.
                Assert.False(File.Exists(installed));
                panel.Process.Kill();   // CorelDRAW closes
                Assert.True(PanelRun.WaitFor(() => File.Exists(installed)));
                // The installer writes the version in four parts, so 0.2.5 becomes 0.2.5.0.
                Assert.Equal("0.2.5.0", File.ReadAllText(installed).Trim());
            });
        }
    }
}
