using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// Playback: streams of RangeSampleProvider played on the output device through WaveOutEvent.
    /// </summary>
    public static partial class BassManager
    {
        /// <summary>
        /// A playing stream.
        /// </summary>
        private class PlayStream
        {
            public RangeSampleProvider Provider;
            public WaveOutEvent Output;
        }

        public delegate void StreamHandler(int streamHandle);

        #region Field

        private static Dictionary<int, PlayStream> _playStreams = new Dictionary<int, PlayStream>();
        private static DispatcherTimer _defaultTimer = null;

        [DllImport("winmm.dll")]
        private static extern int waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int waveOutGetDevCaps(IntPtr deviceID, out WaveOutCapabilities caps, int size);

        #endregion

        /// <summary>
        /// Raised by StopAll for each stream it stops.
        /// </summary>
        public static event StreamHandler PlayStop;

        /// <summary>
        /// Raised when a stream that does not loop reaches its end.
        /// </summary>
        public static event StreamHandler PlayEnd;

        #region Property

        public static int DefaultStreamHandle { get; set; }

        public static float DefaultVolume { get; set; }

        public static bool DefaultIsLoop { get; set; }

        /// <summary>
        /// Timer for the play cursor, made on first use.
        /// </summary>
        public static DispatcherTimer DefaultTimer
        {
            get
            {
                if (_defaultTimer == null)
                    _defaultTimer = new DispatcherTimer();

                return _defaultTimer;
            }
        }

        /// <summary>
        /// Output device in use; -1 is the system's default.
        /// </summary>
        public static int PlaybackDeviceID { get; private set; }

        public static int PlaybackFrequency { get; private set; }

        /// <summary>
        /// The device and rate chosen in the settings.
        /// </summary>
        public static int DefaultPlaybackDeviceID { get; set; }

        public static string DefaultPlaybackDeviceName { get; set; }

        public static int DefaultPlaybackFrequency { get; set; }

        #endregion

        static BassManager()
        {
            DefaultVolume = 1;
            DefaultIsLoop = false;
            PlaybackDeviceID = -1;
            PlaybackFrequency = 44100;
            DefaultPlaybackDeviceID = -1;
            DefaultPlaybackDeviceName = string.Empty;
            DefaultPlaybackFrequency = 44100;
        }

        #region Device

        /// <summary>
        /// Opens output device device (-1 for the default) at frequency for the streams that follow.
        /// </summary>
        public static void Initialize(int device, int frequency)
        {
            PlaybackDeviceID = device;
            PlaybackFrequency = frequency;
        }

        /// <summary>
        /// Stops every stream and releases the device.
        /// </summary>
        public static void Free()
        {
            StopAll();
        }

        /// <summary>
        /// Names of the output devices: index 0 is the default device and index i is device i - 1.
        /// </summary>
        public static List<string> GetDeviceList()
        {
            List<string> devices = new List<string>() { "Default" };

            int count = waveOutGetNumDevs();
            for (int i = 0; i < count; i++)
            {
                WaveOutCapabilities caps;
                waveOutGetDevCaps((IntPtr)i, out caps, Marshal.SizeOf(typeof(WaveOutCapabilities)));
                devices.Add(caps.ProductName);
            }

            return devices;
        }

        #endregion

        #region Play

        /// <summary>
        /// Plays the ranges of the file from the start of the first, each at its gain times volume.
        /// Returns a handle above 0, or 0 when it cannot play.
        /// </summary>
        public static int Play(string filename, float volume, bool isLoop, List<PlayRangeData> ranges)
        {
            AudioSource source = AudioSource.Open(filename);
            if (source == null)
                return 0;

            PlayStream stream = new PlayStream();
            stream.Provider = new RangeSampleProvider(source, volume, isLoop, ranges);

            try
            {
                ISampleProvider samples = stream.Provider;
                if (samples.WaveFormat.SampleRate != PlaybackFrequency)
                    samples = new WdlResamplingSampleProvider(samples, PlaybackFrequency);

                stream.Output = new WaveOutEvent();
                stream.Output.DeviceNumber = PlaybackDeviceID;
                stream.Output.DesiredLatency = 100;
                stream.Output.Init(samples.ToWaveProvider16());
            }
            catch (Exception)
            {
                if (stream.Output != null)
                    stream.Output.Dispose();

                stream.Provider.Dispose();
                return 0;
            }

            int handle;
            lock (_handleLock)
            {
                handle = ++_lastHandle;
                _playStreams.Add(handle, stream);
            }

            stream.Output.PlaybackStopped += (s, e) => Output_PlaybackStopped(handle);
            stream.Output.Play();

            return handle;
        }

        /// <summary>
        /// Stops every stream, raising PlayStop for each.
        /// </summary>
        public static void StopAll()
        {
            List<KeyValuePair<int, PlayStream>> streams;
            lock (_handleLock)
            {
                streams = _playStreams.ToList();
                _playStreams.Clear();
            }

            foreach (KeyValuePair<int, PlayStream> item in streams)
            {
                item.Value.Output.Dispose();
                item.Value.Provider.Dispose();

                if (PlayStop != null)
                    PlayStop(item.Key);
            }
        }

        /// <summary>
        /// The frame of the file now playing, or -1 when the handle is not playing.
        /// </summary>
        public static long GetCurrentSample(int handle)
        {
            PlayStream stream = GetPlayStream(handle);
            return stream != null ? stream.Provider.CurrentSample : -1;
        }

        public static void SetCurrentSample(int handle, long sample)
        {
            PlayStream stream = GetPlayStream(handle);
            if (stream != null)
                stream.Provider.SetCurrentSample(sample);
        }

        public static void SetRanges(int handle, List<PlayRangeData> ranges)
        {
            PlayStream stream = GetPlayStream(handle);
            if (stream != null)
                stream.Provider.SetRanges(ranges);
        }

        public static void SetRangeGain(int handle, int index, float gain)
        {
            PlayStream stream = GetPlayStream(handle);
            if (stream != null)
                stream.Provider.SetRangeGain(index, gain);
        }

        private static PlayStream GetPlayStream(int handle)
        {
            lock (_handleLock)
            {
                PlayStream stream;
                return _playStreams.TryGetValue(handle, out stream) ? stream : null;
            }
        }

        /// <summary>
        /// The output stopped by itself at the end of the ranges; StopAll has already removed the
        /// streams it stops.
        /// </summary>
        private static void Output_PlaybackStopped(int handle)
        {
            PlayStream stream;
            lock (_handleLock)
            {
                if (!_playStreams.TryGetValue(handle, out stream))
                    return;

                _playStreams.Remove(handle);
            }

            stream.Output.Dispose();
            stream.Provider.Dispose();

            if (PlayEnd != null)
                PlayEnd(handle);
        }

        #endregion
    }
}
