/*
 * Stores, finds, backs up and deletes student photos whose file names are hashes of student
 * fields, and resizes and rotates images. It also keeps preview crops in a per-year cache folder
 * and writes a JSON summary of the student list. Photo paths come from _pathManager, which is
 * given the UUID-based name first and then two older naming schemes; every save also copies the
 * file into the backup tree. Settings go through ReadConfigValue and WriteConfigValue: guide mode
 * is tried first, then known keys map onto ConfigManager.Settings, and any other key falls back to
 * appSettings in the exe config. Managed writes of a few keys are mirrored into appSettings, and
 * consent reads reconcile both stores by timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;
using System.Linq;

namespace RALNERA
{
    /// <summary>
    /// An instance holds the photo folders and the image encoder settings used by savePicture; the
    /// configuration members are static and need no instance.
    /// </summary>
    public class FileOperate
    {
        public const int StandardPhotoMaxDimension = 1600;
        /// <summary>
        /// Resolves main and backup photo paths from hashed names; every path lookup, save, backup
        /// and delete below goes through it.
        /// </summary>
        private PhotoPathManager _pathManager;
        /// <summary>
        /// Main photo folder, always ending in a backslash; created by the constructor if missing.
        /// </summary>
        public string BaseAdress;
        /// <summary>
        /// Backup photo folder, ending in a backslash and created at construction like BaseAdress.
        /// </summary>
        public string BaseAdressBak;
        private Configuration cfa;

        public bool isShowMessageNOTheID = true;

        public bool isShowMessageNOID = true;
        /// <summary>
        /// JPEG encoder, or PNG when no JPEG encoder is installed; savePicture writes with it
        /// whatever extension the target path has.
        /// </summary>
        private ImageCodecInfo myImageCodecInfo;

        private System.Drawing.Imaging.Encoder myEncoder;
        private EncoderParameter myEncoderParameter;
        /// <summary>
        /// Holds the single quality parameter built in the constructor and passed to every
        /// savePicture call.
        /// </summary>
        private EncoderParameters myEncoderParameters;
        /// <summary>
        /// appSettings key for the spreadsheet path; the managed key "ExcelFileAddress" is written
        /// back under this key and read from it as a fallback.
        /// </summary>
        private const string LegacyExcelFileAddressKey = "excelFileAdress";

        public FileOperate()
        {
            try
            {
                _pathManager = new PhotoPathManager();
                BaseAdress = _pathManager.NewMainDir + "\\";
                BaseAdressBak = _pathManager.NewBakDir + "\\";

                cfa = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Drops the cached appSettings section so the next
                // ConfigurationManager.AppSettings read comes from disk.
                ConfigurationManager.RefreshSection("appSettings");

                myImageCodecInfo = getEncoderInfo("image/jpeg");
                if (myImageCodecInfo == null)
                {
                    myImageCodecInfo = getEncoderInfo("image/png");
                }
                myEncoder = System.Drawing.Imaging.Encoder.Quality;
                myEncoderParameters = new EncoderParameters(1);
                // Quality 100 is passed as a long because that is the EncoderParameter overload
                // used; it is the top of the JPEG quality scale.
                myEncoderParameter = new EncoderParameter(myEncoder, 100L);
                myEncoderParameters.Param[0] = myEncoderParameter;

                // Ensure directories exist
                if (!Directory.Exists(BaseAdress)) Directory.CreateDirectory(BaseAdress);
                if (!Directory.Exists(BaseAdressBak)) Directory.CreateDirectory(BaseAdressBak);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so the object is still built and every field
                // assigned after the failing step stays null.
                Console.WriteLine("FileOperate 初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Current naming scheme: the UUID plus the fixed "vx" suffix is passed to
        /// crypto.getMd5Hash, so the same UUID always yields the same file name and a saved photo
        /// can be found again.
        /// </summary>
        private string getNewPhotoName(Student student, Crypto crypto)
        {
            return crypto.getMd5Hash(student.UUID + "vx");
        }

        private string getOldPhotoName(Student student, Crypto crypto)
        {
            // Older scheme built from student ID, class name and name joined with no separator,
            // then the "vx" suffix, before hashing.
            return crypto.getMd5Hash(student.studentID + student.className + student.studentName + "vx");
        }

        private string getOldoldPhotoName(Student student, Crypto crypto)
        {
            // Oldest scheme, built from class name, name and both stored photo names before
            // hashing.
            return crypto.getMd5Hash(student.className + student.studentName + student.photoName2 +
                                     student.photoName + "vx");
        }

        /// <summary>
        /// All three names are computed on every call, even when the file under the first name
        /// exists; the order passed is the lookup priority.
        /// </summary>
        public string getPictureAdress(Student student, Crypto crypto)
        {
            //首选从UUID起名字，依次增加兼容性从学号班级姓名 -》 从班级姓名学生旧照片名2 学生旧照片2 - 》 备份后的新名字
            return _pathManager.GetPhotoPath(getNewPhotoName(student, crypto), 
                getOldPhotoName(student, crypto), getOldoldPhotoName(student, crypto));
        }

        public string getBakPictureAdress(Student student, Crypto crypto)
        {
           //仅仅从新命名规则来能找到备份文件，因为之前的名字不是应用内部来生成的
            return _pathManager.GetBakPathOnly(getNewPhotoName(student, crypto));
        }

        /// <summary>
        /// True only when the path picked by getPictureAdress exists on disk.
        /// </summary>
        public bool getPictureState(Student student, Crypto crypto)
        {
            return File.Exists(getPictureAdress(student, crypto));
        }

        /// <summary>
        /// Passing all three names lets _pathManager remove copies stored under any scheme, so a
        /// student renamed in the list still has their old file removed.
        /// </summary>
        public void deleteStudentPhoto(Student student, Crypto crypto)
        {
            _pathManager.DeleteAllCopies(getNewPhotoName(student, crypto), 
                getOldPhotoName(student, crypto), getOldoldPhotoName(student, crypto));
        }


        /// <summary>
        /// Saves the bitmap at the configured DPI with the chosen encoder, then copies the result
        /// into the backup tree; the caller's bitmap is changed in place when its DPI differs.
        /// </summary>
        public void savePicture(string photoAdress, Bitmap photo)
        {
            try
            {
                string photoDir = Path.GetDirectoryName(photoAdress);
                if (!Directory.Exists(photoDir)) Directory.CreateDirectory(photoDir);
                int resolution = getImageResolutionSetFromConfigfile();
                // A tolerance of 1 dpi avoids rewriting near-equal values; for example a 96 dpi
                // photo with imageResolutionIndex 6 is set to 300 x 300.
                if (Math.Abs(photo.HorizontalResolution - resolution) > 1f ||
                    Math.Abs(photo.VerticalResolution - resolution) > 1f)
                    photo.SetResolution(resolution, resolution);
                photo.Save(photoAdress, myImageCodecInfo, myEncoderParameters);
                try
                {
                    // The backup is named by the saved file's name without extension, so a photo
                    // saved under the UUID name lands where getBakPictureAdress looks.
                    string fileName = Path.GetFileNameWithoutExtension(photoAdress);
                    string bakPath = _pathManager.GetBakPathOnly(fileName);
                    string bakDir = Path.GetDirectoryName(bakPath);
                    if (!Directory.Exists(bakDir)) Directory.CreateDirectory(bakDir);
                    File.Copy(photoAdress, bakPath, true);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown so the caller can tell that the photo was not
                // written.
                Console.WriteLine("保存图片失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns false for null or empty data without touching disk, and true once the main file
        /// is written, even if the backup copy fails.
        /// </summary>
        public bool saveDownloadedPhoto(string photoAdress, byte[] fileData)
        {
            if (fileData == null || fileData.Length == 0)
            {
                return false;
            }

            try
            {
                string photoDir = Path.GetDirectoryName(photoAdress);
                if (!Directory.Exists(photoDir)) Directory.CreateDirectory(photoDir);
                // The bytes are written unchanged, with no decoding, DPI change or re-encoding,
                // unlike savePicture.
                File.WriteAllBytes(photoAdress, fileData);
                try
                {
                    string fileName = Path.GetFileNameWithoutExtension(photoAdress);
                    string bakPath = _pathManager.GetBakPathOnly(fileName);
                    string bakDir = Path.GetDirectoryName(bakPath);
                    if (!Directory.Exists(bakDir)) Directory.CreateDirectory(bakDir);
                    File.Copy(photoAdress, bakPath, true);
                }
                catch (Exception bakEx)
                {
                    Console.WriteLine("备份下载文件失败: " + bakEx.Message);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存下载文件失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and builds the bitmap from that copy, so the file is
        /// closed at once and can be overwritten or deleted while the bitmap is in use; returns
        /// null when the file is missing or cannot be decoded.
        /// </summary>
        private Bitmap LoadBitmapWithoutLocking(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The MemoryStream is not disposed because GDI+ needs the source stream of a
                    // Bitmap to stay open for the bitmap's lifetime.
                    var ms = new MemoryStream();
                    fs.CopyTo(ms);
                    ms.Position = 0;
                    return new Bitmap(ms);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scales the image to fit inside maxWidth by maxHeight while keeping its aspect ratio, and
        /// never enlarges it.
        /// </summary>
        public Bitmap compressImage(Bitmap originalImage, int maxWidth, int maxHeight)
        {
            int width = originalImage.Width;
            int height = originalImage.Height;

            if (width <= maxWidth && height <= maxHeight)
            {
                // Returns a copy even when no resize is needed, so the caller always owns a bitmap
                // separate from the input and may dispose either.
                return new Bitmap(originalImage);
            }

            double ratioX = (double)maxWidth / width;
            double ratioY = (double)maxHeight / height;
            // The smaller ratio makes both sides fit: 3000 x 2000 into 1600 x 1600 gives 0.533 and
            // 0.8, so 0.533 is used and the result is 1600 x 1066.
            double ratio = Math.Min(ratioX, ratioY);

            // The cast truncates, so 2000 x 0.533 gives 1066, never 1067; a side can never exceed
            // its limit by rounding up.
            int newWidth = (int)(width * ratio);
            int newHeight = (int)(height * ratio);

            Bitmap resizedImage = new Bitmap(newWidth, newHeight);
            // The source DPI is copied so resizing alone does not change the printed size
            // metadata.
            resizedImage.SetResolution(originalImage.HorizontalResolution, originalImage.VerticalResolution);

            using (Graphics g = Graphics.FromImage(resizedImage))
            {
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // Any pixel that DrawImage does not cover stays transparent rather than black.
                g.Clear(Color.Transparent);

                using (ImageAttributes wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors edge pixels when the bicubic filter samples past the
                    // border, which keeps a faint dark or light fringe off the edges of the
                    // result.
                    wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                    Rectangle destRect = new Rectangle(0, 0, newWidth, newHeight);
                    g.DrawImage(originalImage, destRect, 0, 0, width, height, GraphicsUnit.Pixel, wrapMode);
                }
            }
            return resizedImage;
        }

        /// <summary>
        /// Loads the file without locking it, turns it upright, then resizes; returns null when the
        /// file cannot be loaded.
        /// </summary>
        public Bitmap compressImage(string photoPath, int maxWidth, int maxHeight)
        {
            using (Bitmap originalImage = LoadBitmapWithoutLocking(photoPath))
            {
                if (originalImage == null)
                {
                    return null;
                }

                // The orientation is read by opening the file a second time, and the rotation
                // happens before resizing so the limits apply to the upright size; a 2000 x 3000
                // photo flagged Rotate90 is treated as 3000 x 2000.
                ImageOrientation imageOrientation = getImageOrientation(photoPath);
                if (imageOrientation == ImageOrientation.Rotate90)
                {
                    originalImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                else if (imageOrientation == ImageOrientation.Rotate180)
                {
                    originalImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                }
                else if (imageOrientation == ImageOrientation.Rotate270)
                {
                    originalImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                }

                // The loaded bitmap is disposed when the using block ends; the caller receives the
                // new bitmap made by the other overload.
                return compressImage(originalImage, maxWidth, maxHeight);
            }
        }

        /// <summary>
        /// Deletes only the files directly in the current year's cache folder, leaving subfolders;
        /// each failed delete is ignored, as is any other error.
        /// </summary>
        public void clearPreviewCache()
        {
            try
            {
                // The cache folder is photos/<year>/cach under the application base, with the year
                // taken from new Crypto().getCurrentYear(), so each year has its own cache.
                string dir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach");
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites cach.png on every call; save errors are ignored, so the getter may still
        /// return an older file.
        /// </summary>
        public void saveClipCash(Bitmap photo)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                photo.Save(Path.Combine(dir, "cach.png"), ImageFormat.Png);
            }
            catch { }
        }

        public string getClipCachAdress()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach", "cach.png");
            // An empty string rather than null means "no cached image", so callers test for empty.
            if (!File.Exists(path)) return "";
            return path;
        }

        /// <summary>
        /// Same pattern as saveClipCash but for the cropped image, stored as cach_crop.png.
        /// </summary>
        public void saveClipCashCrop(Bitmap photo)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                photo.Save(Path.Combine(dir, "cach_crop.png"), ImageFormat.Png);
            }
            catch { }
        }

        public string getClipCachCropAdress()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach", "cach_crop.png");
            if (!File.Exists(path)) return "";
            return path;
        }

        /// <summary>
        /// Stores a third image, cach_crop_orig.png, in the same folder; the three cache files are
        /// independent and any of them can be missing.
        /// </summary>
        public void saveClipCashCropOrig(Bitmap photo)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                photo.Save(Path.Combine(dir, "cach_crop_orig.png"), ImageFormat.Png);
            }
            catch { }
        }

        public string getClipCachCropOrigAdress()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", new Crypto().getCurrentYear(), "cach", "cach_crop_orig.png");
            if (!File.Exists(path)) return "";
            return path;
        }

        /// <summary>
        /// Image.FromFile keeps the file locked until disposal, which the using block does; only
        /// the horizontal DPI is returned, and 96 on any failure.
        /// </summary>
        public float getPhotoDpi(string photoPath)
        {
            try
            {
                using (Image img = Image.FromFile(photoPath))
                {
                    return img.HorizontalResolution;
                }
            }
            catch { return 96f; }
        }

        /// <summary>
        /// Returns {width, height} in pixels, or {0, 0} when the file is missing or not an image.
        /// </summary>
        public double[] getImageResolution(string imageAdress)
        {
            try
            {
                using (Bitmap img = new Bitmap(imageAdress))
                {
                    return new double[] { img.Width, img.Height };
                }
            }
            catch
            {
                return new double[2];
            }
        }

        /// <summary>
        /// Scans the image's property items for id 274 and casts the first byte of its value to
        /// ImageOrientation; returns Normal when the property is absent or the file cannot be read.
        /// </summary>
        private ImageOrientation getImageOrientation(string imagePath)
        {
            try
            {
                using (Image img = Image.FromFile(imagePath))
                {
                    foreach (PropertyItem propertyItem in img.PropertyItems)
                    {
                        if (propertyItem.Id == 274)
                        {
                            return (ImageOrientation)propertyItem.Value[0];
                        }
                    }
                }
            }
            catch { }
            return ImageOrientation.Normal;
        }

        /// <summary>
        /// Returns the resolved photo path for student i only when the index is within range and
        /// the file exists, and an empty string otherwise.
        /// </summary>
        public string getServerRebackOrigiPhotoAdrress(List<Student> s, int i)
        {
            if (s != null && i >= 0 && i < s.Count)
            {
                string path = getPictureAdress(s[i], new Crypto());
                if (File.Exists(path)) return path;
            }
            return "";
        }

        /// <summary>
        /// Maps the stored imageResolutionIndex onto a DPI value; for example, index 6 gives 300.
        /// </summary>
        public int getImageResolutionSetFromConfigfile()
        {
            int idx = 0;
            // A missing or non-numeric setting becomes index 0, so an unparsable value yields 72
            // dpi, not the 300 used for out-of-range indexes.
            try { idx = int.Parse(getDataFromConfig("imageResolutionIndex")); } catch { idx = 0; }
            switch (idx)
            {
                case 0: return 72;
                case 1: return 96;
                case 2: return 120;
                case 3: return 200;
                case 4: return 240;
                case 5: return 250;
                case 6: return 300;
                case 7: return 350;
                case 8: return 600;
                // Any index outside 0 to 8, negative included, gives 300 dpi.
                default: return 300;
            }
        }

        /// <summary>
        /// Only the horizontal DPI is compared, with a 0.1 tolerance, tighter than the 1 dpi used
        /// in savePicture; the same bitmap instance is changed and returned.
        /// </summary>
        public Bitmap changeSavedImageResolution(Bitmap b)
        {
            if (Math.Abs(b.HorizontalResolution - getImageResolutionSetFromConfigfile()) > 0.1)
            {
                b.SetResolution(getImageResolutionSetFromConfigfile(), getImageResolutionSetFromConfigfile());
            }
            return b;
        }

        /// <summary>
        /// Appends the configured extension, such as ".jpg", to a bare file name.
        /// </summary>
        public string getRealPictureName(string n)
        {
            return n + getPhotoSuffix();
        }

        /// <summary>
        /// Builds one JSON object with machine code, OS, version, identity and a Students array;
        /// students must not be null, or Select throws.
        /// </summary>
        public string getJsonString(List<Student> students, Crypto crypto, string identityName, string os)
        {
            // Read straight from appSettings, bypassing ReadConfigValue and guide mode; "0.0.0"
            // when the key is absent.
            string version = ConfigurationManager.AppSettings["Version"] ?? "0.0.0";
            var data = new
            {
                MachineCode = crypto.getMachineCode(students, false),
                OS = os,
                Version = version,
                IsActived = identityName,
                Students = students.Select(s => new
                {
                    ID = s.studentID?.Trim() ?? "",
                    ClassName = s.className?.Trim() ?? "",
                    Name = s.studentName?.Trim() ?? "",
                    UUID = s.UUID,
                    PhotoName = s.photoName?.Trim() ?? "",
                    PhotoName2 = s.photoName2?.Trim() ?? "",
                    SchoolID = s.schoolID?.Trim() ?? "",
                    ClassNum = s.classID?.Trim() ?? ""
                })
            };
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Writes the JSON as UTF-8 without a byte order mark to SysImage/logo.gif under the app
        /// base, creating the folder; returns false on any failure.
        /// </summary>
        public bool saveCryptoJsonFile(string json)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysImage");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "logo.gif"), json, new System.Text.UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the same path saveCryptoJsonFile writes to, without checking that the file
        /// exists.
        /// </summary>
        public string getCryptoJsonFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysImage", "logo.gif");
        }

        /// <summary>
        /// Writes the JSON to Custom/&lt;machine code&gt;.json and returns that path; a folder
        /// creation error propagates, while a write failure is ignored and the path is still
        /// returned.
        /// </summary>
        public string getJsonFilePath(string json, Crypto c, List<Student> s)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Custom");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, c.getMachineCode(s, false) + ".json");
            try { File.WriteAllText(path, json, new System.Text.UTF8Encoding(false)); } catch { }
            return path;
        }

        /// <summary>
        /// Removes brackets, braces, quotes, angle brackets, path separators, wildcard and control
        /// characters, then trims; for example " a[b]/c " becomes "abc". A null input throws.
        /// </summary>
        public string stringFilter(string s)
        {
            string[] ch = { "[", "]", "{", "}", "\"", "'", "<", ">", "\n", "\t", "\r", "\\", "/", ":", "*", "|", "?" };
            foreach (string c in ch) { s = s.Replace(c, ""); }
            return s.Trim();
        }

        /// <summary>
        /// Reports MB with one decimal above 1 MB, else whole KB: 1,572,864 bytes gives "1.5MB",
        /// and exactly 1,048,576 bytes gives "1024KB"; "0KB" for a missing file.
        /// </summary>
        public string getFileSizeString(string f)
        {
            if (!File.Exists(f)) return "0KB";
            double s = new FileInfo(f).Length;
            return s > 1024 * 1024 ? (s / 1024 / 1024).ToString("0.0") + "MB" : (s / 1024).ToString("0") + "KB";
        }

        /// <summary>
        /// Size in bytes, or 0 when the file does not exist.
        /// </summary>
        public long getFileSize(string f)
        {
            if (!File.Exists(f)) return 0;
            return new FileInfo(f).Length;
        }

        /// <summary>
        /// Returns the first student's path as soon as that student is marked photographed, without
        /// checking the file; otherwise the first marked student whose file exists, else an empty
        /// string.
        /// </summary>
        public string getFirstPhotoedStudentAdress(List<Student> students)
        {
            if (students == null) return "";
            if (students.Count > 0 && students[0].studentState)
                return getPictureAdress(students[0], new Crypto());
            foreach (var s in students)
            {
                if (s.studentState)
                {
                    string p = getPictureAdress(s, new Crypto());
                    if (File.Exists(p)) return p;
                }
            }
            return "";
        }

        /// <summary>
        /// DigiImageNameSuffixIndex picks from four spellings; a missing, non-numeric or
        /// out-of-range index throws inside the try and falls back to ".jpg". Index 3 gives
        /// ".JPEG".
        /// </summary>
        public string getPhotoSuffix()
        {
            string[] suffix = { ".jpg", ".jpeg", ".JPG", ".JPEG" };
            try
            {
                int idx = int.Parse(getDataFromConfig("DigiImageNameSuffixIndex"));
                return suffix[idx];
            }
            catch { return ".jpg"; }
        }

        /// <summary>
        /// Refreshes before reading so edits made on disk are seen; a key that is absent gives null
        /// from AppSettings, and an exception gives an empty string.
        /// </summary>
        private static string ReadLegacyAppSetting(string key)
        {
            try
            {
                ConfigurationManager.RefreshSection("appSettings");
                return ConfigurationManager.AppSettings[key];
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Opens the exe config fresh, updates or adds the key, saves, then refreshes so the next
        /// ReadLegacyAppSetting sees the new value; a null value is stored as empty, and exceptions
        /// reach the caller.
        /// </summary>
        private static void WriteLegacyAppSetting(string key, string value)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (configuration.AppSettings.Settings[key] != null)
            {
                configuration.AppSettings.Settings[key].Value = value ?? "";
            }
            else
            {
                configuration.AppSettings.Settings.Add(key, value ?? "");
            }

            configuration.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Keys whose managed writes are also copied into appSettings, compared ignoring case; the
        /// three consent keys also carry a timestamp there.
        /// </summary>
        private static bool RequiresLegacyCompatibilityWrite(string key)
        {
            return string.Equals(key, LegacyExcelFileAddressKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "ExcelFileAddress", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "MobileNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "AiNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "PaperOrderUploadConsentAccepted", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps a consent key to its appSettings timestamp key, or an empty string for any other
        /// key.
        /// </summary>
        private static string GetLegacyAuthorizationUpdatedAtKey(string key)
        {
            if (string.Equals(key, "MobileNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return "MobileNetworkConsentUpdatedAtUtc";
            }

            if (string.Equals(key, "AiNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return "AiNetworkConsentUpdatedAtUtc";
            }

            if (string.Equals(key, "PaperOrderUploadConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return "PaperOrderUploadConsentUpdatedAtUtc";
            }

            return "";
        }

        /// <summary>
        /// Parses the legacy timestamp with invariant culture; AssumeUniversal with
        /// AdjustToUniversal treats text without an offset as UTC and returns a UTC value. Null for
        /// non-consent keys or a missing or unparsable value.
        /// </summary>
        private static DateTime? ReadLegacyAuthorizationUpdatedAtUtc(string key)
        {
            string updatedAtKey = GetLegacyAuthorizationUpdatedAtKey(key);
            if (string.IsNullOrWhiteSpace(updatedAtKey))
            {
                return null;
            }

            DateTime parsedValue;
            return DateTime.TryParse(
                ReadLegacyAppSetting(updatedAtKey),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsedValue) ? parsedValue : (DateTime?)null;
        }

        /// <summary>
        /// Picks between the managed consent flag and the appSettings copy, returning "True" or
        /// "False"; when the legacy copy wins, migrateValue copies it and its timestamp into the
        /// managed settings, which are saved, so this read can write to disk.
        /// </summary>
        private static string ReadManagedBoolWithLegacyFallback(bool? managedValue, DateTime? updatedAt, string key, Action<bool, DateTime?> migrateValue)
        {
            bool legacyValue;
            bool hasLegacyValue = bool.TryParse(ReadLegacyAppSetting(key), out legacyValue);
            // The legacy timestamp matters only when the legacy flag itself parses as a bool.
            DateTime? legacyUpdatedAt = hasLegacyValue ? ReadLegacyAuthorizationUpdatedAtUtc(key) : null;

            // With a managed value and timestamp, legacy wins only when it is strictly newer:
            // managed False at 10:00 and legacy True at 10:05 migrate True with 10:05 and return
            // "True"; equal timestamps keep the managed value.
            if (managedValue.HasValue && updatedAt.HasValue)
            {
                if (hasLegacyValue && legacyUpdatedAt.HasValue && legacyUpdatedAt.Value > updatedAt.Value)
                {
                    migrateValue(legacyValue, legacyUpdatedAt);
                    ConfigManager.Save();
                    return legacyValue.ToString();
                }

                return managedValue.Value.ToString();
            }

            // A managed True with no legacy timestamp stays True even if the legacy flag says
            // False.
            if (managedValue.HasValue && managedValue.Value && !legacyUpdatedAt.HasValue)
            {
                return managedValue.Value.ToString();
            }

            // Reached only when the managed value or its timestamp is missing. Legacy wins if the
            // managed value is absent, the legacy copy is timestamped, or it is True; for example
            // managed null with legacy "False" migrates False with a null timestamp.
            if (hasLegacyValue && ((!managedValue.HasValue || legacyUpdatedAt.HasValue) || legacyValue))
            {
                migrateValue(legacyValue, legacyUpdatedAt);
                ConfigManager.Save();
                return legacyValue.ToString();
            }

            // Managed False with an untimestamped legacy False, or with no parseable legacy value,
            // keeps the managed False.
            if (managedValue.HasValue)
            {
                return managedValue.Value.ToString();
            }

            // Neither store holds a usable value, so consent reads as not given.
            return bool.FalseString;
        }

        /// <summary>
        /// Migration callback for the read path; the timestamp copied may be null, which clears the
        /// managed timestamp.
        /// </summary>
        private static void SetMobileNetworkConsent(bool value, DateTime? updatedAt)
        {
            ConfigManager.Settings.MobileNetworkConsentAccepted = value;
            ConfigManager.Settings.MobileNetworkConsentUpdatedAtUtc = updatedAt;
        }

        private static void SetAiNetworkConsent(bool value, DateTime? updatedAt)
        {
            ConfigManager.Settings.AiNetworkConsentAccepted = value;
            ConfigManager.Settings.AiNetworkConsentUpdatedAtUtc = updatedAt;
        }

        private static void SetPaperOrderUploadConsent(bool value, DateTime? updatedAt)
        {
            ConfigManager.Settings.PaperOrderUploadConsentAccepted = value;
            ConfigManager.Settings.PaperOrderUploadConsentUpdatedAtUtc = updatedAt;
        }

        /// <summary>
        /// Write path for a consent flag: bool.Parse accepts only true or false, ignoring case and
        /// surrounding spaces, and throws otherwise, so nothing is set or stamped; on success the
        /// timestamp is the current UTC time.
        /// </summary>
        private static void SaveMobileNetworkConsent(string safeValue)
        {
            ConfigManager.Settings.MobileNetworkConsentAccepted = bool.Parse(safeValue);
            ConfigManager.Settings.MobileNetworkConsentUpdatedAtUtc = DateTime.UtcNow;
        }

        private static void SaveAiNetworkConsent(string safeValue)
        {
            ConfigManager.Settings.AiNetworkConsentAccepted = bool.Parse(safeValue);
            ConfigManager.Settings.AiNetworkConsentUpdatedAtUtc = DateTime.UtcNow;
        }

        private static void SavePaperOrderUploadConsent(string safeValue)
        {
            ConfigManager.Settings.PaperOrderUploadConsentAccepted = bool.Parse(safeValue);
            ConfigManager.Settings.PaperOrderUploadConsentUpdatedAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies a managed write into appSettings for older config readers; keys not in
        /// RequiresLegacyCompatibilityWrite are skipped.
        /// </summary>
        private static void TryWriteLegacyCompatibilitySetting(string key, string value)
        {
            if (!RequiresLegacyCompatibilityWrite(key))
            {
                return;
            }

            try
            {
                // The managed spelling is stored under the older key so both key names read the
                // same value.
                string legacyKey = string.Equals(key, "ExcelFileAddress", StringComparison.OrdinalIgnoreCase)
                    ? LegacyExcelFileAddressKey
                    : key;
                WriteLegacyAppSetting(legacyKey, value ?? "");

                string updatedAtKey = GetLegacyAuthorizationUpdatedAtKey(key);
                if (!string.IsNullOrWhiteSpace(updatedAtKey))
                {
                    // Reads the timestamp that the managed write just set, so both stores hold the
                    // same time and the strictly-newer test in ReadManagedBoolWithLegacyFallback
                    // keeps the managed value on the next read.
                    DateTime? updatedAt = GetAuthorizationUpdatedAtUtc(key);
                    if (updatedAt.HasValue)
                    {
                        // Round-trip "o" format keeps full precision and a UTC marker, so it
                        // parses back to the exact same instant.
                        WriteLegacyAppSetting(updatedAtKey, updatedAt.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception ex)
            {
                // The managed value is already saved at this point; only the appSettings copy is
                // missing, and the error is logged and reported.
                Console.WriteLine("Legacy Config Error: " + ex.Message);
                LogReporter.ReportHandled("ConfigWrite_Exception", "写入旧版配置兼容项时发生未预期异常。", ex, null);
            }
        }

        /// <summary>
        /// Current managed timestamp for a consent key, or null for any other key.
        /// </summary>
        private static DateTime? GetAuthorizationUpdatedAtUtc(string key)
        {
            if (string.Equals(key, "MobileNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return ConfigManager.Settings.MobileNetworkConsentUpdatedAtUtc;
            }

            if (string.Equals(key, "AiNetworkConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return ConfigManager.Settings.AiNetworkConsentUpdatedAtUtc;
            }

            if (string.Equals(key, "PaperOrderUploadConsentAccepted", StringComparison.OrdinalIgnoreCase))
            {
                return ConfigManager.Settings.PaperOrderUploadConsentUpdatedAtUtc;
            }

            return null;
        }

        /// <summary>
        /// Returns true with the value for keys mapped onto ConfigManager.Settings; false sends
        /// ReadConfigValue to appSettings.
        /// </summary>
        private static bool TryReadManagedConfigValue(string key, out string value)
        {
            value = "";

            // In guide mode the guide's value wins; keys it does not supply fall through to the
            // managed settings.
            if (GuideRuntime.IsGuideMode && GuideRuntime.TryReadGuideConfigValue(key, out value))
            {
                return true;
            }

            // The switch compares keys exactly, with case, unlike the ignore-case checks above;
            // numbers are formatted with the current culture, matching the current-culture parse
            // in TryWriteManagedConfigValue.
            switch (key)
            {
                case "currentWidth":
                case "photoWidth":
                    value = ConfigManager.Settings.Width.ToString();
                    return true;
                case "currentHeight":
                case "photoHeight":
                    value = ConfigManager.Settings.Height.ToString();
                    return true;
                case "SizeUnit":
                    value = ConfigManager.Settings.UnitIndex.ToString();
                    return true;
                case "RawPhotoWidth":
                    value = ConfigManager.Settings.RawWidth ?? "";
                    return true;
                case "RawPhotoHeight":
                    value = ConfigManager.Settings.RawHeight ?? "";
                    return true;
                case "imageResolutionIndex":
                    value = ConfigManager.Settings.ResolutionIndex.ToString();
                    return true;
                case "photoSizeSelect":
                    value = ConfigManager.Settings.MaxSizeIndex.ToString();
                    return true;
                case "D_ImageNameFormat":
                    value = ConfigManager.Settings.NameFormatIndex.ToString();
                    return true;
                case "DigiImageNameSuffixIndex":
                    value = ConfigManager.Settings.SuffixIndex.ToString();
                    return true;
                // Both spellings read the managed value, falling back to the older appSettings
                // entry when the managed value is blank.
                case LegacyExcelFileAddressKey:
                case "ExcelFileAddress":
                    value = ConfigManager.Settings.ExcelFileAddress ?? "";
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = ReadLegacyAppSetting(LegacyExcelFileAddressKey);
                    }
                    return true;
                case "LastProjectSaveBatchId":
                    value = ConfigManager.Settings.LastProjectSaveBatchId ?? "";
                    return true;
                case "LastProjectPrimaryPath":
                    value = ConfigManager.Settings.LastProjectPrimaryPath ?? "";
                    return true;
                case "LastProjectAppDataBackupPath":
                    value = ConfigManager.Settings.LastProjectAppDataBackupPath ?? "";
                    return true;
                case "LastProjectRootBackupPath":
                    value = ConfigManager.Settings.LastProjectRootBackupPath ?? "";
                    return true;
                case "PendingSessionRecovery":
                    value = ConfigManager.Settings.PendingSessionRecovery.ToString();
                    return true;
                case "CurrentSessionSnapshotPath":
                    value = ConfigManager.Settings.CurrentSessionSnapshotPath ?? "";
                    return true;
                case "CurrentSessionBaseProjectPath":
                    value = ConfigManager.Settings.CurrentSessionBaseProjectPath ?? "";
                    return true;
                case "CurrentSessionProjectId":
                    value = ConfigManager.Settings.CurrentSessionProjectId ?? "";
                    return true;
                case "CurrentSessionHasUnsavedChanges":
                    value = ConfigManager.Settings.CurrentSessionHasUnsavedChanges.ToString();
                    return true;
                // Reading a consent key may migrate the legacy value and save the managed
                // settings.
                case "MobileNetworkConsentAccepted":
                    value = ReadManagedBoolWithLegacyFallback(
                        ConfigManager.Settings.MobileNetworkConsentAccepted,
                        ConfigManager.Settings.MobileNetworkConsentUpdatedAtUtc,
                        key,
                        SetMobileNetworkConsent);
                    return true;
                case "AiNetworkConsentAccepted":
                    value = ReadManagedBoolWithLegacyFallback(
                        ConfigManager.Settings.AiNetworkConsentAccepted,
                        ConfigManager.Settings.AiNetworkConsentUpdatedAtUtc,
                        key,
                        SetAiNetworkConsent);
                    return true;
                case "PaperOrderUploadConsentAccepted":
                    value = ReadManagedBoolWithLegacyFallback(
                        ConfigManager.Settings.PaperOrderUploadConsentAccepted,
                        ConfigManager.Settings.PaperOrderUploadConsentUpdatedAtUtc,
                        key,
                        SetPaperOrderUploadConsent);
                    return true;
                case "PrivacyPolicyAccepted":
                    value = ConfigManager.Settings.PrivacyPolicyAccepted.ToString();
                    return true;
                case "PrivacyPolicyAcceptedVersion":
                    value = ConfigManager.Settings.PrivacyPolicyAcceptedVersion ?? "";
                    return true;
                case "PrivacyPolicyAcceptedUpdatedAtUtc":
                    // Stored as a UTC round-trip string, or empty when never set.
                    value = ConfigManager.Settings.PrivacyPolicyAcceptedUpdatedAtUtc.HasValue
                        ? ConfigManager.Settings.PrivacyPolicyAcceptedUpdatedAtUtc.Value
                            .ToUniversalTime()
                            .ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                        : "";
                    return true;
                // Unknown keys report false and leave value empty.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the value in memory only; callers must call ConfigManager.Save. Numeric and bool
        /// keys throw on text that does not parse, before anything is assigned.
        /// </summary>
        private static bool TryWriteManagedConfigValue(string key, string value)
        {
            string safeValue = value ?? "";

            switch (key)
            {
                case "currentWidth":
                case "photoWidth":
                    ConfigManager.Settings.Width = double.Parse(safeValue);
                    return true;
                case "currentHeight":
                case "photoHeight":
                    ConfigManager.Settings.Height = double.Parse(safeValue);
                    return true;
                case "SizeUnit":
                    ConfigManager.Settings.UnitIndex = int.Parse(safeValue);
                    return true;
                case "RawPhotoWidth":
                    ConfigManager.Settings.RawWidth = safeValue;
                    return true;
                case "RawPhotoHeight":
                    ConfigManager.Settings.RawHeight = safeValue;
                    return true;
                case "imageResolutionIndex":
                    ConfigManager.Settings.ResolutionIndex = int.Parse(safeValue);
                    return true;
                case "photoSizeSelect":
                    ConfigManager.Settings.MaxSizeIndex = int.Parse(safeValue);
                    return true;
                case "D_ImageNameFormat":
                    ConfigManager.Settings.NameFormatIndex = int.Parse(safeValue);
                    return true;
                case "DigiImageNameSuffixIndex":
                    ConfigManager.Settings.SuffixIndex = int.Parse(safeValue);
                    return true;
                case LegacyExcelFileAddressKey:
                case "ExcelFileAddress":
                    ConfigManager.Settings.ExcelFileAddress = safeValue;
                    return true;
                case "LastProjectSaveBatchId":
                    ConfigManager.Settings.LastProjectSaveBatchId = safeValue;
                    return true;
                case "LastProjectPrimaryPath":
                    ConfigManager.Settings.LastProjectPrimaryPath = safeValue;
                    return true;
                case "LastProjectAppDataBackupPath":
                    ConfigManager.Settings.LastProjectAppDataBackupPath = safeValue;
                    return true;
                case "LastProjectRootBackupPath":
                    ConfigManager.Settings.LastProjectRootBackupPath = safeValue;
                    return true;
                case "PendingSessionRecovery":
                    ConfigManager.Settings.PendingSessionRecovery = bool.Parse(safeValue);
                    return true;
                case "CurrentSessionSnapshotPath":
                    ConfigManager.Settings.CurrentSessionSnapshotPath = safeValue;
                    return true;
                case "CurrentSessionBaseProjectPath":
                    ConfigManager.Settings.CurrentSessionBaseProjectPath = safeValue;
                    return true;
                case "CurrentSessionProjectId":
                    ConfigManager.Settings.CurrentSessionProjectId = safeValue;
                    return true;
                case "CurrentSessionHasUnsavedChanges":
                    ConfigManager.Settings.CurrentSessionHasUnsavedChanges = bool.Parse(safeValue);
                    return true;
                case "MobileNetworkConsentAccepted":
                    SaveMobileNetworkConsent(safeValue);
                    return true;
                case "AiNetworkConsentAccepted":
                    SaveAiNetworkConsent(safeValue);
                    return true;
                case "PaperOrderUploadConsentAccepted":
                    SavePaperOrderUploadConsent(safeValue);
                    return true;
                case "PrivacyPolicyAccepted":
                    ConfigManager.Settings.PrivacyPolicyAccepted = bool.Parse(safeValue);
                    // Accepting or declining the privacy policy always re-stamps its time with the
                    // current UTC time.
                    ConfigManager.Settings.PrivacyPolicyAcceptedUpdatedAtUtc = DateTime.UtcNow;
                    return true;
                case "PrivacyPolicyAcceptedVersion":
                    ConfigManager.Settings.PrivacyPolicyAcceptedVersion = safeValue;
                    return true;
                case "PrivacyPolicyAcceptedUpdatedAtUtc":
                    // Unparsable text clears the stored timestamp instead of throwing.
                    ConfigManager.Settings.PrivacyPolicyAcceptedUpdatedAtUtc = DateTime.TryParse(safeValue,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var updatedAt)
                        ? updatedAt
                        : (DateTime?)null;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Managed and guide values first, then appSettings for any other key; never throws.
        /// </summary>
        public static string ReadConfigValue(string key)
        {
            if (TryReadManagedConfigValue(key, out string value))
            {
                return value;
            }

            return ReadLegacyAppSetting(key);
        }

        /// <summary>
        /// Guide mode, then managed settings, then appSettings; any exception, such as bool.Parse
        /// on "yes", is logged and reported, and that key is not saved.
        /// </summary>
        public static void WriteConfigValue(string key, string value)
        {
            try
            {
                if (GuideRuntime.IsGuideMode && GuideRuntime.TryWriteGuideConfigValue(key, value))
                {
                    return;
                }

                if (TryWriteManagedConfigValue(key, value))
                {
                    // Save comes before the mirror so the appSettings copy carries the timestamp
                    // already stored in the managed settings.
                    ConfigManager.Save();
                    TryWriteLegacyCompatibilitySetting(key, value);
                    return;
                }

                // Keys the managed settings do not know are stored directly in appSettings.
                WriteLegacyAppSetting(key, value ?? "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Config Error: " + ex.Message);
                LogReporter.ReportHandled("ConfigWrite_Exception", "写入配置项时发生未预期异常。", ex, null);
            }
        }

        /// <summary>
        /// Applies several keys with one managed Save; unlike WriteConfigValue it does not consult
        /// guide mode.
        /// </summary>
        public static void WriteConfigValues(IDictionary<string, string> values)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            bool managedChanged = false;
            try
            {
                foreach (var pair in values)
                {
                    if (TryWriteManagedConfigValue(pair.Key, pair.Value))
                    {
                        managedChanged = true;
                    }
                    else
                    {
                        // Each appSettings write is saved to disk at once, one file save per key.
                        WriteLegacyAppSetting(pair.Key, pair.Value ?? "");
                    }
                }

                // If a value fails to parse mid-loop, the catch skips this Save: earlier
                // appSettings writes are already on disk, while earlier managed changes stay only
                // in memory.
                if (managedChanged)
                {
                    ConfigManager.Save();
                }

                // Mirroring runs after the single Save so each consent copy gets the timestamp
                // just persisted.
                foreach (var pair in values)
                {
                    TryWriteLegacyCompatibilitySetting(pair.Key, pair.Value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Config Error: " + ex.Message);
                LogReporter.ReportHandled("ConfigWrite_Exception", "批量写入配置项时发生未预期异常。", ex, null);
            }
        }

        /// <summary>
        /// Instance wrapper over ReadConfigValue.
        /// </summary>
        public string getDataFromConfig(string key)
        {
            return ReadConfigValue(key);
        }

        /// <summary>
        /// Instance wrapper over WriteConfigValue, with the same error handling.
        /// </summary>
        public void saveDataToConfig(string key, string value)
        {
            WriteConfigValue(key, value);
        }

        /// <summary>
        /// First installed encoder whose MIME type matches exactly, or null when none does.
        /// </summary>
        public ImageCodecInfo getEncoderInfo(string mimeType)
        {
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(t => t.MimeType == mimeType);
        }
    }
}
