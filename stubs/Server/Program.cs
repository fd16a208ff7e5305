/*
 * Stand-in for the panel's online server, on HttpListener at the address that config.json names.
 *   Server.exe <config.json> [latest version, by default 0.2.5]
 * GET /update/latest answers {"version": latest}; GET /update/{version} answers the bytes of the
 * installer stand-in beside it; any other request is echoed back as JSON: its method, path,
 * content type, authorization and x- headers, and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Server
{
    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: Server.exe <config.json> [latest version]"); return 2; }
            var server = ((string)Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]))["server"]).TrimEnd('/');
            var latest = args.Length > 1 ? args[1] : "0.2.5";
            var installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe");
            var listener = new HttpListener();
            listener.Prefixes.Add(server + "/");
            listener.Start();
            Console.WriteLine("listening on " + server);
            while (true)
            {
                var context = listener.GetContext();
                try { Answer(context, latest, installer); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            }
        }

        static void Answer(HttpListenerContext context, string latest, string installer)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            byte[] body;
            string type = "application/json";
            if (request.HttpMethod == "GET" && path == "/update/latest")
                body = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "version", latest } }));
            else if (request.HttpMethod == "GET" && path.StartsWith("/update/"))
            {
                body = File.ReadAllBytes(installer);
                type = "application/octet-stream";
            }
            else
            {
                var headers = new Dictionary<string, object>();
                foreach (string name in request.Headers.AllKeys)
                    if (name.StartsWith("x-", StringComparison.OrdinalIgnoreCase)) headers[name.ToLowerInvariant()] = request.Headers[name];
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                body = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
                {
                    { "method", request.HttpMethod }, { "path", path }, { "contentType", request.ContentType },
                    { "authorization", request.Headers["Authorization"] }, { "headers", headers }, { "body", text }
                }));
            }
            Console.WriteLine(request.HttpMethod + " " + path);
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
