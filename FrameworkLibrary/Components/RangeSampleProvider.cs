using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// The samples of a file's ranges one after another, each at its gain times the volume,
    /// starting again at the first range when looping. Playback and Bounce both read through it;
    /// it needs no device.
    /// </summary>
    public class RangeSampleProvider : ISampleProvider, IDisposable
    {
        private AudioSource _source;
        private List<BassManager.PlayRangeData> _ranges = new List<BassManager.PlayRangeData>();
        private int _rangeIndex = 0;
        private long _position = 0;
        private object _lock = new object();

        public WaveFormat WaveFormat { get; private set; }

        public float Volume { get; set; }

        public bool IsLoop { get; set; }

        /// <summary>
        /// Frames in all ranges together.
        /// </summary>
        public long TotalFrames
        {
            get { lock (_lock) { return _ranges.Sum(x => x.RangeEnd - x.RangeStart + 1); } }
        }

        /// <summary>
        /// The frame of the file that is read next, or -1 after the last range.
        /// </summary>
        public long CurrentSample
        {
            get { lock (_lock) { return _rangeIndex < _ranges.Count ? _position : -1; } }
        }

        /// <summary>
        /// Opens the file; throws when it cannot be decoded.
        /// </summary>
        public RangeSampleProvider(string filename, float volume, bool isLoop, List<BassManager.PlayRangeData> ranges)
            : this(AudioSource.Open(filename), volume, isLoop, ranges)
        {
        }

        internal RangeSampleProvider(AudioSource source, float volume, bool isLoop, List<BassManager.PlayRangeData> ranges)
        {
            if (source == null)
                throw new ArgumentException("The file cannot be decoded.");

            _source = source;
            this.WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate, source.Channels);
            this.Volume = volume;
            this.IsLoop = isLoop;
            this.SetRanges(ranges);
        }

        /// <summary>
        /// Replaces the ranges, keeping the position when it lies in one of them.
        /// </summary>
        public void SetRanges(List<BassManager.PlayRangeData> ranges)
        {
            lock (_lock)
            {
                long position = _rangeIndex < _ranges.Count ? _position : 0;

                // Ranges are inclusive frame spans cut to the file; empty ones are dropped.
                _ranges = ranges
                    .Select(x => new BassManager.PlayRangeData()
                    {
                        RangeStart = Math.Max(0, x.RangeStart),
                        RangeEnd = Math.Min(_source.FrameCount - 1, x.RangeEnd),
                        RangeGain = x.RangeGain,
                    })
                    .Where(x => x.RangeStart <= x.RangeEnd)
                    .ToList();

                this.Seek(position);
            }
        }

        public void SetRangeGain(int index, float gain)
        {
            lock (_lock)
            {
                if (index >= 0 && index < _ranges.Count)
                    _ranges[index].RangeGain = gain;
            }
        }

        /// <summary>
        /// Moves to the frame, or to the start of the next range when it lies outside them.
        /// </summary>
        public void SetCurrentSample(long sample)
        {
            lock (_lock)
            {
                this.Seek(sample);
            }
        }

        private void Seek(long sample)
        {
            _rangeIndex = _ranges.FindIndex(x => x.RangeEnd >= sample);

            if (_rangeIndex == -1)
            {
                _rangeIndex = _ranges.Count;
                return;
            }

            _position = Math.Max(sample, _ranges[_rangeIndex].RangeStart);
            _source.Position = _position;
        }

        /// <summary>
        /// Goes on at the start of range index; past the last range nothing is read.
        /// </summary>
        private void EnterRange(int index)
        {
            _rangeIndex = index;
            if (_rangeIndex < _ranges.Count)
            {
                _position = _ranges[_rangeIndex].RangeStart;
                _source.Position = _position;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                // A stream that was stopped has nothing more to give.
                if (_source == null)
                    return 0;

                int channels = _source.Channels;
                int frames = count / channels;
                int done = 0;
                int doneAtWrap = -1;

                while (done < frames)
                {
                    if (_rangeIndex >= _ranges.Count)
                    {
                        // A loop that produced nothing since the last wrap has nothing to play.
                        if (!this.IsLoop || _ranges.Count == 0 || done == doneAtWrap)
                            break;

                        doneAtWrap = done;
                        this.EnterRange(0);
                    }

                    BassManager.PlayRangeData range = _ranges[_rangeIndex];
                    int want = (int)Math.Min(frames - done, range.RangeEnd - _position + 1);
                    int read = want > 0 ? _source.ReadFully(buffer, offset + done * channels, want * channels) / channels : 0;

                    float gain = range.RangeGain * this.Volume;
                    for (int i = offset + done * channels; i < offset + (done + read) * channels; i++)
                        buffer[i] *= gain;

                    done += read;
                    _position += read;

                    // The range is over at its end, or where the file ends early.
                    if (read < want || _position > range.RangeEnd)
                        this.EnterRange(_rangeIndex + 1);
                }

                return done * channels;
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_source != null)
                    _source.Dispose();

                _source = null;
            }
        }
    }
}
