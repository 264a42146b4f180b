/*
 * Drives the camera preview and capture for the photo tool. It enumerates cameras and opens one
 * through a frame source, with timeouts and a fallback. A background loop reads BGR24 frames,
 * rotates or flips them, centre-crops them to the preview's aspect ratio and hands a scaled copy
 * to the UI thread. The latest cropped frame is kept under a lock, so taking a photo can map the
 * on-screen crop box into frame pixels, cut that region, compress it and save it. The crop box's
 * position and size live in thumbX, thumbY and the ThumbPhotoBoard size, which the drag handlers,
 * the reference-line layout and capture all share. Camera switching goes through
 * InitUsbCameraAsync, which a semaphore serialises; it stops the current loop before opening
 * another source and applies the result on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Drawing;
using System.Drawing.Imaging;
using FlashCap;
using Size = System.Drawing.Size;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace RALNERA
{
    public class VideoShow
    {
        /// <summary>
        /// Owning window. Its named controls (preview layer, crop box, menus) are read and written
        /// directly throughout, so code that touches them runs on its dispatcher thread, as the
        /// loop's BeginInvoke calls do.
        /// </summary>
        public MainWindow window;

        ///表单操作对象

        public FileOperate fo;

        ///摄像头
        private ICameraFrameSource? _frameSource;
        /// <summary>
        /// Reusable capture buffer that TryReadFrame fills on the loop thread. It is sized to twice
        /// the expected frame bytes and is also transformed in place each frame, so its contents
        /// are only meaningful between one read and the next. Setting it to null on stop also ends
        /// the loop.
        /// </summary>
        private byte[]? _frameBuf;
        /// <summary>
        /// Size of the frame currently in _frameBuf. Rotation swaps the two values, so after
        /// ApplyFrameTransforms they describe the rotated image.
        /// </summary>
        private int _frameW, _frameH;
        /// <summary>
        /// Background task running CameraLoop. Stopping waits on it briefly so the loop can exit
        /// before the source is disposed.
        /// </summary>
        private Task? _previewTask;
        /// <summary>
        /// Cancels CameraLoop. Every successful camera start creates a new one.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Preview surface reused across frames while the display size stays the same, and replaced
        /// when the size changes.
        /// </summary>
        private WriteableBitmap? _previewBitmap;
        /// <summary>
        /// Set while a preview render is queued on the dispatcher. The loop posts no other render
        /// until the flag clears, so frames are dropped rather than queued when the UI falls
        /// behind. It is volatile because both the loop thread and the UI thread touch it.
        /// </summary>
        private volatile bool _isRenderingOnUI;
        /// <summary>
        /// When true, the loop keeps reading frames but skips transforming, cropping and publishing
        /// them. The preview and the frame that takePhoto uses therefore stay frozen.
        /// </summary>
        private volatile bool _previewPaused;
        /// <summary>
        /// True from the start of a non-guide InitUsbCameraAsync until its finally block.
        /// </summary>
        public bool IsCameraInitializing { get; private set; }

        //自拍镜像为了方便使用，一拍即合；拍照镜像设置，为了便捷切换
        //https://zhidao.baidu.com/question/13783317509698260.html

        //自拍
        public bool isHMirror = false;

        //垂直翻转
        public bool isVMirror = false;

        //旋转角度 顺时针旋转
        public int rotationAngle = 0;

        //采集图像是否优质
        public bool isBestImageQuality = false;

        public void PausePreview()
        {
            _previewPaused = true;
        }

        public void ResumePreview()
        {
            _previewPaused = false;
        }

        /// <summary>
        /// Number of cameras from the last enumeration, whether RefreshCameraList or an init
        /// attempt produced it.
        /// </summary>
        public int LoadedCameraCount
        {
            get { return _cameraNames.Count; }
        }

        //当前摄像头名称
        private List<string> _cameraNames = new List<string>();
        /// <summary>
        /// Parallel to _cameraNames and _cameraInfos: entry i holds the DeviceIndex of camera i.
        /// All three lists are therefore cleared and filled together.
        /// </summary>
        private readonly List<int> _cameraOpenCvIds = new List<int>();
        private readonly List<CameraInfo> _cameraInfos = new List<CameraInfo>();

        //照片操作对象
        public  Rectangle cloneRect;
        /// <summary>
        /// Top-left corner of the crop box in canvas units. Dragging changes it, initPhotoShow
        /// recentres it, and it is scaled into frame pixels when a photo is taken.
        /// </summary>
        public double thumbX, thumbY;

        //照片元素
        public double wWidth, wHeight;

        //相机的捕获区域
        private ImageSizeSet imageSizeSet;

        //选区的宽
        public double thumbWidth = 0d;

        //选区的高
        public double thumbHeight = 0d;

        //显示的图片
        public BitmapSource? imageVideoSource = null;

        //摄像头停止变量
        private readonly object _syncLock = new object();
        /// <summary>
        /// Allows one camera initialisation at a time. InitUsbCameraAsync waits on it and releases
        /// it in finally, so menu clicks that arrive during a switch queue up behind it.
        /// </summary>
        private readonly SemaphoreSlim _initSemaphore = new SemaphoreSlim(1, 1);

        //启动摄像头或停止摄像头
        public bool is404Show = true;

        //是否自动初始化数字源选择菜单
        public bool isInitVideoSource = true;

        //视频存取
        private MenuItem[] menuItemVideoSource;

        //视频分辨率
        private MenuItem[] menuItemResolution;

        //播放摄像头的索引
        private int currentDeviceIndex;
        /// <summary>
        /// Device index requested from the signal menu while a switch is in progress. Every outcome
        /// of InitUsbCameraAsync clears it.
        /// </summary>
        private int? _pendingDeviceIndex;

        //用户选择的目标分辨率 (None 代表自动)
        private System.Drawing.Size? _userSelectedResolution = null;
        /// <summary>
        /// Latest frame after transforms and display crop. The loop publishes it under _syncLock,
        /// with its size in _rawFrameW and _rawFrameH. takePhoto clones it under the same lock, so
        /// the frame and its size stay consistent.
        /// </summary>
        private byte[]? _currentRawFrame;
        private int _rawFrameW, _rawFrameH;

        //参照线元素
        private Grid? _refLineGrid;
        /// <summary>
        /// Elements looked up by name in the crop box's template by UpdateRefLinePosition. They
        /// stay null until the template has been applied.
        /// </summary>
        private System.Windows.Shapes.Rectangle? _tr;
        private System.Windows.Shapes.Rectangle? _mr;

        // 缩放比率
        public double zoomRadio = 1d;

        // 响应框
        public double rWidth = 307, rHeight = 378;

        public double[] originalRadioWidthHeight = new double[] { 607d, 445d };

        // 当前响应图片层的比率
        public double displayLayerRadio = 1d;
        //是否是添加照片

        public bool isAddPhoto = false;
        //自动拍照图片集合
        public System.Drawing.Bitmap addedPhoto;
        // 手动人工剪裁位置
        public double[] manSharpRectLocation = new double[2];
        /// <summary>
        /// Captures the preview layer's design size and the crop box's initial size once. wWidth
        /// and wHeight set the aspect ratio of every display crop and the scale that takePhoto
        /// uses. thumbWidth and thumbHeight fix the ratio kept while the box is resized.
        /// </summary>
        public VideoShow(MainWindow window)
        {
            this.window = window;
            fo = new FileOperate();
            wHeight = window.ImageVideoBottomLayer.Height;
            wWidth = window.ImageVideoBottomLayer.Width;
            thumbWidth = window.ThumbPhotoBoard.Width;
            thumbHeight = window.ThumbPhotoBoard.Height;

            manSharpRectLocation[0] = window.manSharpRectPhotoBoard.Rect.Location.X;
            manSharpRectLocation[1] = window.manSharpRectPhotoBoard.Rect.Location.Y;
        }

        /// <summary>
        /// Text of the latest enumeration or init failure; null after a success.
        /// </summary>
        public string? LastCameraError { get; private set; }

        /// <summary>
        /// 刷新摄像头列表
        /// </summary>
        public void RefreshCameraList()
        {
            // Rebuilds the three parallel lists from scratch. In guide mode a single virtual demo
            // entry replaces hardware enumeration, so the rest of the UI works without a camera.
            _cameraNames.Clear();
            _cameraOpenCvIds.Clear();
            _cameraInfos.Clear();
            if (GuideRuntime.IsGuideMode)
            {
                _cameraInfos.Add(new CameraInfo
                {
                    Name = "Guide Mode Demo Camera",
                    OpenCvId = 0,
                    DeviceIndex = 0,
                    MonikerString = "guide-mode-demo-camera",
                    IsVirtual = true
                });
                _cameraNames.Add("Guide Mode Demo Camera");
                _cameraOpenCvIds.Add(0);
                LastCameraError = null;
                return;
            }
            try
            {
                // Null entries are skipped, so list positions match the numbering in the signal
                // menu. An empty result or an exception is recorded in LastCameraError and
                // appended to the log rather than thrown.
                var infos = CameraHelper.GetCameraList();
                foreach (var info in infos)
                {
                    if (info == null)
                    {
                        continue;
                    }

                    _cameraInfos.Add(info);
                    _cameraNames.Add(info.Name);
                    _cameraOpenCvIds.Add(info.DeviceIndex);
                }

                if (_cameraNames.Count == 0)
                {
                    LastCameraError = "未发现可用摄像头（DirectShow 枚举为空）。";
                    AppendCameraLog(LastCameraError);
                }
                else
                {
                    LastCameraError = null;
                }
            }
            catch (Exception ex)
            {
                LastCameraError = "获取摄像头列表失败: " + ex.Message;
                AppendCameraLog(LastCameraError);
            }
        }

        /// <summary>
        /// 获取摄像头数目
        /// </summary>
        public int GetRealTimeCameraCount()
        {
            // Guide mode always reports one camera, matching the single demo entry from
            // RefreshCameraList.
            return GuideRuntime.IsGuideMode ? 1 : CameraHelper.GetRealCount();
        }

        /// <summary>
        /// Maps the selected list position to its stored DeviceIndex. If currentDeviceIndex lies
        /// outside the list, the raw index is returned as is.
        /// </summary>
        private int GetSelectedOpenCvId()
        {
            if (currentDeviceIndex >= 0 && currentDeviceIndex < _cameraOpenCvIds.Count)
            {
                return _cameraOpenCvIds[currentDeviceIndex];
            }

            return currentDeviceIndex;
        }

        /// <summary>
        /// Returns null rather than throwing when the index is outside the list, for example before
        /// any enumeration.
        /// </summary>
        private CameraInfo? GetSelectedCameraInfo()
        {
            if (currentDeviceIndex >= 0 && currentDeviceIndex < _cameraInfos.Count)
            {
                return _cameraInfos[currentDeviceIndex];
            }

            return null;
        }

        /// <summary>
        /// Appends a timestamped block to camera_log.txt beside the executable. Any I/O exception
        /// is swallowed, so logging never interrupts camera start-up or switching.
        /// </summary>
        private static void AppendCameraLog(string content)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera_log.txt");
                File.AppendAllText(logPath, $"\r\n====================\r\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n{content}\r\n");
            }
            catch
            {
            }
        }

        // 统一超时配置，方便后期调整
        private const int StaCallTimeoutMs = 1500;   // STA 调用（FlashCap 在线程上枚举）
        /// <summary>
        /// Upper bound on the whole start-up init; menu-driven switches use the shorter limits in
        /// GetInitTimeoutMs.
        /// </summary>
        private const int InitTotalTimeoutMs = 15000;

        // 在指定 ApartmentState 线程中执行委托，支持超时（替代 Task.Run，确保 FlashCap 运行在 STA）
        private static T? RunThreadWithTimeout<T>(Func<T?> func, int timeoutMs, ApartmentState? apartmentState,
            out bool timedOut, out Exception? error)
        {
            // Runs func on a new dedicated thread, optionally in a given apartment, and blocks the
            // caller for up to timeoutMs. On timeout the thread is not stopped and keeps running
            // in the background. timedOut is then true, and the returned value is whatever result
            // holds at that moment, normally default. Exceptions inside func are captured and
            // returned through error instead of propagating.
            T? result = default;
            Exception? captured = null;
            using var completed = new ManualResetEventSlim(false);

            var thread = new Thread(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    captured = ex;
                }
                finally
                {
                    // Set is guarded because the event is disposed when this method returns. After
                    // a timeout the worker may reach Set only later, when the handle is already
                    // gone.
                    try { completed.Set(); }
                    catch { }
                }
            });
            // Made a background thread so a hung call cannot keep the process alive on exit.
            thread.IsBackground = true;
            if (apartmentState != null)
            {
                // The apartment must be set before Start; it cannot be changed once the thread
                // runs.
                thread.SetApartmentState(apartmentState.Value);
            }
            thread.Start();

            timedOut = !completed.Wait(timeoutMs);
            error = captured;
            return result;
        }

        // 兼容 STA 的快捷方法（FlashCap 等 COM 相关操作必须在 STA 线程）
        private static T? RunStaWithTimeout<T>(Func<T?> func, int timeoutMs,
            out bool timedOut, out Exception? error)
            => RunThreadWithTimeout(func, timeoutMs, ApartmentState.STA, out timedOut, out error);

        // 普通线程（保持系统默认 MTA，不阻塞 STA 窗口消息循环）
        private static T? RunWithTimeout<T>(Func<T?> func, int timeoutMs,
            out bool timedOut, out Exception? error)
            => RunThreadWithTimeout(func, timeoutMs, null, out timedOut, out error);

        /// <summary>
        /// Picks a start-up resolution near 1280x720: an exact match, else the largest mode that
        /// fits inside 1280x720, else the mode with the smallest summed width and height distance.
        /// Example: {640x480, 1280x960, 1920x1080} gives 640x480, the only one that fits.
        /// {1920x1080, 2560x1440} has none that fits; their distances are 1000 and 2000, so
        /// 1920x1080 wins. An empty or null list yields 1280x720.
        /// </summary>
        private static Size ChooseDefaultAutoResolution(List<Size> supportSizes)
        {
            if (supportSizes == null || supportSizes.Count == 0)
            {
                return new Size(1280, 720);
            }

            var target = new Size(1280, 720);
            var exact = supportSizes.FirstOrDefault(size => size.Width == target.Width && size.Height == target.Height);
            // FirstOrDefault returns the default Size when nothing matches, and that equals
            // Size.Empty.
            if (exact != Size.Empty)
            {
                return exact;
            }

            // Ties in area are broken by the wider mode, then the taller one.
            var fallback = supportSizes
                .Where(size => size.Width <= target.Width && size.Height <= target.Height)
                .OrderByDescending(size => size.Width * size.Height)
                .ThenByDescending(size => size.Width)
                .ThenByDescending(size => size.Height)
                .ToList();
            if (fallback.Count > 0)
            {
                return fallback[0];
            }

            return supportSizes
                .OrderBy(size => Math.Abs(size.Width - target.Width) + Math.Abs(size.Height - target.Height))
                .ThenBy(size => size.Width * size.Height)
                .ThenBy(size => size.Width)
                .ThenBy(size => size.Height)
                .First();
        }

        /// <summary>
        /// Rotates only when rotationAngle is 90; other values leave the frame as is.
        /// isBestImageQuality ends true after a rotation or for a frame no wider than it is tall.
        /// Mirroring runs after rotation on the updated w and h, so flips act on the rotated image.
        /// w and h are passed by ref because rotation swaps them.
        /// </summary>
        private void ApplyFrameTransforms(byte[] buf, ref int w, ref int h)
        {
            if (rotationAngle == 90)
            {
                RotateCw90Bgr24(buf, ref w, ref h);
                isBestImageQuality = true;
            }
            else
            {
                isBestImageQuality = w <= h;
            }

            if (isHMirror)
            {
                FlipHorizontalBgr24(buf, w, h);
            }

            if (isVMirror)
            {
                FlipVerticalBgr24(buf, w, h);
            }
        }

        /// <summary>
        /// Clockwise quarter turn of a packed BGR24 buffer: source pixel (x, y) of a w by h image
        /// lands in row x, column h-1-y, of the h-wide result. Example with w=4, h=2: pixel (0,0)
        /// goes to pixel index 1, the top-right of the 2-wide output. A temporary the size of buf
        /// is filled and then copied back whole.
        /// </summary>
        private static void RotateCw90Bgr24(byte[] buf, ref int w, ref int h)
        {
            var tmp = new byte[buf.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int s = (y * w + x) * 3;
                    int d = (x * h + (h - 1 - y)) * 3;
                    tmp[d] = buf[s];
                    tmp[d + 1] = buf[s + 1];
                    tmp[d + 2] = buf[s + 2];
                }
            }
            Buffer.BlockCopy(tmp, 0, buf, 0, tmp.Length);
            int t = w;
            w = h;
            h = t;
        }

        /// <summary>
        /// Swaps each pixel with its mirror in the same row, three bytes at a time, in place. For
        /// odd widths the middle column stays put.
        /// </summary>
        private static void FlipHorizontalBgr24(byte[] buf, int w, int h)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w / 2; x++)
                {
                    int left = (y * w + x) * 3;
                    int right = (y * w + (w - 1 - x)) * 3;
                    for (int i = 0; i < 3; i++)
                    {
                        byte tmp = buf[left + i];
                        buf[left + i] = buf[right + i];
                        buf[right + i] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Swaps rows top to bottom, pixel by pixel, in place. For odd heights the middle row is
        /// untouched.
        /// </summary>
        private static void FlipVerticalBgr24(byte[] buf, int w, int h)
        {
            for (int y = 0; y < h / 2; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int top = (y * w + x) * 3;
                    int bottom = ((h - 1 - y) * w + x) * 3;
                    for (int i = 0; i < 3; i++)
                    {
                        byte tmp = buf[top + i];
                        buf[top + i] = buf[bottom + i];
                        buf[bottom + i] = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the largest centred rectangle of the frame with the preview layer's aspect ratio,
        /// then shrinks it around its centre by zoomRadio when that is above 1. Example with a
        /// 607x445 layer (ratio about 1.364) and a 1280x720 frame: the frame is wider, so the crop
        /// is 982x720 at x=149. With zoomRadio 2 it becomes 491x360 at (394, 180).
        /// </summary>
        private Rectangle CalculateDisplayCropRect(int frameWidth, int frameHeight)
        {
            double targetAR = wWidth / wHeight;
            int cropX;
            int cropY;
            int cropW;
            int cropH;

            if ((double)frameWidth / frameHeight > targetAR)
            {
                cropH = frameHeight;
                cropW = (int)(frameHeight * targetAR);
                cropX = (frameWidth - cropW) / 2;
                cropY = 0;
            }
            else
            {
                cropW = frameWidth;
                cropH = (int)(frameWidth / targetAR);
                cropY = (frameHeight - cropH) / 2;
                cropX = 0;
            }

            // The clamps keep the zoomed rectangle inside the frame. A zoomRadio at or below 1
            // uses the unzoomed crop.
            if (zoomRadio > 1d)
            {
                int newWidth = (int)(cropW / zoomRadio);
                int newHeight = (int)(cropH / zoomRadio);
                int newX = cropX + (cropW - newWidth) / 2;
                int newY = cropY + (cropH - newHeight) / 2;

                newX = Math.Max(0, newX);
                newY = Math.Max(0, newY);
                newWidth = Math.Min(newWidth, frameWidth - newX);
                newHeight = Math.Min(newHeight, frameHeight - newY);

                return new Rectangle(newX, newY, newWidth, newHeight);
            }

            return new Rectangle(cropX, cropY, cropW, cropH);
        }

        /// <summary>
        /// Copies roi row by row out of a packed source of width srcW. roi has to lie inside the
        /// source, or BlockCopy throws.
        /// </summary>
        private static byte[] CropBgr24(byte[] src, int srcW, Rectangle roi)
        {
            var destination = new byte[roi.Width * roi.Height * 3];
            for (int y = 0; y < roi.Height; y++)
            {
                int srcIndex = ((roi.Y + y) * srcW + roi.X) * 3;
                int dstIndex = y * roi.Width * 3;
                Buffer.BlockCopy(src, srcIndex, destination, dstIndex, roi.Width * 3);
            }

            return destination;
        }

        /// <summary>
        /// Maps each destination pixel to source (x*srcW/dstW, y*srcH/dstH), truncated and clamped
        /// to the last row and column. Example: scaling a 982-wide row to 607 gives a step of about
        /// 1.618, so destination x=10 reads source x=16. Both sizes must be positive.
        /// </summary>
        private static byte[] ScaleBgr24NearestNeighbor(byte[] src, int srcW, int srcH, int dstW, int dstH)
        {
            var destination = new byte[dstW * dstH * 3];
            double scaleX = (double)srcW / dstW;
            double scaleY = (double)srcH / dstH;

            for (int y = 0; y < dstH; y++)
            {
                int srcY = Math.Min((int)(y * scaleY), srcH - 1);
                int dstRow = y * dstW * 3;
                int srcRow = srcY * srcW * 3;
                for (int x = 0; x < dstW; x++)
                {
                    int srcX = Math.Min((int)(x * scaleX), srcW - 1);
                    int srcIndex = srcRow + srcX * 3;
                    int dstIndex = dstRow + x * 3;
                    destination[dstIndex] = src[srcIndex];
                    destination[dstIndex + 1] = src[srcIndex + 1];
                    destination[dstIndex + 2] = src[srcIndex + 2];
                }
            }

            return destination;
        }

        /// <summary>
        /// Runs the resolution query on an STA thread with the short timeout. A timeout or a null
        /// result gives an empty list, and the timeout flag and any exception are passed back.
        /// </summary>
        private static List<Size> GetSupportResolutionsWithTimeout(int deviceIndex, out bool timedOut, out Exception? error)
        {
            return RunStaWithTimeout(() => CameraHelper.GetSupportResolutions(deviceIndex), StaCallTimeoutMs,
                out timedOut, out error) ?? new List<Size>();
        }

        /// <summary>
        /// Opens the camera by name, asking for preferredSize when one is given, and reports the
        /// size the source actually runs at. Every failure, exceptions included, comes back as
        /// Success false with a message for the log. Source is null in that case, so callers test
        /// Success first. ActualSize is null when the source reports no size.
        /// </summary>
        private async Task<(bool Success, ICameraFrameSource Source, string Message, Size? ActualSize)>
            TryInitializeFlashCapCaptureAsync(CameraInfo camera, Size? preferredSize)
        {
            try
            {
                var source = await FlashCapCameraSource.OpenAsync(camera.Name, preferredSize);
                if (source == null || !source.IsOpened)
                {
                    return (false, null!, $"打开失败: name={camera.Name}", null);
                }

                Size? actual = source.CurrentFrameSize;
                return (true, source, $"FlashCap OK: name={camera.Name}, size={actual?.Width}x{actual?.Height}",
                    actual);
            }
            catch (Exception ex)
            {
                return (false, null!, $"异常: name={camera.Name}, ex={ex.Message}", null);
            }
        }

        /// <summary>
        /// Cancels the loop and waits at most one second for it if it is running. It then detaches
        /// and disposes the source. _frameSource is cleared before disposal, so the loop's
        /// condition fails and no new read starts on a disposed source. Errors are reported, not
        /// thrown, so callers can always go on to a new init.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                _cts?.Cancel();
                if (_previewTask != null && _previewTask.Status == TaskStatus.Running)
                {
                    _previewTask.Wait(1000);
                }

                var source = _frameSource;
                _frameSource = null;
                if (source != null)
                {
                    await source.DisposeSafelyAsync().ConfigureAwait(false);
                }

                _frameBuf = null;
                lock (_syncLock)
                {
                    // Cleared under the lock so takePhoto cannot pick up a frame from the stopped
                    // camera.
                    _currentRawFrame = null;
                }
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled("VideoShow_Exception", "StopAsync Error", ex, null);
            }
        }

        /// <summary>
        /// Runs on the preview task until it is cancelled, until _frameSource or _frameBuf becomes
        /// null, or until the source closes. Each pass reads a frame, transforms and crops it, and
        /// publishes the crop for takePhoto. It then scales a preview, posts it to the UI and
        /// sleeps to limit the rate. Exceptions are logged and the loop carries on with the next
        /// frame.
        /// </summary>
        private void CameraLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _frameSource != null && _frameSource.IsOpened)
            {
                try
                {
                    if (_frameBuf == null) break;

                    // A failed read or a zero size is treated as a buffer that may be too small.
                    // The buffer grows to twice the bytes of the source's reported size, or to a
                    // fixed fallback when no size is known, and the read is retried once. If the
                    // retry also fails, the pass sleeps 5 ms and starts over.
                    if (!_frameSource.TryReadFrame(_frameBuf, 200, out int capW, out int capH) || capW <= 0 || capH <= 0)
                    {
                        int expectedLen = _frameSource?.CurrentFrameSize is { Width: > 0 } size
                            ? size.Width * size.Height * 3 * 2
                            : 12441600;

                        if (_frameBuf == null || _frameBuf.Length < expectedLen)
                        {
                            _frameBuf = new byte[expectedLen];
                        }
                        if (!_frameSource.TryReadFrame(_frameBuf, 200, out capW, out capH) || capW <= 0 || capH <= 0)
                        {
                            Thread.Sleep(5);
                            continue;
                        }
                    }

                    // Keeps room for twice a frame of this size before later reads.
                    int frameBytes = capW * capH * 3;
                    if (_frameBuf.Length < frameBytes)
                    {
                        // 缓冲区不足时，按新的尺寸重新分配
                        _frameBuf = new byte[frameBytes * 2];
                    }

                    _frameW = capW; _frameH = capH;

                    // While a photo is being added, frames are read and dropped: the camera keeps
                    // streaming but nothing is published.
                    if (isAddPhoto)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    if (_previewPaused)
                    {
                        Thread.Sleep(30);
                        continue;
                    }

                    // 1. Apply transformations like rotation and mirroring
                    ApplyFrameTransforms(_frameBuf, ref _frameW, ref _frameH);

                    // 2. Calculate center crop matching the window aspect ratio
                    Rectangle roi = CalculateDisplayCropRect(_frameW, _frameH);

                    // Preview units per crop pixel. When this moves by more than 0.001, the crop
                    // box is rebuilt on the UI thread so its frame-pixel rectangle matches the new
                    // crop. Example: a 607-wide preview over a 982-wide crop gives about 0.618.
                    double newDisplayLayerRadio = wWidth / roi.Width;
                    if (Math.Abs(displayLayerRadio - newDisplayLayerRadio) > 0.001)
                    {
                        displayLayerRadio = newDisplayLayerRadio;
                        window.Dispatcher.BeginInvoke(() => initPhotoShow(displayLayerRadio));
                    }

                    // The crop is a new array, so the published frame is unaffected when the next
                    // read overwrites _frameBuf.
                    byte[] croppedFrame = CropBgr24(_frameBuf, _frameW, roi);

                    lock (_syncLock)
                    {
                        _currentRawFrame = croppedFrame;
                        _rawFrameW = roi.Width;
                        _rawFrameH = roi.Height;
                    }

                    int previewWidth = roi.Width;
                    int previewHeight = roi.Height;
                    // Scaled to the design size first. The size is at least 1, so a zero-sized
                    // layer cannot produce an empty array or a division by zero.
                    int bgW = Math.Max(1, (int)wWidth);
                    int bgH = Math.Max(1, (int)wHeight);
                    byte[] previewFrame = ScaleBgr24NearestNeighbor(croppedFrame, previewWidth, previewHeight, bgW, bgH);

                    // Control frame rate based on resolution or fix it to 30fps
                    int totalPix = _frameW * _frameH;
                    // Example: 1920x1080 is 2,073,600 pixels, above 2,000,000, so the loop sleeps
                    // 50 ms; 1280x720 gets 33 ms; above 8,000,000 pixels it is 100 ms. The count
                    // is taken after rotation, which does not change the product.
                    int delayMs = totalPix > 8000000 ? 100 : (totalPix > 2000000 ? 50 : 33);

                    // Only one render is pending at a time; frames arriving meanwhile are skipped.
                    // The flag is reset in finally even if rendering throws.
                    if (!_isRenderingOnUI)
                    {
                        _isRenderingOnUI = true;
                        window.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                // Uses the laid-out size when known and falls back to the declared
                                // size before layout. A second scale runs only when this size
                                // differs from the one prepared on the loop thread.
                                int displayW = Math.Max(1, (int)window.ImageVideoBottomLayer.ActualWidth);
                                int displayH = Math.Max(1, (int)window.ImageVideoBottomLayer.ActualHeight);
                                if (displayW <= 1 || displayH <= 1)
                                {
                                    displayW = Math.Max(1, (int)window.ImageVideoBottomLayer.Width);
                                    displayH = Math.Max(1, (int)window.ImageVideoBottomLayer.Height);
                                }

                                byte[] uiFrame = displayW == bgW && displayH == bgH
                                    ? previewFrame
                                    : ScaleBgr24NearestNeighbor(previewFrame, bgW, bgH, displayW, displayH);
                                RefreshPreviewBitmapSource(uiFrame, displayW, displayH);
                            }
                            finally
                            {
                                _isRenderingOnUI = false;
                            }
                        });
                    }

                    Thread.Sleep(delayMs);
                }
                catch (Exception ex)
                {
                    LogReporter.ReportHandled("VideoShow_Exception", "CameraLoop Exception", ex, null);
                }
            }
        }

        // 在主程序的 CloseWindow() 中调用，先等线程退出再释放相机
        public void StopCamera()
        {
            // Synchronous counterpart of StopAsync. It waits at most 500 ms for the loop and
            // disposes the source directly. It also drops the preview bitmap and the image source,
            // so the next start builds fresh ones.
            try
            {
                _cts?.Cancel();
                _previewTask?.Wait(500);
                _frameSource?.Dispose();
                _frameSource = null;
                _frameBuf = null;
                lock (_syncLock)
                {
                    _currentRawFrame = null;
                }

                _previewBitmap = null;
                imageVideoSource = null;
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled("VideoShow_Exception", "StopCamera failed", ex, null);
            }
        }

        /// <summary>
        /// 外部可以定时更新帧依赖显示
        /// </summary>
        public bool RefreshPreviewBitmapSource()
        {
            // Reports whether a preview surface and image source exist; it draws nothing itself.
            return _previewBitmap != null && imageVideoSource != null;
        }

        /// <summary>
        /// Copies a packed BGR24 frame into the shared WriteableBitmap and runs on the UI thread
        /// that owns the bitmap. A null buffer or a non-positive size returns false. The bitmap is
        /// recreated only when the width or height changes, and imageVideoSource then points to the
        /// new one.
        /// </summary>
        public bool RefreshPreviewBitmapSource(byte[] bgr, int w, int h)
        {
            if (bgr == null || w <= 0 || h <= 0) return false;

            // 预览图层和相机采集的 BGR 都是行优先的，避免 BGR 转 BGRA 和大量的分配开销
            if (_previewBitmap == null || _previewBitmap.PixelWidth != w || _previewBitmap.PixelHeight != h)
            {
                _previewBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr24, null);
                imageVideoSource = _previewBitmap;
            }

            _previewBitmap.Lock();
            try
            {
                int srcStride = w * 3;
                int dstStride = _previewBitmap.BackBufferStride;
                IntPtr dest = _previewBitmap.BackBuffer;

                // 因为 WriteableBitmap 的 BackBufferStride 有时会大于 w * 3 (进行 4 字节对齐)，需要逐行拷贝
                int copyLength = Math.Min(srcStride, dstStride);
                for (int y = 0; y < h; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(bgr, y * srcStride, dest + y * dstStride, copyLength);
                }

                // Marks the whole image as changed so WPF redraws it after Unlock.
                _previewBitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
            }
            finally
            {
                _previewBitmap.Unlock();
            }

            return true;
        }

        /// <summary>
        /// 拍照
        /// </summary>
        /// <param name="student">学生对象</param>
        /// <param name="photoAdress">照片地址</param>
        /// <param name="fo">文件操作对象</param>
        /// <param name="crypto">加解密对象</param>
        /// <returns></returns>
        public bool takePhoto(Student student, string photoAdress, FileOperate fo, Crypto crypto)
        {
            // Records the current box and zoom on the student before capture, so this happens even
            // when no frame is available.
            student.setPhotoCropLocation(this.thumbX, this.thumbY, window.ThumbPhotoBoard.Width, window.ThumbPhotoBoard.Height, this.zoomRadio);

            byte[]? src = null;
            int srcW, srcH;
            // Clones the latest published frame under the lock, so the loop can replace it while
            // cropping proceeds.
            lock (_syncLock)
            {
                if (_currentRawFrame != null)
                {
                    src = (byte[])_currentRawFrame.Clone(); // 复制当前帧防竞态
                    srcW = _rawFrameW;
                    srcH = _rawFrameH;
                }
                else
                {
                    srcW = _rawFrameW;
                    srcH = _rawFrameH;
                }
            }

            if (src == null)
            {
                // 如果拿不到 Live 画面，直接兜底逻辑
                MsgBox.Show("无法获取图像，请检查摄像头。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            try
            {
                // 从显示坐标映射：Rect(UI曝光坐标) / 背景画布宽度(wWidth显示画面宽) * 实际采集帧宽度
                double ratio = srcW / wWidth;

                // Rect 实际算出坐标
                int ax = (int)(thumbX * ratio);
                // A single ratio serves both axes because the published frame has the preview
                // layer's aspect ratio. Example: a 982-pixel-wide frame under a 607-wide layer
                // gives a ratio of about 1.618, so a box at thumbX 100 starts at frame column 161.
                int ay = (int)(thumbY * ratio);
                int aw = (int)(window.ThumbPhotoBoard.Width * ratio);
                int ah = (int)(window.ThumbPhotoBoard.Height * ratio);

                // 边界安全限制
                ax = Math.Max(0, ax);
                ay = Math.Max(0, ay);
                // Width and height are clipped to the frame edge. An empty result returns false
                // without a message.
                if (ax + aw > srcW) aw = srcW - ax;
                if (ay + ah > srcH) ah = srcH - ay;

                if (aw <= 0 || ah <= 0) return false;

                byte[] cropped = CropBgr24(src, srcW, new Rectangle(ax, ay, aw, ah));
                // Format24bppRgb keeps bytes in blue, green, red order in memory, matching the
                // BGR24 frame, so no channel swap is needed.
                using (Bitmap combinedBmp = new Bitmap(aw, ah, PixelFormat.Format24bppRgb))
                {
                    // 在更新 Bitmap 时确保 WinForms 引擎立即把对齐的 stride 和数据应用
                    var bmd = combinedBmp.LockBits(new Rectangle(0, 0, aw, ah), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    try
                    {
                        int stride = bmd.Stride;
                        int srcStride = aw * 3;
                        IntPtr scan0 = bmd.Scan0;
                        // GDI+ rows are padded to four bytes. A single bulk copy works only when
                        // there is no padding; otherwise rows go one at a time.
                        if (stride == srcStride)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(cropped, 0, scan0, cropped.Length);
                        }
                        else
                        {
                            for (int y = 0; y < ah; y++)
                            {
                                System.Runtime.InteropServices.Marshal.Copy(cropped, y * srcStride, scan0 + y * stride, srcStride);
                            }
                        }
                    }
                    finally
                    {
                        combinedBmp.UnlockBits(bmd);
                    }

                    // System.Drawing max size Limit (65535px) - 4K etc is fine
                    combinedBmp.SetResolution(96, 96);
                    // The bitmap returned by compressImage with limits 1600 and 1600 is shown in
                    // the window and saved to photoAdress. Both using blocks release their bitmaps
                    // even on error, and any exception shows a message and returns false.
                    using (Bitmap compressedBmp = fo.compressImage(combinedBmp, 1600, 1600))
                    {
                        window.setImagePraviewSize(compressedBmp);
                        fo.savePicture(photoAdress, compressedBmp);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                MsgBox.Show("拍照失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
        }

        /// <summary>
        /// 启动屏幕上的相机
        /// </summary>
        public void initPhoneCamera(bool isMenu = false)
        {
            // Leaves the no-camera state and rebuilds the crop box at the current display ratio;
            // it does not open a camera.
            is404Show = false;
            initPhotoShow(displayLayerRadio);
        }

        /// <summary>
        /// Rebuilds the signal menu from _cameraNames, numbering entries from 1. Each item is
        /// checkable and wired to signalItemMenu_Click, and its position in menuItemVideoSource is
        /// the camera index. With no cameras the menu is only cleared.
        /// </summary>
        public void addSignalItemMenu()
        {
            if (_cameraNames.Count > 0)
            {
                window.Menu_Signal.Items.Clear();
                menuItemVideoSource = new MenuItem[_cameraNames.Count];
                for (int i = 0; i < _cameraNames.Count; i++)
                {
                    menuItemVideoSource[i] = new MenuItem();
                    menuItemVideoSource[i].Header = (i + 1).ToString() + ". " + _cameraNames[i];
                    window.Menu_Signal.Items.Add(menuItemVideoSource[i]);
                    menuItemVideoSource[i].IsCheckable = true;
                    menuItemVideoSource[i].Click += new RoutedEventHandler(signalItemMenu_Click);
                }

                RefreshSignalMenuChecks();
            }
            else
            {
                window.Menu_Signal.Items.Clear();
            }
        }

        /// <summary>
        /// 选择信号源菜单事件
        /// </summary>
        private void signalItemMenu_Click(object sender, RoutedEventArgs e)
        {
            // A manual choice turns off the automatic start-up pick of the second camera for later
            // inits. Checks are refreshed first, so the clicked item appears checked only once the
            // new source is applied. The init call is not awaited: the click returns at once, and
            // the semaphore serialises overlapping switches. Clicking the camera that is already
            // running starts nothing.
            isInitVideoSource = false;
            int index = Array.IndexOf(menuItemVideoSource, (MenuItem)sender);
            RefreshSignalMenuChecks();
            if (index >= 0 && (index != currentDeviceIndex || !HasAppliedSignalSource()))
            {
                _pendingDeviceIndex = index;
                InitUsbCameraAsync(true, index);
            }
        }

        /// <summary>
        /// A source counts as applied only when it is open and the stored index refers to a listed
        /// camera.
        /// </summary>
        private bool HasAppliedSignalSource()
        {
            return _frameSource != null && _frameSource.IsOpened && currentDeviceIndex >= 0 && currentDeviceIndex < _cameraNames.Count;
        }

        /// <summary>
        /// Unchecks every item, then checks only the camera whose source is open. A failed or
        /// pending switch therefore leaves its item unchecked.
        /// </summary>
        private void RefreshSignalMenuChecks()
        {
            if (menuItemVideoSource == null)
            {
                return;
            }

            for (int i = 0; i < menuItemVideoSource.Length; i++)
            {
                if (menuItemVideoSource[i] != null)
                {
                    menuItemVideoSource[i].IsChecked = false;
                }
            }

            if (_pendingDeviceIndex.HasValue &&
                _pendingDeviceIndex.Value >= 0 &&
                _pendingDeviceIndex.Value < menuItemVideoSource.Length)
            {
                menuItemVideoSource[_pendingDeviceIndex.Value].IsChecked = false;
            }

            if (HasAppliedSignalSource())
            {
                menuItemVideoSource[currentDeviceIndex].IsChecked = true;
            }
        }

        /// <summary>
        /// Start-up allows the full 15 s. Menu actions get 5 s for a camera flagged or named as
        /// virtual, and 8 s otherwise. A resolution change passes no index, so it always gets 8 s.
        /// </summary>
        private int GetInitTimeoutMs(bool isMenu, int? requestedDeviceIndex)
        {
            if (!isMenu)
            {
                return InitTotalTimeoutMs;
            }

            if (requestedDeviceIndex.HasValue &&
                requestedDeviceIndex.Value >= 0 &&
                requestedDeviceIndex.Value < _cameraInfos.Count)
            {
                var requestedCamera = _cameraInfos[requestedDeviceIndex.Value];
                if (requestedCamera != null &&
                    (requestedCamera.IsVirtual || IsVirtualCameraName(requestedCamera.Name)))
                {
                    return 5000;
                }
            }

            return 8000;
        }

        /// <summary>
        /// Enumerates cameras afresh and tries to open one. Everything comes back in a
        /// CameraInitResult, and the class's lists and source are left untouched, so the caller can
        /// apply or discard the result on the UI thread. With no cameras, with every candidate
        /// failing or on an exception, Success stays false and ErrorMessage says why.
        /// </summary>
        private async Task<CameraInitResult> InitUsbCameraCoreAsync(bool isMenu, int? requestedDeviceIndex = null, Size? requestedResolution = null)
        {
            var result = new CameraInitResult
            {
                CameraInfos = new List<CameraInfo>(),
                CameraNames = new List<string>(),
                CameraOpenCvIds = new List<int>(),
                CurrentDeviceIndex = requestedDeviceIndex ?? currentDeviceIndex,
                UserSelectedResolution = requestedResolution ?? _userSelectedResolution,
                Success = false
            };

            try
            {
                var cameraInfos = await Task.Run(() =>
                {
                    var list = RunStaWithTimeout(() => CameraHelper.GetCameraList(), Timeout.Infinite, out _, out Exception? listError);
                    if (listError != null) throw listError;
                    return list;
                }) ?? new List<CameraInfo>();
                foreach (var info in cameraInfos)
                {
                    if (info == null)
                    {
                        continue;
                    }

                    result.CameraInfos.Add(info);
                    result.CameraNames.Add(info.Name);
                    result.CameraOpenCvIds.Add(info.DeviceIndex);
                }

                if (result.CameraNames.Count == 0)
                {
                    result.ErrorMessage = "未发现可用摄像头。";
                    return result;
                }

                bool hasRequestedDevice = requestedDeviceIndex.HasValue;
                if (isInitVideoSource && !hasRequestedDevice)
                {
                    // On automatic start-up with several cameras, the second one is tried first;
                    // with one camera, the first.
                    result.CurrentDeviceIndex = result.CameraNames.Count <= 1 ? 0 : 1;
                }

                // The chosen index comes first in the candidate order. Every other camera follows
                // in list order only when no index was requested and either this is an automatic
                // start-up or the chosen index is invalid. Example: three cameras on start-up are
                // tried as 1, 0, 2; a menu request for camera 2 tries only 2.
                var candidateIndices = new List<int>();
                if (result.CurrentDeviceIndex >= 0 && result.CurrentDeviceIndex < result.CameraInfos.Count)
                {
                    candidateIndices.Add(result.CurrentDeviceIndex);
                }

                if (!hasRequestedDevice && (isInitVideoSource || candidateIndices.Count == 0))
                {
                    for (int i = 0; i < result.CameraInfos.Count; i++)
                    {
                        if (!candidateIndices.Contains(i))
                        {
                            candidateIndices.Add(i);
                        }
                    }
                }

                string? lastError = null;

                foreach (int idx in candidateIndices)
                {
                    result.CurrentDeviceIndex = idx;
                    var camera = result.CameraInfos[idx];
                    var supportedSizes = new List<Size>();
                    try
                    {
                        // A failed resolution query is noted but does not stop the attempt. The
                        // camera is still opened with whatever size is already chosen.
                        supportedSizes = await Task.Run(() =>
                        {
                            var sizes = RunStaWithTimeout(() => CameraHelper.GetSupportResolutions(camera.DeviceIndex), Timeout.Infinite, out _, out Exception? sizeError);
                            if (sizeError != null) throw sizeError;
                            return sizes;
                        });
                    }
                    catch (Exception ex)
                    {
                        lastError = $"读取分辨率失败: name={camera.Name}, ex={ex.Message}";
                    }

                    // The automatic size comes from the first candidate with a readable list and
                    // is then kept for the remaining candidates.
                    if (supportedSizes.Count > 0 && result.UserSelectedResolution == null)
                    {
                        result.UserSelectedResolution = ChooseDefaultAutoResolution(supportedSizes);
                    }

                    var (success, source, message, actualSize) =
                        await TryInitializeFlashCapCaptureAsync(camera, result.UserSelectedResolution);

                    // The first camera that opens wins. Failures are logged, and the last message
                    // is appended to the final error.
                    if (success)
                    {
                        result.FrameSource = source;
                        result.FinalSize = actualSize;
                        result.Success = true;
                        AppendCameraLog("摄像头初始化成功: " + message);
                        return result;
                    }
                    else
                    {
                        lastError = message;
                        AppendCameraLog(lastError);
                    }
                }

                result.ErrorMessage = "无法打开摄像头硬件。";
                if (!string.IsNullOrWhiteSpace(lastError))
                {
                    result.ErrorMessage += "\r\n" + lastError;
                }
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Public entry for start-up and menu switches. Guide mode skips the hardware and the
        /// semaphore and shows the demo preview. Otherwise it stops the current camera and races
        /// InitUsbCameraCoreAsync against a timeout. If a menu switch fails, it tries to reopen the
        /// previous camera. It then applies the outcome on the dispatcher: a new loop and menus on
        /// success, the no-camera state on failure.
        /// </summary>
        public async Task InitUsbCameraAsync(bool isMenu = false, int? requestedDeviceIndex = null)
        {
            if (GuideRuntime.IsGuideMode)
            {
                try
                {
                    IsCameraInitializing = false;
                    is404Show = false;
                    RefreshCameraList();
                    initPhotoShow(displayLayerRadio);
                    addSignalItemMenu();
                    window?.ShowGuideCapturePreview();
                    window?.SetCameraBusy(false);
                    window?.SetGuideAutomationState("Ready:CameraDemo;NoHardware=true");
                }
                catch (Exception guideEx)
                {
                    LastCameraError = "Guide camera demo init failed: " + guideEx.Message;
                    AppendCameraLog(LastCameraError);
                }

                return;
            }

            await _initSemaphore.WaitAsync();
            try
            {
                // Snapshot of the state on entry, used to reopen the previous camera if a menu
                // switch fails. previousResolution is the size the running source delivers, or
                // whatever _userSelectedResolution holds at this point when none is known.
                int previousDeviceIndex = currentDeviceIndex;
                Size? previousResolution = _frameSource?.CurrentFrameSize ?? _userSelectedResolution;
                bool previousApplied = _frameSource != null && _frameSource.IsOpened;

                if (requestedDeviceIndex.HasValue && requestedDeviceIndex.Value != previousDeviceIndex)
                {
                    _pendingDeviceIndex = requestedDeviceIndex;
                }

                IsCameraInitializing = true;
                is404Show = false;
                // Shows the busy message while the switch runs; the finally block always clears
                // it.
                window?.SetCameraBusy(true, isMenu ? "正在切换摄像头/分辨率..." : "正在初始化摄像头...");

                // 停止当前摄像头
                await StopAsync();

                // 超时配置：启动时 15 秒；菜单切换时虚拟摄像头 5 秒，其他 8 秒
                int timeoutMs = GetInitTimeoutMs(isMenu, requestedDeviceIndex);

                var initTask = InitUsbCameraCoreAsync(isMenu, requestedDeviceIndex);
                var delayTask = Task.Delay(timeoutMs);
                CameraInitResult result;

                // The delay only bounds how long this method waits. The init task is not cancelled
                // and keeps running in the background after a timeout.
                if (await Task.WhenAny(initTask, delayTask) == initTask)
                {
                    result = await initTask;
                }
                else
                {
                    // TIMEOUT FALLBACK CODE
                    result = new CameraInitResult
                    {
                        CameraInfos = new List<CameraInfo>(),
                        CameraNames = new List<string>(),
                        CameraOpenCvIds = new List<int>(),
                        CurrentDeviceIndex = requestedDeviceIndex ?? currentDeviceIndex,
                        UserSelectedResolution = _userSelectedResolution,
                        Success = false,
                        ErrorMessage = "摄像头初始化超时。"
                    };
                    AppendCameraLog($"摄像头初始化超时: deviceIndex={requestedDeviceIndex ?? currentDeviceIndex}");
                    _ = initTask.ContinueWith(t =>
                    {
                        var lateSource = t.Result.FrameSource;
                        if (lateSource != null) _ = lateSource.DisposeSafelyAsync();
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }

                // 失败回退：尝试恢复上一个设备/分辨率
                if (!result.Success && previousApplied && isMenu)
                {
                    // The restore attempt runs only for menu actions when a camera was running
                    // before. It runs as a start-up-style call on the previous index and
                    // resolution and gets at most 5 s.
                    AppendCameraLog($"切换信号源失败，尝试恢复上一个可用信号源: failedIndex={requestedDeviceIndex}, restoreIndex={previousDeviceIndex}");
                    var restoreTask = InitUsbCameraCoreAsync(false, previousDeviceIndex, previousResolution);
                    var restoreDelay = Task.Delay(Math.Min(timeoutMs, 5000));

                    if (await Task.WhenAny(restoreTask, restoreDelay) == restoreTask)
                    {
                        var restoreResult = await restoreTask;
                        if (restoreResult.Success)
                        {
                            result = restoreResult;
                            AppendCameraLog($"已恢复上一个可用信号源: deviceIndex={previousDeviceIndex}");
                        }
                        else
                        {
                            AppendCameraLog("恢复上一个信号源失败: " + (restoreResult.ErrorMessage ?? "未知错误"));
                        }
                    }
                    else
                    {
                        AppendCameraLog($"恢复上一个信号源超时: deviceIndex={previousDeviceIndex}");
                        _ = restoreTask.ContinueWith(t =>
                        {
                            var lateSource = t.Result.FrameSource;
                            if (lateSource != null) _ = lateSource.DisposeSafelyAsync();
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                }

                // Lists, index and source are swapped on the UI thread because the menus and the
                // preview read them there. The lists are replaced even on failure, so they always
                // show the latest enumeration.
                await window.Dispatcher.InvokeAsync(() =>
                {
                    _cameraInfos.Clear();
                    _cameraNames.Clear();
                    _cameraOpenCvIds.Clear();

                    if (result.CameraInfos != null) _cameraInfos.AddRange(result.CameraInfos);
                    if (result.CameraNames != null) _cameraNames.AddRange(result.CameraNames);
                    if (result.CameraOpenCvIds != null) _cameraOpenCvIds.AddRange(result.CameraOpenCvIds);

                    if (result.Success && result.FrameSource != null && result.FrameSource.IsOpened)
                    {
                        currentDeviceIndex = result.CurrentDeviceIndex;
                        _pendingDeviceIndex = null;
                        _frameSource = result.FrameSource;
                        _userSelectedResolution = result.UserSelectedResolution;
                        // The size the camera actually delivers overrides the requested one, so
                        // the resolution menu checks the real mode.
                        if (result.FinalSize.HasValue) _userSelectedResolution = result.FinalSize.Value;

                        LastCameraError = null;

                        var sz = result.FinalSize;
                        int w = sz?.Width ?? 1920;
                        int h = sz?.Height ?? 1080;
                        // The initial buffer holds two frames of the reported size, or of
                        // 1920x1080 when the source reports none; the loop grows it later if
                        // needed.
                        _frameBuf = new byte[w * h * 3 * 2];
                        _frameW = w; _frameH = h;
                        _cts = new CancellationTokenSource();
                        // The loop runs on a pool thread with its own token, so the next StopAsync
                        // can cancel it.
                        _previewTask = Task.Run(() => CameraLoop(_cts.Token), _cts.Token);
                        addSignalItemMenu();
                        // Not awaited; the resolution menu fills in once its query finishes.
                        addResolutionItemMenuAsync();
                        is404Show = false;
                    }
                    else
                    {
                        _pendingDeviceIndex = null;
                        _userSelectedResolution = previousResolution;
                        LastCameraError = string.IsNullOrWhiteSpace(result.ErrorMessage)
                            ? "无法打开摄像头硬件。"
                            : result.ErrorMessage;
                        AppendCameraLog(LastCameraError);
                        is404Show = true;
                        addSignalItemMenu();
                    }

                    // The crop box is rebuilt in both outcomes so it matches the current display
                    // ratio.
                    initPhotoShow(displayLayerRadio);
                });
            }
            catch (Exception ex)
            {
                // An unexpected error leaves the no-camera view. If that dispatcher call fails
                // too, the failure is reported, not thrown.
                LastCameraError = "Init Error: " + ex.Message;
                AppendCameraLog(LastCameraError);

                try
                {
                    window?.Dispatcher.Invoke(() =>
                    {
                        is404Show = true;
                        initPhotoShow(displayLayerRadio);
                    });
                }
                catch (Exception dispatcherEx)
                {
                    LogReporter.ReportHandled("VideoShow_Exception", "InitUsbCameraAsync fallback dispatcher failed", dispatcherEx, null);
                }
            }
            finally
            {
                // Always runs, so the busy overlay, the pending index and the semaphore are
                // released even after an exception.
                _pendingDeviceIndex = null;
                IsCameraInitializing = false;
                window?.SetCameraBusy(false);
                _initSemaphore.Release();
            }
        }

        #region 切换分辨率的菜单项
        /// <summary>
        /// 切换分辨率的菜单项
        /// </summary>
        public async Task addResolutionItemMenuAsync()
        {
            // Fills the resolution menu for the selected camera. A disabled placeholder shows
            // while the size list is read on a pool thread, which in turn waits at most 1.5 s on
            // an STA thread, so the UI thread never blocks. Any empty outcome, whether a timeout,
            // an error or no modes, leaves a single disabled default entry.
            if (window == null) return;

            window.MenuResolution.Items.Clear();

            var selectedCamera = GetSelectedCameraInfo();
            if (GuideRuntime.IsGuideMode)
            {
                window.MenuResolution.Items.Add(new MenuItem
                {
                    Header = "Guide Mode Demo Resolution",
                    IsEnabled = false
                });
                return;
            }

            // 占位：异步查询期间屏幕上显示提示，防止空白
            window.MenuResolution.Items.Add(new MenuItem
            {
                Header = "正在读取分辨率...",
                IsEnabled = false
            });

            var supportPic = new List<Size>();

            // 统一在 STA 线程查询（避免 EnumerateDevices 卡死 UI 线程）
            bool queryTimedOut = false;
            Exception? queryError = null;
            (List<Size> sizes, bool timedOut, Exception? error) =
                await Task.Run(() =>
                {
                    bool readTimedOut = false;
                    Exception? readError = null;
                    List<Size>? readSizes = selectedCamera != null
                        ? GetSupportResolutionsWithTimeout(
                            selectedCamera.DeviceIndex, out readTimedOut, out readError)
                        : new List<Size>();
                    return (readSizes ?? new List<Size>(), readTimedOut, readError);
                });
            supportPic = sizes;
            queryTimedOut = timedOut;
            queryError = error;

            // 清除占位
            window.MenuResolution.Items.Clear();

            if (supportPic.Count == 0)
            {
                string reason = queryTimedOut || queryError != null || (selectedCamera?.IsVirtual ?? false)
                    ? "默认分辨率"
                    : "默认分辨率";
                var noneItem = new MenuItem
                {
                    Header = reason,
                    IsEnabled = false
                };
                window.MenuResolution.Items.Add(noneItem);
                return;
            }

            menuItemResolution = new MenuItem[supportPic.Count];

            // Mode the source currently delivers, used to check the matching item. It stays 0 by 0
            // when there is no source or no known size, so nothing is checked.
            int curW = 0, curH = 0;
            if (_frameSource?.CurrentFrameSize is { } frameSize)
            {
                curW = frameSize.Width;
                curH = frameSize.Height;
            }

            for (int i = 0; i < supportPic.Count; i++)
            {
                menuItemResolution[i] = new MenuItem();
                menuItemResolution[i].Header = supportPic[i].Width.ToString() + " * " + supportPic[i].Height.ToString();
                // 使用 Tag 保存尺寸对象，避免切换设备后的索引偏移
                menuItemResolution[i].Tag = supportPic[i];
                menuItemResolution[i].IsCheckable = true;

                if (curW == supportPic[i].Width && curH == supportPic[i].Height)
                {
                    menuItemResolution[i].IsChecked = true;
                }

                menuItemResolution[i].PreviewMouseLeftButtonDown += new MouseButtonEventHandler(menuItemResolution_PreviewMouseLeftButtonDown);
                window.MenuResolution.Items.Add(menuItemResolution[i]);
            }
        }

        /// <summary>
        /// 选择分辨率菜单事件
        /// </summary>
        private void menuItemResolution_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // Unchecks every item and checks the clicked one. The size from its Tag is stored as
            // the requested resolution, and the current camera restarts through
            // InitUsbCameraAsync, not awaited. An item without a Size tag changes only the checks.
            if (menuItemResolution != null)
            {
                foreach (var item in menuItemResolution)
                {
                    if (item != null) item.IsChecked = false;
                }
            }

            var clickedItem = (MenuItem)sender!;
            clickedItem.IsChecked = true;

            if (clickedItem.Tag is Size selectedSize)
            {
                _userSelectedResolution = selectedSize;
                isInitVideoSource = false;
                InitUsbCameraAsync(true);
            }
        }
        #endregion

        /// <summary>
        /// 照相大小抓取相机对象
        /// </summary>
        /// <param name="displayLayerRadio"></param>
        public void initPhotoShow(double displayLayerRadio)
        {
            // Box proportions come from the photoWidth and photoHeight config values. If parsing
            // throws, values already assigned are kept and the rest stay at the 307 by 378
            // defaults.
            double baseW = 307;
            double baseH = 378;
            try
            {
                // 防止意外的分隔符导致提取为 0，如果 fo 配置不可用则使用默认值。
                baseW = Double.Parse(fo.getDataFromConfig("photoWidth"));
                baseH = Double.Parse(fo.getDataFromConfig("photoHeight"));
            }
            catch { }

            initPhotoShow(displayLayerRadio, baseW, baseH);
        }

        /// <summary>
        /// 照相框在预览框载入位置
        /// </summary>
        /// <param name="displayLayerRadio">响应比率</param>
        /// <param name="width">目标宽度</param>
        /// <param name="height">目标高度</param>
        public void initPhotoShow(double displayLayerRadio, double width, double height)
        {
            // Sizes the crop box to the configured proportions, centres it on the canvas and
            // refreshes the reference lines. It then converts the box into frame pixels by
            // dividing by displayLayerRadio for rWidth, rHeight and cloneRect. Example: a 260-wide
            // box at ratio 0.618 covers about 421 frame pixels.
            double[] widthHeight = setSuitableSelectBoxWidthHeight(width, height);
            window.ThumbPhotoBoard.Width = widthHeight[0];
            window.ThumbPhotoBoard.Height = widthHeight[1];

            // Centred on the canvas, and clamped at 0 when the box is larger than the canvas.
            thumbX = (window.CanvaVideoUserCtrlLayer.Width - widthHeight[0]) / 2d;
            thumbY = (window.CanvaVideoUserCtrlLayer.Height - widthHeight[1]) / 2d;

            // 确保坐标不为负数
            if (thumbX < 0) thumbX = 0;
            if (thumbY < 0) thumbY = 0;

            //让操作框在容器的中间
            window.RectPhotoBoard.Rect = new Rect(thumbX, thumbY, window.ThumbPhotoBoard.Width, window.ThumbPhotoBoard.Height);
            updateReferenceSharp();
            imageSizeSet = new ImageSizeSet(this, window, displayLayerRadio);
            imageSizeSet.setRefLinePosition((int)window.ThumbPhotoBoard.Width, (int)window.ThumbPhotoBoard.Height);

            rWidth = window.ThumbPhotoBoard.Width / displayLayerRadio;
            rHeight = window.ThumbPhotoBoard.Height / displayLayerRadio;
            cloneRect = new System.Drawing.Rectangle((int)(thumbX / displayLayerRadio),
                    (int)(thumbY / displayLayerRadio),
                    (int)rWidth,
                     (int)rHeight);
        }

        /// <summary>
        /// 更新参照线
        /// </summary>
        public void updateReferenceSharp()
        {
            // Re-applies the box position from thumbX and thumbY and redraws the guide outline and
            // lines at the box size. A Width of NaN fails the > 0 test, so an auto-sized box falls
            // back to ActualWidth; if both give no size, nothing is done.
            if (window == null || window.ThumbPhotoBoard == null) return;

            double bWidth = window.ThumbPhotoBoard.Width > 0 ? window.ThumbPhotoBoard.Width : window.ThumbPhotoBoard.ActualWidth;
            double bHeight = window.ThumbPhotoBoard.Height > 0 ? window.ThumbPhotoBoard.Height : window.ThumbPhotoBoard.ActualHeight;

            // 防止在尚未初始化尺寸时处理 DragDelta 造成递归调用导致 CPU 占满退出
            if (bWidth <= 0 || bHeight <= 0) return;

            window.ThumbPhotoBoard.Margin = new Thickness(thumbX, thumbY, 0, 0);
            window.ThumbPhotoBoard.Margin = new Thickness(thumbX, thumbY, 0, 0);
            window.RectPhotoBoard.Rect = new Rect((int)thumbX, (int)thumbY, bWidth, bHeight);
            ApplyManSharpReferenceLayout(bWidth, bHeight);
            UpdateRefLinePosition((int)bWidth, (int)bHeight);
        }

        /// <summary>
        /// Stretches the manSharp overlay over the box at the same margin and sets its rect
        /// relative to the overlay itself. Guide mode hides the overlay instead. Nothing happens
        /// when either element is missing or the box has no size.
        /// </summary>
        private void ApplyManSharpReferenceLayout(double boxW, double boxH)
        {
            if (window?.manSharp == null || window.manSharpRectPhotoBoard == null)
            {
                return;
            }

            if (boxW <= 0 || boxH <= 0)
            {
                return;
            }

            if (GuideRuntime.IsGuideMode)
            {
                window.manSharp.Visibility = Visibility.Hidden;
                return;
            }

            window.manSharp.Stretch = Stretch.Fill;
            window.manSharp.Width = boxW;
            window.manSharp.Height = boxH;
            window.manSharp.Margin = new Thickness(thumbX, thumbY, 0, 0);
            window.manSharpRectPhotoBoard.Rect = new Rect(0, 0, boxW, boxH);
        }

        /// <summary>
        /// Finds the template parts by name, so ApplyTemplate and UpdateLayout run first; without
        /// both Tr and RefLineGird nothing changes. The top offset is 10% of the height, or 37.5%
        /// in guide mode, and Mr gets the remaining height. Example: a 320-high box gives an offset
        /// of 32 and an Mr height of 288. Errors are swallowed so a template change cannot break
        /// layout.
        /// </summary>
        private void UpdateRefLinePosition(int width, int height)
        {
            if (window == null || window.ThumbPhotoBoard == null) return;
            try
            {
                window.ThumbPhotoBoard.ApplyTemplate();
                window.ThumbPhotoBoard.UpdateLayout();

                _tr = window.ThumbPhotoBoard.Template.FindName("Tr", window.ThumbPhotoBoard) as System.Windows.Shapes.Rectangle;
                _refLineGrid = window.ThumbPhotoBoard.Template.FindName("RefLineGird", window.ThumbPhotoBoard) as Grid;
                _mr = window.ThumbPhotoBoard.Template.FindName("Mr", window.ThumbPhotoBoard) as System.Windows.Shapes.Rectangle;

                if (_tr == null || _refLineGrid == null) return;

                _refLineGrid.Height = height;
                if (GuideRuntime.IsGuideMode)
                {
                    _refLineGrid.Visibility = Visibility.Visible;
                }

                double TrTopFactor = GuideRuntime.IsGuideMode ? 0.375 : 0.1; // Lower line in Topbar gid to the middle
                int trToPmargin = (int)Math.Round(height * TrTopFactor);

                SetRefLineMargin(0, trToPmargin, 0, 0, _tr);

                _tr.Width = width;
                _refLineGrid.Width = width;

                if (_mr != null)
                {
                    SetRefLineMargin(0, trToPmargin, 0, 0, _mr);
                    _mr.Height = height - trToPmargin;
                }

                _refLineGrid.InvalidateVisual();
                window.ThumbPhotoBoard.InvalidateVisual();
            }
            catch
            {
            }
        }

        private void SetRefLineMargin(int left, int top, int right, int bottom, System.Windows.Shapes.Rectangle? r)
        {
            if (r == null) return;
            r.Margin = new Thickness(left, top, right, bottom);
        }

        /// <summary>
        /// Moves the box when its cursor is SizeAll and resizes it otherwise. A move adds the
        /// change to thumbX and thumbY, then clamps so the box stays inside the canvas. A resize
        /// follows the axis with the larger change and sets the size to thumbWidth or thumbHeight
        /// plus the change, at their ratio. It refuses sizes of 10 or less, then cuts the result
        /// back to the canvas edge at the same ratio.
        /// </summary>
        public void thumbPhotoBoard_DragDelta(object? sender, DragDeltaEventArgs e)
        {
            if (window.ThumbPhotoBoard.Cursor == Cursors.SizeAll)
            {
                thumbX += e.HorizontalChange;
                thumbY += e.VerticalChange;

                if (thumbY < 0d)
                {
                    thumbY = 0.0d;
                }
                if (thumbX < 0d)
                {
                    thumbX = 0.0d;
                }

                if (thumbY > (window.CanvaVideoUserCtrlLayer.Height - window.ThumbPhotoBoard.Height))
                {
                    thumbY = (window.CanvaVideoUserCtrlLayer.Height - window.ThumbPhotoBoard.Height);
                }

                if (thumbX > (window.CanvaVideoUserCtrlLayer.Width - window.ThumbPhotoBoard.Width))
                {
                    thumbX = (window.CanvaVideoUserCtrlLayer.Width - window.ThumbPhotoBoard.Width);
                }

                window.ThumbPhotoBoard.Margin = new Thickness(thumbX, thumbY, 0, 0);
                window.ThumbPhotoBoard.Margin = new Thickness(thumbX, thumbY, 0, 0);
                window.RectPhotoBoard.Rect = new Rect(thumbX, thumbY, window.ThumbPhotoBoard.Width, window.ThumbPhotoBoard.Height);
                ApplyManSharpReferenceLayout(window.ThumbPhotoBoard.Width, window.ThumbPhotoBoard.Height);
            }
            else
            {
                // Example: with thumbWidth 260 and thumbHeight 320 the ratio is 0.8125, so a
                // horizontal change of 20 gives a box 280 wide and about 344.6 high.
                double picRatio = thumbWidth / thumbHeight;
                if (Math.Abs(e.HorizontalChange) > Math.Abs(e.VerticalChange))
                {
                    if (thumbWidth + e.HorizontalChange > 10.0d && window.ThumbPhotoBoard.Width / picRatio > 10.0d)
                    {
                        window.ThumbPhotoBoard.Width = thumbWidth + e.HorizontalChange;
                        window.ThumbPhotoBoard.Height = window.ThumbPhotoBoard.Width / picRatio;
                    }
                }
                else if (thumbHeight + e.VerticalChange > 10.0d && window.ThumbPhotoBoard.Height * picRatio > 10.0d)
                {
                    window.ThumbPhotoBoard.Height = thumbHeight + e.VerticalChange;
                    window.ThumbPhotoBoard.Width = window.ThumbPhotoBoard.Height * picRatio;
                }

                if (window.CanvaVideoUserCtrlLayer.Height - thumbY < window.ThumbPhotoBoard.Height)
                {
                    window.ThumbPhotoBoard.Height = window.CanvaVideoUserCtrlLayer.Height - thumbY;
                    window.ThumbPhotoBoard.Width = window.ThumbPhotoBoard.Height * picRatio;
                }

                if (window.CanvaVideoUserCtrlLayer.Width - thumbX < window.ThumbPhotoBoard.Width)
                {
                    window.ThumbPhotoBoard.Width = window.CanvaVideoUserCtrlLayer.Width - thumbX;
                    window.ThumbPhotoBoard.Height = window.ThumbPhotoBoard.Width / picRatio;
                }
            }

            // Reference lines are redrawn only after a resize; a move updates the outline and
            // overlay directly above.
            if (window.ThumbPhotoBoard.Cursor != Cursors.SizeAll)
            {
                updateReferenceSharp();
            }
        }

        #region 计算合理的选择框宽高

        /// <summary>
        /// 计算图片在视频显示的比例
        /// </summary>
        /// <param name="imageConfigWidth">图片配置宽度</param>
        /// <param name="imageConfigHeight">图片配置高度</param>
        /// <returns></returns>
        private double[] setSuitableSelectBoxWidthHeight(double imageConfigWidth, double imageConfigHeight)
        {
            // Fits the configured photo ratio into 72% of the preview layer along the limiting
            // side. Example: a 607x445 layer (about 1.364) and a 307x378 photo (about 0.812) are
            // limited by height: 445 times 0.72 gives 320.4 high and about 260.2 wide. A photo
            // wider than the layer uses 72% of the width instead.
            double[] picWHRatio = new double[2];
            double width2;
            double height;
            double photoRatio = imageConfigWidth / imageConfigHeight;
            double layerRatio = window.ImageVideoBottomLayer.Width / window.ImageVideoBottomLayer.Height;
            if (photoRatio > layerRatio)
            {
                width2 = window.ImageVideoBottomLayer.Width * 0.72;
                height = width2 / photoRatio;
            }
            else
            {
                height = window.ImageVideoBottomLayer.Height * 0.72;
                width2 = height * photoRatio;
            }

            picWHRatio[0] = width2;
            picWHRatio[1] = height;
            return picWHRatio;
        }

        #endregion

        #region 四个工具方法

        /// <summary>
        /// 转换System.Drawing.Bitmap为System.Windows.Media.Imaging.BitmapImage对象
        /// </summary>
        /// <param name="bitmap">Bitmap对象</param>
        /// <returns>BitmapImage对象</returns>
        public BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            // Encodes the bitmap as BMP into memory and decodes it with OnLoad caching, so the
            // pixels are read before the stream is disposed.
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = ms;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze(); // 确保图像线程安全
                return bmp;
            }
        }

        /// <summary>
        /// 判断相机是否是虚拟相机
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static bool IsVirtualCameraName(string? name)
        {
            // Case-insensitive substring test, so any name containing one of the fragments counts
            // as virtual. A null or blank name does not.
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string lowered = name.ToLowerInvariant();
            return lowered.Contains("virtual") || lowered.Contains("vcam") || lowered.Contains("obs") || lowered.Contains("camin");
        }

        /// <summary>
        /// DShow 预览框操作资源
        /// </summary>
        public enum CaptureBoxDragMode
        {
            Move,
            Top,
            Bottom,
            Left,
            Right,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        public void BeginThumbPhotoBoardDrag(CaptureBoxDragMode dragMode, Rect currentBox)
        {
            // Unused in current architecture
        }

        /// <summary>
        /// Recomputes rWidth, rHeight and cloneRect from the final box, dividing by
        /// displayLayerRadio as initPhotoShow does, and redraws the reference lines. Call it once a
        /// drag ends so the frame-pixel rectangle matches what is on screen.
        /// </summary>
        public void EndThumbPhotoBoardDrag()
        {
            rWidth = window.ThumbPhotoBoard.Width / displayLayerRadio;
            rHeight = window.ThumbPhotoBoard.Height / displayLayerRadio;
            cloneRect = new System.Drawing.Rectangle((int)(thumbX / displayLayerRadio),
                    (int)(thumbY / displayLayerRadio),
                    (int)rWidth,
                    (int)rHeight);
                    
            updateReferenceSharp();
        }

        #endregion

        /// <summary>
        /// 摄像头初始化结果
        /// </summary>
        private struct CameraInitResult
        {
            /// <summary>
            /// Result of one InitUsbCameraCoreAsync call, built off the UI thread and applied on
            /// it. As a struct it is copied on assignment, but its lists and FrameSource are shared
            /// references.
            /// </summary>
            public bool Success;
            public ICameraFrameSource? FrameSource;
            public List<CameraInfo> CameraInfos;
            public List<string> CameraNames;
            public List<int> CameraOpenCvIds;
            /// <summary>
            /// FinalSize is the size the opened source reports; UserSelectedResolution is the size
            /// that was requested or chosen automatically.
            /// </summary>
            public Size? FinalSize;
            public Size? UserSelectedResolution;
            public int CurrentDeviceIndex;
            public string? ErrorMessage;
        }
    }
}
