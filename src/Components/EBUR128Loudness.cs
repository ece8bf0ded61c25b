/*
 * Measures integrated loudness of interleaved float audio. Each sample is filtered per channel by
 * two ITU1770Filter stages and buffered. Whenever a full block has built up, CalculateLUFS sums
 * the channels' weighted mean squares into one block power and stores it if it passes an absolute
 * -70 gate. The buffers then drop their oldest step, so blocks overlap. GetLUFS applies a relative
 * gate over all stored powers, and Init must succeed before any samples are processed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Volt.Components
{
    public class EBUR128Loudness
    {
        /// <summary>
        /// A new 400 ms block starts every 100 ms, so consecutive blocks share 300 ms of samples.
        /// </summary>
        public const int GATING_BLOCK_LENGTH_MS = 400;
        public const int GATING_STEP_LENGTH_MS = 100;
        public const int RELATIVE_GATE_REDUCE_DB = 10;

        public int Channels { get; private set; }
        public int SampleRate { get; private set; }

        public int BlockSampleCount { get; private set; }
        public int StepSampleCount { get; private set; }

        private List<AudioChannel> _audioChannels = new List<AudioChannel>();
        /// <summary>
        /// Powers of blocks that passed the absolute gate. Nothing here removes entries, so blocks
        /// stored before a re-Init are still kept.
        /// </summary>
        private List<float> _integratorGZ = new List<float>();

        public EBUR128Loudness()
        {
            Channels = 0;
            SampleRate = 0;
            BlockSampleCount = 0;
            StepSampleCount = 0;
        }

        /// <summary>
        /// Fails only for zero channels. Integer division sets the counts: 48000 Hz gives 19200
        /// block and 4800 step samples, and 44100 Hz gives 17640 and 4410.
        /// </summary>
        public bool Init(int channels, int sampleRate)
        {
            if (channels == 0)
            {
                return false;
            }
            Channels = channels;
            SampleRate = sampleRate;

            BlockSampleCount = GATING_BLOCK_LENGTH_MS * sampleRate / 1000;
            StepSampleCount = GATING_STEP_LENGTH_MS * sampleRate / 1000;

            _audioChannels.Clear();
            for (int i = 0; i < channels; i++)
            {
                _audioChannels.Add(new AudioChannel(sampleRate));
                // Channels at index 3 and 4 get a power weight of 10^0.15, about 1.41. From index
                // 5 on the weight is 0, so those channels add nothing.
                if (i == 3 || i == 4)
                    _audioChannels.Last().Gain = (float)System.Math.Pow(10.0, 1.5 / 10.0);
                else if (i > 4)
                    _audioChannels.Last().Gain = 0;
            }
            return true;
        }

        /// <summary>
        /// buf must hold sampleCount interleaved frames of Channels values each. Returns true if at
        /// least one block was measured during this call.
        /// </summary>
        public bool ProcessSamples(float[] buf, int sampleCount)
        {
            bool used = false;
            int index = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                for (int j = 0; j < Channels; j++)
                {
                    _audioChannels[j].AddToBuffer(buf[index++]);
                }

                // Every channel gets one value per frame, so checking the length of channel 0
                // covers all of them.
                if (_audioChannels[0].AudioBuffer.Count == BlockSampleCount)
                {
                    CalculateLUFS();

                    for (int j = 0; j < Channels; j++)
                    {
                        _audioChannels[j].AudioBuffer.RemoveRange(0, StepSampleCount);
                    }
                    used = true;
                }
            }
            return used;
        }

        /// <summary>
        /// Measures the leftover partial buffer as one block. If the buffers are empty the mean
        /// square is 0/0 = NaN, which fails the gate, so nothing is stored.
        /// </summary>
        public void FlushAudioBuffer()
        {
            CalculateLUFS();
            for (int j = 0; j < Channels; j++)
            {
                _audioChannels[j].AudioBuffer.Clear();
            }
        }

        /// <summary>
        /// Returns -96 when no blocks are stored. Example with powers 1.0 and 0.01: the mean 0.505
        /// is about -3.66, so Lg is about -13.66. The 0.01 block, about -20.69, is dropped and the
        /// result is -0.691. The largest block always clears Lg, so blocks is never zero.
        /// </summary>
        public float GetLUFS()
        {
            if (_integratorGZ.Count == 0)
            {
                return -96;
            }
            float z = 0;
            for (int i = 0; i < _integratorGZ.Count; i++)
            {
                z += _integratorGZ[i];
            }

            //Average of all blocks for further gating
            z /= _integratorGZ.Count;

            float Lg = (float)(-0.691 + 10.0 * System.Math.Log10(z) - RELATIVE_GATE_REDUCE_DB);

            //gating
            int blocks = 0;
            float zR = 0;
            for (int i = 0; i < _integratorGZ.Count; i++)
            {
                float tempL = (float)(-0.691 + 10.0 * System.Math.Log10(_integratorGZ[i]));
                if (tempL > Lg)
                {
                    zR += _integratorGZ[i];
                    blocks++;
                }
            }
            zR /= blocks;
            return (float)(-0.691 + 10.0 * System.Math.Log10(zR));
        }

        // Private

        private void CalculateLUFS()
        {
            float z = 0;
            for (int i = 0; i < Channels; i++)
            {
                z += _audioChannels[i].Gain * CalculateMS(_audioChannels[i].AudioBuffer);
            }
            // CalculateAsStereo defaults to true, so mono input is measured with double power,
            // about 3 dB higher.
            if (Channels == 1 && Config.CalculateAsStereo)
            { //if one channel then double it, because we play 1 channel on left and right headphones.
                z *= 2;
            }

            // Silence gives -infinity and a NaN power stays NaN; both fail the test and are
            // dropped.
            float LUFS = (float)(-0.691 + 10.0 * System.Math.Log10(z));
            if (LUFS > -70.0)
            {
                _integratorGZ.Add(z);
            }
        }

        private float CalculateMS(List<float> buf)
        {
            double z = 0.0;
            foreach (float item in buf)
            {
                z += (item * item);
            }
            return (float)z / buf.Count;
        }

        public static class Config
        {
            public static bool CalculateAsStereo { get; set; }

            static Config()
            {
                CalculateAsStereo = true;
            }
        }

        /// <summary>
        /// Filter memory carries across block boundaries, so each channel keeps its own pair of
        /// filters.
        /// </summary>
        public class AudioChannel
        {
            public ITU1770Filter PreFilter { get; private set; }
            public ITU1770Filter RLBFilter { get; private set; }

            public float Gain { get; set; }
            public List<float> AudioBuffer { get; private set; }

            public AudioChannel(int sampleRate)
            {
                PreFilter = new ITU1770Filter();
                RLBFilter = new ITU1770Filter();

                PreFilter.InitPreFilter(sampleRate);
                RLBFilter.InitRLBFilter(sampleRate);

                AudioBuffer = new List<float>();
                Gain = 1.0f;
            }

            public void AddToBuffer(double value)
            {
                value = PreFilter.Calculate(value);
                value = RLBFilter.Calculate(value);
                AudioBuffer.Add((float)value);
            }
        }
    }
}
