// Stand-in for the CSCore audio library (codec lookup). This is not CSCore: it opens WAV files
// only and does not decode them; the source it returns gives the file's bytes as they are.
using System;
using System.IO;

namespace CSCore.Codecs
{
    public sealed class CodecFactory
    {
        private CodecFactory()
        {
        }

        public static CodecFactory Instance { get; } = new CodecFactory();

        /// <summary>Opens a WAV file. Other formats throw NotSupportedException.</summary>
        public IWaveSource GetCodec(string filename)
        {
            if (filename == null) throw new ArgumentNullException(nameof(filename));

            byte[] bytes = File.ReadAllBytes(filename);
            bool isWave = bytes.Length >= 12
                && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F'
                && bytes[8] == 'W' && bytes[9] == 'A' && bytes[10] == 'V' && bytes[11] == 'E';
            if (!isWave)
                throw new NotSupportedException($"The stand-in plays WAV files only: '{filename}'.");

            return new WaveFileSource(bytes);
        }

        private sealed class WaveFileSource : IWaveSource
        {
            private readonly MemoryStream _stream;

            public WaveFileSource(byte[] bytes)
            {
                _stream = new MemoryStream(bytes, false);
            }

            public long Position
            {
                get => _stream.Position;
                set => _stream.Position = value;
            }

            public long Length => _stream.Length;

            public int Read(byte[] buffer, int offset, int count)
            {
                return _stream.Read(buffer, offset, count);
            }

            public void Dispose()
            {
                _stream.Dispose();
            }
        }
    }
}
