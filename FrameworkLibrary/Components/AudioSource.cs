using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// A decoded sound file: interleaved 32-bit float samples and a seekable frame position.
    /// BassManager decodes, plays and encodes through it, and SoundFileManager reads its format.
    /// </summary>
    internal abstract class AudioSource : IDisposable
    {
        public int Channels { get; protected set; }

        public int SampleRate { get; protected set; }

        public int Bit { get; protected set; }

        /// <summary>
        /// True for 32-bit float data.
        /// </summary>
        public bool IsFloat { get; protected set; }

        /// <summary>
        /// Frames per channel.
        /// </summary>
        public long FrameCount { get; protected set; }

        /// <summary>
        /// Current frame.
        /// </summary>
        public abstract long Position { get; set; }

        /// <summary>
        /// Reads up to count samples (a whole number of frames) and returns how many were read.
        /// </summary>
        public abstract int Read(float[] buffer, int offset, int count);

        public abstract void Dispose();

        /// <summary>
        /// Opens the file with the reader of its extension, or returns null when it cannot be
        /// decoded.
        /// </summary>
        public static AudioSource Open(string filename)
        {
            AudioSource source = null;

            try
            {
                switch (Path.GetExtension(filename).ToLower())
                {
                    case ".wav":
                        source = new WaveStreamSource(new WaveFileReader(filename));
                        break;
                    case ".aif":
                    case ".aiff":
                        source = new WaveStreamSource(new AiffFileReader(filename));
                        break;
                    case ".mp3":
                        source = new MpegSource(filename);
                        break;
                    case ".ogg":
                        source = new VorbisSource(filename);
                        break;
                    default:
                        // Media Foundation (Windows) reads .wma, .m4a and the rest.
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                            source = new WaveStreamSource(new MediaFoundationReader(filename));
                        break;
                }
            }
            catch (Exception)
            {
                source = null;
            }

            if (source != null && (source.Channels <= 0 || source.SampleRate <= 0 || source.FrameCount <= 0))
            {
                source.Dispose();
                source = null;
            }

            return source;
        }

        /// <summary>
        /// Fills the buffer as far as the stream goes; short only at its end.
        /// </summary>
        public int ReadFully(float[] buffer, int offset, int count)
        {
            int total = 0;

            while (total < count)
            {
                int read = this.Read(buffer, offset + total, count - total);
                if (read <= 0)
                    break;

                total += read;
            }

            return total;
        }
    }

    /// <summary>
    /// WAV, AIFF and Media Foundation readers of NAudio.
    /// </summary>
    internal class WaveStreamSource : AudioSource
    {
        private WaveStream _stream;
        private ISampleProvider _samples;

        public WaveStreamSource(WaveStream stream)
        {
            _stream = stream;
            _samples = stream.ToSampleProvider();

            this.Channels = stream.WaveFormat.Channels;
            this.SampleRate = stream.WaveFormat.SampleRate;
            this.Bit = stream.WaveFormat.BitsPerSample;
            this.IsFloat = stream.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat;
            this.FrameCount = stream.Length / stream.WaveFormat.BlockAlign;
        }

        public override long Position
        {
            get { return _stream.Position / _stream.WaveFormat.BlockAlign; }
            set { _stream.Position = value * _stream.WaveFormat.BlockAlign; }
        }

        public override int Read(float[] buffer, int offset, int count)
        {
            return _samples.Read(buffer, offset, count);
        }

        public override void Dispose()
        {
            _stream.Dispose();
        }
    }

    /// <summary>
    /// MP3 through NLayer, whose length and position count bytes of float samples.
    /// </summary>
    internal class MpegSource : AudioSource
    {
        private MpegFile _file;

        public MpegSource(string filename)
        {
            _file = new MpegFile(filename);

            this.Channels = _file.Channels;
            this.SampleRate = _file.SampleRate;
            this.Bit = 16;
            this.FrameCount = _file.Length / (sizeof(float) * this.Channels);
        }

        public override long Position
        {
            get { return _file.Position / (sizeof(float) * this.Channels); }
            set { _file.Position = value * sizeof(float) * this.Channels; }
        }

        public override int Read(float[] buffer, int offset, int count)
        {
            return _file.ReadSamples(buffer, offset, count);
        }

        public override void Dispose()
        {
            _file.Dispose();
        }
    }

    /// <summary>
    /// Ogg Vorbis through NVorbis.
    /// </summary>
    internal class VorbisSource : AudioSource
    {
        private VorbisReader _reader;

        public VorbisSource(string filename)
        {
            _reader = new VorbisReader(filename);

            this.Channels = _reader.Channels;
            this.SampleRate = _reader.SampleRate;
            this.Bit = 16;
            this.FrameCount = _reader.TotalSamples;
        }

        public override long Position
        {
            get { return _reader.SamplePosition; }
            set { _reader.SamplePosition = value; }
        }

        public override int Read(float[] buffer, int offset, int count)
        {
            return _reader.ReadSamples(buffer, offset, count);
        }

        public override void Dispose()
        {
            _reader.Dispose();
        }
    }
}
