// Stand-in for the FlashCap camera capture library (opened device and frame delivery). This is
// not FlashCap: instead of reading a camera it draws a moving gradient about 15 times a second
// on a background thread and hands each frame to the callback as a 24-bit BMP file image.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap
{
    /// <summary>Called on the capture thread for every frame.</summary>
    public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

    /// <summary>One frame's image bytes, valid only during the callback.</summary>
    public sealed class PixelBuffer
    {
        internal PixelBuffer(byte[] image)
        {
            Image = image;
        }

        internal byte[] Image { get; }
    }

    /// <summary>What the callback receives: the buffer of the frame that arrived.</summary>
    public sealed class PixelBufferScope
    {
        internal PixelBufferScope(PixelBuffer buffer)
        {
            Buffer = buffer;
        }

        public PixelBuffer Buffer { get; }
    }

    public static class PixelBufferExtension
    {
        /// <summary>
        /// Gives the frame's image without copying it: a complete BMP file image. The bytes are
        /// reused for the next frame, so they are valid only until the callback returns.
        /// </summary>
        public static ArraySegment<byte> ReferImage(this PixelBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            return new ArraySegment<byte>(buffer.Image);
        }
    }

    /// <summary>An opened device. Frames flow between StartAsync and StopAsync.</summary>
    public sealed class CaptureDevice
    {
        private readonly VideoCharacteristics _characteristics;
        private readonly PixelBufferArrivedDelegate _pixelBufferArrived;
        private readonly object _syncRoot = new object();
        private Thread _thread;
        private CancellationTokenSource _stop;
        private bool _disposed;

        internal CaptureDevice(VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived)
        {
            _characteristics = characteristics ?? throw new ArgumentNullException(nameof(characteristics));
            _pixelBufferArrived = pixelBufferArrived ?? throw new ArgumentNullException(nameof(pixelBufferArrived));
        }

        public Task StartAsync()
        {
            lock (_syncRoot)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(CaptureDevice));
                if (_thread != null) return Task.CompletedTask;

                _stop = new CancellationTokenSource();
                _thread = new Thread(Run) { IsBackground = true, Name = "Stand-in camera" };
                _thread.Start(_stop.Token);
            }
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Thread thread;
            CancellationTokenSource stop;
            lock (_syncRoot)
            {
                thread = _thread;
                stop = _stop;
                _thread = null;
                _stop = null;
            }
            if (thread == null) return Task.CompletedTask;

            stop.Cancel();
            // A stop requested from inside the callback cannot wait for its own thread.
            if (thread == Thread.CurrentThread) return Task.CompletedTask;
            return Task.Run(() =>
            {
                thread.Join();
                stop.Dispose();
            });
        }

        public async Task DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            lock (_syncRoot)
            {
                _disposed = true;
            }
        }

        private void Run(object state)
        {
            var token = (CancellationToken)state;
            var image = new GradientImage(_characteristics.Width, _characteristics.Height);
            var scope = new PixelBufferScope(new PixelBuffer(image.Bytes));
            double fps = _characteristics.FramesPerSecond > 0 ? _characteristics.FramesPerSecond : 15;
            var clock = Stopwatch.StartNew();
            long frameIndex = 0;

            while (!token.IsCancellationRequested)
            {
                image.Draw(frameIndex);
                try
                {
                    _pixelBufferArrived(scope);
                }
                catch (Exception)
                {
                    // A failing callback must not end the capture thread.
                }

                frameIndex++;
                long dueMs = (long)(frameIndex * 1000 / fps);
                long waitMs = dueMs - clock.ElapsedMilliseconds;
                if (waitMs > 0) token.WaitHandle.WaitOne((int)waitMs);
            }
        }

        /// <summary>A bottom-up 24-bit BMP file image whose pixels are redrawn per frame.</summary>
        private sealed class GradientImage
        {
            private const int FileHeaderSize = 14;
            private const int InfoHeaderSize = 40;
            private const int PixelOffset = FileHeaderSize + InfoHeaderSize;

            private readonly int _width;
            private readonly int _height;
            private readonly int _stride;

            public GradientImage(int width, int height)
            {
                if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
                _width = width;
                _height = height;
                _stride = (width * 3 + 3) & ~3;
                int imageSize = _stride * height;
                Bytes = new byte[PixelOffset + imageSize];

                // BITMAPFILEHEADER
                Bytes[0] = (byte)'B';
                Bytes[1] = (byte)'M';
                WriteInt32(2, Bytes.Length);
                WriteInt32(10, PixelOffset);
                // BITMAPINFOHEADER: positive height means rows are stored bottom-up.
                WriteInt32(14, InfoHeaderSize);
                WriteInt32(18, width);
                WriteInt32(22, height);
                WriteInt16(26, 1);   // planes
                WriteInt16(28, 24);  // bits per pixel
                WriteInt32(30, 0);   // no compression
                WriteInt32(34, imageSize);
                WriteInt32(38, 2835); // 72 dpi
                WriteInt32(42, 2835);
            }

            public byte[] Bytes { get; }

            /// <summary>Draws a diagonal gradient that slides a few pixels per frame.</summary>
            public void Draw(long frameIndex)
            {
                int shift = (int)(frameIndex * 8 % 512);
                for (int y = 0; y < _height; y++)
                {
                    int row = PixelOffset + (_height - 1 - y) * _stride;
                    byte green = (byte)(y * 255 / Math.Max(1, _height - 1));
                    for (int x = 0; x < _width; x++)
                    {
                        int v = (x + y + shift) & 511;
                        byte wave = (byte)(v < 256 ? v : 511 - v);
                        int i = row + x * 3;
                        Bytes[i] = wave;                     // blue
                        Bytes[i + 1] = green;                // green
                        Bytes[i + 2] = (byte)(255 - wave);   // red
                    }
                }
            }

            private void WriteInt32(int offset, int value)
            {
                Bytes[offset] = (byte)value;
                Bytes[offset + 1] = (byte)(value >> 8);
                Bytes[offset + 2] = (byte)(value >> 16);
                Bytes[offset + 3] = (byte)(value >> 24);
            }

            private void WriteInt16(int offset, int value)
            {
                Bytes[offset] = (byte)value;
                Bytes[offset + 1] = (byte)(value >> 8);
            }
        }
    }
}
