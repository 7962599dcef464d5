// Stand-in for the processing centre: the HTTP side (billing, connection plan, CheckNetwork, HttpUpdater).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace ProcessingServer
{
    public sealed partial class Server : IDisposable
    {
        const string SignKey = "YOUR_SIGNING_KEY";       // HMAC key of ServiceServer.EnCrypt
        const string PlanKey = "PLACEHOLDER_KEY!";       // AES key of the connection plan (020 AppConfig)
        readonly HttpListener http = new HttpListener();
        readonly object dataLock = new object();
        JsonObject data;
        long nextId = DateTime.UtcNow.Ticks / 10000000 % 100000000;
        public int Port { get; }
        public string Dir { get; }
        public string RecordsFile => Path.Combine(Dir, "records.jsonl");
        /// <summary>Everything the terminal sent that the server keeps (payments, encashments, uploads...), newest last.</summary>
        public ConcurrentQueue<JsonObject> Records { get; } = new ConcurrentQueue<JsonObject>();

        Server(int port, string dataFile)
        {
            Port = port;
            Dir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
            // what it was sent before a restart (checks, payments...) still stands
            if (File.Exists(RecordsFile))
                foreach (string line in File.ReadAllLines(RecordsFile)) Records.Enqueue(JsonNode.Parse(line).AsObject());
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            new Thread(HttpLoop) { IsBackground = true, Name = "http" }.Start();
            StartSockets();
        }

        /// <summary>Starts the stand-in on 127.0.0.1:port (Monitor1 on port+1, Updater1 on port+2) with the given data file.</summary>
        public static Server Start(int port, string dataFile) => new Server(port, dataFile);

        public void Dispose()
        {
            StopSockets();
            StopBroker();
            http.Close();
        }

        void Record(string kind, JsonObject body)
        {
            var rec = new JsonObject { ["Kind"] = kind, ["At"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["Body"] = body.DeepClone() };
            Records.Enqueue(rec);
            lock (dataLock) File.AppendAllText(RecordsFile, rec.ToJsonString() + "\n");
        }

        long NewId() => Interlocked.Increment(ref nextId);

        void HttpLoop()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var rq = ctx.Request;
            var rs = ctx.Response;
            try
            {
                string path = rq.Url.AbsolutePath;
                byte[] body = null;
                if (rq.HttpMethod == "POST" && path == "/")
                    body = Encoding.UTF8.GetBytes(Billing(ReadBody(rq)));
                else if (rq.HttpMethod == "GET" && path.EndsWith("connection-plan"))
                    body = Encoding.UTF8.GetBytes(ConnectionPlan());
                else if (rq.HttpMethod == "GET" && path.EndsWith("check-network"))
                    body = Encoding.UTF8.GetBytes("170" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                else if (rq.Headers["sign"] != Sign(rq.Url.PathAndQuery))
                    rs.StatusCode = 403;
                else if (rq.HttpMethod == "POST" && path.StartsWith("/prepare/"))
                    body = Encoding.UTF8.GetBytes(Upload(path.Substring(9), ReadBody(rq)));
                else if (path.StartsWith("/updater/") || path.StartsWith("/download/"))
                {
                    ServeFile(rq, rs);
                    return;
                }
                else rs.StatusCode = 404;
                if (body != null)
                {
                    rs.ContentType = "application/json; charset=utf-8";
                    rs.ContentLength64 = body.Length;
                    rs.OutputStream.Write(body, 0, body.Length);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                try { rs.StatusCode = 500; } catch (Exception) { }
            }
            try { rs.Close(); } catch (Exception) { }
        }

        static string ReadBody(HttpListenerRequest rq)
        {
            using (var r = new StreamReader(rq.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        public static string Sign(string source)
        {
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(SignKey)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(source))).ToLower();
        }

        /// <summary>The address dictionary of a terminal run here: every key points at this server.</summary>
        public Dictionary<string, (string Domain, int Port)> Addresses()
        {
            string url = $"http://127.0.0.1:{Port}";
            return new Dictionary<string, (string, int)>
            {
                ["Billing1"] = (url + "/", Port), ["HttpUpdater"] = (url, Port), ["ConnectionPlan1"] = (url + "/connection-plan", Port),
                ["CheckNetwork"] = (url + "/check-network", Port), ["Monitor1"] = ("127.0.0.1", Port + 1), ["Updater1"] = ("127.0.0.1", Port + 2),
                ["MQ"] = ("127.0.0.1", MqPort), ["ResquerServer"] = ("127.0.0.1", Port + 3), ["ResquerHost"] = ("127.0.0.1", Port + 3),
            };
        }

        string ConnectionPlan()
        {
            var plan = new JsonObject();
            foreach (var a in Addresses()) plan[a.Key] = new JsonObject { ["Domain"] = a.Value.Domain, ["Port"] = a.Value.Port };
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(PlanKey);
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plan.ToJsonString()), aes.IV);
                return Convert.ToBase64String(cipher) + " " + Convert.ToBase64String(aes.IV);
            }
        }

        // ServiceServer.SendDataToServer: Upload {Packet (lzma), Point, Date, CommandId[, FileName]} -> Response {Type, Value}
        string Upload(string kind, string json)
        {
            var upload = JsonNode.Parse(json).AsObject();
            byte[] text = Lzma.Decompress(Convert.FromBase64String((string)upload["Packet"]));
            string dir = Path.Combine(Dir, "uploads", kind);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, $"{upload["Point"]}-{upload["CommandId"]}-{(string)upload["FileName"] ?? (string)upload["Date"] ?? "data"}");
            File.WriteAllBytes(file, text);
            upload.Remove("Packet");
            upload["File"] = file;
            upload["Length"] = text.Length;
            Record("Upload/" + kind, upload);
            return new JsonObject { ["Type"] = "Success", ["Value"] = text.Length }.ToJsonString();
        }

        // HEAD (size and name) and GET (with Range) of an update package, a patch or a file.
        void ServeFile(HttpListenerRequest rq, HttpListenerResponse rs)
        {
            string path = rq.Url.AbsolutePath;
            bool base64 = path.EndsWith("-base64");
            var q = System.Web.HttpUtility.ParseQueryString(rq.Url.Query);
            string file = null;
            if (path.StartsWith("/updater/new-version"))
            {
                string repo = string.IsNullOrEmpty(q["repository"]) ? "stable" : q["repository"];
                file = NewestPackage(Path.Combine(Dir, "updates", repo), q["current_version"]);
            }
            else if (!string.IsNullOrEmpty(q["file_name"]))
            {
                string candidate = Path.Combine(Dir, "updates", path.StartsWith("/updater/patch") ? "patch" : "files", Path.GetFileName(q["file_name"]));
                if (File.Exists(candidate)) file = candidate;
            }
            if (file == null)
            {
                rs.StatusCode = 204;
                rs.Close();
                return;
            }
            byte[] raw = File.ReadAllBytes(file);
            byte[] content = base64 ? Encoding.UTF8.GetBytes(Convert.ToBase64String(raw)) : raw;
            long from = 0;
            string range = rq.Headers["Range"];
            if (range != null && range.StartsWith("bytes=")) from = long.Parse(range.Substring(6).Split('-')[0]);
            rs.AddHeader("file_name", Path.GetFileName(file));
            rs.AddHeader("md5-hash", Convert.ToBase64String(MD5.HashData(raw)));
            if (from > 0) rs.StatusCode = 206;
            rs.ContentLength64 = content.Length - from;
            if (rq.HttpMethod == "GET") rs.OutputStream.Write(content, (int)from, (int)(content.Length - from));
            rs.Close();
        }

        // The package whose name (without .tar.lzma) is the highest version above the current one.
        static string NewestPackage(string dir, string current)
        {
            if (!Directory.Exists(dir)) return null;
            Version.TryParse(current ?? "0.0", out var cur);
            return Directory.GetFiles(dir)
                .Select(f => (File: f, Ok: Version.TryParse(Path.GetFileName(f).Split(new[] { ".tar" }, StringSplitOptions.None)[0], out var v), V: v))
                .Where(x => x.Ok && (cur == null || x.V > cur)).OrderBy(x => x.V).Select(x => x.File).LastOrDefault();
        }

        /// <summary>The newest version offered in updates/stable (for the Updater1 socket).</summary>
        string NewestVersion(string current, bool beta, out string file)
        {
            file = NewestPackage(Path.Combine(Dir, "updates", beta ? "beta" : "stable"), current);
            return file == null ? null : Path.GetFileName(file).Split(new[] { ".tar" }, StringSplitOptions.None)[0];
        }
    }

    /// <summary>The .lzma layout 020 Compressor writes: 5 bytes of properties, 8 bytes of size, then the data.</summary>
    static class Lzma
    {
        public static byte[] Decompress(byte[] packet)
        {
            long size = BitConverter.ToInt64(packet, 5);
            using (var input = new MemoryStream(packet, 13, packet.Length - 13))
            using (var lzma = new SharpCompress.Compressors.LZMA.LzmaStream(packet.Take(5).ToArray(), input, packet.Length - 13, size))
            using (var output = new MemoryStream())
            {
                lzma.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
