// Stand-in for the program's remote servers; this file is the AI server that
// info/get_ai_node.php names (it names this same server), plus the JSON list and photo uploads
// that the photo service also takes (exec/upload_json.php, exec/upload_photo.php). Uploaded photos
// are kept by name; "processing" hands each photo back unchanged, and progress is the share of
// uploaded photos that a do_clip request has covered.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RALNERA.StandIn
{
    public sealed partial class StandInServer
    {
        private sealed class UploadedPhoto
        {
            public string FileName;
            public byte[] Data;
        }

        private readonly Dictionary<string, JObject> _uploadedJson = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Keyed by the file name up to its first dot, e.g. the MD5 name of a student photo.</summary>
        private readonly Dictionary<string, UploadedPhoto> _uploadedPhotos = new Dictionary<string, UploadedPhoto>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _previews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _lastPhoto;
        private bool _clipRequested;

        private void AddAiRoutes()
        {
            _routes["info/get_ai_node.php"] = r => Reply.Json(new { code = 200, ai_url = AiBaseUrl, backup_url = AiBaseUrl });
            _routes["info/ping.php"] = r => Reply.Text("pong");
            _routes["exec/upload_json.php"] = UploadJson;
            _routes["exec/upload_photo.php"] = r => UploadPhoto(r, false);
            _routes["exec/upload_one_photo.php"] = r => UploadPhoto(r, true);
            _routes["ai/do_clip.php"] = DoClip;
            _routes["ai/get_cliped_img_count.php"] = ClipPercent;
            _routes["ai/get_cliped_img.php"] = GetClipped;
            _routes["ai/do_preview_clip.php"] = DoPreview;
            _routes["ai/get_preview_cliped_img.php"] = GetPreview;
        }

        private static string Stem(string fileName)
        {
            string name = (fileName ?? "").Trim();
            int dot = name.IndexOf('.');
            return dot < 0 ? name : name.Substring(0, dot);
        }

        /// <summary>The student list file (MachineCode, OS, Version, IsActived, Students[]).</summary>
        private Reply UploadJson(Request request)
        {
            FilePart file = request.Files.FirstOrDefault(f => f.Data.Length > 0);
            if (file == null) return Fail("a non-empty file part is required");
            JObject list;
            try { list = JObject.Parse(System.Text.Encoding.UTF8.GetString(file.Data).TrimStart('\uFEFF')); }
            catch (Exception ex) { return Fail("the file is not a JSON object: " + ex.Message); }
            string key = (string)list["MachineCode"];
            if (string.IsNullOrWhiteSpace(key)) key = Stem(file.FileName);
            int students = (list["Students"] as JArray)?.Count ?? 0;
            lock (_gate) _uploadedJson[key] = list;
            return Ok("list saved", new { file = file.FileName, machine_code = key, students });
        }

        /// <summary>
        /// Keeps the photo under its name's stem. upload_one_photo.php answers the plain file name,
        /// which NetWork.UploadFileCallback uses to delete its temporary copy.
        /// </summary>
        private Reply UploadPhoto(Request request, bool plainName)
        {
            FilePart file = request.Files.FirstOrDefault(f => f.Data.Length > 0);
            if (file == null) return Fail("a non-empty file part is required");
            string key = Stem(file.FileName);
            if (key.Length == 0) return Fail("the file part needs a file name");
            lock (_gate)
            {
                _uploadedPhotos[key] = new UploadedPhoto { FileName = file.FileName, Data = file.Data };
                _processed.Remove(key);
                _lastPhoto = key;
            }
            if (plainName) return Reply.Text(file.FileName);
            return Ok("photo saved", new { file = file.FileName, size = file.Data.Length, md5 = Md5Hex(file.Data) });
        }

        /// <summary>"Processes" every photo uploaded so far, i.e. marks it ready unchanged.</summary>
        private Reply DoClip(Request request)
        {
            int count;
            lock (_gate)
            {
                _clipRequested = true;
                foreach (string key in _uploadedPhotos.Keys) _processed.Add(key);
                count = _processed.Count;
            }
            return Ok("clip done", new { photos = count, bg_color = request.Field("bg_color"), width = request.Field("width"), height = request.Field("height") });
        }

        /// <summary>Plain number 0..100 that AiProcess parses as a double.</summary>
        private Reply ClipPercent(Request request)
        {
            lock (_gate)
            {
                if (!_clipRequested) return Reply.Text("0");
                if (_uploadedPhotos.Count == 0) return Reply.Text("100");
                return Reply.Text((_uploadedPhotos.Keys.Count(k => _processed.Contains(k)) * 100 / _uploadedPhotos.Count).ToString());
            }
        }

        /// <summary>Photo_Md5_Name is "&lt;md5&gt;.png"; the photo uploaded as "&lt;md5&gt;.jpg" comes back unchanged.</summary>
        private Reply GetClipped(Request request)
        {
            string key = Stem(request.Field("Photo_Md5_Name"));
            lock (_gate)
            {
                UploadedPhoto photo;
                if (_processed.Contains(key) && _uploadedPhotos.TryGetValue(key, out photo)) return Reply.Bytes(photo.Data, "image/jpeg");
            }
            return Reply.Text("No processed photo named " + key, 404);
        }

        /// <summary>Fixes the latest uploaded photo as the preview of the given tag.</summary>
        private Reply DoPreview(Request request)
        {
            string tag = request.Field("tag");
            if (tag.Length == 0) tag = "preview";
            lock (_gate)
            {
                if (_lastPhoto == null) return Fail("no photo has been uploaded yet", 404);
                _previews[tag] = _lastPhoto;
                return Ok("preview ready", new { tag, file = _uploadedPhotos[_lastPhoto].FileName });
            }
        }

        /// <summary>The tag's preview photo, or the latest upload for a tag never requested.</summary>
        private Reply GetPreview(Request request)
        {
            string tag = request.Field("tag");
            lock (_gate)
            {
                string key;
                if (!_previews.TryGetValue(tag.Length == 0 ? "preview" : tag, out key)) key = _lastPhoto;
                UploadedPhoto photo;
                if (key != null && _uploadedPhotos.TryGetValue(key, out photo)) return Reply.Bytes(photo.Data, "image/jpeg");
            }
            return Reply.Text("No preview for tag " + tag, 404);
        }
    }
}
