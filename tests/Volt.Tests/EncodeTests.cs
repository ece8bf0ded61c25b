/*
 * Checks BassManager's encoding paths end to end against small audio files that TestAudio writes
 * into a scratch folder. The command-line path calls the synchronous Encode through Normalize,
 * which measures loudness before and after. The bounce path calls the background Encode through
 * Bounce, which pumps a QueueContext until DecodeComplete arrives, so every event is seen on the
 * test thread. Further tests cover encoder fallback, refusal to overwrite, undecodable input,
 * cancellation, and how Decode fills its buffer and counts bytes. Subscriptions to BassManager's
 * static events are always removed in finally blocks so they cannot leak into later tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FrameworkLibrary.Components;
using FrameworkLibrary.Models;
using NAudio.Wave;
using Xunit;

namespace Volt.Tests
{
    /// <summary>
    /// Encode runs one file at a time, so these tests do not run in parallel with each other.
    /// </summary>
    [Collection("Encode")]
    public class EncodeTests
    {
        /// <summary>
        /// Runs what is posted to it on the thread that pumps it, as the WPF dispatcher does.
        /// </summary>
        private sealed class QueueContext : SynchronizationContext
        {
            /// <summary>
            /// Unbounded queue of posted work; only the test thread takes from it, so each callback
            /// runs on that thread.
            /// </summary>
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Queues the callback instead of running it, so nothing runs until Bounce pumps
                // the queue.
                this.Queue.Add(() => callback(state));
            }
        }

        /// <summary>
        /// Runs BassManager's background Encode as BounceDialog does and returns its events, which
        /// must come on the calling thread.
        /// </summary>
        private static List<string> Bounce(BassManager.EncodeFormat format, int bitrate, string filename, string directory, float gain, List<BassManager.PlayRangeData> ranges, bool overwrite)
        {
            List<string> events = new List<string>();
            // Handlers compare against this id and record "other thread" instead of their event,
            // which the assertion after the loop rejects.
            int thread = Thread.CurrentThread.ManagedThreadId;
            BassManager.DecodeProgressHandler progress = percent => events.Add(Thread.CurrentThread.ManagedThreadId == thread ? "progress" : "other thread");
            BassManager.DecodeCompleteHandler done = success => events.Add(Thread.CurrentThread.ManagedThreadId == thread ? "complete " + success : "other thread");
            SynchronizationContext previous = SynchronizationContext.Current;
            QueueContext context = new QueueContext();

            // Installed before Encode starts so the encoder can capture it and marshal its events
            // through Post.
            SynchronizationContext.SetSynchronizationContext(context);
            BassManager.DecodeProgress += progress;
            BassManager.DecodeComplete += done;
            try
            {
                BassManager.Encode(format, bitrate, filename, directory, gain, ranges, overwrite);
                // Pumps until a "complete" entry exists; progress entries alone do not end the
                // loop.
                while (!events.Any(x => x.StartsWith("complete")))
                {
                    Action action;
                    // Waits up to 60 seconds for each posted event, so a stalled encode fails the
                    // test instead of hanging it.
                    Assert.True(context.Queue.TryTake(out action, 60000));
                    action();
                }
            }
            finally
            {
                BassManager.DecodeProgress -= progress;
                BassManager.DecodeComplete -= done;
                // The events are static, so handlers left attached would record into this list
                // during later tests.
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.DoesNotContain("other thread", events);
            return events;
        }

        /// <summary>
        /// App.ProcessFile: measure, encode with the gain to the target, measure the result.
        /// </summary>
        private static void Normalize(string source, string destination)
        {
            float before = TestAudio.MeasureLoudness(source);
            // float.MinValue is ruled out as a measurement, so a failed read cannot pass as a
            // loudness.
            Assert.NotEqual(float.MinValue, before);

            // The gain is the distance to -23 from the measured level; a source at -30 gives
            // GetGain(7).
            Assert.True(BassManager.Encode(source, destination, Utility.GetGain(-23.0f - before)));

            string result = Path.Combine(destination, Path.GetFileName(source));
            // The output keeps the source's file name and must land within 0.1 of the -23 target.
            Assert.InRange(TestAudio.MeasureLoudness(result), -23.1f, -22.9f);
        }

        [Fact]
        public void CommandLineNormalizesStereoOverItsSource()
        {
            using (TestAudio audio = new TestAudio())
            {
                string source = audio.WriteSine("stereo.wav", new WaveFormat(44100, 16, 2), 3, 0.5f);

                // Destination is the source's own folder, so the result replaces the source file.
                Normalize(source, audio.Directory);

                using (WaveFileReader reader = new WaveFileReader(source))
                {
                    Assert.Equal(new WaveFormat(44100, 16, 2), reader.WaveFormat);
                    // Three seconds at 44100 Hz is 132300 frames; the format and length must
                    // survive the overwrite.
                    Assert.Equal(3 * 44100, reader.SampleCount);
                }
                // One file means the encode wrote over the source rather than beside it.
                Assert.Single(Directory.GetFiles(audio.Directory));
            }
        }

        [Fact]
        public void CommandLineNormalizesMonoIntoAnotherFolder()
        {
            using (TestAudio audio = new TestAudio())
            {
                // A quiet 0.05 amplitude, so reaching -23 needs a raised gain.
                string source = audio.WriteSine("mono.aiff", new WaveFormat(48000, 24, 1), 3, 0.05f);
                string destination = audio.PathOf("out");
                Directory.CreateDirectory(destination);

                Normalize(source, destination);

                SoundModel result = new SoundModel();
                result.Filename = Path.Combine(destination, "mono.aiff");
                SoundFileManager.GetSoundInfo(result);
                // The AIFF output keeps the source's mono, 24-bit, 48 kHz format.
                Assert.Equal(1, result.ChannelCount);
                Assert.Equal(24, result.Bit);
                Assert.Equal(48000, result.SampleRate);
            }
        }

        [Fact]
        public void BounceWritesEachRangeAtItsGain()
        {
            using (TestAudio audio = new TestAudio())
            {
                // 1000 stereo float frames whose value is the frame index divided by 1000, so each
                // output sample shows which frame and gain produced it.
                string source = audio.Write("ramp.wav", WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 1000, i => i / 1000f);
                string destination = audio.PathOf("out");
                Directory.CreateDirectory(destination);
                List<BassManager.PlayRangeData> ranges = new List<BassManager.PlayRangeData>()
                {
                    new BassManager.PlayRangeData() { RangeStart = 100, RangeEnd = 299, RangeGain = 0.5f },
                    new BassManager.PlayRangeData() { RangeStart = 500, RangeEnd = 699, RangeGain = 2f },
                };

                // The file's gain is already in RangeGain, so 4 must not be applied again.
                List<string> events = Bounce(BassManager.EncodeFormat.WAV, 128, source, destination, 4f, ranges, false);

                Assert.Equal("progress", events.First());
                Assert.Equal("complete True", events.Last());
                // RangeEnd is inclusive: frames 100 to 299 at half gain, then 500 to 699 doubled,
                // each value twice for the two channels; frame 100 becomes 0.05.
                float[] expected = Enumerable.Range(100, 200).Select(i => i / 1000f * 0.5f)
                    .Concat(Enumerable.Range(500, 200).Select(i => i / 1000f * 2f))
                    .SelectMany(x => new float[] { x, x }).ToArray();
                Assert.Equal(expected, TestAudio.ReadWave(Path.Combine(destination, "ramp.wav")));
            }
        }

        [Fact]
        public void Mp3ThroughLameKeepsDurationAndLoudness()
        {
            using (TestAudio audio = new TestAudio())
            {
                string source = audio.WriteSine("tone.wav", new WaveFormat(44100, 16, 2), 3, 0.3f);
                string destination = audio.PathOf("out");
                Directory.CreateDirectory(destination);

                // Gain 1 and no ranges, so the whole file is encoded unchanged in level.
                List<string> events = Bounce(BassManager.EncodeFormat.MP3, 192, source, destination, 1f, null, false);

                Assert.Equal("complete True", events.Last());
                SoundModel mp3 = new SoundModel();
                mp3.Filename = Path.Combine(destination, "tone.mp3");
                SoundFileManager.GetSoundInfo(mp3);
                Assert.True(mp3.IsValid);
                // The range allows for the small length an MP3 encoder adds or trims around a 3
                // second source.
                Assert.InRange(mp3.Duration, 2.95, 3.1);
                Assert.InRange(TestAudio.MeasureLoudness(mp3.Filename), TestAudio.MeasureLoudness(source) - 0.5f, TestAudio.MeasureLoudness(source) + 0.5f);
            }
        }

        [Fact]
        public void MissingEncoderExistingOutputAndUndecodableFile()
        {
            using (TestAudio audio = new TestAudio())
            {
                string source = audio.WriteSine("tone.wav", new WaveFormat(44100, 16, 1), 0.5, 0.3f);
                string destination = audio.PathOf("out");
                Directory.CreateDirectory(destination);

                // neroAacEnc is not installed here, so the file is written as WAV.
                Assert.False(BassManager.EncoderExistsAac);
                // The AAC request still completes successfully.
                Assert.Equal("complete True", Bounce(BassManager.EncodeFormat.neroAAC, 128, source, destination, 1f, null, false).Last());
                // Only a .wav file is present, so no AAC file was produced.
                Assert.Equal(new string[] { Path.Combine(destination, "tone.wav") }, Directory.GetFiles(destination));

                // An existing output is kept without overwrite.
                File.WriteAllText(Path.Combine(destination, "tone.wav"), "kept");
                // Without overwrite, an existing output makes the encode complete with false.
                Assert.Equal("complete False", Bounce(BassManager.EncodeFormat.WAV, 128, source, destination, 1f, null, false).Last());
                Assert.Equal("kept", File.ReadAllText(Path.Combine(destination, "tone.wav")));

                string text = audio.PathOf("text.wav");
                File.WriteAllText(text, "not a sound");
                // A handle of 0 means the text file could not be opened as a stream, so the
                // synchronous Encode below must report false.
                Assert.Equal(0, BassManager.GetDecodeStreamHandle(text));
                Assert.False(BassManager.Encode(text, destination, 1f));
            }
        }

        [Fact]
        public void CancelStopsTheEncoderAndDeletesThePartialFile()
        {
            using (TestAudio audio = new TestAudio())
            {
                // Two minutes of audio, so the MP3 encode is still running when CancelEncode is
                // called.
                string source = audio.WriteSine("long.wav", new WaveFormat(44100, 16, 2), 120, 0.3f);
                string destination = audio.PathOf("out");
                Directory.CreateDirectory(destination);
                bool completed = false;
                BassManager.DecodeCompleteHandler done = success => completed = true;
                BassManager.DecodeComplete += done;
                try
                {
                    BassManager.Encode(BassManager.EncodeFormat.MP3, 128, source, destination, 1f, null, false);
                    Assert.True(BassManager.IsEncodeing);

                    BassManager.CancelEncode();

                    // Checked right after CancelEncode returns, so the partial file is already
                    // gone by then.
                    Assert.Empty(Directory.GetFiles(destination));
                    // Gives any late completion event half a second to arrive before checking that
                    // none did.
                    Thread.Sleep(500);
                    Assert.False(completed);
                }
                finally
                {
                    BassManager.DecodeComplete -= done;
                }
            }
        }

        [Fact]
        public void DecodeFillsAQuarterOfTheBufferAndCountsBytes()
        {
            using (TestAudio audio = new TestAudio())
            {
                string source = audio.Write("ramp.wav", WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 250, i => i / 1000f);
                int handle = BassManager.GetDecodeStreamHandle(source);
                Assert.True(handle > 0);

                // As WaveManager sizes it: 100 frames x 4 x channels.
                float[] buffer = new float[100 * 4 * 2];
                // Decode returns bytes: it fills 200 floats, a quarter of the 800, which at 4
                // bytes each equals the buffer's length.
                Assert.Equal(buffer.Length, BassManager.Decode(handle, ref buffer));
                // Index 198 is the left sample of frame 99, so 0.099; index 200 onward is left
                // untouched.
                Assert.Equal(0.099f, buffer[198]);
                Assert.Equal(0f, buffer[200]);

                Assert.Equal(buffer.Length, BassManager.Decode(handle, ref buffer));
                // Only 50 of the 250 frames remain: 50 frames x 2 channels x 4 bytes is 400 bytes.
                Assert.Equal(50 * 2 * 4, BassManager.Decode(handle, ref buffer));
                // Index 99 is frame 49 of this block, which is frame 249 of the file, so 0.249.
                Assert.Equal(0.249f, buffer[99]);
                // At the end of the stream Decode returns 0.
                Assert.Equal(0, BassManager.Decode(handle, ref buffer));

                BassManager.FreeStreamHandle(handle);
                // A freed handle also decodes to 0 bytes.
                Assert.Equal(0, BassManager.Decode(handle, ref buffer));
            }
        }
    }
}
