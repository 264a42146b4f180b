/*
 * Supplies camera frames as packed 24-bit BGR byte arrays from a FlashCap capture device.
 * OpenAsync finds the device by name, picks a resolution and pixel format, opens it with
 * OnPixelBufferArrived as the callback and starts capture. Each callback decodes the frame through
 * a GDI+ Bitmap, copies it into a new array, publishes it under _syncRoot and signals _frameEvent.
 * TryReadFrame waits on that event and copies out the newest frame, so frames arriving between
 * reads are overwritten, not queued. Disposal raises _disposed first, which each path checks, then
 * stops and disposes the device and finally the event.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FlashCap;

namespace RALNERA
{
    /// <summary>
    /// FlashCap.Source：基于 FlashCap 的摄像头帧源。
    /// 使用事件驱动模型：FlashCap 在自己的采集线程上推送帧数据，
    /// TryReadFrame 通过 AutoResetEvent 阻塞等待新帧到达。
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item>帧来自 FlashCap 自己的采集线程，通过事件通知消费者。</item>
    ///   <item>纯异步 DisposeSafelyAsync 避免 STA 线程上的死锁和 COM 清理问题。</item>
    /// </list>
    /// </remarks>
    internal sealed class FlashCapCameraSource : ICameraFrameSource, IDisposable
    {
        /// <summary>
        /// Null until OpenAsync assigns it and again after disposal begins; IsOpened and
        /// TryReadFrame rely on that.
        /// </summary>
        private FlashCap.CaptureDevice _device;
        /// <summary>
        /// Taken from the chosen characteristics, not from decoded frames; TryReadFrame instead
        /// reports each decoded bitmap's own size.
        /// </summary>
        private Size? _currentFrameSize;
        /// <summary>
        /// Replaced with a fresh array per frame and never written in place, so a reader holding
        /// the lock sees one complete frame with its matching width and height.
        /// </summary>
        private byte[] _latestBgrData;
        private int _latestWidth;
        private int _latestHeight;
        /// <summary>
        /// Guards the three _latest fields as a unit.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Auto-reset: each signal wakes one wait, and several frames arriving before a wait
        /// collapse into a single signal.
        /// </summary>
        private readonly AutoResetEvent _frameEvent = new AutoResetEvent(false);
        /// <summary>
        /// Volatile because the capture thread reads it while another thread disposes.
        /// </summary>
        private volatile bool _disposed;

        public bool IsOpened => !_disposed && _device != null;

        public Size? CurrentFrameSize => _currentFrameSize;

        // ── Factory ───────────────────────────────────────────────────────────

        /// <summary>
        /// 异步打开摄像头并开始采集。
        /// OpenAsync 内部立即启动采集，帧通过 OnPixelBufferArrived 推送，
        /// 无需等待视频流稳定。
        /// </summary>
        /// <param name="baseDeviceName">设备名称（子字符串匹配）。</param>
        /// <param name="targetSize">目标分辨率，未指定或无匹配时自动选择最大分辨率。</param>
        /// <exception cref="InvalidOperationException">未找到匹配设备。</exception>
        /// <exception cref="InvalidOperationException">设备无可用分辨率。</exception>
        public static async Task<FlashCapCameraSource> OpenAsync(
            string baseDeviceName,
            Size? targetSize)
        {
            var allDevices = new FlashCap.CaptureDevices();
            var descriptors = allDevices.EnumerateDescriptors().ToList();

            // A case-sensitive substring match; when several names contain the text, the first
            // descriptor listed wins.
            var descriptor = descriptors.FirstOrDefault(d =>
                d.Name != null && d.Name.Contains(baseDeviceName));

            if (descriptor == null)
                throw new InvalidOperationException(
                    $"FlashCap 未找到设备: '{baseDeviceName}'");

            // ── 选择 VideoCharacteristics ──────────────────────────────────

            FlashCap.VideoCharacteristics chosen = null;

            if (targetSize.HasValue)
            {
                var matching = descriptor.Characteristics
                    .Where(c =>
                        c.Width == targetSize.Value.Width &&
                        c.Height == targetSize.Value.Height)
                    .ToList();

                // Example for 1280x720 offered as MJPG at 30 fps and UYVY at 15 fps: both score 2
                // as known formats, UYVY adds 1, so UYVY at 15 fps is chosen over the faster MJPG.
                if (matching.Count > 0)
                {
                    // 优先级：PixelFormat 非 Unknown > UYVY > 最高帧率
                    chosen = matching
                        .OrderByDescending(c =>
                            c.PixelFormat != FlashCap.PixelFormats.Unknown ? 2 : 0)
                        .ThenByDescending(c =>
                            c.PixelFormat == FlashCap.PixelFormats.UYVY ? 1 : 0)
                        .ThenByDescending(c => c.FramesPerSecond)
                        .First();
                }
            }

            if (chosen == null)
            {
                // 未指定或找不到匹配尺寸 → 选最大可用分辨率
                chosen = descriptor.Characteristics
                    .Where(c => c.Width > 0 && c.Height > 0)
                    .OrderByDescending(c =>
                        c.PixelFormat != FlashCap.PixelFormats.Unknown ? 1 : 0)
                    .ThenByDescending(c => c.Width * c.Height)
                    .ThenByDescending(c => c.FramesPerSecond)
                    .FirstOrDefault();

                // Reached only when every characteristic reports a zero or negative size; the
                // first entry is then taken as it is.
                if (chosen == null)
                    chosen = descriptor.Characteristics.FirstOrDefault();
            }

            // Reached only when the device lists no characteristics at all.
            if (chosen == null)
                throw new InvalidOperationException(
                    "No suitable video characteristics found on device.");

            // ── 构建 source 对象 ──────────────────────────────────────────

            var source = new FlashCapCameraSource();
            // Recorded before opening, so CurrentFrameSize is already set when OpenAsync returns.
            source._currentFrameSize = new Size(chosen.Width, chosen.Height);

            // 打开 CaptureDevice — PixelBufferArrivedDelegate 在 FlashCap 内部线程运行，
            // 不阻塞调用方。
            var device = await descriptor.OpenAsync(
                chosen,
                TranscodeFormats.Auto,
                false,
                1,
                source.OnPixelBufferArrived);

            // Assigned before StartAsync so that DisposeSafelyAsync can stop and release the
            // device if starting fails.
            source._device = device;

            // 立即启动采集 — 不要等待视频稳定，
            // FlashCap 的第一帧回调可能在很短时间内就到达，
            // 若此时未启动则 OnPixelBufferArrived 不会被调用。
            try
            {
                await device.StartAsync();
            }
            catch
            {
                await source.DisposeSafelyAsync();
                // The start exception is rethrown after cleanup, so callers never receive a source
                // whose start failed.
                throw;
            }

            return source;
        }

        // ── ICameraFrameSource 接口实现 ───────────────────────────────────

        /// <summary>帧到达回调（由 FlashCap 的内部采集线程调用）。</summary>
        private void OnPixelBufferArrived(FlashCap.PixelBufferScope bufferScope)
        {
            // Frames that arrive after disposal begins are dropped before any decoding work.
            if (_disposed) return;

            try
            {
                // ReferImage exposes the frame as image bytes that GDI+ can decode; the stream and
                // bitmap are disposed when this callback ends.
                var segment = FlashCap.PixelBufferExtension.ReferImage(
                    bufferScope.Buffer);

                using (var ms = new MemoryStream(
                    segment.Array, segment.Offset, segment.Count))
                using (var bmp = new Bitmap(ms))
                {
                    if (_disposed) return;

                    // ── 解码为 BGR 并复制到连续内存 ───────────────────
                    int width = bmp.Width;
                    int height = bmp.Height;
                    // Destination rows are packed with no padding, width x 3 bytes each. Example:
                    // 640x480 gives 1920 bytes per row and 921600 in total.
                    int rowBytes = width * 3;
                    int totalBytes = rowBytes * height;
                    byte[] bgr = new byte[totalBytes];

                    var rect = new Rectangle(0, 0, width, height);
                    // Format24bppRgb has GDI+ convert whatever format was decoded; in memory its
                    // bytes run blue, green, red.
                    var bmpData = bmp.LockBits(
                        rect,
                        ImageLockMode.ReadOnly,
                        PixelFormat.Format24bppRgb);
                    try
                    {
                        int stride = bmpData.Stride;       // stride >= rowBytes
                        IntPtr scan0 = bmpData.Scan0;

                        // GDI+ pads each row to a multiple of 4 bytes: for width 641, rowBytes is
                        // 1923 but stride is 1924, so the row-by-row path is taken.
                        if (stride == rowBytes)
                        {
                            // 无 padding，直接整段拷贝
                            Marshal.Copy(scan0, bgr, 0, totalBytes);
                        }
                        else
                        {
                            // 逐行拷贝（跳过行尾 padding）
                            for (int y = 0; y < height; y++)
                            {
                                Marshal.Copy(
                                    scan0 + y * stride,
                                    bgr,
                                    y * rowBytes,
                                    rowBytes);
                            }
                        }
                    }
                    finally
                    {
                        // Unlocking in finally leaves the bitmap in a state it can be disposed
                        // from, even if a copy throws.
                        bmp.UnlockBits(bmpData);
                    }

                    // Checked again so that a frame decoded while disposal started is not
                    // published.
                    if (_disposed) return;

                    // ── 更新共享缓冲区 ──────────────────────────────
                    lock (_syncRoot)
                    {
                        _latestBgrData = bgr;
                        _latestWidth  = width;
                        _latestHeight = height;
                    }

                    // 唤醒阻塞在 TryReadFrame 上的消费者线程
                    try { _frameEvent.Set(); } catch { }
                }
            }
            catch (System.ObjectDisposedException)
            {
                // 取景器关闭时 bitmap 可能已被 Dispose，安全忽略
            }
            catch (Exception)
            {
                // 解码失败（静默忽略）
            }
        }

        /// <summary>
        /// 等待新帧，成功返回 true。
        /// 事件驱动：直接 WaitOne，无需轮询 HasData。
        /// </summary>
        public bool TryReadFrame(byte[] dstBuffer, int timeoutMs,
                                 out int width, out int height)
        {
            // Width and height stay 0 on every false return.
            width  = 0;
            height = 0;

            if (_disposed || _device == null) return false;

            try
            {
                // Consumes the signal: if a frame was published since the last read this returns
                // at once, otherwise it waits up to timeoutMs, and Timeout.Infinite waits with no
                // limit.
                if (!_frameEvent.WaitOne(timeoutMs))
                    return false;   // 超时，调用者可自定义处理
            }
            catch (ObjectDisposedException)
            {
                // DisposeSafelyAsync can dispose the event while a caller is waiting on it.
                return false;
            }

            if (_disposed) return false;

            // ── 从缓冲区复制数据 ──────────────────────────────────────
            lock (_syncRoot)
            {
                if (_latestBgrData == null) return false;

                width  = _latestWidth;
                height = _latestHeight;

                // dstBuffer should hold width x height x 3 bytes; a smaller buffer gets a
                // truncated frame and a larger one keeps its old tail, while width and height
                // still describe the full frame.
                int copyLen = Math.Min(dstBuffer.Length, _latestBgrData.Length);
                Buffer.BlockCopy(
                    _latestBgrData, 0,
                    dstBuffer,      0,
                    copyLen);

                return true;
            }
        }

        public void Dispose()
        {
            // Not awaited: _disposed and _device change synchronously before the first await, but
            // stopping the device and disposing the event finish later on the thread pool.
            DisposeSafelyAsync();  // fire-and-forget
        }

        public async Task DisposeSafelyAsync()
        {
            if (_disposed) return;

            // Set before any teardown, so the capture callback and TryReadFrame stop touching
            // shared state.
            _disposed = true;

            var dev = _device;
            // Cleared before stopping, so IsOpened reports false at once.
            _device = null;

            if (dev != null)
            {
                // Stop and dispose run on the thread pool and each ignores its own failure, so a
                // failing stop still lets disposal go on.
                await Task.Run(async () =>
                {
                    try { await dev.StopAsync().ConfigureAwait(false); } catch { }
                    try { await dev.DisposeAsync().ConfigureAwait(false); } catch { }
                }).ConfigureAwait(false);
            }

            // Disposed last, after the device has stopped; a caller still waiting in TryReadFrame
            // gets ObjectDisposedException and returns false.
            try { _frameEvent.Dispose(); } catch { }
        }
    }
}
