/*
 * The sync server's HTTP client. Relative script names resolve against ApiConfig.BaseUrl, and
 * absolute addresses such as ApiConfig.GetPhotoUrl's are used as given. No method throws: a
 * failed request comes back as an empty string, false, or a result whose Success is false, and
 * the reason goes to the sync log. The server answers posts and uploads with JSON of the form
 * {"success": true|false, "message": "..."}.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALNERA
{
    public static class NetworkService
    {
        /// <summary>
        /// Replaced as a whole by RefreshConnections; every request reads the field once, so a
        /// request already running keeps the client it started with.
        /// </summary>
        private static volatile HttpClient _client = CreateClient();
        private static readonly object _logLock = new object();

        private static HttpClient CreateClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        private static Uri ResolveUrl(string url)
        {
            // The base ends in a slash, so "ping.php" against https://host/api/ gives
            // https://host/api/ping.php; an absolute url replaces the base entirely.
            return new Uri(new Uri(ApiConfig.BaseUrl, UriKind.Absolute), url);
        }

        /// <summary>
        /// True when ping.php answers with a success status within five seconds.
        /// </summary>
        public static async Task<bool> IsOnlineAsync()
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (HttpResponseMessage response = await _client.GetAsync(ResolveUrl(ApiConfig.Ping), cts.Token).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the body, or "" when the server cannot be reached or answers with an error
        /// status; callers read "" as "status unavailable".
        /// </summary>
        public static async Task<string> GetStringAsync(string url)
        {
            try
            {
                using (HttpResponseMessage response = await _client.GetAsync(ResolveUrl(url)).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LogSync("GET " + url + " failed: HTTP " + (int)response.StatusCode);
                        return "";
                    }
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogSync("GET " + url + " failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sends the payload as a JSON body and reads the reply into a SyncResult.
        /// </summary>
        public static async Task<SyncResult> PostJsonAsync(string url, object payload)
        {
            try
            {
                string json = JsonConvert.SerializeObject(payload);
                using (StringContent content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _client.PostAsync(ResolveUrl(url), content).ConfigureAwait(false))
                {
                    return await ReadSyncResultAsync(response).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                LogSync("POST " + url + " failed: " + ex.Message);
                return new SyncResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Posts a multipart form: every ServerDto field as a text part under its own name, and
        /// the file's bytes as the part "file".
        /// </summary>
        public static async Task<SyncResult> UploadFileAsync(string url, string filePath, ServerDto dto)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    if (dto != null)
                    {
                        foreach (JProperty field in JObject.FromObject(dto).Properties())
                        {
                            string value = field.Value.Type == JTokenType.Null ? "" : field.Value.ToString();
                            form.Add(new StringContent(value, Encoding.UTF8), field.Name);
                        }
                    }

                    ByteArrayContent filePart = new ByteArrayContent(fileBytes);
                    filePart.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    form.Add(filePart, "file", Path.GetFileName(filePath));

                    using (HttpResponseMessage response = await _client.PostAsync(ResolveUrl(url), form).ConfigureAwait(false))
                    {
                        return await ReadSyncResultAsync(response).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogSync("UPLOAD " + url + " failed: " + ex.Message);
                return new SyncResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Success only on a success status. A 404 sets NotFound, so the caller can drop the job
        /// instead of retrying it.
        /// </summary>
        public static async Task<DownloadResult> DownloadBytesResultAsync(string url)
        {
            try
            {
                using (HttpResponseMessage response = await _client.GetAsync(ResolveUrl(url)).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new DownloadResult { Success = false, NotFound = true, Message = "HTTP 404" };
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        return new DownloadResult { Success = false, Message = "HTTP " + (int)response.StatusCode };
                    }

                    byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return new DownloadResult { Success = true, Data = data };
                }
            }
            catch (Exception ex)
            {
                return new DownloadResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Appends "[yyyy-MM-dd HH:mm:ss] message" to the sync log; a failed write is ignored.
        /// </summary>
        public static void LogSync(string message)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(ApiConfig.DataRoot);
                    File.AppendAllText(ApiConfig.LogFile,
                        "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Swaps in a new client so requests after a network change open fresh connections; the
        /// old client's pooled connections are closed with it.
        /// </summary>
        public static void RefreshConnections()
        {
            HttpClient old = _client;
            _client = CreateClient();
            try { old.Dispose(); } catch { }
        }

        /// <summary>
        /// An error status or a reply that is not the expected JSON gives Success false, with the
        /// status or the reply text as the message.
        /// </summary>
        private static async Task<SyncResult> ReadSyncResultAsync(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new SyncResult { Success = false, Message = "HTTP " + (int)response.StatusCode };
            }

            try
            {
                SyncResult result = JsonConvert.DeserializeObject<SyncResult>(body);
                if (result != null) return result;
            }
            catch { }

            return new SyncResult { Success = false, Message = body };
        }
    }
}
