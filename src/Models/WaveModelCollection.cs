/*
 * Keeps a list of wave models that can be observed for changes, and reorders it by a selectable
 * key such as file name, duration, format, loudness or gain. Setting SortKey to a new value
 * re-sorts at once. SortInvert flips the current key between its ascending and descending forms
 * through the same setter. Sorting replaces the items in place, so anything bound to the
 * collection sees the new order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Volt.Models
{
  public class WaveModelCollection : ObservableCollection<WaveModel>
  {
    /// <summary>
    /// Starts as Filename. It is changed only through the SortKey setter, which SortInvert also
    /// uses, so every change re-sorts.
    /// </summary>
    ModelsortKeys _sortKey = ModelsortKeys.Filename;

    public ModelsortKeys SortKey
    {
      get
      {
        return this._sortKey;
      }
      set
      {
        // Assigning the same key again does nothing, so it does not trigger another full clear and
        // re-add.
        if (this._sortKey != value)
        {
          this._sortKey = value;
          this.Sort();
        }
      }
    }

    public void Sort()
    {
      // Each branch calls ToList, so the sorted order is fully built before Clear runs. A lazy
      // query would read the collection only after it had been emptied. OrderBy is stable, so
      // items with equal keys keep their current relative order.
      List<WaveModel> source = null;
      switch (this._sortKey)
      {
        case ModelsortKeys.IsEdited:
          // The key is the negation of IsEdited, and false sorts before true. An edited item gets
          // false and an unedited one gets true, so edited items come first. The descending case
          // puts unedited items first.
          source = this.OrderBy(x => !x.IsEdited).ToList();
          break;
        case ModelsortKeys.IsEditedDescending:
          source = this.OrderByDescending(x => !x.IsEdited).ToList();
          break;
        case ModelsortKeys.Filename:
          // Only the last path segment is compared, so "z/a.wav" sorts before "a/b.wav" whatever
          // folder each is in.
          source = this.OrderBy(x => Path.GetFileName(x.Filename)).ToList();
          break;
        case ModelsortKeys.FilenameDescending:
          source = this.OrderByDescending(x => Path.GetFileName(x.Filename)).ToList();
          break;
        case ModelsortKeys.Duration:
          source = this.OrderBy(x => x.Duration).ToList();
          break;
        case ModelsortKeys.DurationDescending:
          source = this.OrderByDescending(x => x.Duration).ToList();
          break;
        case ModelsortKeys.ChannelCount:
          source = this.OrderBy(x => x.ChannelCount).ToList();
          break;
        case ModelsortKeys.ChannelCountDescending:
          source = this.OrderByDescending(x => x.ChannelCount).ToList();
          break;
        case ModelsortKeys.Bit:
          source = this.OrderBy(x => x.Bit).ToList();
          break;
        case ModelsortKeys.BitDescending:
          source = this.OrderByDescending(x => x.Bit).ToList();
          break;
        case ModelsortKeys.SampleRate:
          source = this.OrderBy(x => x.SampleRate).ToList();
          break;
        case ModelsortKeys.SampleRateDescending:
          source = this.OrderByDescending(x => x.SampleRate).ToList();
          break;
        case ModelsortKeys.Loudness:
          source = this.OrderBy(x => x.LoudnessDecibel).ToList();
          break;
        case ModelsortKeys.LoudnessDescending:
          source = this.OrderByDescending(x => x.LoudnessDecibel).ToList();
          break;
        case ModelsortKeys.Gain:
          source = this.OrderBy(x => x.GainDecibel).ToList();
          break;
        case ModelsortKeys.GainDescending:
          source = this.OrderByDescending(x => x.GainDecibel).ToList();
          break;
      }
      // Clear raises one reset notification, and each Add then raises its own notification. A list
      // of n items produces n+1 change events per sort.
      this.Clear();
      if (source == null)
        return;
      foreach (WaveModel current in source)
      {
        this.Add(current);
      }
    }

    public void SortInvert()
    {
      // Each case sets the opposite direction through SortKey. The new value always differs from
      // the current one, so the setter's check passes and Sort runs.
      switch (this._sortKey)
      {
        case ModelsortKeys.IsEdited:
          this.SortKey = ModelsortKeys.IsEditedDescending;
          break;
        case ModelsortKeys.IsEditedDescending:
          this.SortKey = ModelsortKeys.IsEdited;
          break;
        case ModelsortKeys.Filename:
          this.SortKey = ModelsortKeys.FilenameDescending;
          break;
        case ModelsortKeys.FilenameDescending:
          this.SortKey = ModelsortKeys.Filename;
          break;
        case ModelsortKeys.Duration:
          this.SortKey = ModelsortKeys.DurationDescending;
          break;
        case ModelsortKeys.DurationDescending:
          this.SortKey = ModelsortKeys.Duration;
          break;
        case ModelsortKeys.ChannelCount:
          this.SortKey = ModelsortKeys.ChannelCountDescending;
          break;
        case ModelsortKeys.ChannelCountDescending:
          this.SortKey = ModelsortKeys.ChannelCount;
          break;
        case ModelsortKeys.Bit:
          this.SortKey = ModelsortKeys.BitDescending;
          break;
        case ModelsortKeys.BitDescending:
          this.SortKey = ModelsortKeys.Bit;
          break;
        case ModelsortKeys.SampleRate:
          this.SortKey = ModelsortKeys.SampleRateDescending;
          break;
        case ModelsortKeys.SampleRateDescending:
          this.SortKey = ModelsortKeys.SampleRate;
          break;
        case ModelsortKeys.Loudness:
          this.SortKey = ModelsortKeys.LoudnessDescending;
          break;
        case ModelsortKeys.LoudnessDescending:
          this.SortKey = ModelsortKeys.Loudness;
          break;
        case ModelsortKeys.Gain:
          this.SortKey = ModelsortKeys.GainDescending;
          break;
        case ModelsortKeys.GainDescending:
          this.SortKey = ModelsortKeys.Gain;
          break;
      }
    }
  }
}
