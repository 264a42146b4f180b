/*
 * Parses launch arguments and environment variables into a guide-mode configuration and derives a
 * folder layout under a docs root. When guide mode is on, it creates any missing demo images and
 * the sample spreadsheets inside that layout. Initialize must run first: the option table,
 * IsGuideMode and every path property are set only there, and the other members read them. Demo
 * images start from a drawn portrait, pass through background sampling and per-pixel alpha
 * cutting, and end on a simulated studio canvas. Guide photo settings are cached in one static
 * field and persisted to a JSON file under the runtime folder, kept apart from the application's
 * own settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

using System.Security.Cryptography;
using System.Text;

namespace RALNERA
{
    /// <summary>
    /// Static holder of guide-mode state. All members share the option table and the root paths set
    /// by Initialize, so callers that run before it see null paths and IsGuideMode false.
    /// </summary>
    public static class GuideRuntime
    {
        /// <summary>
        /// Holds every "--" option from the last Initialize, keyed case-insensitively, so
        /// "--Guide-Mode" and "--guide-mode" are one entry. A repeated option keeps its last value.
        /// </summary>
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached guide photo settings. EnsureGuidePhotoSettings fills it lazily and each save
        /// replaces it; it stays null outside guide mode.
        /// </summary>
        private static ImageSettingsModel _guidePhotoSettings;

        public static bool IsGuideMode { get; private set; }
        public static string ScenarioId { get; private set; }
        public static string FlowPath { get; private set; }
        public static string LaunchProjectPath { get; private set; }
        public static string DocsRoot { get; private set; }
        public static string RuntimeRoot { get; private set; }
        public static string ScreenshotsRoot { get; private set; }
        public static string OutputRoot { get; private set; }
        public static string DemoPhotoPath { get; private set; }
        public static string DemoRawPhotoPath { get; private set; }
        public static string DemoRawPhotoDirectory { get; private set; }
        /// <summary>
        /// Holds the resolved raw photo path only when one was supplied by option or environment
        /// variable, and an empty string otherwise. The raw-photo lookups use that emptiness to
        /// tell a user-supplied photo from a generated one.
        /// </summary>
        public static string ConfiguredDemoRawPhotoPath { get; private set; }
        public static string DemoTransparentPhotoPath { get; private set; }
        public static string DemoMobileQrPath { get; private set; }
        public static string ScenarioName { get; private set; }
        public static string ScenarioProvince { get; private set; }
        public static string ScenarioClassName { get; private set; }
        public static string ScenarioClassDistribution { get; private set; }
        public static int ScenarioStudentCount { get; private set; }
        public static string ScenarioPhotoSpecPreset { get; private set; }
        public static string ScenarioBackgroundMode { get; private set; }

        public static void Initialize(string[] args)
        {
            // Clearing first lets Initialize run again without options or the launch path carrying
            // over from the previous call.
            Options.Clear();
            LaunchProjectPath = null;
            var values = args ?? new string[0];
            for (int i = 0; i < values.Length; i++)
            {
                var arg = values[i];
                if (string.IsNullOrWhiteSpace(arg)) continue;
                // Any token starting with "--" is an option. The first other non-blank token
                // becomes LaunchProjectPath, and later ones are ignored.
                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    var key = arg;
                    var value = "true";
                    var eq = arg.IndexOf('=');
                    // eq > 2 requires at least one character between "--" and "=". So
                    // "--guide-scenario=alpha" splits into key "--guide-scenario" and value
                    // "alpha", while "--=x" is kept whole as a key.
                    if (eq > 2)
                    {
                        key = arg.Substring(0, eq);
                        value = arg.Substring(eq + 1);
                    }
                    else if (i + 1 < values.Length && !values[i + 1].StartsWith("--", StringComparison.Ordinal))
                    {
                        // Without "=", the next token becomes the value unless it is itself an
                        // option, and ++i skips it. In "--guide-flow a.json proj" the flag takes
                        // "a.json" and "proj" becomes the launch path. A flag at the end or before
                        // another option keeps "true".
                        value = values[++i];
                    }
                    Options[key] = value;
                    continue;
                }

                if (LaunchProjectPath == null)
                    LaunchProjectPath = arg;
            }

            // Guide mode turns on from a truthy GUIDE_MODE variable or from the mere presence of
            // either flag, whatever value the flag carries, so "--guide-mode=false" still enables
            // it.
            IsGuideMode = IsTruthy(Environment.GetEnvironmentVariable("GUIDE_MODE"))
                || Options.ContainsKey("--guide-mode")
                || Options.ContainsKey("--demo-mode");
            // Each scenario setting prefers the command-line option, then the matching environment
            // variable. A blank result falls back to "default", so the scenario folders below
            // always have a name.
            ScenarioId = GetOption("--guide-scenario", Environment.GetEnvironmentVariable("GUIDE_SCENARIO"));
            if (string.IsNullOrWhiteSpace(ScenarioId)) ScenarioId = "default";
            FlowPath = GetOption("--guide-flow", Environment.GetEnvironmentVariable("GUIDE_FLOW"));
            DocsRoot = ResolveDocsRoot(GetOption("--guide-docs-root", Environment.GetEnvironmentVariable("GUIDE_DOCS_ROOT")));
            // The display name defaults to the scenario id. The class and preset fields default to
            // empty, and the student count defaults to 0, which EnsureGuideExcelAssets treats as
            // 8.
            ScenarioName = GetOption("--guide-scenario-name", ScenarioId);
            ScenarioProvince = GetOption("--guide-province", "Demo");
            ScenarioClassName = GetOption("--guide-class-name", "");
            ScenarioClassDistribution = GetOption("--guide-class-distribution", "");
            ScenarioStudentCount = GetIntOption("--guide-student-count", 0);
            ScenarioPhotoSpecPreset = GetOption("--guide-photo-spec-preset", "");
            ScenarioBackgroundMode = GetOption("--guide-background-mode", "");
            // All derived roots hang off DocsRoot, with screenshots and output split per scenario;
            // scenario "alpha" writes to DocsRoot\output\alpha.
            RuntimeRoot = Path.Combine(DocsRoot, "runtime");
            ScreenshotsRoot = Path.Combine(DocsRoot, "screenshots", "wpf", ScenarioId);
            OutputRoot = Path.Combine(DocsRoot, "output", ScenarioId);
            DemoPhotoPath = ResolveGuidePath(GetOption("--guide-demo-photo", Path.Combine(RuntimeRoot, "assets", "demo-student-photo.jpg")));
            // The raw option is kept apart from its resolved path so ConfiguredDemoRawPhotoPath
            // can record whether it was user-supplied. When it is absent, a generated camera shot
            // under the runtime assets is used.
            var configuredRawPhoto = GetOption("--guide-demo-raw-photo", Environment.GetEnvironmentVariable("GUIDE_DEMO_RAW_PHOTO"));
            DemoRawPhotoPath = ResolveGuidePath(string.IsNullOrWhiteSpace(configuredRawPhoto)
                ? Path.Combine(RuntimeRoot, "assets", "demo-student-camera.jpg")
                : configuredRawPhoto);
            ConfiguredDemoRawPhotoPath = string.IsNullOrWhiteSpace(configuredRawPhoto) ? "" : DemoRawPhotoPath;
            // Stays null or empty when neither the option nor the variable is set, and every
            // reader checks for that before touching the directory.
            DemoRawPhotoDirectory = ResolveGuidePath(GetOption("--guide-demo-raw-photo-dir", Environment.GetEnvironmentVariable("GUIDE_DEMO_RAW_PHOTO_DIR")));
            DemoTransparentPhotoPath = ResolveGuidePath(GetOption("--guide-demo-transparent-photo", Path.Combine(RuntimeRoot, "assets", "demo-student-photo-transparent.png")));
            DemoMobileQrPath = Path.Combine(RuntimeRoot, "assets", "demo-mobile-qr.png");

            // Assets are created only in guide mode, and the order matters. Folders come first,
            // then the base portrait, because the raw camera shot and the per-student shots are
            // drawn from it. The Excel step comes last because ResolveGuideOpenFile needs
            // IsGuideMode and the scenario paths.
            if (IsGuideMode)
            {
                EnsureDirectories();
                EnsureDemoPhoto(DemoPhotoPath);
                // A user-supplied raw photo that exists is never regenerated. Otherwise the
                // default camera shot is redrawn from the base portrait with student index 0.
                if (string.IsNullOrWhiteSpace(ConfiguredDemoRawPhotoPath) || !File.Exists(ConfiguredDemoRawPhotoPath))
                {
                    EnsureDemoRawCapturePhoto(DemoPhotoPath, DemoRawPhotoPath, 0);
                }
                EnsureDemoTransparentPhoto(DemoTransparentPhotoPath);
                EnsureDemoMobileQr(DemoMobileQrPath, ScenarioId);
                EnsureDemoStudentCameraAssets();
                EnsureGuidePhotoSettings();
                EnsureGuideExcelAssets();
            }
        }

        public static string GetOption(string name, string fallback = null)
        {
            // The lookup needs the full option name, including the leading "--". An option never
            // given, or any option before Initialize, yields the fallback.
            return Options.TryGetValue(name, out var value) ? value : fallback;
        }

        private static int GetIntOption(string name, int fallback)
        {
            var value = GetOption(name);
            // Parsing is culture-invariant. A missing, non-numeric or out-of-range value returns
            // the fallback instead of throwing.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        public static string GetScenarioPath(params string[] parts)
        {
            // Blank parts are dropped before combining, so GetScenarioPath("assets", "excel",
            // "students.xlsx") gives DocsRoot\scenarios\<ScenarioId>\assets\excel\students.xlsx.
            var values = new List<string> { DocsRoot, "scenarios", ScenarioId };
            if (parts != null) values.AddRange(parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            return Path.Combine(values.ToArray());
        }

        public static string GetDemoPhotoPathForStudentIndex(int index, bool transparent)
        {
            // Demo students cycle through four slots. Index 5 gives 5 % 4 = 1, so
            // "student-02.jpg"; index -3 gives Math.Abs(-3) + 1 = 4, so "student-04". If the slot
            // file is missing, the shared transparent cut-out is used when requested and present,
            // otherwise the base portrait.
            var suffix = transparent ? "student-{0:D2}-transparent.png" : "student-{0:D2}.jpg";
            var candidate = Path.Combine(RuntimeRoot, "assets", "demo-students", string.Format(CultureInfo.InvariantCulture, suffix, Math.Abs(index % 4) + 1));
            if (File.Exists(candidate)) return candidate;
            if (transparent && File.Exists(DemoTransparentPhotoPath)) return DemoTransparentPhotoPath;
            return DemoPhotoPath;
        }

        public static string GetDemoRawPhotoPathForStudentIndex(int index)
        {
            // Precedence is a per-student photo from the configured directory, then the single
            // configured raw photo, then the generated camera shot for the slot. A missing slot
            // shot is drawn now from the slot's portrait, so this getter can write files. The last
            // resort is the default raw shot or the base portrait.
            var configured = ResolveConfiguredRawPhotoForStudentIndex(index);
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
            if (!string.IsNullOrWhiteSpace(ConfiguredDemoRawPhotoPath) && File.Exists(ConfiguredDemoRawPhotoPath)) return ConfiguredDemoRawPhotoPath;
            var rawName = string.Format(CultureInfo.InvariantCulture, "student-{0:D2}-camera.jpg", Math.Abs(index % 4) + 1);
            var rawCandidate = Path.Combine(RuntimeRoot, "assets", "demo-students", rawName);
            if (File.Exists(rawCandidate)) return rawCandidate;
            EnsureDemoRawCapturePhoto(GetDemoPhotoPathForStudentIndex(index, false), rawCandidate, index);
            if (File.Exists(rawCandidate)) return rawCandidate;
            return File.Exists(DemoRawPhotoPath) ? DemoRawPhotoPath : DemoPhotoPath;
        }

        public static bool IsConfiguredRawPhotoPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // A path counts as configured if it equals the single configured raw photo or lies
            // inside DemoRawPhotoDirectory.
            if (!string.IsNullOrWhiteSpace(ConfiguredDemoRawPhotoPath) && AreSamePath(path, ConfiguredDemoRawPhotoPath)) return true;
            if (string.IsNullOrWhiteSpace(DemoRawPhotoDirectory)) return false;
            try
            {
                // Trailing separators are trimmed and one is added back before the prefix test.
                // With directory C:\raw, C:\raw\a.jpg matches, but C:\raw2\a.jpg and C:\raw itself
                // do not. A path that GetFullPath rejects counts as not configured.
                var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var dir = Path.GetFullPath(DemoRawPhotoDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(dir + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static string GetRuntimePath(params string[] parts)
        {
            var values = new List<string> { RuntimeRoot };
            if (parts != null) values.AddRange(parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            return Path.Combine(values.ToArray());
        }

        public static string ResolveGuideOpenFile(string purpose)
        {
            // Returns null outside guide mode and for purposes not listed below. An option named
            // "--guide-<purpose>-file", such as "--guide-excel-file", wins and is returned as
            // given, without path resolution.
            if (!IsGuideMode) return null;
            var explicitPath = GetOption("--guide-" + purpose + "-file", null);
            if (!string.IsNullOrWhiteSpace(explicitPath)) return explicitPath;
            switch ((purpose ?? "").ToLowerInvariant())
            {
                case "excel":
                case "excel-import":
                    return GetScenarioPath("assets", "excel", "students.xlsx");
                case "batch-update":
                    return GetScenarioPath("assets", "excel", "batch-update-valid.xlsx");
                case "photo":
                case "local-photo":
                    // For photos, student 0's raw shot is found through the usual precedence, then
                    // the default raw shot, then the base portrait, whichever exists first.
                    var configuredRaw = GetDemoRawPhotoPathForStudentIndex(0);
                    return File.Exists(configuredRaw) ? configuredRaw : (File.Exists(DemoRawPhotoPath) ? DemoRawPhotoPath : DemoPhotoPath);
                default:
                    return null;
            }
        }

        public static string GetGuideProjectId()
        {
            // The result keeps up to ten upper-case letters and digits plus an 8-character hash of
            // the whole original id. "class-3a" becomes "GUIDE-CLASS3A-" plus that hash. An id
            // with no letters or digits uses "DEFAULT".
            var id = string.IsNullOrWhiteSpace(ScenarioId) ? "default" : ScenarioId;
            var safe = new string(id.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(safe)) safe = "DEFAULT";
            if (safe.Length > 10) safe = safe.Substring(0, 10);
            return "GUIDE-" + safe + "-" + CreateStableShortHash(id);
        }

        private static string CreateStableShortHash(string value)
        {
            using (var sha1 = SHA1.Create())
            {
                // SHA-1 of the UTF-8 bytes, written as hex with dashes removed and cut to 8
                // characters, so the same id always yields the same suffix. A null value hashes as
                // an empty string.
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 8);
            }
        }

        public static string ResolveGuideSaveFile(string purpose, string defaultFileName)
        {
            // Project saves go to runtime\current-project, batch-update templates to
            // runtime\templates, and everything else to the scenario output folder. The folder is
            // created before returning. A blank file name becomes "<purpose>.dat", so purpose
            // "report" gives OutputRoot\report.dat.
            if (!IsGuideMode) return null;
            var directory = OutputRoot;
            if (string.Equals(purpose, "project", StringComparison.OrdinalIgnoreCase))
                directory = GetRuntimePath("current-project");
            else if (string.Equals(purpose, "batch-update-template", StringComparison.OrdinalIgnoreCase))
                directory = GetRuntimePath("templates");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, string.IsNullOrWhiteSpace(defaultFileName) ? (purpose + ".dat") : defaultFileName);
        }

        public static string ResolveGuideSaveDirectory(string purpose)
        {
            if (!IsGuideMode) return null;
            // An explicit "--guide-<purpose>-dir" is created and returned as a full path.
            // Otherwise "photos" and "export-photos" share OutputRoot\photos, and other purposes
            // get a subfolder named after the purpose, or "files" when the purpose is blank.
            var explicitDir = GetOption("--guide-" + purpose + "-dir", null);
            if (!string.IsNullOrWhiteSpace(explicitDir))
            {
                Directory.CreateDirectory(explicitDir);
                return Path.GetFullPath(explicitDir);
            }
            string defaultDir;
            switch ((purpose ?? "").ToLowerInvariant())
            {
                case "photos":
                case "export-photos":
                    defaultDir = Path.Combine(OutputRoot, "photos");
                    break;
                default:
                    defaultDir = Path.Combine(OutputRoot, string.IsNullOrWhiteSpace(purpose) ? "files" : purpose);
                    break;
            }
            Directory.CreateDirectory(defaultDir);
            return defaultDir;
        }

        public static ImageSettingsModel EnsureGuidePhotoSettings()
        {
            // Outside guide mode the application's own settings object is returned. In guide mode,
            // settings are loaded once from runtime\guide-config\photo-settings.json and cached. A
            // missing, unreadable or null-deserializing file falls back to a copy of the
            // application settings, so guide edits leave that object's fields alone. Either way
            // the result is normalized.
            if (!IsGuideMode)
            {
                return ConfigManager.EnsureSettings();
            }

            if (_guidePhotoSettings != null)
            {
                return _guidePhotoSettings;
            }

            var path = GetRuntimePath("guide-config", "photo-settings.json");
            try
            {
                if (File.Exists(path))
                {
                    _guidePhotoSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<ImageSettingsModel>(File.ReadAllText(path));
                }
            }
            catch
            {
                // Any read or JSON error is swallowed and treated like a missing file.
                _guidePhotoSettings = null;
            }

            if (_guidePhotoSettings == null)
            {
                _guidePhotoSettings = ClonePhotoSettings(ConfigManager.EnsureSettings());
            }

            NormalizeGuidePhotoSettings(_guidePhotoSettings);
            return _guidePhotoSettings;
        }

        /// <summary>
        /// Does nothing outside guide mode, so this method never writes the guide settings file
        /// there.
        /// </summary>
        public static void SaveGuidePhotoSettings(ImageSettingsModel settings)
        {
            if (!IsGuideMode)
            {
                return;
            }

            // The argument is copied, so afterwards the caller's object is not the cached one.
            // Null saves a normalized default model. The file is overwritten as indented JSON.
            _guidePhotoSettings = ClonePhotoSettings(settings ?? new ImageSettingsModel());
            NormalizeGuidePhotoSettings(_guidePhotoSettings);
            var path = GetRuntimePath("guide-config", "photo-settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(_guidePhotoSettings, Newtonsoft.Json.Formatting.Indented));
        }

        public static bool TryReadGuideConfigValue(string key, out string value)
        {
            // Keys are matched case-sensitively, unlike options. Unknown keys, blank keys and
            // calls outside guide mode return false and leave value empty. Numbers are formatted
            // invariantly, and the raw size strings are returned as stored.
            value = "";
            if (!IsGuideMode || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            var settings = EnsureGuidePhotoSettings();
            switch (key)
            {
                case "photoWidth":
                case "currentWidth":
                    value = settings.Width.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "photoHeight":
                case "currentHeight":
                    value = settings.Height.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "SizeUnit":
                    value = settings.UnitIndex.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "RawPhotoWidth":
                    value = settings.RawWidth ?? "";
                    return true;
                case "RawPhotoHeight":
                    value = settings.RawHeight ?? "";
                    return true;
                case "imageResolutionIndex":
                    value = settings.ResolutionIndex.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "photoSizeSelect":
                    value = settings.MaxSizeIndex.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "D_ImageNameFormat":
                    value = settings.NameFormatIndex.ToString(CultureInfo.InvariantCulture);
                    return true;
                case "DigiImageNameSuffixIndex":
                    value = settings.SuffixIndex.ToString(CultureInfo.InvariantCulture);
                    return true;
                default:
                    return false;
            }
        }

        public static bool TryWriteGuideConfigValue(string key, string value)
        {
            if (!IsGuideMode || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // Numeric keys use invariant parsing that throws on bad text: "abc" or null for
            // "photoWidth" raises FormatException before anything is saved. Every accepted write
            // is persisted at once and normalized. Writing "0" as photoWidth saves 307, and "9" as
            // imageResolutionIndex saves 6.
            var normalized = value ?? "";
            var settings = EnsureGuidePhotoSettings();
            switch (key)
            {
                case "photoWidth":
                case "currentWidth":
                    settings.Width = double.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "photoHeight":
                case "currentHeight":
                    settings.Height = double.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "SizeUnit":
                    settings.UnitIndex = int.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "RawPhotoWidth":
                    settings.RawWidth = normalized;
                    break;
                case "RawPhotoHeight":
                    settings.RawHeight = normalized;
                    break;
                case "imageResolutionIndex":
                    settings.ResolutionIndex = int.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "photoSizeSelect":
                    settings.MaxSizeIndex = int.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "D_ImageNameFormat":
                    settings.NameFormatIndex = int.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                case "DigiImageNameSuffixIndex":
                    settings.SuffixIndex = int.Parse(normalized, CultureInfo.InvariantCulture);
                    break;
                default:
                    return false;
            }

            SaveGuidePhotoSettings(settings);
            return true;
        }

        /// <summary>
        /// Creates the whole folder tree that Initialize's paths point into.
        /// Directory.CreateDirectory leaves existing folders alone, so repeated calls are harmless.
        /// </summary>
        public static void EnsureDirectories()
        {
            Directory.CreateDirectory(DocsRoot);
            Directory.CreateDirectory(Path.Combine(DocsRoot, "flows"));
            Directory.CreateDirectory(Path.Combine(DocsRoot, "scenarios"));
            Directory.CreateDirectory(ScreenshotsRoot);
            Directory.CreateDirectory(OutputRoot);
            Directory.CreateDirectory(RuntimeRoot);
            Directory.CreateDirectory(Path.Combine(RuntimeRoot, "assets"));
            Directory.CreateDirectory(Path.Combine(RuntimeRoot, "current-project"));
            Directory.CreateDirectory(Path.Combine(RuntimeRoot, "guide-config"));
            Directory.CreateDirectory(Path.Combine(RuntimeRoot, "templates"));
            Directory.CreateDirectory(Path.Combine(OutputRoot, "photos"));
        }

        private static ImageSettingsModel ClonePhotoSettings(ImageSettingsModel source)
        {
            // A null source copies a fresh model. The watermark list is new, but the layer objects
            // in it are shared with the source, so changing a layer changes it in both.
            source = source ?? new ImageSettingsModel();
            return new ImageSettingsModel
            {
                Width = source.Width,
                Height = source.Height,
                ResolutionIndex = source.ResolutionIndex,
                UnitIndex = source.UnitIndex,
                MaxSizeIndex = source.MaxSizeIndex,
                RawWidth = source.RawWidth ?? "",
                RawHeight = source.RawHeight ?? "",
                Watermarks = new List<WatermarkLayer>(source.Watermarks ?? new List<WatermarkLayer>()),
                NameFormatIndex = source.NameFormatIndex,
                SuffixIndex = source.SuffixIndex,
                CustomNamingTemplate1 = source.CustomNamingTemplate1 ?? "",
                CustomNamingTemplate2 = source.CustomNamingTemplate2 ?? ""
            };
        }

        private static void NormalizeGuidePhotoSettings(ImageSettingsModel settings)
        {
            if (settings == null)
            {
                return;
            }

            // Repairs values the JSON file or a caller may hold. Non-positive sizes take 307×378,
            // and a unit index other than 0 or 1 becomes 0. Resolution and max-size indexes
            // outside 0..7 become 6 and 4. Nulls become empty strings or an empty list, so readers
            // need no null checks.
            if (settings.Width <= 0)
            {
                settings.Width = 307;
            }
            if (settings.Height <= 0)
            {
                settings.Height = 378;
            }
            if (settings.UnitIndex != 0 && settings.UnitIndex != 1)
            {
                settings.UnitIndex = 0;
            }
            if (settings.ResolutionIndex < 0 || settings.ResolutionIndex > 7)
            {
                settings.ResolutionIndex = 6;
            }
            if (settings.MaxSizeIndex < 0 || settings.MaxSizeIndex > 7)
            {
                settings.MaxSizeIndex = 4;
            }
            settings.RawWidth = settings.RawWidth ?? "";
            settings.RawHeight = settings.RawHeight ?? "";
            settings.Watermarks = settings.Watermarks ?? new List<WatermarkLayer>();
            settings.CustomNamingTemplate1 = settings.CustomNamingTemplate1 ?? "";
            settings.CustomNamingTemplate2 = settings.CustomNamingTemplate2 ?? "";
        }

        private static bool IsTruthy(string value)
        {
            // Whitespace is trimmed and case is ignored, so " Yes " and "ON" count. Any other
            // text, including "false" or "0", is false.
            if (string.IsNullOrWhiteSpace(value)) return false;
            var normalized = value.Trim();
            return string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureGuideExcelAssets()
        {
            try
            {
                // Runs on every guide start with no existence check, unlike the image assets. Both
                // spreadsheets are written to the paths that ResolveGuideOpenFile later hands out
                // for "excel" and "batch-update".
                var count = ScenarioStudentCount > 0 ? ScenarioStudentCount : 8;
                var excelPath = ResolveGuideOpenFile("excel");
                Directory.CreateDirectory(Path.GetDirectoryName(excelPath));
                var importStudents = GuideDemoDataProvider.CreateStudents(ScenarioId, DemoPhotoPath, count, false);
                new DoExcel().exportStudentImportTemplate(importStudents, excelPath, "GuideImportTemplate");

                var excelBatchPath = ResolveGuideOpenFile("batch-update");
                Directory.CreateDirectory(Path.GetDirectoryName(excelBatchPath));
                var batchStudents = GuideDemoDataProvider.CreateStudents(ScenarioId, DemoPhotoPath, count, true);
                // Batch students get a changed class name: "Class 1" becomes "Class 1 Updated",
                // and a blank one becomes "Guide Updated Class". This makes the batch sheet differ
                // from the import sheet.
                foreach (var student in batchStudents.Where(s => s != null).ToList())
                {
                    student.className = string.IsNullOrWhiteSpace(student.className) ? "Guide Updated Class" : student.className + " Updated";
                }
                new DoExcel().exportBatchUpdateTemplate(batchStudents, excelBatchPath, GetGuideProjectId());
            }
            catch (Exception ex)
            {
                // Failures are only printed, so a failed spreadsheet step never stops Initialize.
                Console.WriteLine("Prepare guide Excel assets failed: " + ex.Message);
            }
        }

        private static string ResolveDocsRoot(string explicitRoot)
        {
            // An explicit root is used after conversion to a full path. Otherwise the search
            // climbs up to eight levels from the executable folder, looking for an existing
            // "docs-auto" folder. If none is found, it uses "docs-auto" inside the grandparent of
            // that folder, or inside the folder itself when there is no grandparent.
            // EnsureDirectories creates the fallback in guide mode.
            if (!string.IsNullOrWhiteSpace(explicitRoot))
            {
                return Path.GetFullPath(explicitRoot);
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var current = new DirectoryInfo(baseDir);
            for (int i = 0; i < 8 && current != null; i++, current = current.Parent)
            {
                var candidate = Path.Combine(current.FullName, "docs-auto");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            var fallback = new DirectoryInfo(baseDir);
            if (fallback.Parent != null && fallback.Parent.Parent != null)
            {
                return Path.Combine(fallback.Parent.Parent.FullName, "docs-auto");
            }

            return Path.Combine(baseDir, "docs-auto");
        }

        private static void EnsureDemoStudentCameraAssets()
        {
            // Draws camera shots for the four demo slots, student-01-camera.jpg through
            // student-04-camera.jpg, each with its own index so framing differs. They are redrawn
            // on every start unless they lie under a configured raw-photo location.
            for (int i = 0; i < 4; i++)
            {
                var sourcePath = GetDemoPhotoPathForStudentIndex(i, transparent: false);
                var rawName = string.Format(CultureInfo.InvariantCulture, "student-{0:D2}-camera.jpg", i + 1);
                var rawPath = Path.Combine(RuntimeRoot, "assets", "demo-students", rawName);
                EnsureDemoRawCapturePhoto(sourcePath, rawPath, i);
            }
        }

        private static string ResolveGuidePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            // Environment variables such as %USERPROFILE% are expanded first. Relative results are
            // anchored at DocsRoot, not at the working directory. Blank input is returned
            // unchanged, so unset options stay null or empty.
            var expanded = Environment.ExpandEnvironmentVariables(path);
            if (Path.IsPathRooted(expanded))
            {
                return Path.GetFullPath(expanded);
            }

            return Path.GetFullPath(Path.Combine(DocsRoot, expanded));
        }

        private static string ResolveConfiguredRawPhotoForStudentIndex(int index)
        {
            if (string.IsNullOrWhiteSpace(DemoRawPhotoDirectory) || !Directory.Exists(DemoRawPhotoDirectory))
            {
                return "";
            }

            // Unlike the four fixed slots, direct matches use the real index: index 6 looks for
            // student-07-camera.jpg, then student-07-camera.png, student-07.jpg and
            // student-07.png.
            int oneBasedIndex = Math.Abs(index) + 1;
            var candidates = new[]
            {
                string.Format(CultureInfo.InvariantCulture, "student-{0:D2}-camera.jpg", oneBasedIndex),
                string.Format(CultureInfo.InvariantCulture, "student-{0:D2}-camera.png", oneBasedIndex),
                string.Format(CultureInfo.InvariantCulture, "student-{0:D2}.jpg", oneBasedIndex),
                string.Format(CultureInfo.InvariantCulture, "student-{0:D2}.png", oneBasedIndex)
            };
            foreach (var name in candidates)
            {
                var exact = Path.Combine(DemoRawPhotoDirectory, name);
                if (File.Exists(exact)) return exact;
            }

            // Without a direct match, supported images in the folder are sorted case-insensitively
            // and picked round-robin. With three images, index 4 takes 4 % 3 = 1, the second one.
            // A folder with none gives "".
            var images = Directory.GetFiles(DemoRawPhotoDirectory)
                .Where(IsSupportedImagePath)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (images.Length == 0)
            {
                return "";
            }

            return images[Math.Abs(index) % images.Length];
        }

        private static bool IsSupportedImagePath(string path)
        {
            var ext = Path.GetExtension(path) ?? "";
            // Only the extension is tested, case-insensitively; file content is not checked here.
            return string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".bmp", StringComparison.OrdinalIgnoreCase);
        }

        private static bool AreSamePath(string left, string right)
        {
            try
            {
                // Compares normalized full paths ignoring case, so relative and absolute spellings
                // of one file match. If normalizing throws, the raw strings are compared instead.
                return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void EnsureDemoPhoto(string path)
        {
            // An existing file is never overwritten. Otherwise a 480×640 placeholder portrait is
            // drawn from filled shapes on a pale background and saved as a 300 dpi JPEG.
            if (File.Exists(path))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(480, 640))
            using (var g = Graphics.FromImage(bitmap))
            using (var bg = new SolidBrush(Color.FromArgb(235, 242, 250)))
            using (var face = new SolidBrush(Color.FromArgb(236, 197, 168)))
            using (var cloth = new SolidBrush(Color.FromArgb(48, 113, 169)))
            using (var hair = new SolidBrush(Color.FromArgb(40, 40, 40)))
            using (var border = new Pen(Color.FromArgb(190, 205, 220), 4))
            {
                g.Clear(Color.White);
                g.FillRectangle(bg, 0, 0, bitmap.Width, bitmap.Height);
                g.DrawRectangle(border, 2, 2, bitmap.Width - 4, bitmap.Height - 4);
                g.FillEllipse(face, 160, 130, 160, 190);
                // A pie from 180° sweeping 180° fills the top half of its box. Drawn after the
                // face, it covers the face's upper edge.
                g.FillPie(hair, 145, 100, 190, 150, 180, 180);
                g.FillRectangle(cloth, 120, 360, 240, 240);
                g.FillEllipse(cloth, 100, 340, 280, 190);
                bitmap.SetResolution(300, 300);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Returns early only for a blank target or an existing configured raw photo. Any other
        /// target is redrawn and overwritten. A missing source portrait is drawn first.
        /// </summary>
        private static void EnsureDemoRawCapturePhoto(string sourcePhotoPath, string rawPhotoPath, int studentIndex)
        {
            if (string.IsNullOrWhiteSpace(rawPhotoPath)) return;
            if (IsConfiguredRawPhotoPath(rawPhotoPath) && File.Exists(rawPhotoPath)) return;
            if (string.IsNullOrWhiteSpace(sourcePhotoPath) || !File.Exists(sourcePhotoPath)) EnsureDemoPhoto(sourcePhotoPath);
            var dir = Path.GetDirectoryName(rawPhotoPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            using (var canvas = new Bitmap(900, 1200))
            using (var g = Graphics.FromImage(canvas))
            using (var source = new Bitmap(sourcePhotoPath))
            {
                canvas.SetResolution(300, 300);
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                // The color sampled from the source's top-left corner tints the studio backdrop
                // and is also what the cut-out removes as background.
                var backgroundColor = SampleBackgroundColor(source);
                DrawGuideStudioBackground(g, canvas.Width, canvas.Height, backgroundColor, studentIndex);

                // For a 480×640 source at index 2, aspect is 0.75, so width = 620 + 2 × 18 = 656
                // and height = round(656 / 0.75) = 875. x = (900 − 656) / 2 − 12 = 110 and y = 190
                // + 2 × 12 = 214, so the subject ends at 1089, inside the 1200-pixel canvas.
                var aspect = source.Width / (double)source.Height;
                var subjectWidth = 620 + (studentIndex % 3) * 18;
                var subjectHeight = Math.Max(1, (int)Math.Round(subjectWidth / aspect));
                var x = (canvas.Width - subjectWidth) / 2 + ((studentIndex % 2 == 0) ? -12 : 12);
                var y = 190 + (studentIndex % 4) * 12;
                // The foreground is disposed right after drawing. Only the composed canvas is
                // saved, as a JPEG, which has no transparency.
                using (var foreground = CreateGuideForeground(source, subjectWidth, subjectHeight, backgroundColor))
                {
                    g.DrawImage(foreground, new Rectangle(x, y, subjectWidth, subjectHeight));
                }
                canvas.Save(rawPhotoPath, ImageFormat.Jpeg);
            }
        }

        private static Bitmap CreateGuideForeground(Bitmap source, int width, int height, Color backgroundColor)
        {
            // The caller owns and must dispose the returned bitmap. The source is scaled to
            // exactly width×height regardless of its own aspect ratio.
            var resized = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            resized.SetResolution(300, 300);
            using (var g = Graphics.FromImage(resized))
            {
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.Clear(Color.Transparent);
                g.DrawImage(source, new Rectangle(0, 0, width, height));
            }

            // Pixels with alpha 255 are left untouched. The others are rewritten one by one
            // through GetPixel and SetPixel, and alpha 0 becomes fully transparent.
            for (int y = 0; y < resized.Height; y++)
            {
                for (int x = 0; x < resized.Width; x++)
                {
                    var pixel = resized.GetPixel(x, y);
                    var alpha = ShouldPreserveGuideFacePixel(x, y, resized.Width, resized.Height, pixel, backgroundColor)
                        ? 255
                        : ComputeGuideForegroundAlpha(pixel, backgroundColor);
                    if (alpha <= 0)
                    {
                        resized.SetPixel(x, y, Color.Transparent);
                    }
                    else if (alpha < 255)
                    {
                        resized.SetPixel(x, y, Color.FromArgb(alpha, pixel.R, pixel.G, pixel.B));
                    }
                }
            }
            return resized;
        }

        private static bool ShouldPreserveGuideFacePixel(int x, int y, int width, int height, Color pixel, Color backgroundColor)
        {
            // The kept zone is an ellipse centred at half the width and a third of the height,
            // with radii of 23% and 25% of the size. For 620×827, the centre is (310, 272.91) and
            // the radii are 142.6 and 206.75. A pixel is inside when ((x − cx) / rx)² + ((y − cy)
            // / ry)² ≤ 1.
            var centerX = width * 0.5;
            var centerY = height * 0.33;
            var rx = Math.Max(1, width * 0.23);
            var ry = Math.Max(1, height * 0.25);
            var dx = (x - centerX) / rx;
            var dy = (y - centerY) / ry;
            if (dx * dx + dy * dy > 1.0) return false;

            // Inside the ellipse, only a very light pixel (R > 235, G > 228, B > 218) within
            // distance 58 of the background goes on to the alpha rules. Every other pixel there
            // stays opaque.
            var warmSkin = pixel.R > 235 && pixel.G > 228 && pixel.B > 218;
            var nearBackground = ColorDistance(pixel, backgroundColor) < 58;
            return !(warmSkin && nearBackground);
        }

        public static bool TryCreateTransparentForegroundFromPhoto(string sourcePhotoPath, string outputPath)
        {
            // Writes a full-size PNG cut-out using the same sampling and alpha rules as the camera
            // shots. A missing source, a blank target or any exception returns false instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(sourcePhotoPath) || !File.Exists(sourcePhotoPath) || string.IsNullOrWhiteSpace(outputPath))
            {
                return false;
            }

            try
            {
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                using (var source = new Bitmap(sourcePhotoPath))
                {
                    var backgroundColor = SampleBackgroundColor(source);
                    using (var foreground = CreateGuideForeground(source, source.Width, source.Height, backgroundColor))
                    {
                        foreground.Save(outputPath, ImageFormat.Png);
                    }
                }

                return File.Exists(outputPath);
            }
            catch
            {
                return false;
            }
        }

        private static int ComputeGuideForegroundAlpha(Color pixel, Color backgroundColor)
        {
            // The order of checks matters. Against a non-blue background, clearly darker pixels or
            // those passing the skinLike test stay opaque first. Then pixels under distance 42
            // vanish, and bluish pixels under 118 vanish too. Distances from 42 to 92 fade
            // linearly: 67 gives (25 / 50) × 255 = 127.5, rounded to 128. Anything farther stays
            // opaque.
            var distance = ColorDistance(pixel, backgroundColor);
            var blueExcess = pixel.B - Math.Max(pixel.R, pixel.G);
            var bluePixel = pixel.B > 105 && pixel.G > 65 && blueExcess > 24;
            // A background counts as blue when blue exceeds red and green by more than 20, while a
            // pixel needs more than 24. With a blue background the early keep rule is skipped, so
            // only distance and blueness decide.
            var blueBackground = backgroundColor.B > 105 && backgroundColor.G > 65 && (backgroundColor.B - Math.Max(backgroundColor.R, backgroundColor.G)) > 20;
            var clearlyDarkerThanBackground = pixel.R < backgroundColor.R - 24 && pixel.G < backgroundColor.G - 24 && pixel.B < backgroundColor.B - 18;
            var skinLike = pixel.R >= 95 && pixel.G >= 55 && pixel.B >= 35 && pixel.R > pixel.B + 18 && pixel.R >= pixel.G && pixel.G >= (pixel.B - 8) && pixel.R < 238 && pixel.G < 220;
            if (!blueBackground && (clearlyDarkerThanBackground || skinLike))
            {
                return 255;
            }

            if (distance < 42)
            {
                return 0;
            }
            if (bluePixel && distance < 118)
            {
                return 0;
            }
            if (distance < 92)
            {
                return (int)Math.Round(((distance - 42) / 50.0) * 255);
            }
            return 255;
        }

        private static double ColorDistance(Color a, Color b)
        {
            // Euclidean distance in RGB, from 0 for equal colors to about 441.7 between black and
            // white. Each square is at most 65025, so the int sum cannot overflow.
            var dr = a.R - b.R;
            var dg = a.G - b.G;
            var db = a.B - b.B;
            return Math.Sqrt(dr * dr + dg * dg + db * db);
        }

        private static Color SampleBackgroundColor(Bitmap source)
        {
            try
            {
                // Averages a top-left square with side max(4, min(w, h) / 30), so a 480×640 image
                // samples 16×16 = 256 pixels. An image narrower or shorter than 4 pixels makes
                // GetPixel throw, and the catch falls through to the fixed color below.
                var sampleSize = Math.Max(4, Math.Min(source.Width, source.Height) / 30);
                long r = 0;
                long g = 0;
                long b = 0;
                var count = 0;
                for (int y = 0; y < sampleSize; y++)
                {
                    for (int x = 0; x < sampleSize; x++)
                    {
                        var pixel = source.GetPixel(x, y);
                        r += pixel.R;
                        g += pixel.G;
                        b += pixel.B;
                        count++;
                    }
                }
                if (count > 0)
                {
                    return Color.FromArgb((int)(r / count), (int)(g / count), (int)(b / count));
                }
            }
            catch
            {
            }
            return Color.FromArgb(23, 154, 196);
        }

        private static void DrawGuideStudioBackground(Graphics g, int width, int height, Color baseColor, int seed)
        {
            // Fills a vertical gradient, from the base color lightened 20% toward white at the top
            // to darkened 10% toward black at the bottom. On top go a faint white ellipse and a
            // faint dark ellipse near the bottom, whose x shifts by (seed % 3) × 8, which is 16
            // pixels for seed 2.
            var topColor = Blend(baseColor, Color.White, 0.20);
            var bottomColor = Blend(baseColor, Color.Black, 0.10);
            using (var gradient = new LinearGradientBrush(new Rectangle(0, 0, width, height), topColor, bottomColor, 90f))
            {
                g.FillRectangle(gradient, 0, 0, width, height);
            }

            using (var spot = new SolidBrush(Color.FromArgb(18, Color.White)))
            {
                g.FillEllipse(spot, width / 2 - 380, 70, 760, 520);
            }
            using (var floor = new SolidBrush(Color.FromArgb(22, Color.Black)))
            {
                g.FillEllipse(floor, width / 2 - 210 + ((seed % 3) * 8), height - 130, 420, 70);
            }
        }

        private static Color Blend(Color a, Color b, double amount)
        {
            // Linear mix with the amount clamped to 0..1, so channels stay in 0..255. Mixing (100,
            // 150, 200) 20% toward white gives (131, 171, 211).
            amount = Math.Max(0, Math.Min(1, amount));
            var r = (int)Math.Round(a.R + (b.R - a.R) * amount);
            var gValue = (int)Math.Round(a.G + (b.G - a.G) * amount);
            var bValue = (int)Math.Round(a.B + (b.B - a.B) * amount);
            return Color.FromArgb(r, gValue, bValue);
        }

        private static void EnsureDemoTransparentPhoto(string path)
        {
            // Uses the same shapes and coordinates as EnsureDemoPhoto, but on a transparent canvas
            // saved as PNG so the alpha channel survives. Skipped when the file already exists.
            if (File.Exists(path))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(480, 640, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bitmap))
            using (var face = new SolidBrush(Color.FromArgb(255, 236, 197, 168)))
            using (var cloth = new SolidBrush(Color.FromArgb(255, 48, 113, 169)))
            using (var hair = new SolidBrush(Color.FromArgb(255, 40, 40, 40)))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.FillEllipse(face, 160, 130, 160, 190);
                g.FillPie(hair, 145, 100, 190, 150, 180, 180);
                g.FillRectangle(cloth, 120, 360, 240, 240);
                g.FillEllipse(cloth, 100, 340, 280, 190);
                bitmap.SetResolution(300, 300);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        private static void EnsureDemoMobileQr(string path, string scenarioId)
        {
            // Draws a placeholder rather than encoding any data: three corner squares plus an
            // 18×18 grid of 8-pixel dots on a 10-pixel pitch from (84, 84). The file path is
            // shared by all scenarios and is skipped when present, so the first scenario's image
            // is reused.
            if (File.Exists(path))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(360, 360))
            using (var g = Graphics.FromImage(bitmap))
            using (var dark = new SolidBrush(Color.FromArgb(20, 32, 44)))
            using (var light = new SolidBrush(Color.White))
            using (var textFont = new Font("Arial", 12, FontStyle.Bold))
            {
                g.Clear(Color.White);
                g.FillRectangle(dark, 24, 24, 72, 72);
                g.FillRectangle(light, 38, 38, 44, 44);
                g.FillRectangle(dark, 50, 50, 20, 20);
                g.FillRectangle(dark, 264, 24, 72, 72);
                g.FillRectangle(light, 278, 38, 44, 44);
                g.FillRectangle(dark, 290, 50, 20, 20);
                g.FillRectangle(dark, 24, 264, 72, 72);
                g.FillRectangle(light, 38, 278, 44, 44);
                g.FillRectangle(dark, 50, 290, 20, 20);
                // The seed comes from the scenario id's hash, so different scenarios can get
                // different dot patterns.
                var seed = Math.Abs((scenarioId ?? "default").GetHashCode());
                for (int y = 0; y < 18; y++)
                {
                    for (int x = 0; x < 18; x++)
                    {
                        var inFinder = (x < 5 && y < 5) || (x > 12 && y < 5) || (x < 5 && y > 12);
                        if (inFinder)
                        {
                            continue;
                        }
                        // A cell is dark when (seed + 17x + 31y + xy) % 5 is 0 or 3. With seed 0,
                        // cell (5, 0) gives 85 % 5 = 0 and is drawn at (134, 84). The 5×5 cell
                        // blocks at three corners are skipped above.
                        var bit = (seed + x * 17 + y * 31 + x * y) % 5;
                        if (bit == 0 || bit == 3)
                        {
                            g.FillRectangle(dark, 84 + x * 10, 84 + y * 10, 8, 8);
                        }
                    }
                }
                g.DrawString("GUIDE MODE", textFont, dark, 130, 322);
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
