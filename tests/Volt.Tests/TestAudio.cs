/*
 * Gives each test a fresh temporary folder, writes synthetic WAV or AIFF files into it from a
 * per-frame function, reads WAV samples back as floats, and repeats the decode-and-measure steps
 * used for loudness. Write fills an interleaved float buffer with the same value in every channel
 * and passes it to the NAudio writer chosen by the file extension; WriteSine and the test classes
 * build on Write. Disposing the object removes the folder and everything written into it.
 */
using System;
using System.IO;
using FrameworkLibrary.Components;
using FrameworkLibrary.Models;
using NAudio.Wave;
using Volt.Components;

namespace Volt.Tests
{
    /// <summary>
    /// Writes the sound files the tests read, in a folder of their own, and measures loudness as
    /// WaveManager.GetLoudness does.
    /// </summary>
    public sealed class TestAudio : IDisposable
    {
        public string Directory { get; private set; }

        public TestAudio()
        {
            // A GUID in the folder name keeps separate instances from sharing files.
            this.Directory = Path.Combine(Path.GetTempPath(), "volt-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(this.Directory);
        }

        public string PathOf(string name)
        {
            return Path.Combine(this.Directory, name);
        }

        /// <summary>
        /// A 1 kHz sine of the given peak, the same in every channel.
        /// </summary>
        public string WriteSine(string name, WaveFormat format, double seconds, float peak)
        {
            // Truncates to whole frames; for example, 0.5 s at 44100 Hz gives 22050.
            int frames = (int)(seconds * format.SampleRate);
            return this.Write(name, format, frames, i => peak * (float)Math.Sin(2 * Math.PI * 1000 * i / format.SampleRate));
        }

        /// <summary>
        /// Frame i holds sample(i) in every channel.
        /// </summary>
        public string Write(string name, WaveFormat format, int frames, Func<int, float> sample)
        {
            string filename = this.PathOf(name);
            // Interleaved layout: frame i, channel c sits at index i × Channels + c, so stereo
            // frame 3 fills indexes 6 and 7.
            float[] buffer = new float[frames * format.Channels];
            for (int i = 0; i < frames; i++)
            {
                for (int c = 0; c < format.Channels; c++)
                    buffer[i * format.Channels + c] = sample(i);
            }

            // The comparison is exact and case-sensitive, so any other extension, including
            // ".WAV", is written as AIFF.
            if (Path.GetExtension(name) == ".wav")
            {
                using (WaveFileWriter writer = new WaveFileWriter(filename, format))
                    writer.WriteSamples(buffer, 0, buffer.Length);
            }
            else
            {
                using (AiffFileWriter writer = new AiffFileWriter(filename, format))
                    writer.WriteSamples(buffer, 0, buffer.Length);
            }

            return filename;
        }

        /// <summary>
        /// All samples of a WAV file as floats.
        /// </summary>
        public static float[] ReadWave(string filename)
        {
            using (WaveFileReader reader = new WaveFileReader(filename))
            {
                ISampleProvider samples = reader.ToSampleProvider();
                // Length is in bytes; dividing by BlockAlign gives frames, and multiplying by
                // Channels gives samples. For example, 88200 bytes of 16-bit stereo is 22050
                // frames, or 44100 samples.
                float[] buffer = new float[reader.Length / reader.WaveFormat.BlockAlign * reader.WaveFormat.Channels];
                int read = samples.Read(buffer, 0, buffer.Length);
                Array.Resize(ref buffer, read);
                return buffer;
            }
        }

        /// <summary>
        /// The steps of WaveManager.GetLoudness, which cannot be loaded here: BassManager decoding
        /// fed into EBUR128Loudness.
        /// </summary>
        public static float MeasureLoudness(string filename)
        {
            SoundModel model = new SoundModel();
            model.Filename = filename;
            SoundFileManager.GetSoundInfo(model);
            // A file that SoundFileManager rejects returns float.MinValue and is not decoded.
            if (!model.IsValid)
                return float.MinValue;

            int handle = BassManager.GetDecodeStreamHandle(filename);
            float[] buffer = new float[4194304 * model.ChannelCount];
            EBUR128Loudness loudness = new EBUR128Loudness();
            loudness.Init(model.ChannelCount, model.SampleRate);

            bool isEOF = false;
            while (!isEOF)
            {
                int readSize = BassManager.Decode(handle, ref buffer);
                // A read smaller than the buffer is taken as the last one, but that final block is
                // still processed before the loop ends.
                if (readSize < buffer.Length)
                    isEOF = true;

                // readSize is divided by ChannelCount × 4, the byte size of one frame of 32-bit
                // floats, which treats it as a byte count and turns it into frames.
                loudness.ProcessSamples(buffer, readSize / (model.ChannelCount * 4));
            }
            BassManager.FreeStreamHandle(handle);

            if (model.Duration <= 400)
                loudness.FlushAudioBuffer();

            return loudness.GetLUFS();
        }

        public void Dispose()
        {
            try
            {
                // The recursive delete removes every written file; an IOException, such as one
                // from a file still open, is swallowed so disposal does not fail the test.
                System.IO.Directory.Delete(this.Directory, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
