// Stand-in for the program's remote servers, for local runs and tests only: the sync server
// (ApiConfig.BaseUrl), the photo service (NetWork.baseServer: licence, payment, WeChat binding,
// update, orders, mail), the AI server that info/get_ai_node.php names, and the log server
// (LogReporter). One HttpListener on the loopback address serves them all, with state in memory.
// This file holds the listener, request parsing (form and multipart bodies) and routing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RALNERA.StandIn
{
    public sealed partial class StandInServer : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, Func<Request, Reply>> _routes =
            new Dictionary<string, Func<Request, Reply>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyValuePair<string, Func<Request, Reply>>> _routeOrder;
        private static readonly Regex PhotoPath =
            new Regex(@"/photos/([^/]+)/([^/]+)\.jpg$", RegexOptions.IgnoreCase);
        private HttpListener _listener;
        private Task _loop;
        private string _host = "127.0.0.1";

        public StandInServer(string version = null)
        {
            Version = string.IsNullOrWhiteSpace(version) ? "0.0.0" : version.Trim();
            AddSyncRoutes();
            AddPhotoServiceRoutes();
            AddAiRoutes();
            // Longest route first, so "/pc/info/ping.php" is taken by "info/ping.php", not "ping.php".
            _routeOrder = _routes.OrderByDescending(r => r.Key.Length).ToList();
        }

        /// <summary>The version that info/last_version.php reports.</summary>
        public string Version { get; }
        public int Port { get; private set; }
        /// <summary>Each request is written here as one line when set.</summary>
        public TextWriter Log { get; set; }
        public bool IsRunning => _listener != null && _listener.IsListening;

        public string BaseUrl => "http://" + _host + ":" + Port + "/";
        /// <summary>For the SyncBaseUrl app setting (ApiConfig.BaseUrl).</summary>
        public string SyncBaseUrl => BaseUrl + "api/";
        /// <summary>For NetWork.baseServer (no trailing slash; the code appends "/info/...").</summary>
        public string PhotoServiceBaseUrl => BaseUrl + "vx";
        /// <summary>For LogReporter's upload address.</summary>
        public string LogUploadUrl => BaseUrl + "vx/log/upload_log.php";
        /// <summary>What info/get_ai_node.php answers: a host name, since NetWork refuses raw IPs.</summary>
        public string AiBaseUrl => "http://localhost:" + Port + "/pc";

        /// <summary>Starts listening on the loopback address; a port of 0 or less picks a free one.</summary>
        public void Start(int port)
        {
            if (_listener != null) throw new InvalidOperationException("The stand-in server is already running.");
            if (port <= 0) port = FreePort();
            HttpListener listener = Listen(port, "127.0.0.1", "localhost");
            _host = "127.0.0.1";
            if (listener == null)
            {
                // Without a URL reservation Windows lets a plain user listen on localhost only.
                listener = Listen(port, "localhost");
                _host = "localhost";
                if (listener == null) throw new InvalidOperationException("Cannot listen on port " + port + ".");
            }
            _listener = listener;
            Port = port;
            _loop = Task.Run(() => AcceptLoop(listener));
        }

        public void Stop()
        {
            HttpListener listener = _listener;
            _listener = null;
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch { }
            try { _loop?.Wait(2000); } catch { }
        }

        public void Dispose() => Stop();

        private static HttpListener Listen(int port, params string[] hosts)
        {
            var listener = new HttpListener();
            foreach (string host in hosts) listener.Prefixes.Add("http://" + host + ":" + port + "/");
            try { listener.Start(); return listener; }
            catch (HttpListenerException) { try { listener.Close(); } catch { } return null; }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (!listener.IsListening) { break; }
                catch (Exception) { continue; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            Request request = null;
            try
            {
                request = Request.Read(context.Request);
                reply = Dispatch(request);
            }
            catch (Exception ex)
            {
                reply = Reply.Json(new { success = false, code = 500, message = ex.Message }, 500);
            }
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (context.Request.HttpMethod == "HEAD")
                {
                    response.ContentLength64 = 0;
                }
                else
                {
                    response.ContentLength64 = reply.Body.Length;
                    response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                }
                response.Close();
            }
            catch
            {
                try { context.Response.Abort(); } catch { }
            }
            try { Log?.WriteLine("{0:HH:mm:ss} {1} {2} -> {3}", DateTime.Now, context.Request.HttpMethod, context.Request.Url.PathAndQuery, reply.Status); } catch { }
        }

        private Reply Dispatch(Request request)
        {
            string path = request.Path;
            if (path == "/" || path.Length == 0) return Summary();
            Match photo = PhotoPath.Match(path);
            if (photo.Success)
                return GetSyncPhoto(Uri.UnescapeDataString(photo.Groups[1].Value), Uri.UnescapeDataString(photo.Groups[2].Value));
            foreach (var route in _routeOrder)
            {
                if (path.EndsWith("/" + route.Key, StringComparison.OrdinalIgnoreCase))
                {
                    request.Route = route.Key;
                    return route.Value(request);
                }
            }
            return Reply.Text("No such endpoint on the stand-in server: " + path, 404);
        }

        /// <summary>Base address of the service a request went to, e.g. http://127.0.0.1:5080/vx.</summary>
        private static string ServiceBase(Request request)
        {
            string path = request.Path;
            string prefix = path.Substring(0, path.Length - request.Route.Length - 1);
            return request.Origin + prefix;
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        internal sealed class FilePart
        {
            public string Field;
            public string FileName;
            public byte[] Data;
        }

        internal sealed class Request
        {
            public string Method;
            public string Path;
            public string Origin;
            public string Route;
            public string ContentType;
            public string Authorization;
            public byte[] Body;
            public NameValueCollection Query = new NameValueCollection();
            public NameValueCollection Form = new NameValueCollection();
            public List<FilePart> Files = new List<FilePart>();

            public string Text => Encoding.UTF8.GetString(Body);
            public string Field(string name) => (Form[name] ?? Query[name] ?? "").Trim();

            public static Request Read(HttpListenerRequest raw)
            {
                var request = new Request
                {
                    Method = raw.HttpMethod,
                    Path = raw.Url.AbsolutePath,
                    Origin = raw.Url.Scheme + "://" + raw.Url.Authority,
                    ContentType = raw.ContentType ?? "",
                    Authorization = raw.Headers["Authorization"] ?? "",
                };
                using (var buffer = new MemoryStream())
                {
                    if (raw.HasEntityBody) raw.InputStream.CopyTo(buffer);
                    request.Body = buffer.ToArray();
                }
                ParseUrlEncoded(raw.Url.Query.TrimStart('?'), request.Query);
                string type = request.ContentType.ToLowerInvariant();
                if (type.StartsWith("application/x-www-form-urlencoded"))
                    ParseUrlEncoded(Encoding.UTF8.GetString(request.Body), request.Form);
                else if (type.StartsWith("multipart/form-data"))
                    ParseMultipart(request.Body, HeaderParam(request.ContentType, "boundary"), request.Form, request.Files);
                return request;
            }
        }

        internal sealed class Reply
        {
            public int Status = 200;
            public string ContentType;
            public byte[] Body;

            public static Reply Json(object value, int status = 200) =>
                Bytes(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), "application/json; charset=utf-8", status);

            public static Reply Text(string text, int status = 200) =>
                Bytes(Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8", status);

            public static Reply Bytes(byte[] data, string contentType, int status = 200) =>
                new Reply { Status = status, ContentType = contentType, Body = data };
        }

        internal static void ParseUrlEncoded(string text, NameValueCollection into)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                into.Add(Unescape(key), Unescape(value));
            }
        }

        private static string Unescape(string s)
        {
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch { return s; }
        }

        /// <summary>Reads one parameter of a header value, e.g. boundary from a Content-Type.</summary>
        internal static string HeaderParam(string header, string name)
        {
            foreach (string piece in (header ?? "").Split(';'))
            {
                string part = piece.Trim();
                int eq = part.IndexOf('=');
                if (eq <= 0 || !part.Substring(0, eq).Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                string value = part.Substring(eq + 1).Trim();
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
                return value;
            }
            return null;
        }

        /// <summary>
        /// Splits a multipart/form-data body at "--boundary" lines. Parts whose Content-Disposition
        /// has a filename become files, the others UTF-8 form fields.
        /// </summary>
        internal static void ParseMultipart(byte[] body, string boundary, NameValueCollection form, List<FilePart> files)
        {
            if (string.IsNullOrEmpty(boundary)) return;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                int start = position + delimiter.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                if (start + 1 < body.Length && body[start] == '\r' && body[start + 1] == '\n') start += 2;
                int next = IndexOf(body, delimiter, start);
                if (next < 0) break;
                int end = next;
                if (end - 2 >= start && body[end - 2] == '\r' && body[end - 1] == '\n') end -= 2;
                ReadPart(body, start, end, form, files);
                position = next;
            }
        }

        private static void ReadPart(byte[] body, int start, int end, NameValueCollection form, List<FilePart> files)
        {
            int headerEnd = IndexOf(body, new byte[] { 13, 10, 13, 10 }, start);
            if (headerEnd < 0 || headerEnd > end) return;
            string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
            string disposition = headers.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase)) ?? "";
            string name = HeaderParam(disposition, "name") ?? "";
            string fileName = HeaderParam(disposition, "filename");
            string encodedName = HeaderParam(disposition, "filename*");
            if (encodedName != null && encodedName.IndexOf("''", StringComparison.Ordinal) >= 0)
                fileName = Uri.UnescapeDataString(encodedName.Substring(encodedName.IndexOf("''", StringComparison.Ordinal) + 2));
            int dataStart = headerEnd + 4;
            var data = new byte[Math.Max(0, end - dataStart)];
            Buffer.BlockCopy(body, dataStart, data, 0, data.Length);
            if (fileName != null)
                files.Add(new FilePart { Field = name, FileName = Path.GetFileName(fileName.Replace('\\', '/')), Data = data });
            else
                form.Add(name, Encoding.UTF8.GetString(data));
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
