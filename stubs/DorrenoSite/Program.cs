// Stand-in for the Dorreno web site (https://dorreno.com) and the app service (https://app-service.example): an HttpListener on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorrenoSite
{
    public static class Program
    {
        // A workflow: its schema and the function computing its outputs from the posted inputs
        // (input id -> values of all branches in order); the function throws to report an error.
        class Workflow
        {
            public SchemaParam[] Inputs, Outputs;
            public Func<Dictionary<string, List<string>>, Dictionary<string, JToken>> Run;
        }

        class SchemaParam { public string Id, Label, Type, Description; public object Data; }

        static SchemaParam Param(string id, string label, string type, string description, object data) =>
            new SchemaParam { Id = id, Label = label, Type = type, Description = description, Data = data };

        static readonly Dictionary<string, Workflow> Workflows = new Dictionary<string, Workflow>
        {
            ["join-upper"] = new Workflow
            {
                Inputs = new[] { Param("a", "A", "Text", "First text", "hello"), Param("b", "B", "Text", "Second text", "world") },
                Outputs = new[] { Param("text", "Text", "Text", "The values of A then B joined with spaces, upper-cased", null),
                                  Param("words", "Words", "Text", "Each value of A then B, upper-cased", null) },
                Run = inp =>
                {
                    var words = inp["a"].Concat(inp["b"]).Select(s => s.ToUpperInvariant()).ToList();
                    return new Dictionary<string, JToken> { ["text"] = new JArray(string.Join(" ", words)), ["words"] = new JArray(words) };
                }
            },
            ["sum"] = new Workflow
            {
                Inputs = new[] { Param("x", "X", "Number", "Numbers to add", 1), Param("y", "Y", "Number", "More numbers to add", 2) },
                Outputs = new[] { Param("sum", "Sum", "Number", "The sum of all values of X and Y", null) },
                Run = inp =>
                {
                    double total = 0;
                    foreach (var s in inp["x"].Concat(inp["y"]))
                    {
                        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                            throw new Exception($"'{s}' is not a number");
                        total += v;
                    }
                    return new Dictionary<string, JToken> { ["sum"] = new JArray(total) };
                }
            },
        };

        static readonly Dictionary<string, int> Instances = new Dictionary<string, int>(); // instance id -> runs
        static readonly Dictionary<string, byte[]> Uploads = new Dictionary<string, byte[]>();
        static string baseUrl, agentFile, filesDir;

        public static void Main(string[] args)
        {
            int port = 8787;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--agent") agentFile = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--files") filesDir = Path.GetFullPath(args[i + 1]);
                else throw new ArgumentException("Unknown option " + args[i] + " (options: --port N --agent file.js --files DIR)");
            }
            baseUrl = $"http://127.0.0.1:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine($"DorrenoSite listening on {baseUrl} (agent: {agentFile ?? "none"}, files: {filesDir ?? "none"})");
            while (true)
            {
                var ctx = listener.GetContext();
                string note = "";
                int status;
                try { status = Handle(ctx, ref note); }
                catch (Exception ex) { status = Send(ctx, 500, new { error = ex.Message }); note = ex.Message; }
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {status} {note}".TrimEnd());
            }
        }

        static int Handle(HttpListenerContext ctx, ref string note)
        {
            var req = ctx.Request;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string[] parts = path.Trim('/').Split('/');
            bool get = req.HttpMethod == "GET", post = req.HttpMethod == "POST";
            string auth = req.Headers["Authorization"];
            bool bearer = auth != null && auth.StartsWith("Bearer ") && auth.Substring(7).Trim().Length > 0;

            if (get && path == "/dashboard")
            {
                string script = agentFile != null ? File.ReadAllText(agentFile) : "";
                return SendBytes(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                    "<!DOCTYPE html>\n<html><head><title>Dorreno</title></head><body>\n<script>\n" + script + "\n</script>\n</body></html>\n"));
            }
            if (get && parts[0] == "files" && parts.Length > 1 && filesDir != null)
            {
                string file = Path.GetFullPath(Path.Combine(filesDir, path.Substring("/files/".Length)));
                if (!file.StartsWith(filesDir + Path.DirectorySeparatorChar) || !File.Exists(file)) return Send(ctx, 404, new { error = "not found" });
                return SendBytes(ctx, 200, ContentType(file), File.ReadAllBytes(file));
            }
            if (get && parts[0] == "uploads" && parts.Length == 2)
            {
                lock (Uploads)
                    if (Uploads.TryGetValue(parts[1], out byte[] bytes)) return SendBytes(ctx, 200, ContentType(parts[1]), bytes);
                return Send(ctx, 404, new { error = "not found" });
            }
            if (parts.Length >= 3 && parts[0] == "api" && parts[1] == "v1")
            {
                if (!Workflows.TryGetValue(parts[2], out Workflow wf)) return Send(ctx, 404, new { error = $"Unknown workflow '{parts[2]}'" });
                if (get && parts.Length == 4 && parts[3] == "schema") return Send(ctx, 200, new { Inputs = wf.Inputs, Outputs = wf.Outputs });
                if (post && parts.Length == 3)
                {
                    if (!bearer) return Send(ctx, 401, new { error = "Missing Authorization: Bearer <API key>" });
                    return Execute(ctx, parts[2], wf, ReadJson(ctx), ref note);
                }
            }
            if (post && path == "/api/upload/supabase")
            {
                if (!bearer) return Send(ctx, 401, new { error = "Missing Authorization: Bearer <API key>" });
                // A bad body is answered 200 {"error"}, the answer UploadImageComponent reads as an API error.
                JObject body = ReadJson(ctx);
                string b64 = (string)body?["base64Image"], filename = (string)body?["filename"];
                if (string.IsNullOrEmpty(b64) || string.IsNullOrEmpty(filename))
                    return Send(ctx, 200, new { error = "Body must be {\"base64Image\",\"filename\"}" });
                byte[] data;
                try { data = Convert.FromBase64String(b64); }
                catch (FormatException) { return Send(ctx, 200, new { error = "base64Image is not valid base64" }); }
                bool png = data.Length > 4 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
                if (!png && !(data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF))
                    return Send(ctx, 200, new { error = "base64Image is not a PNG or JPEG image" });
                string name;
                lock (Uploads)
                {
                    name = $"{Uploads.Count + 1}-{Regex.Replace(Path.GetFileName(filename), @"[^\w.-]", "_")}";
                    Uploads[name] = data;
                }
                note = $"stored {data.Length} bytes as {name}";
                return Send(ctx, 200, new { url = $"{baseUrl}/uploads/{name}" });
            }
            return Send(ctx, 404, new { error = "not found" });
        }

        // Body: {"dorreno_instance_id", "data": {inputId: {path: [values]}}}.
        static int Execute(HttpListenerContext ctx, string id, Workflow wf, JObject body, ref string note)
        {
            if (body == null || !(body["data"] is JObject data)) return Send(ctx, 400, new { error = "Body must be {\"dorreno_instance_id\",\"data\":{...}}" });
            string instance = (string)body["dorreno_instance_id"];
            if (string.IsNullOrEmpty(instance)) instance = Guid.NewGuid().ToString("N");
            int run;
            lock (Instances) run = Instances[instance] = (Instances.TryGetValue(instance, out int n) ? n : 0) + 1;

            var inputs = new Dictionary<string, List<string>>();
            foreach (var p in wf.Inputs)
                inputs[p.Id] = (data[p.Id] as JObject)?.Properties().SelectMany(b => b.Value.Values<string>()).Where(v => v != null).ToList() ?? new List<string>();

            string status = null, error = null;
            var outputs = new List<object>();
            try
            {
                foreach (var kv in wf.Run(inputs)) outputs.Add(new { Id = kv.Key, Data = kv.Value });
                status = $"{id}: run {run} of instance {instance}";
            }
            catch (Exception ex) { error = $"{id}: {ex.Message}"; }
            note = error ?? status;
            var metadata = JsonConvert.SerializeObject(new { statusMessage = status, errorMessage = error });
            return Send(ctx, 200, new { metadata, dorreno_instance_id = instance, data = outputs });
        }

        static JObject ReadJson(HttpListenerContext ctx)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                try { return JToken.Parse(r.ReadToEnd()) as JObject; }
                catch (JsonException) { return null; }
        }

        static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".glb": return "model/gltf-binary";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        static int Send(HttpListenerContext ctx, int status, object json) =>
            SendBytes(ctx, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(json)));

        static int SendBytes(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            return status;
        }
    }
}
