// Stand-in for the program's remote servers; this file is the sync server (ApiConfig.BaseUrl,
// called by SyncManager, DownloadOnlySyncService and MainWindow through NetworkService). It keeps
// each project's student rows (the ServerDto fields), photos and photo-size config in memory,
// and serves the phone's upload page that the desktop's QR code opens (app/?p=project).
// Every POST answers JSON {"success":bool,"code":int,"message":string,...}, with code 200 on
// success; a bad request answers HTTP 400 with success false.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALNERA.StandIn
{
    public sealed partial class StandInServer
    {
        /// <summary>One student row, named as the program's ServerDto so it serialises the same.</summary>
        public sealed class SyncRow
        {
            public string project_uuid, uuid, school_code, class_name, class_no, student_name, photo_name1, photo_name2;
            public int status;
            public string photo_md5 = "";
            public string base_md5 = "";
        }

        private sealed class SyncProject
        {
            public readonly Dictionary<string, SyncRow> Rows = new Dictionary<string, SyncRow>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, byte[]> Photos = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            public JObject Config;
        }

        private readonly Dictionary<string, SyncProject> _projects = new Dictionary<string, SyncProject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A copy of one project's rows as get_project_status.php returns them.</summary>
        public List<SyncRow> GetSyncRows(string projectId)
        {
            lock (_gate)
            {
                SyncProject project;
                if (projectId == null || !_projects.TryGetValue(projectId, out project)) return new List<SyncRow>();
                return project.Rows.Values.Select(r => JsonConvert.DeserializeObject<SyncRow>(JsonConvert.SerializeObject(r))).ToList();
            }
        }

        /// <summary>A copy of one project's saved photo-size config, or null.</summary>
        public JObject GetSyncConfig(string projectId)
        {
            lock (_gate)
            {
                SyncProject project;
                if (projectId == null || !_projects.TryGetValue(projectId, out project) || project.Config == null) return null;
                return (JObject)project.Config.DeepClone();
            }
        }

        private void AddSyncRoutes()
        {
            _routes["ping.php"] = r => Ok("pong", new { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            _routes["get_project_status.php"] = ProjectStatus;
            _routes["sync_save_info.php"] = SaveInfo;
            _routes["sync_save_info_batch.php"] = SaveInfo;
            _routes["sync_delete_student.php"] = DeleteStudents;
            _routes["sync_clear_photo.php"] = ClearPhotos;
            _routes["sync_save_config.php"] = SaveConfig;
            _routes["reset_project.php"] = ResetProject;
            _routes["sync_upload_student.php"] = UploadStudent;
            _routes["app/"] = MobilePage;
        }

        private static Reply Ok(string message, object extra = null)
        {
            var reply = new JObject { ["success"] = true, ["code"] = 200, ["message"] = message };
            if (extra != null) reply.Merge(extra as JObject ?? JObject.FromObject(extra));
            return Reply.Json(reply);
        }

        private static Reply Fail(string message, int status = 400) =>
            Reply.Json(new { success = false, code = status, message }, status);

        private SyncProject Project(string id)
        {
            SyncProject project;
            if (!_projects.TryGetValue(id, out project)) _projects[id] = project = new SyncProject();
            return project;
        }

        private Reply ProjectStatus(Request request)
        {
            string id = request.Field("uuid");
            if (id.Length == 0) return Fail("uuid (the project id) is required");
            return Reply.Json(GetSyncRows(id));
        }

        private static bool Usable(SyncRow row) =>
            row != null && !string.IsNullOrWhiteSpace(row.project_uuid) && !string.IsNullOrWhiteSpace(row.uuid);

        /// <summary>The stored row, created empty when missing. Call under _gate.</summary>
        private SyncRow Row(string projectId, string uuid)
        {
            SyncProject project = Project(projectId);
            SyncRow stored;
            if (!project.Rows.TryGetValue(uuid, out stored)) project.Rows[uuid] = stored = new SyncRow { project_uuid = projectId, uuid = uuid };
            return stored;
        }

        private static void CopyInfo(SyncRow from, SyncRow to)
        {
            to.project_uuid = from.project_uuid;
            to.uuid = from.uuid;
            to.school_code = from.school_code;
            to.class_name = from.class_name;
            to.class_no = from.class_no;
            to.student_name = from.student_name;
            to.photo_name1 = from.photo_name1;
            to.photo_name2 = from.photo_name2;
            to.status = from.status;
        }

        /// <summary>
        /// Reads a JSON body that is one ServerDto or an array of them and applies the change to
        /// each row that has project_uuid and uuid; the reply counts the rows it changed.
        /// </summary>
        private Reply ForRows(Request request, string counted, Func<SyncRow, bool> apply)
        {
            List<SyncRow> rows;
            try
            {
                JToken token = JToken.Parse(request.Text);
                rows = token is JArray array
                    ? array.Select(t => t.Type == JTokenType.Object ? t.ToObject<SyncRow>() : null).ToList()
                    : new List<SyncRow> { token.ToObject<SyncRow>() };
            }
            catch (Exception ex) { return Fail("the body is not a JSON ServerDto or array of them: " + ex.Message); }
            if (!rows.Any(Usable)) return Fail("no row had both project_uuid and uuid");
            int done = 0;
            lock (_gate)
                foreach (SyncRow row in rows.Where(Usable))
                    if (apply(row)) done++;
            return Ok(counted + " " + done, new JObject { [counted] = done, ["skipped"] = rows.Count(r => !Usable(r)) });
        }

        /// <summary>Adds or updates rows. The photo hashes stay as the stored photo made them.</summary>
        private Reply SaveInfo(Request request) =>
            ForRows(request, "saved", row => { CopyInfo(row, Row(row.project_uuid, row.uuid)); return true; });

        private Reply DeleteStudents(Request request) => ForRows(request, "deleted", row =>
        {
            SyncProject project;
            if (!_projects.TryGetValue(row.project_uuid, out project)) return false;
            project.Photos.Remove(row.uuid);
            return project.Rows.Remove(row.uuid);
        });

        private Reply ClearPhotos(Request request) => ForRows(request, "cleared", row =>
        {
            SyncRow stored = Row(row.project_uuid, row.uuid);
            CopyInfo(row, stored);
            stored.status = 0;
            stored.photo_md5 = stored.base_md5 = "";
            return _projects[row.project_uuid].Photos.Remove(row.uuid);
        });

        private Reply SaveConfig(Request request)
        {
            JObject config;
            try { config = JObject.Parse(request.Text); }
            catch (Exception ex) { return Fail("the body is not a JSON object: " + ex.Message); }
            string id = (string)config["project_uuid"] ?? "";
            if (id.Trim().Length == 0) return Fail("project_uuid is required");
            lock (_gate) Project(id).Config = config;
            return Ok("config saved", new { project_uuid = id });
        }

        private Reply ResetProject(Request request)
        {
            string id;
            try { id = (string)JObject.Parse(request.Text)["project_uuid"] ?? ""; }
            catch { id = request.Field("project_uuid"); }
            if (id.Trim().Length == 0) return Fail("project_uuid is required");
            int rows = 0, photos = 0;
            lock (_gate)
            {
                SyncProject project;
                if (_projects.TryGetValue(id, out project))
                {
                    rows = project.Rows.Count;
                    photos = project.Photos.Count;
                    _projects.Remove(id);
                }
            }
            return Ok("project reset", new { rows_removed = rows, photos_removed = photos });
        }

        /// <summary>
        /// Multipart: the photo as a file part plus the ServerDto fields as form fields (a field
        /// left out keeps its stored value). Both photo_md5 and base_md5 become the MD5 of the
        /// bytes received: the new cloud version, which later conflict checks compare with.
        /// </summary>
        private Reply UploadStudent(Request request)
        {
            FilePart file = request.Files.FirstOrDefault(f => f.Data.Length > 0);
            if (file == null) return Fail("a non-empty file part is required");
            string projectId = request.Field("project_uuid"), uuid = request.Field("uuid");
            if (projectId.Length == 0 || uuid.Length == 0) return Fail("project_uuid and uuid form fields are required");
            string md5 = Md5Hex(file.Data);
            string posted = request.Field("photo_md5");
            lock (_gate)
            {
                SyncRow stored = Row(projectId, uuid);
                stored.school_code = request.Form["school_code"] ?? stored.school_code;
                stored.class_name = request.Form["class_name"] ?? stored.class_name;
                stored.class_no = request.Form["class_no"] ?? stored.class_no;
                stored.student_name = request.Form["student_name"] ?? stored.student_name;
                stored.photo_name1 = request.Form["photo_name1"] ?? stored.photo_name1;
                stored.photo_name2 = request.Form["photo_name2"] ?? stored.photo_name2;
                stored.status = 1;
                stored.photo_md5 = md5;
                stored.base_md5 = md5;
                _projects[projectId].Photos[uuid] = file.Data;
            }
            return Ok("photo saved", new
            {
                photo_md5 = md5,
                size = file.Data.Length,
                md5_matches_posted = posted.Length == 0 || string.Equals(posted, md5, StringComparison.OrdinalIgnoreCase)
            });
        }

        /// <summary>
        /// The phone's page that the desktop's QR code opens (app/?p=project): one multipart form per
        /// saved student, posting the photo and the row's fields to sync_upload_student.php.
        /// </summary>
        private Reply MobilePage(Request request)
        {
            string projectId = request.Field("p");
            List<SyncRow> rows = GetSyncRows(projectId);
            if (rows.Count == 0) return Page("<p>没有找到这个项目的学生（p=" + WebUtility.HtmlEncode(projectId) + "）。</p>");
            var html = new StringBuilder("<h3>手机采集照片</h3>");
            foreach (SyncRow row in rows.OrderBy(r => r.class_name).ThenBy(r => r.class_no))
            {
                html.Append("<form method=\"post\" enctype=\"multipart/form-data\" action=\"/api/sync_upload_student.php\"><p>")
                    .Append(WebUtility.HtmlEncode(row.class_name + " " + row.class_no + " " + row.student_name))
                    .Append(row.status == 1 ? "（已有照片）" : "").Append("</p>");
                var fields = new[]
                {
                    new[] { "project_uuid", projectId }, new[] { "uuid", row.uuid }, new[] { "school_code", row.school_code },
                    new[] { "class_name", row.class_name }, new[] { "class_no", row.class_no }, new[] { "student_name", row.student_name },
                    new[] { "photo_name1", row.photo_name1 }, new[] { "photo_name2", row.photo_name2 }
                };
                foreach (string[] field in fields.Where(f => f[1] != null))
                    html.Append("<input type=\"hidden\" name=\"").Append(field[0]).Append("\" value=\"").Append(WebUtility.HtmlEncode(field[1])).Append("\">");
                html.Append("<input type=\"file\" name=\"file\" accept=\"image/*\"> <button type=\"submit\">上传</button></form>");
            }
            return Page(html.ToString());
        }

        private static Reply Page(string body) => Reply.Bytes(Encoding.UTF8.GetBytes(
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>手机采集</title></head><body>"
            + body + "</body></html>"), "text/html; charset=utf-8");

        private Reply GetSyncPhoto(string projectId, string uuid)
        {
            lock (_gate)
            {
                SyncProject project;
                byte[] photo;
                if (_projects.TryGetValue(projectId, out project) && project.Photos.TryGetValue(uuid, out photo))
                    return Reply.Bytes(photo, "image/jpeg");
            }
            return Reply.Text("No photo for " + projectId + "/" + uuid, 404);
        }

        internal static string Md5Hex(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                var hex = new StringBuilder(32);
                foreach (byte b in md5.ComputeHash(data)) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
