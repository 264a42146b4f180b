/*
 * Plays the shutter sound (Sound/camera.wav beside the program) when a photo is taken. soundOut
 * stays null when the sound or the audio device cannot be opened, and the capture goes on silently.
 */
using System;
using System.IO;
using CSCore;
using CSCore.Codecs;
using CSCore.SoundOut;

namespace RALNERA
{
    public class SoundShow
    {
        public ISoundOut soundOut;
        private IWaveSource soundSource;

        public SoundShow()
        {
            try
            {
                string soundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sound", "camera.wav");
                soundSource = CodecFactory.Instance.GetCodec(soundPath);
                soundOut = new WasapiOut();
                soundOut.Initialize(soundSource);
            }
            catch (Exception ex)
            {
                soundOut = null;
                LogReporter.ReportHandled("SoundShow", "快门声音无法打开", ex);
            }
        }

        public void playButtonClickCameraSound()
        {
            // Rewinds so that every capture plays the whole sound from its start.
            soundOut.Stop();
            soundSource.Position = 0;
            soundOut.Play();
        }
    }
}
