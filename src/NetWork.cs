/*
 * Wraps the HTTP calls this program makes to two server roots: a base server for license, version,
 * date, payment and paper-order endpoints, and a separately resolved AI server for photo uploads
 * and background clipping. The two-argument constructor derives a machine code from the window's
 * students and turns it into a Basic authorization value that the upload and AI requests reuse.
 * Both constructors run initUrl, which builds the base endpoint URLs and starts an unawaited
 * refresh of the shared aiServerAddress field. The AI upload and clipping methods read that field
 * after checking CanUploadAiData, and IsAIserverOnlineAsync refreshes it again before probing.
 * Most methods catch exceptions and return a sentinel value such as false, null, "", "0", "error",
 * off_line or an error PaymentResponse instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using Newtonsoft.Json.Converters;

namespace RALNERA
{
    /// <summary>
    /// Holds per-instance endpoint strings and credentials; the base server root is static and
    /// shared by every instance, while the AI address is refreshed per instance.
    /// </summary>
    class NetWork
    {
        /// <summary>
        /// Used only by the TimeoutWebClient in the two payment QR requests, as both the overall
        /// request timeout and the read/write timeout: 15000 ms, or 15 seconds.
        /// </summary>
        private const int PaymentRequestTimeoutMilliseconds = 15000;
        /// <summary>
        /// Set only by the two-argument constructor; with the parameterless constructor both this
        /// and auth stay null, and "Basic " + auth then yields just "Basic ".
        /// </summary>
        private string machineCode;
        private string auth;

        // 全局默认AI大数据服务器地址。
        private const string DefaultAiServerAddress = "https://ai.photo-service.example/pc";

        /// <summary>
        /// Starts at the default and is overwritten by each refresh; resolved values have trailing
        /// slashes removed so that paths beginning with "/" can be appended directly.
        /// </summary>
        private string aiServerAddress = DefaultAiServerAddress;

        // 激活、支付、更新、配置接口基础地址。
        // AI大数据地址由 /info/get_ai_node.php 动态替换。
        public static string baseServer = System.Configuration.ConfigurationManager.AppSettings["PhotoServiceBaseUrl"] ?? "https://photo-service.example/vx";
        private string[] servers = new string[] { baseServer };

        /// <summary>
        /// Always a new Crypto, independent of the constructor's crypto argument;
        /// GetLicenseInfoFromServer reads serial codes from this instance.
        /// </summary>
        private Crypto crypto = new Crypto();
        private String serverLogicAdress;
        public String appAdress;
        string lastVersionAdress;
        /// <summary>
        /// Sentinel returned by getLastVersion and getServerDateAsync; isServerOnlineAsync compares
        /// results against it, so a server body equal to this text would read as offline.
        /// </summary>
        private const string OFF_LINE = "off_line";
        string lastPriceAdress;
        public String appQRCodeAdress;
        string serverDateAdress;

        /// <summary>
        /// Null when the parameterless constructor is used; CanUploadAiData treats null as consent.
        /// </summary>
        MainWindow window;

        /// <summary>
        /// Builds the endpoint URLs only; no machine code or authorization value is computed.
        /// </summary>
        public NetWork()
        {
            initUrl();
        }

        /// <summary>
        /// The crypto parameter is used only to compute the machine code; the crypto field keeps
        /// its own new instance.
        /// </summary>
        public NetWork(MainWindow window, Crypto crypto)
        {
            this.window = window;
            initUrl();

            // machineCode 赋值
            if (window.students != null && window.students.ToList().Count > 0)
            {
                machineCode = crypto.getMachineCode(window.students.ToList(), false);
            }
            else
            {
                // A fixed literal keeps auth computable when there are no students, so every
                // request from this instance still sends a header.
                machineCode = "UFO";
            }

            // Basic credentials are "user:password" in UTF-8, then Base64: the user is the machine
            // code and the password is the MD5 of the machine code plus a fixed suffix.
            string username = machineCode;
            string pwd = crypto.getMd5Hash(machineCode + "vx");
            auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + pwd));
        }

        /// <summary>
        /// Gates every AI upload and clipping call; without a window consent is assumed, otherwise
        /// the window decides.
        /// </summary>
        private bool CanUploadAiData()
        {
            return (window == null) || window.HasAiNetworkConsent();
        }

        /// <summary>
        /// Every base endpoint is derived from baseServer, so changing that setting moves all of
        /// them; the AI refresh at the end is fire-and-forget, so the constructor returns before
        /// aiServerAddress is updated.
        /// </summary>
        private void initUrl()
        {
            serverLogicAdress = baseServer;
            appAdress = serverLogicAdress + "/download/UPDATE.exe";

            lastVersionAdress = serverLogicAdress + "/info/last_version.php";
            serverDateAdress = serverLogicAdress + "/info/get_date.php";
            lastPriceAdress = serverLogicAdress + "/info/lastPrice.php";
            appQRCodeAdress = serverLogicAdress + "/app/index.php";

            // 动态刷新AI服务地址。不阻塞窗口启动，后续AI服务器在线检测和图片上传前会使用最新地址。
            UpdateAiServerAddress();
        }

        /// <summary>
        /// 从激活/支付节点读取AI大数据地址。
        /// 优先 ai_url；如果 ai_url 是裸IP，降级到 backup_url；仍无稳定域名则回落默认地址。
        /// </summary>
        public async void UpdateAiServerAddress()
        {
            // The caller regains control at the first await, so aiServerAddress changes later; the
            // Task version catches everything, so nothing escapes this void method.
            await UpdateAiServerAddressAsync();
        }

        /// <summary>
        /// Fetches the node description with a 5-second timeout, reads its ai_url and backup_url
        /// members, and stores the resolved address. Any exception, whether a timeout, a network
        /// error or a JSON error, resets the field to the default, discarding any address resolved
        /// earlier. Concurrent refreshes each write the field, and the last one to finish wins.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateAiServerAddressAsync()
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    string json = await client.GetStringAsync(baseServer + "/info/get_ai_node.php");
                    dynamic result = JsonConvert.DeserializeObject(json);
                    string primaryUrl = Convert.ToString(result.ai_url);
                    string backupUrl = Convert.ToString(result.backup_url);
                    aiServerAddress = ResolveAiServerAddress(primaryUrl, backupUrl);
                }
            }
            catch
            {
                aiServerAddress = DefaultAiServerAddress;
            }
        }

        /// <summary>
        /// Preference order: a primary whose host is a name; then a backup whose host is a name;
        /// otherwise the default. For example, a primary with a literal IP host and a backup with a
        /// named host resolves to the backup, and an empty backup in that case falls back to the
        /// default. A non-empty string that is not an absolute URI is not treated as an IP
        /// endpoint, so it is returned as it stands.
        /// </summary>
        private static string ResolveAiServerAddress(string primaryUrl, string backupUrl)
        {
            string primary = NormalizeServerAddress(primaryUrl);
            string backup = NormalizeServerAddress(backupUrl);

            if (!string.IsNullOrWhiteSpace(primary) && !IsRawIpEndpoint(primary))
            {
                return primary;
            }

            if (!string.IsNullOrWhiteSpace(backup) && !IsRawIpEndpoint(backup))
            {
                return backup;
            }

            return DefaultAiServerAddress;
        }

        /// <summary>
        /// Null or whitespace becomes "", which the resolver skips. TrimEnd removes every trailing
        /// slash, so an address ending in "//" loses both.
        /// </summary>
        private static string NormalizeServerAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return "";
            return address.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Returns true only when the text parses as an absolute URI whose host parses as an IP
        /// address; unparseable text counts as not an IP.
        /// </summary>
        private static bool IsRawIpEndpoint(string address)
        {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                return false;
            }

            System.Net.IPAddress ip;
            return System.Net.IPAddress.TryParse(uri.Host, out ip);
        }



        /// <summary>
        /// 获取单一授权信息
        /// </summary>
        public ServerLicenseData GetLicenseInfoFromServer()
        {
            // Posts the three serial-code versions from crypto as form fields. It returns null for
            // an empty body or on any exception, including a JSON mapping failure, so callers
            // cannot tell a missing license from a failed request.
            using (WebClient client = new WebClient())
            {
                string apiUrl = serverLogicAdress + "/info/get_license.php";
                Crypto.SnCodeCollection snCodeCollection = crypto.GetAllSnCodes();
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("sn_code_v3", snCodeCollection.V3);
                nvc.Add("sn_code_v2", snCodeCollection.V2);
                nvc.Add("sn_code_v1", snCodeCollection.V1);

                try
                {
                    // UploadValues sends the collection form-URL-encoded in a POST body and
                    // returns the raw response bytes.
                    byte[] res = client.UploadValues(new Uri(apiUrl), "POST", nvc);
                    string json = Encoding.UTF8.GetString(res);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        return null;
                    }
                    return JsonConvert.DeserializeObject<ServerLicenseData>(json);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the response with every "\r\n" pair removed; a lone "\n" stays. An empty string
        /// means either failure or an empty reply.
        /// </summary>
        public string getLastLocalJsonFile(string serverCode)
        {
            WebClient client = new WebClient();
            string api = serverLogicAdress + "/info/get_last_local_file.php";
            NameValueCollection nvc = new NameValueCollection();
            // 使用参数代替sql拼接，防止sql注入
            nvc.Add("SERVER_CODE", serverCode);
            try
            {
                byte[] res;
                // This UploadValues overload without a method argument sends a POST.
                res = client.UploadValues(new Uri(api), nvc);
                return Encoding.UTF8.GetString(res).Replace("\r\n", "");
            }
            catch
            {
                return "";
            }
        }

        //SERVER_CODE valid_Date
        public string addServerCodetoServer(string serverCode, string validDate)
        {
            WebClient client = new WebClient();
            string api = serverLogicAdress + "/exec/add_server_code.php";
            NameValueCollection nvc = new NameValueCollection();
            // 使用参数代替sql拼接，防止sql注入
            nvc.Add("SERVER_CODE", serverCode);
            nvc.Add("Valid_Date", validDate);
            try
            {
                byte[] res;
                res = client.UploadValues(new Uri(api), nvc);
                return Encoding.UTF8.GetString(res);
            }
            catch
            {
                return "";
            }
        }

        public void sendSms(string phone, string sn)
        {
        }

        /// <summary>
        /// Reports true only when the decoded body is exactly "success"; surrounding whitespace,
        /// different case or any other text gives false.
        /// </summary>
        public bool sendEmailContenttoServer(string subject, string body)
        {
            WebClient client = new WebClient();
            string uploadUrl = serverLogicAdress + "/exec/sendmail.php";
            NameValueCollection nvc = new NameValueCollection();
            // 使用参数代替sql拼接，防止sql注入
            nvc.Add("body", body);
            nvc.Add("subject", subject);
            try
            {
                byte[] res;
                res = client.UploadValues(new Uri(uploadUrl), nvc);
                if (Encoding.UTF8.GetString(res) == "success")
                    return true;
                else return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The cancellation source aborts the GET after 15 seconds. A response with a non-success
        /// status falls through to the final return, so it is reported as offline just like a
        /// timeout.
        /// </summary>
        public async System.Threading.Tasks.Task<string> getLastVersion()
        {
            using (var httpClient = new HttpClient())
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                try
                {
                    var response = await httpClient.GetAsync(this.lastVersionAdress, cts.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch (System.OperationCanceledException)
                {
                    // 超时，视为离线
                    return OFF_LINE;
                }
                catch
                {
                    // 其他异常，视为离线
                    return OFF_LINE;
                }
            }

            return OFF_LINE;
        }

        /// <summary>
        /// Runs the request on the thread pool with a 3-second HttpClient timeout; an empty body or
        /// any exception becomes the off-line sentinel.
        /// </summary>
        public async System.Threading.Tasks.Task<string> getServerDateAsync()
        {
            return await System.Threading.Tasks.Task.Run(async () => {
                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(3);
                        string result = await httpClient.GetStringAsync(serverDateAdress);
                        if (string.IsNullOrEmpty(result))
                        {
                            return OFF_LINE;
                        }
                        return result;
                    }
                }
                catch
                {
                    return OFF_LINE;
                }
            });
        }

        /// <summary>
        /// Uses the version endpoint as the liveness probe, so this costs a full version request
        /// and waits up to its 15-second limit.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> isServerOnlineAsync()
        {
            string res = await getLastVersion();
            return (res != OFF_LINE);
        }

        /// <summary>
        /// AI大数据节点在线检测。
        /// 只请求 ping.php，不下载大数据页面；只做 HEAD，避免浪费流量。
        /// 返回404也视为可达，因为说明主机、域名、CDN、nginx链路是通的。
        /// </summary>
        public async System.Threading.Tasks.Task<bool> IsAIserverOnlineAsync()
        {
            // Refreshing first means the probe targets the newest address, but it adds up to 5
            // seconds; with two 6-second HEAD attempts the worst case is about 17 seconds.
            await UpdateAiServerAddressAsync();
            return await System.Threading.Tasks.Task.Run(async () => {
                string pingUrl = aiServerAddress + "/info/ping.php";

                try
                {
                    using (var httpClient = new HttpClient())
                    using (var request = new HttpRequestMessage(HttpMethod.Head, pingUrl))
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(6);
                        // ResponseHeadersRead completes once headers arrive, so no body is
                        // buffered.
                        using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            int code = (int)response.StatusCode;
                            // Any status below 500 counts as reachable: 404 gives true, 503 gives
                            // false. A 5xx status does not throw, so it returns false without
                            // trying the root fallback.
                            return code < 500;
                        }
                    }
                }
                catch
                {
                    // Reached only when the ping request threw, for example on DNS failure,
                    // refused connection or timeout; it retries with a HEAD on the bare AI root
                    // under the same status rule.
                    try
                    {
                        using (var httpClient = new HttpClient())
                        using (var request = new HttpRequestMessage(HttpMethod.Head, aiServerAddress))
                        {
                            httpClient.Timeout = TimeSpan.FromSeconds(6);
                            using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                            {
                                int code = (int)response.StatusCode;
                                return code < 500;
                            }
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
            });
        }



        /// <summary>
        /// Multipart file upload to the base server with the Basic header; it returns true whenever
        /// no exception occurs, whatever the body says.
        /// </summary>
        public bool sendJsontoServer(string fileAdress)
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            string uploadUrl = serverLogicAdress + "/exec/upload_json.php";
            try
            {
                byte[] res;
                res = client.UploadFile(new Uri(uploadUrl), fileAdress);
                Encoding.UTF8.GetString(res);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 上传头像到AI大数据服务器。
        /// AI连接不通或发生异常不影响本地拍照、换底色、保存和火鸟打印。
        /// </summary>
        public bool sendJsontoStoreServer(string fileAdress)
        {
            // Same upload as sendJsontoServer but against the current aiServerAddress, and skipped
            // entirely without consent.
            if (!CanUploadAiData())
            {
                return false;
            }
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            string uploadUrl = aiServerAddress + "/exec/upload_json.php";

            try
            {
                client.UploadFile(new Uri(uploadUrl), fileAdress);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 上传照片到AI大数据服务器。
        /// AI连接不通或发生异常不影响本地拍照、换底色、保存和火鸟打印。
        /// </summary>
        public void sendPicturetoServerAsync(string fileAdress)
        {
            // Skipping without consent means no copy is made and no upload starts.
            if (!CanUploadAiData())
            {
                return;
            }
			
			string result;
            // The upload reads a copy named with a three-digit random suffix, for example "a.jpg"
            // becomes "a.jpg457", so the original is not held open while the upload runs.
            Random rd = new Random();
            int rd2 = rd.Next(100, 999);
            string tmpPath = fileAdress + rd2;
            while (File.Exists(tmpPath)) tmpPath = fileAdress + rd.Next(100, 999);
            // When the source is missing no copy is made, yet the upload is still started with the
            // temporary path.
            if (File.Exists(fileAdress)) File.Copy(fileAdress, tmpPath, true);                      
            result = tmpPath;

            string uploadtUrl = aiServerAddress + "/exec/upload_one_photo.php";
            var webClient = new WebClient();
            webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            // Handlers run in subscription order: the callback inspects the server reply first,
            // then the temporary copy is deleted whether the upload succeeded, failed or was
            // cancelled.
            webClient.UploadFileCompleted += new UploadFileCompletedEventHandler(UploadFileCallback);
            webClient.UploadFileCompleted += (s, e) => { try { if (File.Exists(result)) File.Delete(result); } catch { } };
            // Returns at once; completion events arrive later, so callers get no result from this
            // method.
            webClient.UploadFileAsync(new Uri(uploadtUrl), result);
        }

        /// <summary>
        /// 异步大数据文件上传完成后的回调方法
        /// </summary>
        private void UploadFileCallback(Object sender, UploadFileCompletedEventArgs e)
        {
            // The folder is the application base directory plus images, the current year and a
            // trailing backslash.
            string filePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "images\\" + new Crypto().getCurrentYear() + "\\";
            try
            {
                // Reading e.Result throws when the upload failed or was cancelled, which lands in
                // the catch and marks the AI server offline.
                string tmpPath = Encoding.UTF8.GetString(e.Result);
                // Only the first 39 characters of the reply are used, as a file name inside the
                // year folder; shorter replies delete nothing but still mark the server online.
                if (tmpPath.Length >= 39)
                {
                    tmpPath = tmpPath.Substring(0, 39);
                    string targetPath = filePath + tmpPath;
                    // The containment check skips names that resolve outside the year folder, such
                    // as ones climbing out with "..", so only files inside it are deleted.
                    if (IsInsideFolder(filePath, targetPath) && File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                }
                window.isAIServerOnline = true;
            }
            catch
            {
                window.isAIServerOnline = false;
            }
        }

        /// <summary>
        /// Appending a separator before the prefix test stops C:\a\b from matching C:\a\bc\f;
        /// matching ignores case. Any path-resolution exception yields false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string baseFull = Path.GetFullPath(folder);
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                string full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 含同步重复上传，文件名不能重复
        /// </summary>
        public bool sendPicturetoServer(string fileAdress)
        {
            // Targets the base server and has no consent check, unlike the store variant.
            string uploadUrl = serverLogicAdress + "/exec/upload_photo.php";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            try
            {
                byte[] res;
                res = client.UploadFile(new Uri(uploadUrl), fileAdress);
                Encoding.UTF8.GetString(res);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 旧版同步上传图片到AI大数据服务器，保留兼容。
        /// 发生网络错误返回false，不影响本地主流程。
        /// </summary>
        public bool sendPicturetoStoreServer(string fileAdress)
        {
            // Same synchronous upload as sendPicturetoServer, but against aiServerAddress and
            // gated by consent.
            if (!CanUploadAiData())
            {
                return false;
            }
            string uploadUrl = aiServerAddress + "/exec/upload_photo.php";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            try
            {
                byte[] res;
                res = client.UploadFile(new Uri(uploadUrl), fileAdress);
                Encoding.UTF8.GetString(res);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// 获取纸质照片支付二维码 (对应服务器 qrpay.php)
        /// </summary>
        public PaymentResponse getPrintQrCode(string sn_code, string amount)
        {
            // Posts the serial code, the buy_print action and the amount text unchanged to the QR
            // endpoint through the 15-second client.
            string apiUrl = serverLogicAdress + "/exec/alipay/f2fpay/qrpay.php";

            using (var client = new TimeoutWebClient(PaymentRequestTimeoutMilliseconds))
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("sn_code", sn_code);
                nvc.Add("action", "buy_print");
                nvc.Add("amount", amount); // 告诉服务器这次要支付多少钱

                try
                {
                    // A connection failure or timeout throws here and goes to the outer catch; a
                    // body that is not valid JSON goes to the inner one.
                    byte[] res = client.UploadValues(new Uri(apiUrl), "POST", nvc);
                    string json = Encoding.UTF8.GetString(res);

                    // 必须使用 try-catch 包裹反序列化，防止后端报错HTML导致Json解析崩溃
                    try
                    {
                        var result = JsonConvert.DeserializeObject<PaymentResponse>(json);
                        return result;
                    }
                    catch
                    {
                        // 返回特定的状态，便于上层业务区分网络错误和业务错误
                        return new PaymentResponse { status = "error", msg = "Json Parse Error: " + json };
                    }
                }
                catch (Exception ex)
                {
                    // Only connection failures are logged; parse failures are returned to the
                    // caller without a log entry.
                    LogReporter.ReportHandled("PaymentQr_Request", "请求纸质照片支付二维码失败。", ex, new Dictionary<string, object>
                    {
                        { "source", "buy_print" },
                        { "status", "connect_error" }
                    });
                    // 返回特定的状态
                    return new PaymentResponse { status = "error", msg = "Connect Error: " + ex.Message };
                }
            }
        }

        /// <summary>
        /// 获取授权支付二维码 (对应服务器 qrpay.php)
        /// </summary>
        public PaymentResponse getActiveQrCode(string license_type, string sn_code)
        {
            // Same endpoint and error handling as getPrintQrCode, sending the license type and the
            // buy_license action; callers can tell the two failure kinds apart by the "Connect
            // Error:" or "Json Parse Error:" message prefix.
            string apiUrl = serverLogicAdress + "/exec/alipay/f2fpay/qrpay.php";

            // 1. 核心防护：原生 WebClient 超时设置
            // 建议超时时间设为 15000ms (15秒)，这是用户付款时间和网络请求的折中
            // 5000ms 通常对于大图 QR 生成可能偏小，15000ms 更稳健
            using (var client = new TimeoutWebClient(PaymentRequestTimeoutMilliseconds))
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("license_type", license_type);
                nvc.Add("sn_code", sn_code);
                nvc.Add("action", "buy_license");

                try
                {
                    byte[] res = client.UploadValues(new Uri(apiUrl), "POST", nvc);
                    string json = Encoding.UTF8.GetString(res);

                    // 2. 核心防护：JSON 解析兜底
                    // 必须使用 try-catch 包裹反序列化，防止后端报错HTML导致Json解析崩溃
                    try
                    {
                        var result = JsonConvert.DeserializeObject<PaymentResponse>(json);
                        return result;
                    }
                    catch
                    {
                        // 返回特定的状态，便于上层业务区分网络错误和业务错误
                        return new PaymentResponse { status = "error", msg = "Json Parse Error: " + json };
                    }
                }
                catch (Exception ex)
                {
                    LogReporter.ReportHandled("PaymentQr_Request", "请求软件激活支付二维码失败。", ex, new Dictionary<string, object>
                    {
                        { "source", "buy_license" },
                        { "status", "connect_error" }
                    });
                    // 返回特定的状态
                    return new PaymentResponse { status = "error", msg = "Connect Error: " + ex.Message };
                }
            }
        }

        /// <summary>
        /// 轮询查询支付结果
        /// </summary>
        public string queryPayResult(string alipay_no)
        {
            // Uses a plain WebClient, so the default 100-second request timeout applies rather
            // than the 15-second payment timeout. It returns the raw body for the caller to
            // inspect, or "error" on any exception.
            string apiUrl = serverLogicAdress + "/exec/alipay/f2fpay/query.php";
            WebClient client = new WebClient();
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("alipay_No", alipay_no);

            try
            {
                byte[] res = client.UploadValues(new Uri(apiUrl), nvc);
                // 返回原始字符串方便判断
                return Encoding.UTF8.GetString(res);
            }
            catch
            {
                return "error";
            }
        }




        /// <summary>
        /// 异步请求AI大数据服务器处理图片。
        /// do_clip.php 本身异步，但本地网络异常仍需兜底，不能断开本机主流程。
        /// </summary>
        public bool doClip(string bgColor, bool isMatting, bool isCrop, bool isClear, int width, int height)
        {
            // Flags are sent as "1" or "0" and sizes as decimal strings; true only means the
            // server accepted the request, not that processing finished.
            if (!CanUploadAiData())
            {
                return false;
            }
            string uploadUrl = aiServerAddress + "/ai/do_clip.php";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            NameValueCollection nvc = new NameValueCollection();
            // 使用参数代替sql拼接，防止sql注入
            nvc.Add("bg_color", bgColor);
            nvc.Add("is_matting", isMatting ? "1" : "0");
            nvc.Add("is_crop", isCrop ? "1" : "0");
            nvc.Add("is_clear", isClear ? "1" : "0");
            nvc.Add("width", width.ToString());
            nvc.Add("height", height.ToString());
            try
            {
                client.UploadValues(uploadUrl, "POST", nvc);
                return true;
            }
            catch
            {
                // AI大数据服务器连接不通，不影响本机继续使用。
                return false;
            }
        }

        /// <summary>
        /// 查询AI大数据服务器图片处理进度。
        /// 不建议高频调用；网络异常返回0，不影响本机流程。
        /// </summary>
        public string getCipedImgPercent()
        {
            // Returns the raw body text; "0" is returned both without consent and on failure, so
            // it cannot be told apart from a real zero reading.
            if (!CanUploadAiData())
            {
                return "0";
            }
            string uploadUrl = aiServerAddress + "/ai/get_cliped_img_count.php";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            try
            {
                byte[] res;
                res = client.DownloadData(uploadUrl);
                return Encoding.UTF8.GetString(res);
            }
            catch
            {
                // AI大数据服务器连接不通，直接返回进度0。
                return "0";
            }
        }

        /// <summary>
        /// 异步请求AI大数据服务器处理截图区域的小图。
        /// tag用于隔离来自不同来源的预览请求。
        /// </summary>
        public bool doPreviewClip(string bgColor, bool isMatting, bool isCrop, bool isClear, int width, int height, string tag = "preview")
        {
            // Same form fields as doClip plus tag, which the server uses to keep preview results
            // apart; getPreviewClipedImg must be called with the same tag.
            if (!CanUploadAiData())
            {
                return false;
            }
            string uploadUrl = aiServerAddress + "/ai/do_preview_clip.php";
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("bg_color", bgColor);
            nvc.Add("is_matting", isMatting ? "1" : "0");
            nvc.Add("is_crop", isCrop ? "1" : "0");
            nvc.Add("is_clear", isClear ? "1" : "0");
            nvc.Add("width", width.ToString());
            nvc.Add("height", height.ToString());
            nvc.Add("tag", tag);
            try
            {
                client.UploadValues(uploadUrl, "POST", nvc);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取AI大数据服务器上按 tag 隔离的截图预览图片。
        /// </summary>
        public byte[] getPreviewClipedImg(string tag = "preview")
        {
            // Returns the image bytes, or null without consent or on any failure.
            if (!CanUploadAiData())
            {
                return null;
            }
            string uploadUrl = aiServerAddress + "/ai/get_preview_cliped_img.php?tag=" + tag;
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
            try
            {
                byte[] result = client.DownloadData(uploadUrl);
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取AI大数据服务器处理好的指定头像。
        /// 多工位拍照时容易因为网络慢返回404，所以这里增加短重试。
        /// </summary>
        public byte[] getClipedImg(string photoMd5Name)
        {
            // Makes up to 3 POST attempts, sleeping 300 ms between them and not after the last, so
            // sleeping adds at most 600 ms; the calling thread is blocked throughout.
            if (!CanUploadAiData())
            {
                return null;
            }
            string uploadUrl = aiServerAddress + "/ai/get_cliped_img.php";

            const int maxTry = 3;
            const int eachSleepMs = 300;

            for (int i = 1; i <= maxTry; i++)
            {
                // A fresh client per attempt, disposed at the end of each iteration.
                using (WebClient client = new WebClient())
                {
                    try
                    {
                        client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
                        System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
                        nvc.Add("Photo_Md5_Name", photoMd5Name);
                        byte[] result = client.UploadValues(new Uri(uploadUrl), "POST", nvc);
                        // An empty reply counts like an exception and triggers another attempt.
                        if (result != null && result.Length > 0)
                        {
                            return result;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (i < maxTry)
                {
                    System.Threading.Thread.Sleep(eachSleepMs);
                }
            }

            return null;
        }

        public bool UploadPaperOrder(PrintOrderData order)
        {
            // Serializes the order to JSON and posts it as a UTF-8 body with a JSON content type
            // and the Basic header.
            string uploadUrl = serverLogicAdress + "/exec/save_paper_order.php";
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + auth;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8"; // 标记为JSON发送

                try
                {
                    string jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(order);
                    string result = client.UploadString(uploadUrl, "POST", jsonStr);
                    // 服务器返回的 code 是数字
                    if (result.Contains("\"code\":200") || result.Contains("\"code\": 200"))
                    {
                        return true;
                    }
                    else
                    {
                        Console.WriteLine("服务器报错: " + result);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("上传订单网络异常: " + ex.Message);
                    return false;
                }
            }
        }

        // 【核心：拉取该机器的脱机订单】
        public List<PrintOrderData> GetPaperOrders(string snCode)
        {

            // Posts the serial code without the authorization header and maps the JSON array to
            // orders; a null result or any exception gives an empty list, so an empty list does
            // not prove there are no orders.
            string uploadUrl = serverLogicAdress + "/info/get_paper_orders.php";
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                // 只是查询，不需要强力验证头
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                try
                {
                    NameValueCollection nvc = new NameValueCollection();
                    nvc.Add("sn_code", snCode);

                    byte[] resBytes = client.UploadValues(uploadUrl, "POST", nvc);
                    string jsonStr = Encoding.UTF8.GetString(resBytes);

                    // 必须用强类型反序列化，才能让 order_amount 等下划线字段自动对应上
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<List<PrintOrderData>>(jsonStr) ?? new List<PrintOrderData>();
                }
                catch { return new List<PrintOrderData>(); }
            }
        }


        /// <summary>
        /// WebClient exposes no timeout, so this override applies one to every request it creates.
        /// Timeout limits getting the response or the request stream, and ReadWriteTimeout limits
        /// each read or write on those streams.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int timeoutMilliseconds;

            public TimeoutWebClient(int timeoutMilliseconds)
            {
                this.timeoutMilliseconds = timeoutMilliseconds;
                // Encoding affects only WebClient's string-based methods; the payment calls decode
                // the returned bytes themselves.
                Encoding = Encoding.UTF8; // 指定编码
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    // 【核心】设置总超时时间 (覆盖整个 HTTP 请求周期)
                    request.Timeout = timeoutMilliseconds;

                    // 如果是 HTTP 请求，额外设置读写超时
                    HttpWebRequest httpRequest = request as HttpWebRequest;
                    if (httpRequest != null)
                    {
                        httpRequest.ReadWriteTimeout = timeoutMilliseconds;
                    }
                }
                return request;
            }
        }

    }

    /// <summary>
    /// Property names match the lowercase JSON keys, so JsonConvert maps the reply without
    /// attributes; the client itself creates the "error" status for connection and parse failures.
    /// </summary>
    public class PaymentResponse
    {
        // 结果状态：success, pending, expired, error
        public string status { get; set; }

        // 支付二维码 (成功时有值)
        public string qr_code { get; set; }

        // 支付宝单号 (成功时有值)
        public string order_no { get; set; }

        // 错误信息
        public string msg { get; set; }
    }
}
