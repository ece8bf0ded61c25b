using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// The audio engine. This part decodes and encodes; BassManager.Playback.cs plays.
    /// Decoding goes through NAudio, NLayer and NVorbis; FLAC, MP3, OGG and Nero AAC are written
    /// by the command-line encoders, fed WAV on their standard input.
    /// </summary>
    public static partial class BassManager
    {
        #region Types

        public enum EncodeFormat
        {
            WAV,
            AIF,
            FLAC,
            MP3,
            OGG,
            AAC,
            neroAAC,
        }

        /// <summary>
        /// A range of frames, both ends included, and its linear gain.
        /// </summary>
        public class PlayRangeData
        {
            public long RangeStart { get; set; }

            public long RangeEnd { get; set; }

            public float RangeGain { get; set; }
        }

        public delegate void DecodeProgressHandler(int percent);

        public delegate void DecodeCompleteHandler(bool success);

        #endregion

        #region Field

        /// <summary>
        /// The extensions the program opens.
        /// </summary>
        public static readonly List<string> AudioExtentions = new List<string>() { ".wav", ".aif", ".aiff", ".mp3", ".ogg", ".wma", ".m4a" };

        private static object _handleLock = new object();
        private static int _lastHandle = 0;
        private static Dictionary<int, AudioSource> _decodeStreams = new Dictionary<int, AudioSource>();

        private static BackgroundWorker _encodeWorker = null;
        private static ManualResetEvent _encodeDone = new ManualResetEvent(true);

        #endregion

        /// <summary>
        /// Raised on the thread that called Encode while a file is written.
        /// </summary>
        public static event DecodeProgressHandler DecodeProgress;

        /// <summary>
        /// Raised on the thread that called Encode when a file is done; not after CancelEncode.
        /// </summary>
        public static event DecodeCompleteHandler DecodeComplete;

        #region Property

        public static bool EncoderExistsLame
        {
            get { return FindEncoder("lame") != null; }
        }

        public static bool EncoderExistsOgg
        {
            get { return FindEncoder("oggenc", "oggenc2") != null; }
        }

        /// <summary>
        /// Whether neroAacEnc is there.
        /// </summary>
        public static bool EncoderExistsAac
        {
            get { return FindEncoder("neroAacEnc") != null; }
        }

        public static bool IsEncodeing
        {
            get { return _encodeWorker != null && _encodeWorker.IsBusy; }
        }

        #endregion

        #region Decode

        /// <summary>
        /// A handle above 0 for reading the file with Decode, or 0 when it cannot be decoded.
        /// </summary>
        public static int GetDecodeStreamHandle(string filename)
        {
            AudioSource source = AudioSource.Open(filename);
            if (source == null)
                return 0;

            lock (_handleLock)
            {
                int handle = ++_lastHandle;
                _decodeStreams.Add(handle, source);
                return handle;
            }
        }

        /// <summary>
        /// Writes interleaved float samples into the buffer and returns the bytes written. As in
        /// BASS, buffer.Length is the number of bytes asked for, so one call fills the first quarter
        /// of the buffer. Less than buffer.Length comes back only at the end of the stream.
        /// </summary>
        public static int Decode(int handle, ref float[] buffer)
        {
            AudioSource source;
            lock (_handleLock)
            {
                if (!_decodeStreams.TryGetValue(handle, out source))
                    return 0;
            }

            int count = buffer.Length / sizeof(float);
            count -= count % source.Channels;

            return source.ReadFully(buffer, 0, count) * sizeof(float);
        }

        public static void FreeStreamHandle(int handle)
        {
            lock (_handleLock)
            {
                AudioSource source;
                if (_decodeStreams.TryGetValue(handle, out source))
                {
                    _decodeStreams.Remove(handle);
                    source.Dispose();
                }
            }
        }

        #endregion

        #region Encode

        /// <summary>
        /// Writes the source times the gain into the directory, under its own name and in its own
        /// format. Returns false when it cannot be decoded or its format cannot be written.
        /// </summary>
        public static bool Encode(string source, string destinationDirectory, float gain)
        {
            EncodeFormat format;
            switch (Path.GetExtension(source).ToLower())
            {
                case ".wav":
                    format = EncodeFormat.WAV;
                    break;
                case ".aif":
                case ".aiff":
                    format = EncodeFormat.AIF;
                    break;
                case ".mp3":
                    format = EncodeFormat.MP3;
                    break;
                case ".ogg":
                    format = EncodeFormat.OGG;
                    break;
                case ".m4a":
                    format = EncoderExistsAac ? EncodeFormat.neroAAC : EncodeFormat.AAC;
                    break;
                default:
                    return false;
            }

            // Without its encoder the file cannot keep its format.
            if (GetWritableFormat(format) != format)
                return false;

            return EncodeFile(format, 0, source, Path.Combine(destinationDirectory, Path.GetFileName(source)), gain, null, null);
        }

        /// <summary>
        /// Writes the ranges of the file one after another, each at its gain, into the directory in
        /// the format, in the background. gain applies only when there are no ranges. Progress and
        /// the result come through DecodeProgress and DecodeComplete.
        /// </summary>
        public static void Encode(EncodeFormat format, int bitrate, string filename, string directory, float gain, List<PlayRangeData> ranges, bool overwrite)
        {
            // WAV keeps a compressed source in its own format where its encoder exists.
            if (format == EncodeFormat.WAV)
            {
                switch (Path.GetExtension(filename).ToLower())
                {
                    case ".mp3":
                        format = EncodeFormat.MP3;
                        break;
                    case ".ogg":
                        format = EncodeFormat.OGG;
                        break;
                    case ".m4a":
                        format = EncodeFormat.neroAAC;
                        break;
                }
            }
            format = GetWritableFormat(format);

            string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(filename) + GetExtension(format));

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += (s, e) =>
            {
                try
                {
                    e.Result = (overwrite || !File.Exists(output)) && EncodeFile(format, bitrate, filename, output, gain, ranges, worker);
                    e.Cancel = worker.CancellationPending;
                }
                finally
                {
                    _encodeDone.Set();
                }
            };
            worker.ProgressChanged += (s, e) =>
            {
                if (DecodeProgress != null)
                    DecodeProgress(e.ProgressPercentage);
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (!e.Cancelled && DecodeComplete != null)
                    DecodeComplete(e.Error == null && (bool)e.Result);
            };

            _encodeWorker = worker;
            _encodeDone.Reset();
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Stops the running Encode and deletes its partial file before returning.
        /// </summary>
        public static void CancelEncode()
        {
            if (!IsEncodeing)
                return;

            _encodeWorker.CancelAsync();
            _encodeDone.WaitOne();
        }

        /// <summary>
        /// The format itself, or WAV when its encoder is missing.
        /// </summary>
        private static EncodeFormat GetWritableFormat(EncodeFormat format)
        {
            if ((format == EncodeFormat.FLAC && FindEncoder("flac") == null) ||
                (format == EncodeFormat.MP3 && !EncoderExistsLame) ||
                (format == EncodeFormat.OGG && !EncoderExistsOgg) ||
                (format == EncodeFormat.neroAAC && !EncoderExistsAac) ||
                (format == EncodeFormat.AAC && Environment.OSVersion.Platform != PlatformID.Win32NT))
            {
                return EncodeFormat.WAV;
            }

            return format;
        }

        private static string GetExtension(EncodeFormat format)
        {
            switch (format)
            {
                case EncodeFormat.AIF:
                    return ".aif";
                case EncodeFormat.FLAC:
                    return ".flac";
                case EncodeFormat.MP3:
                    return ".mp3";
                case EncodeFormat.OGG:
                    return ".ogg";
                case EncodeFormat.AAC:
                case EncodeFormat.neroAAC:
                    return ".m4a";
                default:
                    return ".wav";
            }
        }

        /// <summary>
        /// The encoder's path beside the program or on PATH, or null.
        /// </summary>
        private static string FindEncoder(params string[] names)
        {
            List<string> directories = new List<string>() { AppDomain.CurrentDomain.BaseDirectory };
            directories.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));

            foreach (string directory in directories.Where(x => x.Trim('"') != string.Empty))
            {
                foreach (string name in names)
                {
                    foreach (string file in new string[] { name + ".exe", name })
                    {
                        string path = Path.Combine(directory.Trim('"'), file);
                        if (File.Exists(path))
                            return path;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the ranges of the file (the whole file at gain when there are none) to output.
        /// The data goes to a file beside it, which replaces output only when complete, so a
        /// source can be written over itself.
        /// </summary>
        private static bool EncodeFile(EncodeFormat format, int bitrate, string filename, string output, float gain, List<PlayRangeData> ranges, BackgroundWorker worker)
        {
            AudioSource source = AudioSource.Open(filename);
            if (source == null)
                return false;

            if (ranges == null || !ranges.Any())
                ranges = new List<PlayRangeData>() { new PlayRangeData() { RangeStart = 0, RangeEnd = source.FrameCount - 1, RangeGain = gain } };

            string temp = Path.Combine(Path.GetDirectoryName(output), Path.GetFileNameWithoutExtension(output) + "~encode" + Path.GetExtension(output));
            bool success = false;

            try
            {
                using (RangeSampleProvider provider = new RangeSampleProvider(source, 1, false, ranges))
                {
                    switch (format)
                    {
                        case EncodeFormat.WAV:
                            using (WaveFileWriter writer = new WaveFileWriter(temp, GetOutputFormat(source, true)))
                            {
                                bool clip = writer.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat;
                                success = Pump(provider, worker, (buffer, count) => writer.WriteSamples(clip ? Clip(buffer, count) : buffer, 0, count));
                            }
                            break;
                        case EncodeFormat.AIF:
                            using (AiffFileWriter writer = new AiffFileWriter(temp, GetOutputFormat(source, false)))
                            {
                                success = Pump(provider, worker, (buffer, count) => writer.WriteSamples(Clip(buffer, count), 0, count));
                            }
                            break;
                        case EncodeFormat.AAC:
                            MediaFoundationApi.Startup();
                            MediaFoundationEncoder.EncodeToAac(provider.ToWaveProvider16(), temp, (bitrate > 0 ? bitrate : 192) * 1000);
                            success = true;
                            break;
                        default:
                            success = RunEncoder(format, bitrate, temp, provider, worker, source.Bit);
                            break;
                    }
                }

                if (success)
                {
                    if (File.Exists(output))
                        File.Delete(output);

                    File.Move(temp, output);
                }
            }
            catch (Exception)
            {
                success = false;
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }

            return success;
        }

        /// <summary>
        /// Reads the provider to its end into write, reporting progress; false when cancelled.
        /// </summary>
        private static bool Pump(RangeSampleProvider provider, BackgroundWorker worker, Action<float[], int> write)
        {
            int channels = provider.WaveFormat.Channels;
            long total = Math.Max(1, provider.TotalFrames);
            long done = 0;
            int percent = -1;
            float[] buffer = new float[65536 * channels];
            int read;

            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (worker != null && worker.CancellationPending)
                    return false;

                write(buffer, read);
                done += read / channels;

                int newPercent = (int)(done * 100 / total);
                if (worker != null && percent != newPercent)
                {
                    percent = newPercent;
                    worker.ReportProgress(percent);
                }
            }

            return true;
        }

        /// <summary>
        /// Integer samples hold only -1 to 1; louder samples are clipped there.
        /// </summary>
        private static float[] Clip(float[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
                buffer[i] = Utility.Clamp(buffer[i], -1f, 1f);

            return buffer;
        }

        /// <summary>
        /// The source's own sample format where the writer takes it, else 16-bit.
        /// </summary>
        private static WaveFormat GetOutputFormat(AudioSource source, bool allowFloat)
        {
            if (allowFloat && source.IsFloat)
                return WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate, source.Channels);

            int bit = (source.Bit == 24 || source.Bit == 32) && !source.IsFloat ? source.Bit : 16;
            return new WaveFormat(source.SampleRate, bit, source.Channels);
        }

        /// <summary>
        /// Feeds the provider as WAV to the format's command-line encoder.
        /// </summary>
        private static bool RunEncoder(EncodeFormat format, int bitrate, string output, RangeSampleProvider provider, BackgroundWorker worker, int bit)
        {
            string exe;
            string arguments;
            switch (format)
            {
                case EncodeFormat.FLAC:
                    exe = FindEncoder("flac");
                    arguments = "-s -f -o \"" + output + "\" -";
                    break;
                case EncodeFormat.MP3:
                    exe = FindEncoder("lame");
                    arguments = "--quiet " + (bitrate > 0 ? "-b " + bitrate + " " : string.Empty) + "- \"" + output + "\"";
                    break;
                case EncodeFormat.OGG:
                    exe = FindEncoder("oggenc", "oggenc2");
                    arguments = "-Q " + (bitrate > 0 ? "-b " + bitrate + " " : string.Empty) + "-o \"" + output + "\" -";
                    break;
                default:
                    exe = FindEncoder("neroAacEnc");
                    arguments = "-ignorelength " + (bitrate > 0 ? "-br " + bitrate * 1000 + " " : string.Empty) + "-if - -of \"" + output + "\"";
                    break;
            }

            // FLAC keeps 24 bits; the lossy encoders get 16.
            int bytes = (format == EncodeFormat.FLAC && bit == 24) ? 3 : 2;
            int channels = provider.WaveFormat.Channels;

            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.CreateNoWindow = true;

            using (Process process = Process.Start(info))
            {
                bool done = false;
                try
                {
                    Stream input = process.StandardInput.BaseStream;
                    WriteWaveHeader(input, provider.WaveFormat.SampleRate, channels, bytes * 8, provider.TotalFrames);

                    byte[] data = new byte[65536 * channels * bytes];
                    done = Pump(provider, worker, (buffer, count) =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            int value = (int)(Utility.Clamp(buffer[i], -1f, 1f) * (bytes == 3 ? 8388607 : 32767));
                            for (int b = 0; b < bytes; b++)
                                data[i * bytes + b] = (byte)(value >> (8 * b));
                        }
                        input.Write(data, 0, count * bytes);
                    });
                    input.Close();
                }
                finally
                {
                    if (!done && !process.HasExited)
                        process.Kill();

                    process.WaitForExit();
                }

                return done && process.ExitCode == 0;
            }
        }

        private static void WriteWaveHeader(Stream stream, int sampleRate, int channels, int bits, long frames)
        {
            int blockAlign = channels * bits / 8;
            uint dataLength = (uint)(frames * blockAlign);

            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write("RIFF".ToCharArray());
            writer.Write(36 + dataLength);
            writer.Write("WAVEfmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)bits);
            writer.Write("data".ToCharArray());
            writer.Write(dataLength);
            writer.Flush();
        }

        #endregion
    }
}
