/*
 * Loads the audio output, loudness, cache and external application settings from static config
 * holders into the controls, and writes them back only when OK is pressed. The custom ShowDialog
 * overload must be used, because it fills the device list and the current values before the window
 * is shown. On OK, the device and rate are saved to BassManager, and the audio engine is freed and
 * re-initialised only when either differs from what is in use. Cancel, Escape or closing the
 * window discard all edits.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Volt.Components;
using Volt.Models;

namespace Volt.Views
{
  /// <summary>
  /// SettingDialog.xaml の相互作用ロジック
  /// </summary>
  public partial class SettingDialog : Window
  {
    public SettingDialog()
    {
      InitializeComponent();
    }

    public bool? ShowDialog(Window owner)
    {
      Owner = owner;
      Icon = owner.Icon;

      deviceComboBox.Items.Clear();
      List<string> devices = FrameworkLibrary.Components.BassManager.GetDeviceList();
      foreach (var item in devices) deviceComboBox.Items.Add(item);

      // If the saved device name is not in the list, IndexOf gives -1, and the increment turns
      // that into index 0, the first entry.
      int devIdx = devices.IndexOf(FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceName);
      if (devIdx == -1) devIdx++;
      deviceComboBox.SelectedIndex = devIdx;

      // Only an exact 44100 selects the first rate entry; any other stored frequency selects the
      // second.
      if (FrameworkLibrary.Components.BassManager.DefaultPlaybackFrequency == 44100)
        rateComboBox.SelectedIndex = 0;
      else
        rateComboBox.SelectedIndex = 1;

      gainIntervalLargeTextBox.Value = WaveModel.Config.GainChangeIntervalLarge;
      gainIntervalSmallTextBox.Value = WaveModel.Config.GainChangeIntervalSmall;
      loudnessTargetTextBox.Value = WaveModel.Config.TargetLoudnessDecibel;
      loudnessAllowanceTextBox.Value = WaveModel.Config.LoudnessAllowanceDecibel;
      allowanceCheckBox.IsChecked = WaveModel.Config.CheckWithinAllowance;

      cacheClearTextBox.Value = WaveManager.Config.CacheClearDays;
      externalAppTextBox.Text = MainWindow.Config.ExternalApplication;

      return base.ShowDialog();
    }

    private void okButton_Click(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult to true is what makes ShowDialog return true to the caller; cancel
      // and Escape only call Close, so ShowDialog returns false for them.
      DialogResult = true;

      var devices = FrameworkLibrary.Components.BassManager.GetDeviceList();
      // The device ID is stored as the selected text's list position minus one: the third entry,
      // index 2, is stored as ID 1. Text not found in the list leaves -1 and clears the saved
      // name.
      FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceID = devices.IndexOf(deviceComboBox.Text);
      if (FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceID != -1)
      {
        FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceName = deviceComboBox.Text;
        FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceID--;
      }
      else
        FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceName = string.Empty;

      int rate = 0;
      // The rate combo's text is parsed as an integer, and any non-numeric text falls back to
      // 44100.
      if (int.TryParse(rateComboBox.Text, out rate))
        FrameworkLibrary.Components.BassManager.DefaultPlaybackFrequency = rate;
      else
        FrameworkLibrary.Components.BassManager.DefaultPlaybackFrequency = 44100;

      // Free and Initialize run only when the chosen device or rate differs from the active one,
      // so pressing OK with unchanged audio settings leaves playback alone.
      if (FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceID != FrameworkLibrary.Components.BassManager.PlaybackDeviceID ||
          FrameworkLibrary.Components.BassManager.DefaultPlaybackFrequency != FrameworkLibrary.Components.BassManager.PlaybackFrequency)
      {
        FrameworkLibrary.Components.BassManager.Free();
        FrameworkLibrary.Components.BassManager.Initialize(FrameworkLibrary.Components.BassManager.DefaultPlaybackDeviceID,
                                                           FrameworkLibrary.Components.BassManager.DefaultPlaybackFrequency);
      }

      // The numeric boxes' values are narrowed to float here and to int for the cache days below.
      WaveModel.Config.GainChangeIntervalLarge = (float)gainIntervalLargeTextBox.Value;
      WaveModel.Config.GainChangeIntervalSmall = (float)gainIntervalSmallTextBox.Value;
      WaveModel.Config.TargetLoudnessDecibel = (float)loudnessTargetTextBox.Value;
      WaveModel.Config.LoudnessAllowanceDecibel = (float)loudnessAllowanceTextBox.Value;
      WaveModel.Config.CheckWithinAllowance = allowanceCheckBox.IsChecked.Value;

      WaveManager.Config.CacheClearDays = (int)cacheClearTextBox.Value;

      // A path that does not name an existing file is stored as an empty string instead of being
      // kept.
      if (System.IO.File.Exists(externalAppTextBox.Text))
        MainWindow.Config.ExternalApplication = externalAppTextBox.Text;
      else
        MainWindow.Config.ExternalApplication = string.Empty;

      Close();
    }

    private void cancelButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape) Close();
    }

    private void selectExternalAppButton_Click(object sender, RoutedEventArgs e)
    {
      var dialog = new OpenFileDialog();
      dialog.Filter = "*.exe|*.exe";
      dialog.Multiselect = false;

      // The chosen path goes into the text box only when the user confirms, and it reaches the
      // config only when OK is pressed.
      bool? result = dialog.ShowDialog(this);
      if (result.HasValue && result.Value) externalAppTextBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Only the controls are reset, and nothing is saved until OK. The loudness allowance, its
    /// check box and the external application keep their current values.
    /// </summary>
    private void resetButton_Click(object sender, RoutedEventArgs e)
    {
      deviceComboBox.SelectedIndex = 0;
      rateComboBox.SelectedIndex = 0;
      gainIntervalLargeTextBox.Value = 0.1f;
      gainIntervalSmallTextBox.Value = 0.01f;
      loudnessTargetTextBox.Value = -6;
      cacheClearTextBox.Value = 30;
    }
  }
}
