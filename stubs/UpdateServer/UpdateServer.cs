// Stand-in for SyveRio's update server: serves on 127.0.0.1 every route that LanmeLiaWeb's
// gateways call, under the stage path /Prod, from a folder holding versions.json (an array of
// {ProductId, VersionNumber, UpdatePayloadId, ReleaseDate}), parts.json (an array of
// {Id, ProductName, InstallerProduct}) and payloads/<UpdatePayloadId> (the installer or firmware
// bytes). What is PUT or DELETEd is kept in those files.
//   dotnet run --project stubs/UpdateServer -- <port> <folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace UpdateServer
{
    public class UpdateServer : IDisposable
    {
        private const string Stage = "/Prod";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly object _lock = new object();

        public UpdateServer(int port, string folder)
        {
            _folder = folder;
            Endpoint = $"http://127.0.0.1:{port}{Stage}";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>What UpdateContextConfiguration.UpdateEndpoint is set to.</summary>
        public string Endpoint { get; }

        public static void Main(string[] args)
        {
            using (var server = new UpdateServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine($"Serving {args[1]} at {server.Endpoint}; Enter stops.");
                Console.ReadLine();
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private string FilePath(string name) => Path.Combine(_folder, name);

        private JsonArray Read(string name)
            => File.Exists(FilePath(name)) ? JsonNode.Parse(File.ReadAllText(FilePath(name))).AsArray() : new JsonArray();

        private void Write(string name, JsonArray array) => File.WriteAllText(FilePath(name), array.ToJsonString());

        private static string Text(JsonNode node, string property) => node?[property]?.GetValue<string>();

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            int status = 200;
            string contentType = "application/json";
            byte[] body;
            try
            {
                lock (_lock)
                    body = Route(request.HttpMethod, path.StartsWith(Stage) ? path.Substring(Stage.Length) : path, query, Body(request), ref status, ref contentType);
            }
            catch (Exception e)
            {
                status = 400;
                contentType = "text/plain";
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private byte[] Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string body, ref int status, ref string contentType)
        {
            byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null");
            byte[] NotFound(ref int code) { code = 404; return Encoding.UTF8.GetBytes("{\"message\":\"Not Found\"}"); }

            var versions = Read("versions.json");
            var parts = Read("parts.json");
            JsonNode Version(string product, string number)
                => versions.FirstOrDefault(v => Text(v, "ProductId") == product && Text(v, "VersionNumber") == number);

            if (method == "GET" && path == "/version/product/")
                return Json(new JsonArray(versions.Where(v => Text(v, "ProductId") == query["ProductId"]).Select(v => v.DeepClone()).ToArray()));
            if (method == "GET" && path == "/version")
                return Version(query["ProductId"], query["VersionNumber"]) is JsonNode version ? Json(version) : NotFound(ref status);
            if (method == "GET" && path.StartsWith("/update/"))
            {
                var id = path.Substring("/update/".Length);
                contentType = "text/plain";
                return File.Exists(FilePath(Path.Combine("payloads", id)))
                    ? Encoding.UTF8.GetBytes($"{Endpoint}/payload/{id}") : NotFound(ref status);
            }
            if (method == "GET" && path.StartsWith("/payload/"))
            {
                contentType = "application/octet-stream";
                var file = FilePath(Path.Combine("payloads", Path.GetFileName(path)));
                return File.Exists(file) ? File.ReadAllBytes(file) : NotFound(ref status);
            }
            if (method == "GET" && path.StartsWith("/product/part/"))
                return parts.FirstOrDefault(p => Text(p, "Id") == path.Substring("/product/part/".Length)) is JsonNode part ? Json(part) : NotFound(ref status);
            if (method == "GET" && path == "/product/part")
                return Json(parts);
            if (method == "PUT" && path == "/product/part")
            {
                var part = JsonNode.Parse(body);
                parts.Where(p => Text(p, "Id") == Text(part, "Id")).ToList().ForEach(p => parts.Remove(p));
                parts.Add(part);
                Write("parts.json", parts);
                return Json(new JsonObject { ["Id"] = Text(part, "Id") });
            }
            if (method == "PUT" && path == "/update/version")
            {
                var version = JsonNode.Parse(body)["VersionInfo"];
                versions.Remove(Version(Text(version, "ProductId"), Text(version, "VersionNumber")));
                versions.Add(version.DeepClone());
                Write("versions.json", versions);
                return Json(new JsonObject { ["ProductId"] = Text(version, "ProductId"), ["VersionNumber"] = Text(version, "VersionNumber") });
            }
            if (method == "DELETE" && path == "/version/product/")
            {
                var form = HttpUtility.ParseQueryString(body);
                if (!versions.Remove(Version(form["ProductId"], form["VersionNumber"])))
                    return NotFound(ref status);
                Write("versions.json", versions);
                return Json(new JsonObject());
            }
            return NotFound(ref status);
        }
    }
}
