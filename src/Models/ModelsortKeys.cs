/*
 * Lists the sort orders for the model list: values 0 to 7 sort one column ascending, and adding 8
 * gives the same column sorted descending, so Filename 1 becomes FilenameDescending 9.
 */
using FrameworkLibrary.Models;
using System.Collections.Generic;

namespace Volt.Models
{
    /// <summary>
    /// List sort keys
    /// </summary>
    public enum ModelsortKeys : int
    {
        IsEdited = 0,
        Filename = 1,
        Duration = 2,
        ChannelCount = 3,
        Bit = 4,
        SampleRate = 5,
        Loudness = 6,
        Gain = 7,
        IsEditedDescending = 8,
        FilenameDescending = 9,
        DurationDescending = 10,
        ChannelCountDescending = 11,
        BitDescending = 12,
        SampleRateDescending = 13,
        LoudnessDescending = 14,
        GainDescending = 15,
    }
}
