// Stand-in for the CSCore audio library (sound source interface). This is not CSCore: it offers
// only what RALNERA's shutter sound needs, a readable sound source.
using System;

namespace CSCore
{
    /// <summary>
    /// A sound source read as bytes. In the stand-in the bytes are the whole WAV file, header
    /// included, and Position and Length count those bytes.
    /// </summary>
    public interface IWaveSource : IDisposable
    {
        long Position { get; set; }

        long Length { get; }

        int Read(byte[] buffer, int offset, int count);
    }
}
