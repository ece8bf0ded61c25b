/*
 * Drives RangeSampleProvider over a 100-frame mono ramp whose frame i holds i / 1000, so each
 * output value shows which frame was played and at what gain. The two ranges, frames 10 to 19 at
 * gain 2 and 50 to 54 at gain 0.5, are both inclusive, which gives 15 frames per pass. The tests
 * cover a single pass, looping, seeking, live edits to ranges and gains, and BassManager.Play on a
 * file that is not audio.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkLibrary.Components;
using NAudio.Wave;
using Xunit;

namespace Volt.Tests
{
    public class PlaybackTests
    {
        private static List<BassManager.PlayRangeData> Ranges()
        {
            return new List<BassManager.PlayRangeData>()
            {
                new BassManager.PlayRangeData() { RangeStart = 10, RangeEnd = 19, RangeGain = 2f },
                new BassManager.PlayRangeData() { RangeStart = 50, RangeEnd = 54, RangeGain = 0.5f },
            };
        }

        /// <summary>
        /// Shrinks the buffer to the count Read returned, so the array length is the number of
        /// samples produced; an exhausted provider yields an empty array.
        /// </summary>
        private static float[] Read(RangeSampleProvider provider, int count)
        {
            float[] buffer = new float[count];
            int read = provider.Read(buffer, 0, count);
            System.Array.Resize(ref buffer, read);
            return buffer;
        }

        /// <summary>
        /// Mono, frame i holds i / 1000.
        /// </summary>
        private static string WriteRamp(TestAudio audio)
        {
            return audio.Write("ramp.wav", WaveFormat.CreateIeeeFloatWaveFormat(44100, 1), 100, i => i / 1000f);
        }

        [Fact]
        public void RangesPlayInOrderAtGainTimesVolume()
        {
            using (TestAudio audio = new TestAudio())
            using (RangeSampleProvider provider = new RangeSampleProvider(WriteRamp(audio), 0.5f, false, Ranges()))
            {
                float[] samples = Read(provider, 100);

                // With volume 0.5, frame 10 gives 0.010 × 2 × 0.5 = 0.010 and frame 54 gives 0.054
                // × 0.5 × 0.5 = 0.0135; after the last range the position is -1 and further reads
                // are empty.
                Assert.Equal(15, samples.Length);
                Assert.Equal(0.010f, samples[0], 6);
                Assert.Equal(0.019f, samples[9], 6);
                Assert.Equal(0.0125f, samples[10], 6);
                Assert.Equal(0.0135f, samples[14], 6);
                Assert.Equal(-1, provider.CurrentSample);
                Assert.Empty(Read(provider, 100));
            }
        }

        [Fact]
        public void LoopStartsOverAtTheFirstRange()
        {
            using (TestAudio audio = new TestAudio())
            using (RangeSampleProvider provider = new RangeSampleProvider(WriteRamp(audio), 1f, true, Ranges()))
            {
                float[] samples = Read(provider, 32);

                // Index 14 is frame 54 at gain 0.5 (0.027), index 15 wraps to frame 10 at gain 2
                // (0.020), and index 31 is frame 11 on the third pass (0.022), which leaves the
                // position at 12.
                Assert.Equal(32, samples.Length);
                Assert.Equal(0.027f, samples[14], 6);
                Assert.Equal(0.020f, samples[15], 6);
                Assert.Equal(0.022f, samples[31], 6);
                Assert.Equal(12, provider.CurrentSample);
            }
        }

        [Fact]
        public void PositionIsReportedAndMovedWhileRangesChange()
        {
            using (TestAudio audio = new TestAudio())
            using (RangeSampleProvider provider = new RangeSampleProvider(WriteRamp(audio), 1f, false, Ranges()))
            {
                // Before any read, the position is the first range's start.
                Assert.Equal(10, provider.CurrentSample);
                Read(provider, 5);
                Assert.Equal(15, provider.CurrentSample);

                // A click between ranges goes on at the next one.
                provider.SetCurrentSample(30);
                Assert.Equal(50, provider.CurrentSample);
                provider.SetCurrentSample(52);
                // Frame 52 at gain 0.5 and volume 1 gives 0.026.
                Assert.Equal(0.026f, Read(provider, 1)[0], 6);

                // Gains and ranges follow at once; the position stays where it is.
                provider.SetRangeGain(1, 3f);
                // The new gain applies to the very next frame: 0.053 × 3 = 0.159.
                Assert.Equal(0.159f, Read(provider, 1)[0], 6);
                List<BassManager.PlayRangeData> ranges = Ranges();
                ranges[1].RangeEnd = 60;
                provider.SetRanges(ranges);
                Assert.Equal(54, provider.CurrentSample);
                // Extending range 1 to frame 60 keeps the position at 54, so frames 54 to 60
                // remain, which is 7 samples.
                Assert.Equal(7, Read(provider, 100).Length);

                // The last region reaches SampleCount, one past the last frame.
                ranges[1].RangeEnd = 100;
                provider.SetRanges(ranges);
                provider.SetCurrentSample(95);
                // Only frames 95 to 99 exist, so 5 samples come back.
                Assert.Equal(5, Read(provider, 100).Length);
            }
        }

        [Fact]
        public void PlayOfATextFileReturnsNoHandle()
        {
            using (TestAudio audio = new TestAudio())
            {
                string text = audio.PathOf("text.wav");
                File.WriteAllText(text, "not a sound");

                // A handle of 0 marks a failed play, and asking for the position on that handle
                // gives -1.
                Assert.Equal(0, BassManager.Play(text, 1f, false, Ranges()));
                Assert.Equal(-1, BassManager.GetCurrentSample(0));
            }
        }
    }
}
