using System.IO;
using FrameworkLibrary.Models;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// Reads the format of sound files through the decoders BassManager uses.
    /// </summary>
    public static class SoundFileManager
    {
        /// <summary>
        /// Fills the format fields from the file named by Filename, and its size and date when
        /// updateFileInfo is set. IsValid is false for a file that cannot be read.
        /// </summary>
        public static void UpdateSoundInfo(SoundModel sound, bool updateFileInfo)
        {
            if (updateFileInfo && File.Exists(sound.Filename))
            {
                FileInfo info = new FileInfo(sound.Filename);
                sound.FileSize = info.Length;
                sound.DateModified = info.LastWriteTime;
            }

            using (AudioSource source = AudioSource.Open(sound.Filename))
            {
                sound.IsValid = source != null;

                if (source != null)
                {
                    sound.ChannelCount = source.Channels;
                    sound.Bit = source.Bit;
                    sound.SampleRate = source.SampleRate;
                    sound.SampleCount = source.FrameCount;
                    sound.Duration = (double)source.FrameCount / source.SampleRate;
                }
            }
        }

        /// <summary>
        /// Fills the format fields of a model that holds only a file name.
        /// </summary>
        public static void GetSoundInfo(SoundModel sound)
        {
            UpdateSoundInfo(sound, false);
        }
    }
}
