using System;

namespace FrameworkLibrary.Models
{
    /// <summary>
    /// Format information of a sound file, filled by SoundFileManager.
    /// </summary>
    public class SoundModel
    {
        public string Filename { get; set; }

        public long FileSize { get; set; }

        public DateTime DateModified { get; set; }

        public int ChannelCount { get; set; }

        public int Bit { get; set; }

        public int SampleRate { get; set; }

        /// <summary>
        /// Length in seconds.
        /// </summary>
        public double Duration { get; set; }

        /// <summary>
        /// Frames per channel.
        /// </summary>
        public long SampleCount { get; set; }

        public bool IsValid { get; set; }

        public SoundModel()
        {
            this.Filename = string.Empty;
            this.DateModified = DateTime.MinValue;
            this.IsValid = false;
        }
    }
}
