// Stand-in for AudioImportLib, a mod library that loads sound files into AudioClips. It does the
// real decoding: WAV through NAudio, MP3 through NLayer.
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        // Returns null for a file it cannot decode.
        public static AudioClip LoadAudioClip(string filePath, bool dontDestroyOnLoad = true)
        {
            try
            {
                var buffer = new float[4096];
                long samples = 0;
                int read, channels, rate;
                if (Path.GetExtension(filePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    using var mp3 = new MpegFile(filePath);
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0) samples += read;
                    channels = mp3.Channels;
                    rate = mp3.SampleRate;
                }
                else
                {
                    using var wav = new WaveFileReader(filePath);
                    var provider = wav.ToSampleProvider();
                    while ((read = provider.Read(buffer, 0, buffer.Length)) > 0) samples += read;
                    channels = wav.WaveFormat.Channels;
                    rate = wav.WaveFormat.SampleRate;
                }
                if (samples == 0) return null;

                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), (int)(samples / channels), channels, rate, false);
                if (dontDestroyOnLoad) UnityEngine.Object.DontDestroyOnLoad(clip);
                return clip;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
