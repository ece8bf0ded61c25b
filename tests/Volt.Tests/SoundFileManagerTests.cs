/*
 * Writes a stereo 16-bit WAV and a mono 24-bit AIFF, then checks that SoundFileManager fills each
 * SoundModel's format fields, frame count and duration from the file. It also checks that a text
 * file with a .wav name is marked invalid.
 */
using System.IO;
using FrameworkLibrary.Components;
using FrameworkLibrary.Models;
using NAudio.Wave;
using Xunit;

namespace Volt.Tests
{
    public class SoundFileManagerTests
    {
        [Fact]
        public void WaveAndAiffFormatsAreRead()
        {
            using (TestAudio audio = new TestAudio())
            {
                SoundModel wave = new SoundModel();
                wave.Filename = audio.Write("a.wav", new WaveFormat(44100, 16, 2), 22050, i => 0.1f);
                SoundFileManager.GetSoundInfo(wave);

                Assert.True(wave.IsValid);
                Assert.Equal(2, wave.ChannelCount);
                Assert.Equal(16, wave.Bit);
                Assert.Equal(44100, wave.SampleRate);
                Assert.Equal(22050, wave.SampleCount);
                // Duration is frames divided by rate: 22050 / 44100 = 0.5 seconds.
                Assert.Equal(0.5, wave.Duration, 6);

                SoundModel aiff = new SoundModel();
                aiff.Filename = audio.Write("b.aiff", new WaveFormat(48000, 24, 1), 96000, i => 0.1f);
                // UpdateSoundInfo with true is also expected to record the file size, which is
                // checked against the file on disk below.
                SoundFileManager.UpdateSoundInfo(aiff, true);

                Assert.True(aiff.IsValid);
                Assert.Equal(1, aiff.ChannelCount);
                Assert.Equal(24, aiff.Bit);
                Assert.Equal(48000, aiff.SampleRate);
                Assert.Equal(96000, aiff.SampleCount);
                // 96000 frames at 48000 Hz give 2.0 seconds.
                Assert.Equal(2.0, aiff.Duration, 6);
                Assert.Equal(new FileInfo(aiff.Filename).Length, aiff.FileSize);
            }
        }

        [Fact]
        public void TextFileIsNotValid()
        {
            using (TestAudio audio = new TestAudio())
            {
                SoundModel text = new SoundModel();
                text.Filename = audio.PathOf("text.wav");
                File.WriteAllText(text.Filename, "not a sound");

                // A .wav name is not enough: a text body leaves IsValid false.
                SoundFileManager.GetSoundInfo(text);

                Assert.False(text.IsValid);
            }
        }
    }
}
