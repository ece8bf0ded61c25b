/*
 * Checks the Utility conversions: decibels to linear gain and back, float arrays to bytes and
 * back, a file's MD5 as hex text, and XML element and attribute parsing typed by the default value
 * passed in. The parsing test runs under a comma-decimal culture and restores the thread's culture
 * afterward.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using FrameworkLibrary.Components;
using Xunit;

namespace Volt.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void GainAndDecibelConvertBothWays()
        {
            // Gain is 10^(dB / 20), so -6.0206 dB gives 0.5 and 20 dB gives 10; the last line
            // checks the round trip at -15 dB.
            Assert.Equal(0.5f, Utility.GetGain(-6.0206f), 4);
            Assert.Equal(10f, Utility.GetGain(20f), 4);
            Assert.Equal(-6.0206f, Utility.GetDecibel(0.5f), 3);
            Assert.Equal(-15f, Utility.GetDecibel(Utility.GetGain(-15f)), 4);
        }

        [Fact]
        public void WaveformBlobRoundTripKeepsTheFloats()
        {
            float[] values = new float[] { 0f, -1f, 0.25f, 1e-7f, float.MaxValue };

            byte[] blob = Utility.FloatToByte(values);

            // Each float takes 4 bytes, so five values give 20 bytes, and the round trip keeps
            // extreme values such as 1e-7 and float.MaxValue exact.
            Assert.Equal(values.Length * 4, blob.Length);
            Assert.Equal(values, Utility.ByteToFloat(blob));
        }

        [Fact]
        public void MD5IsTheFileHashOrEmptyForAMissingFile()
        {
            using (TestAudio audio = new TestAudio())
            {
                string filename = audio.PathOf("abc.txt");
                File.WriteAllText(filename, "abc");

                // The digest is lowercase hex of the file's bytes; a missing file gives an empty
                // string instead of throwing.
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utility.GetMD5(filename));
                Assert.Equal(string.Empty, Utility.GetMD5(audio.PathOf("missing.wav")));
            }
        }

        [Fact]
        public void ProjectValuesParseAsTheDefaultsTypeInAnyCulture()
        {
            // Written as FileView.Save writes a project.
            XElement file = new XElement("File",
                new XElement("Filename", "a.wav"),
                new XElement("GainDecibel", -3.5f),
                new XElement("PlayStart", "x"));
            XElement region = new XElement("Region", new XAttribute("Start", 12), new XAttribute("Gain", 0.5f), new XAttribute("End", "1.5"));

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 3.5 as "3,5", while XElement stores "-3.5", so these asserts pass only
            // if parsing does not follow the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("a.wav", (string)file.ParseElement("Filename", string.Empty));
                Assert.Equal(-3.5f, (float)file.ParseElement("GainDecibel", 0f));
                Assert.Equal(12, (int)region.ParseAttribute("Start", 0));
                Assert.Equal(0.5f, (float)region.ParseAttribute("Gain", 1f));

                // Missing or unparsable values give the default.
                Assert.Equal(7, (int)file.ParseElement("PlayStart", 7));
                // "1.5" is not an int, so the int default 199 comes back even though the text is
                // numeric.
                Assert.Equal(199, (int)region.ParseAttribute("End", 199));
                Assert.Equal(1f, (float)region.ParseAttribute("Missing", 1f));
                Assert.Equal(string.Empty, (string)file.ParseElement("Missing", string.Empty));
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving later tests on this
                // thread in de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
