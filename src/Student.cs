/*
 * Holds one student's roster record and exposes it to WPF bindings through INotifyPropertyChanged,
 * raising change events for each edited field and for the derived names that depend on it. Photo
 * file names are built on demand: DisplayNameMain and DisplayNameSub read a naming template from
 * ConfigManager.Settings, replace its bracketed tokens with the student's fields in
 * ParseNamingTemplate, and append the extension chosen by GetGlobalSuffix. PhotoBitmap decodes the
 * file at photoPath into a small frozen thumbnail on first read and keeps it until photoPath is
 * assigned again. The full constructor turns null fields into empty strings, creates a GUID when
 * no identifier is given, and allocates the five-slot crop array.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace RALNERA
{
    /// <summary>
    /// 学生实体类 - 支持属性通知机制
    /// </summary>
    public class Student : INotifyPropertyChanged
    {
        private string _studentID;
        private string _uuid;
        private string _className;
        private string _studentName;
        private string _photoName;
        private string _photoName2;
        private string _schoolID;
        private string _classID;
        private bool _studentState;
        private string _photoPath;
        /// <summary>
        /// Holds the decoded thumbnail between reads of PhotoBitmap; only the photoPath setter
        /// clears it, so changes to any other field keep returning the same image.
        /// </summary>
        private BitmapImage _cachedBitmap; // 使用私有BitmapImage来避免重复加载

        /// <summary>
        /// 学生学籍号
        /// </summary>
        public string studentID
        {
            get { return _studentID; }
            set
            {
                // The equality guard stops bindings from receiving change events when the same
                // value is assigned again; the other string setters use the same pattern.
                if (_studentID != value)
                {
                    _studentID = value;
                    OnPropertyChanged("studentID");
                }
            }
        }

        /// <summary>
        /// 学生唯一标识码
        /// </summary>
        public string UUID
        {
            get { return _uuid; }
            set
            {
                if (_uuid != value)
                {
                    _uuid = value;
                    OnPropertyChanged("UUID");
                }
            }
        }

        /// <summary>
        /// 班级
        /// </summary>
        public string className
        {
            get { return _className; }
            set
            {
                if (_className != value)
                {
                    _className = value;
                    OnPropertyChanged("className");
                    // The class name can appear in a naming template, so both derived file names
                    // are announced as changed too; schoolID and classID do the same.
                    RefreshDisplayNames();
                }
            }
        }

        /// <summary>
        /// 学生姓名
        /// </summary>
        public string studentName
        {
            get { return _studentName; }
            set
            {
                if (_studentName != value)
                {
                    _studentName = value;
                    OnPropertyChanged("studentName");
                    OnPropertyChanged("DisplayNameMain");
                }
            }
        }

        /// <summary>
        /// 照片名1（用于命名格式2）
        /// </summary>
        public string photoName
        {
            get { return _photoName; }
            set
            {
                if (_photoName != value)
                {
                    _photoName = value;
                    OnPropertyChanged("photoName");
                    OnPropertyChanged("DisplayNameMain");
                }
            }
        }

        /// <summary>
        /// 照片名2（用于命名格式1）
        /// </summary>
        public string photoName2
        {
            get { return _photoName2; }
            set
            {
                if (_photoName2 != value)
                {
                    _photoName2 = value;
                    OnPropertyChanged("photoName2");
                    OnPropertyChanged("DisplayNameMain");
                    // The second photo name is used by the default main template for index 1 and
                    // by the DisplayNameSub default for index 2, so both derived names are
                    // announced.
                    OnPropertyChanged("DisplayNameSub");
                }
            }
        }

        /// <summary>
        /// 学校标识码
        /// </summary>
        public string schoolID
        {
            get { return _schoolID; }
            set
            {
                if (_schoolID != value)
                {
                    _schoolID = value;
                    OnPropertyChanged("schoolID");
                    RefreshDisplayNames();
                }
            }
        }

        /// <summary>
        /// 班号
        /// </summary>
        public string classID
        {
            get { return _classID; }
            set
            {
                if (_classID != value)
                {
                    _classID = value;
                    OnPropertyChanged("classID");
                    RefreshDisplayNames();
                }
            }
        }

        /// <summary>
        /// 照片裁剪位置数据
        /// </summary>
        public double[] photoCropLocation { get; set; }

        /// <summary>
        /// 学生拍照状态
        /// </summary>
        public bool studentState
        {
            get { return _studentState; }
            set
            {
                if (_studentState != value)
                {
                    _studentState = value;
                    OnPropertyChanged("studentState");
                    // Notifying PhotoBitmap makes bound image controls read it again; the cache is
                    // not cleared here, so they get the same thumbnail unless photoPath has
                    // changed.
                    OnPropertyChanged("PhotoBitmap"); // 状态变化时通知照片变化
                }
            }
        }

        /// <summary>
        /// 照片路径
        /// </summary>
        public string photoPath
        {
            get { return _photoPath; }
            set
            {
                // There is no equality check here, so assigning the same path again still drops
                // the cached bitmap and raises both events. This forces a fresh decode of a file
                // that was rewritten in place.
                _photoPath = value;
                _cachedBitmap = null; // 清除缓存
                OnPropertyChanged("photoPath");
                OnPropertyChanged("PhotoBitmap");
            }
        }

        /// <summary>
        /// 直接返回位图的属性，作为ImageSource可以直接绑定
        /// </summary>
        public BitmapImage PhotoBitmap
        {
            get
            {
                if (_cachedBitmap != null)
                    return _cachedBitmap;

                // A missing file returns null instead of throwing, and nothing is cached, so the
                // next read tries again once the file exists.
                if (string.IsNullOrEmpty(photoPath) || !File.Exists(photoPath))
                    return null;

                try
                {
                    // 采用 OnLoad 缓存方式加载，加载完成后即释放文件句柄
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // IgnoreImageCache bypasses WPF's image cache, which is keyed by URI, so a
                    // file overwritten under the same path is read from disk instead of returning
                    // the earlier picture.
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.UriSource = new Uri(photoPath);
                    
                    // 采用缩略图加载方式，降低内存开销
                    bitmap.DecodePixelWidth = 100;
                    // Only the width is set, so the decoder scales the height to keep the aspect
                    // ratio; a 600×800 photo becomes a thumbnail of about 100×133.
                    bitmap.EndInit();
                    // A frozen bitmap is read-only and can be used from threads other than the one
                    // that created it.
                    bitmap.Freeze(); // 冻结位图

                    _cachedBitmap = bitmap;
                    return _cachedBitmap;
                }
                catch
                {
                    // Any decode failure, such as a corrupt or non-image file, returns null
                    // without caching, so the property tries again on the next read.
                    return null;
                }
            }
        }

        /// <summary>
        /// 姓氏
        /// </summary>
        public string surname
        {
            get
            {
                // Returns the first character of the name, or "?" when the name is null or empty.
                if (!string.IsNullOrEmpty(studentName) && studentName.Length > 0)
                    return studentName.Substring(0, 1);
                return "?";
            }
        }

        /// <summary>
        /// 显示用的主要文件名（根据配置格式动态生成）
        /// </summary>
        public string DisplayNameMain
        {
            get
            {
                string template1 = "";
                try
                {
                    // A non-blank custom template always takes precedence over the older
                    // NameFormatIndex setting.
                    template1 = ConfigManager.Settings.CustomNamingTemplate1;
                    if (string.IsNullOrWhiteSpace(template1))
                    {
                        // 兼容旧版字段
                        switch (ConfigManager.Settings.NameFormatIndex)
                        {
                            // Index 2 falls into the default case, so for the main name it acts
                            // like index 0; the same index also turns on the second name in
                            // DisplayNameSub.
                            case 0: template1 = "[照片名1/学籍号]"; break;
                            case 1: template1 = "[照片名2/身份证号]"; break;
                            case 3: template1 = "[学校标识码]_[班号]_[姓名]"; break;
                            default: template1 = "[照片名1/学籍号]"; break;
                        }
                    }
                }
                catch
                {
                    // If reading the settings throws, the main name falls back to the
                    // first-photo-name token.
                    template1 = "[照片名1/学籍号]";
                }

                string baseName = ParseNamingTemplate(template1);
                // An empty result, for example the template [照片名1/学籍号] with an empty photoName,
                // returns an empty string instead of a bare ".jpg".
                if (string.IsNullOrWhiteSpace(baseName))
                    return "";

                // With template [学校标识码]_[班号]_[姓名], schoolID "S1", classID "03", studentName "X"
                // and SuffixIndex 2, the result is "S1_03_X.JPG".
                return baseName + GetGlobalSuffix();
            }
        }

        /// <summary>
        /// 显示用的次要文件名（双面照模式下使用）
        /// </summary>
        public string DisplayNameSub
        {
            get
            {
                string template2 = "";
                try
                {
                    template2 = ConfigManager.Settings.CustomNamingTemplate2;
                    if (string.IsNullOrWhiteSpace(template2))
                    {
                        // 兼容旧版字段
                        if (ConfigManager.Settings.NameFormatIndex == 2)
                            template2 = "[照片名2/身份证号]";
                    }
                }
                catch { }

                // Null, not an empty string, signals that no second file name applies: either no
                // template is configured or the settings could not be read.
                if (string.IsNullOrWhiteSpace(template2))
                    return null;

                string baseName = ParseNamingTemplate(template2);
                if (string.IsNullOrWhiteSpace(baseName))
                    return null;

                return baseName + GetGlobalSuffix();
            }
        }

        private string ParseNamingTemplate(string template)
        {
            if (string.IsNullOrWhiteSpace(template)) return "";
            // Each token is a plain text replacement, so text outside the brackets is kept as
            // written and an unknown token stays in the name unchanged. Each custom token maps to
            // the same field as its plain counterpart, and null fields become empty strings.
            return template
                .Replace("[姓名]", studentName ?? "")
                .Replace("[班级]", className ?? "")
                .Replace("[班号]", classID ?? "")
                .Replace("[学校标识码]", schoolID ?? "")
                .Replace("[照片名1/学籍号]", photoName ?? "")
                .Replace("[自定义照片名1/学籍号]", photoName ?? "")
                .Replace("[照片名2/身份证号]", photoName2 ?? "")
                .Replace("[自定义照片名2/身份证号]", photoName2 ?? "");
        }

        private string GetGlobalSuffix()
        {
            try
            {
                int index = ConfigManager.Settings.SuffixIndex;
                // SuffixIndex 0 to 3 selects the extension including its letter case, so 3 gives
                // ".JPEG". A negative or larger index, or a settings read that throws, falls back
                // to ".jpg".
                string[] suffixes = { ".jpg", ".jpeg", ".JPG", ".JPEG" };
                if (index >= 0 && index < suffixes.Length)
                    return suffixes[index];
            }
            catch { }
            return ".jpg";
        }

        /// <summary>
        /// Leaves every field null, including photoCropLocation, so that array must be assigned
        /// before setPhotoCropLocation is called.
        /// </summary>
        public Student() { }

        /// <summary>
        /// 学生构造函数
        /// </summary>
        /// <param name="uuid">唯一标识码</param>
        /// <param name="studentID">学号</param>
        /// <param name="className">班级名称</param>
        /// <param name="studentName">学生姓名</param>
        /// <param name="photoName">照片名1</param>
        /// <param name="photoName2">照片名2</param>
        /// <param name="schoolID">学校标识码</param>
        /// <param name="classID">班号</param>
        /// <param name="studentState">拍照状态</param>
        public Student(string uuid, string studentID, string className, string studentName,
                       string photoName, string photoName2, string schoolID, string classID, bool studentState)
        {
            // 只有当uuid为空时才生成新的，否则直接使用传入的uuid
            if (string.IsNullOrWhiteSpace(uuid))
            {
                // A whitespace-only identifier also counts as empty and is replaced with a new
                // GUID.
                _uuid = Guid.NewGuid().ToString();
            }
            else
            {
                _uuid = uuid;
            }

            // The backing fields are set directly instead of through the properties, so no change
            // events fire during construction.
            _studentID = studentID ?? "";
            _className = className ?? "";
            _studentName = studentName ?? "";
            _photoName = photoName ?? "";
            _photoName2 = photoName2 ?? "";
            _schoolID = schoolID ?? "";
            _classID = classID ?? "";
            _studentState = studentState;

            // 初始化裁剪位置数组
            photoCropLocation = new double[5];
            _photoPath = "";
            _cachedBitmap = null;
        }

        #region 方法

        /// <summary>
        /// 设置照片裁剪位置
        /// </summary>
        public void setPhotoCropLocation(double x, double y, double w, double h, double zoomRadio)
        {
            // The slot order is fixed: 0 x, 1 y, 2 width, 3 height, 4 zoom ratio. Anything reading
            // photoCropLocation has to use the same positions.
            this.photoCropLocation[0] = x;
            this.photoCropLocation[1] = y;
            this.photoCropLocation[2] = w;
            this.photoCropLocation[3] = h;
            this.photoCropLocation[4] = zoomRadio;
        }

        /// <summary>
        /// 刷新显示名称（当命名格式改变时调用）
        /// </summary>
        public void RefreshDisplayNames()
        {
            // The className, schoolID and classID setters also call this. The derived names read
            // the settings only when a binding asks for them, so a settings change is not visible
            // until these events fire.
            OnPropertyChanged("DisplayNameMain");
            OnPropertyChanged("DisplayNameSub");
        }

        #endregion

        #region INotifyPropertyChanged 实现

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The null-conditional call means raising an event with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
