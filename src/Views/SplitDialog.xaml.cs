/*
 * Lets the user tune the peak and silence gains used to split a wave into regions, and previews
 * the split live on a separate WaveModel bound as DataContext. The gain bars and the decibel text
 * boxes mirror each other, and each change reruns the split. The two gains are written to
 * WaveModel.Config only on OK.
 */
using System.Windows;
using System.Windows.Input;
using Volt.Models;

namespace Volt.Views
{
  /// <summary>
  /// SplitDialog.xaml の相互作用ロジック
  /// </summary>
  public partial class SplitDialog : Window
  {
    WaveModel _model;

    public SplitDialog()
    {
      InitializeComponent();

      PreviewKeyDown += (s, e) =>
      {
        // Escape goes through the cancel path, so DialogResult is false, and the key is marked
        // handled.
        if (e.Key == Key.Escape) { cancelButton_Click(null, null); e.Handled = true; }
      };
    }

    public bool? ShowDialog(Window owner, WaveModel model)
    {
      Owner = owner;
      Icon = owner.Icon;

      peakGainBar.Value = WaveModel.Config.SplitPeakGain;
      silentGainBar.Value = WaveModel.Config.SplitSilentGain;
      // A new WaveModel built from the caller's model is bound, so DrawSplitBar and the split
      // previews are applied to this instance rather than to the object passed in.
      _model = new WaveModel(model);
      _model.DrawSplitBar = true;
      DataContext = _model;

      UpdateImage();
      return base.ShowDialog();
    }

    void UpdateImage()
    {
      // The boxes show the bar gains in decibels. The null check covers any update raised before
      // ShowDialog assigns _model.
      gainTextBox.Value = FrameworkLibrary.Components.Utility.GetDecibel(peakGainBar.Value);
      silentTextBox.Value = FrameworkLibrary.Components.Utility.GetDecibel(silentGainBar.Value);
      if (_model != null) _model.SplitRegions((float)peakGainBar.Value, (float)silentGainBar.Value);
    }

    void cancelButton_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
      Close();
    }

    void okButton_Click(object sender, RoutedEventArgs e)
    {
      WaveModel.Config.SplitPeakGain = (float)peakGainBar.Value;
      WaveModel.Config.SplitSilentGain = (float)silentGainBar.Value;
      DialogResult = true;
      Close();
    }

    void peakGainBar_ChangeValue(double value)
    {
      UpdateImage();
    }

    void gainTextBox_ValueInputed(object sender, System.EventArgs e)
    {
      if (sender == gainTextBox)
      {
        // The typed decibel value is converted back to a gain and assigned only when it differs,
        // so an unchanged value does not reassign the bar.
        if (peakGainBar.Value != FrameworkLibrary.Components.Utility.GetGain(gainTextBox.Value))
          peakGainBar.Value = FrameworkLibrary.Components.Utility.GetGain(gainTextBox.Value);
      }
      else if (sender == silentTextBox)
      {
        if (silentGainBar.Value != FrameworkLibrary.Components.Utility.GetGain(silentTextBox.Value))
          silentGainBar.Value = FrameworkLibrary.Components.Utility.GetGain(silentTextBox.Value);
      }
    }
  }
}
