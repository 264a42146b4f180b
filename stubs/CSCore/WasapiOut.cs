// Stand-in for the CSCore audio library (sound output). This is not CSCore: WasapiOut does not
// talk to an audio device itself, it hands the WAV bytes on to System.Media.SoundPlayer.
using System;
using System.IO;
using System.Media;

namespace CSCore.SoundOut
{
    public interface ISoundOut : IDisposable
    {
        void Initialize(IWaveSource source);

        void Play();

        void Stop();
    }

    public sealed class WasapiOut : ISoundOut
    {
        private SoundPlayer _player;
        private bool _disposed;

        /// <summary>
        /// Reads the whole source, from its start, and prepares it for playing. The source is
        /// left at its end and may be disposed afterwards.
        /// </summary>
        public void Initialize(IWaveSource source)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WasapiOut));
            if (source == null) throw new ArgumentNullException(nameof(source));

            source.Position = 0;
            var bytes = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
            {
                bytes.Write(chunk, 0, read);
            }
            bytes.Position = 0;

            var player = new SoundPlayer(bytes);
            player.Load();
            ReleasePlayer();
            _player = player;
        }

        /// <summary>Plays the whole sound from its start, without waiting for it to end.</summary>
        public void Play()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WasapiOut));
            if (_player == null) throw new InvalidOperationException("Initialize must be called before Play.");
            _player.Play();
        }

        public void Stop()
        {
            _player?.Stop();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ReleasePlayer();
        }

        private void ReleasePlayer()
        {
            if (_player == null) return;
            _player.Stop();
            _player.Stream?.Dispose();
            _player.Dispose();
            _player = null;
        }
    }
}
