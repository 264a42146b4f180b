using System;
using System.Threading.Tasks;

namespace RALNERA
{
    /// <summary>
    /// A camera that VideoShow reads frames from; FlashCapCameraSource is the one implementation.
    /// </summary>
    internal interface ICameraFrameSource : IDisposable
    {
        bool IsOpened { get; }
        System.Drawing.Size? CurrentFrameSize { get; }
        bool TryReadFrame(byte[] dstBuffer, int timeoutMs, out int width, out int height);
        Task DisposeSafelyAsync();
    }
}
