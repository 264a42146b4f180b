// Stand-in for the FlashCap camera capture library (device list, descriptors and video
// characteristics). This is not FlashCap: it offers only what RALNERA calls, and it lists a
// single generated camera instead of the machine's real capture devices.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FlashCap
{
    /// <summary>Pixel format a device reports for one of its video modes.</summary>
    public enum PixelFormats
    {
        Unknown,
        RGB24,
        UYVY,
    }

    /// <summary>How frames are converted before they reach the callback.</summary>
    public enum TranscodeFormats
    {
        Auto,
    }

    /// <summary>One video mode of a device: frame size, pixel format and frame rate.</summary>
    public sealed class VideoCharacteristics
    {
        internal VideoCharacteristics(PixelFormats pixelFormat, int width, int height, double framesPerSecond)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
        }

        public PixelFormats PixelFormat { get; }

        public int Width { get; }

        public int Height { get; }

        public double FramesPerSecond { get; }

        public override string ToString()
        {
            return $"{Width}x{Height} [{PixelFormat}, {FramesPerSecond}fps]";
        }
    }

    /// <summary>Lists the capture devices. The stand-in always lists one generated camera.</summary>
    public sealed class CaptureDevices
    {
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors()
        {
            yield return new CaptureDeviceDescriptor(
                "Stand-in Camera",
                "Stand-in capture device (generated frames)",
                new[]
                {
                    new VideoCharacteristics(PixelFormats.RGB24, 640, 480, 15),
                    new VideoCharacteristics(PixelFormats.RGB24, 1280, 720, 15),
                });
        }
    }

    /// <summary>Describes one capture device and opens it.</summary>
    public sealed class CaptureDeviceDescriptor
    {
        internal CaptureDeviceDescriptor(string name, string description, VideoCharacteristics[] characteristics)
        {
            Name = name;
            Description = description;
            Characteristics = characteristics;
        }

        public string Name { get; }

        public string Description { get; }

        public VideoCharacteristics[] Characteristics { get; }

        /// <summary>
        /// Opens the device in the given mode. Frames start arriving at the callback after
        /// <see cref="CaptureDevice.StartAsync"/>. The stand-in ignores the transcode format,
        /// the scattering flag and the queue length: every frame is a 24-bit BMP image.
        /// </summary>
        public Task<CaptureDevice> OpenAsync(
            VideoCharacteristics characteristics,
            TranscodeFormats transcodeFormat,
            bool isScattering,
            int maxQueuingFrames,
            PixelBufferArrivedDelegate pixelBufferArrived)
        {
            return Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
