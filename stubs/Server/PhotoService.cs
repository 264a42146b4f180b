// Stand-in for the program's remote servers; this file is the photo service under
// NetWork.baseServer (licence, payment, WeChat binding, update, mail, paper orders) and the log
// server that LogReporter posts to. The licence server refuses every request, payments stay
// unpaid and WeChat bindings are never confirmed, so the program keeps its free state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace RALNERA.StandIn
{
    public sealed partial class StandInServer
    {
        /// <summary>
        /// AddPhotoServiceRoutes maps request paths onto the handlers below, and the handlers keep
        /// their records in this class's dictionaries and lists, reading and changing them only
        /// under _gate. Payment and paper-order numbers share _orderCounter, so a timestamp
        /// followed by the next four-digit count keeps two orders made in the same second apart,
        /// for example …0001 then …0002. WeChat tokens are only ever added, so polling a known
        /// token keeps answering waiting. A paper order saved again under the same OrderNo replaces
        /// the earlier one. LogReports hands out deep copies, and Summary prints how many of each
        /// record are kept.
        /// </summary>
        private sealed class PayOrder { public string OrderNo, Action, SnCode, LicenseType, Amount; public DateTime Created; }
        private sealed class Mail { public string Subject, Body; public DateTime Received; }

        private readonly Dictionary<string, PayOrder> _payOrders = new Dictionary<string, PayOrder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _wechatTokens = new Dictionary<string, string>();
        private readonly List<Mail> _mails = new List<Mail>();
        private readonly List<JObject> _paperOrders = new List<JObject>();
        private readonly List<JObject> _logReports = new List<JObject>();
        private int _licenceRefusals;
        private int _orderCounter;

        /// <summary>Log reports received so far, oldest first.</summary>
        public IList<JObject> LogReports { get { lock (_gate) return _logReports.Select(r => (JObject)r.DeepClone()).ToList(); } }
        /// <summary>Subjects of the mails received so far, oldest first.</summary>
        public IList<string> MailSubjects { get { lock (_gate) return _mails.Select(m => m.Subject).ToList(); } }

        private void AddPhotoServiceRoutes()
        {
            foreach (string route in new[] { "info/get_license.php", "info/decrease_quota.php", "info/decrease_ai_quota.php",
                                             "info/get_last_local_file.php", "exec/add_server_code.php" })
                _routes[route] = RefuseLicence;
            _routes["exec/alipay/f2fpay/qrpay.php"] = CreatePayment;
            _routes["exec/alipay/f2fpay/query.php"] = QueryPayment;
            _routes["exec/alipay/f2fpay/order.php"] = ShowPayment;
            _routes["info/wechat_bindurl.php"] = WechatBindUrl;
            _routes["info/wechat_poll.php"] = WechatPoll;
            _routes["info/wechat_scan.php"] = WechatScan;
            _routes["info/last_version.php"] = r => Reply.Text(Version);
            _routes["download/UPDATE.exe"] = r => Reply.Text("No update package: this stand-in server only reports version " + Version + ".", 404);
            _routes["exec/sendmail.php"] = SendMail;
            _routes["exec/save_paper_order.php"] = SavePaperOrder;
            _routes["info/get_paper_orders.php"] = GetPaperOrders;
            _routes["log/upload_log.php"] = UploadLog;
        }

        /// <summary>HTTP 403: NetWork.GetLicenseInfoFromServer then gives null and the program stays unlicensed.</summary>
        private Reply RefuseLicence(Request request)
        {
            lock (_gate) _licenceRefusals++;
            return Reply.Json(new { success = false, code = 403, msg = "No licence is granted by this stand-in server." }, 403);
        }

        /// <summary>
        /// Gives an order number and a QR address for it ("success" here means the QR code was made,
        /// as NetWork.getActiveQrCode and getPrintQrCode expect). The order is never paid.
        /// </summary>
        private Reply CreatePayment(Request request)
        {
            string action = request.Field("action");
            var order = new PayOrder
            {
                Action = action,
                SnCode = request.Field("sn_code"),
                LicenseType = request.Field("license_type"),
                Amount = request.Field("amount"),
                Created = DateTime.Now
            };
            if (action != "buy_license" && action != "buy_print")
                return Reply.Json(new { status = "error", msg = "action must be buy_license or buy_print" });
            if (order.SnCode.Length == 0) return Reply.Json(new { status = "error", msg = "sn_code is required" });
            if (action == "buy_license" && order.LicenseType.Length == 0)
                return Reply.Json(new { status = "error", msg = "license_type is required" });
            decimal amount;
            if (action == "buy_print" && !decimal.TryParse(order.Amount, System.Globalization.NumberStyles.Number,
                                                           System.Globalization.CultureInfo.InvariantCulture, out amount))
                return Reply.Json(new { status = "error", msg = "amount must be a number" });
            lock (_gate)
            {
                order.OrderNo = "SI" + order.Created.ToString("yyyyMMddHHmmss") + (++_orderCounter).ToString("D4");
                _payOrders[order.OrderNo] = order;
            }
            string qr = ServiceBase(request) + "/exec/alipay/f2fpay/order.php?order_no=" + order.OrderNo;
            return Reply.Json(new { status = "success", qr_code = qr, order_no = order.OrderNo, msg = "unpaid order created" });
        }

        /// <summary>Plain text, compared with "success" by the callers: never that here.</summary>
        private Reply QueryPayment(Request request)
        {
            string orderNo = request.Field("alipay_No");
            lock (_gate) return Reply.Text(_payOrders.ContainsKey(orderNo) ? "pending" : "not_found");
        }

        /// <summary>What the payment QR code points at: the order, shown as unpaid.</summary>
        private Reply ShowPayment(Request request)
        {
            PayOrder order;
            lock (_gate) _payOrders.TryGetValue(request.Field("order_no"), out order);
            if (order == null) return Reply.Text("No such order.", 404);
            string what = order.Action == "buy_print" ? "print, amount " + order.Amount : "licence " + order.LicenseType;
            return Reply.Text("Order " + order.OrderNo + " (" + what + "): unpaid. This stand-in server takes no payment.");
        }

        private Reply WechatBindUrl(Request request)
        {
            string snCode = request.Field("sn_code"), action = request.Field("action");
            if (snCode.Length == 0) return Reply.Json(new { status = 400, error = "sn_code is required" });
            if (action != "bind" && action != "migrate" && action != "unbind")
                return Reply.Json(new { status = 400, error = "action must be bind, migrate or unbind" });
            string token = NewId();
            lock (_gate) _wechatTokens[token] = action + " " + snCode;
            string url = ServiceBase(request) + "/info/wechat_scan.php?token=" + token;
            return Reply.Json(new { status = 200, token, qr_base64 = "data:image/png;base64," + Convert.ToBase64String(QrPng(url)), url });
        }

        /// <summary>A known token waits for ever; an unknown one (e.g. after a restart) is expired.</summary>
        private Reply WechatPoll(Request request)
        {
            bool known;
            lock (_gate) known = _wechatTokens.ContainsKey(request.Field("token"));
            return Reply.Json(new { status = 200, poll_status = known ? "waiting" : "expired" });
        }

        private Reply WechatScan(Request request)
        {
            string what;
            lock (_gate) _wechatTokens.TryGetValue(request.Field("token"), out what);
            return what == null
                ? Reply.Text("Unknown token.", 404)
                : Reply.Text("Request '" + what + "' is waiting. This stand-in server never confirms a WeChat binding.");
        }

        private static byte[] QrPng(string text)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                return new PngByteQRCode(data).GetGraphic(5);
        }

        /// <summary>NetWork.sendEmailContenttoServer wants the plain text "success".</summary>
        private Reply SendMail(Request request)
        {
            string subject = request.Field("subject"), body = request.Field("body");
            if (subject.Length == 0 && body.Length == 0) return Reply.Text("fail: subject and body are empty", 400);
            lock (_gate) _mails.Add(new Mail { Subject = subject, Body = body, Received = DateTime.Now });
            return Reply.Text("success");
        }

        /// <summary>JSON PrintOrderData; NetWork.UploadPaperOrder looks for "code":200 in the reply.</summary>
        private Reply SavePaperOrder(Request request)
        {
            JObject order;
            try { order = ParseKept(request.Text); }
            catch (Exception ex) { return Reply.Json(new { code = 400, msg = "the body is not a JSON order: " + ex.Message }, 400); }
            if (string.IsNullOrWhiteSpace((string)order["SnCode"])) return Reply.Json(new { code = 400, msg = "SnCode is required" }, 400);
            string orderNo = (string)order["OrderNo"];
            lock (_gate)
            {
                if (string.IsNullOrWhiteSpace(orderNo))
                    order["OrderNo"] = orderNo = "SP" + DateTime.Now.ToString("yyyyMMddHHmmss") + (++_orderCounter).ToString("D4");
                _paperOrders.RemoveAll(o => string.Equals((string)o["OrderNo"], orderNo, StringComparison.OrdinalIgnoreCase));
                _paperOrders.Add(order);
            }
            return Reply.Json(new { code = 200, msg = "order saved", order_no = orderNo });
        }

        /// <summary>The saved orders of one sn_code, newest first, as PrintOrderData objects.</summary>
        private Reply GetPaperOrders(Request request)
        {
            string snCode = request.Field("sn_code");
            lock (_gate)
            {
                var orders = new JArray(_paperOrders
                    .Where(o => snCode.Length > 0 && string.Equals((string)o["SnCode"], snCode, StringComparison.OrdinalIgnoreCase))
                    .Reverse().Select(o => o.DeepClone()));
                return Reply.Json(orders);
            }
        }

        /// <summary>LogReporter wants {"success":true,"file":...} or it keeps the report queued.</summary>
        private Reply UploadLog(Request request)
        {
            JObject report;
            try { report = ParseKept(request.Text); }
            catch (Exception ex) { return Reply.Json(new { success = false, message = "the body is not a JSON report: " + ex.Message }, 400); }
            string id = (string)report["Id"];
            string file;
            lock (_gate)
            {
                _logReports.Add(report);
                file = "report_" + _logReports.Count.ToString("D5") + "_" + (string.IsNullOrWhiteSpace(id) ? NewId() : id) + ".json";
            }
            return Reply.Json(new { success = true, file });
        }

        /// <summary>Parses a JSON object keeping decimals (12.50) and date strings exactly as posted.</summary>
        private static JObject ParseKept(string json)
        {
            var settings = new JsonSerializerSettings { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None };
            JObject value = JsonConvert.DeserializeObject<JObject>(json, settings);
            if (value == null) throw new JsonException("empty body");
            return value;
        }

        /// <summary>GET / : what the server keeps, one count per line.</summary>
        private Reply Summary()
        {
            var text = new StringBuilder();
            lock (_gate)
            {
                text.AppendLine("Stand-in server for the program's sync, photo service, AI and log servers.");
                text.AppendLine("sync base: " + SyncBaseUrl + "   photo service base: " + PhotoServiceBaseUrl);
                text.AppendLine("log upload: " + LogUploadUrl + "   AI node: " + AiBaseUrl + "   version: " + Version);
                foreach (var project in _projects)
                    text.AppendLine("project " + project.Key + ": " + project.Value.Rows.Count + " students, " +
                                    project.Value.Photos.Count + " photos" + (project.Value.Config != null ? ", config " +
                                    project.Value.Config["config_width"] + "x" + project.Value.Config["config_height"] : ""));
                text.AppendLine("licence requests refused: " + _licenceRefusals);
                text.AppendLine("payment orders (all unpaid): " + _payOrders.Count + "; WeChat tokens (none confirmed): " + _wechatTokens.Count);
                text.AppendLine("mails: " + _mails.Count + "; paper orders: " + _paperOrders.Count + "; log reports: " + _logReports.Count);
                text.AppendLine("uploaded JSON lists: " + _uploadedJson.Count + "; uploaded photos: " + _uploadedPhotos.Count +
                                " (processed: " + _processed.Count + ")");
            }
            return Reply.Text(text.ToString());
        }
    }
}
