/*
 * Asks for one value in one of three modes chosen by radio buttons: set gain, change gain by a
 * delta in dB, or set loudness in LUFS. The mode and the last loudness value live in static
 * Config, so they carry over to later dialogs. Callers read GainDecibel after ShowDialog and
 * interpret it according to Config.EditType.
 */
using System.Windows;
using System.Windows.Input;

namespace Volt.Views
{
    /// <summary>
    /// EditDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class EditDialog : Window
    {
        /// <summary>
        /// The gain passed to ShowDialog. It is restored whenever the user switches back to
        /// SetGain.
        /// </summary>
        public float DefaultGainDecibel { get; private set; }
        /// <summary>
        /// Read straight from the box, so it is in dB or LUFS depending on the current mode.
        /// </summary>
        public float GainDecibel { get => (float)gainTextBox.Value; }
        public static class Config
        {
            public static EditTypes EditType { get; set; }
            public static float LoudnessDecibel { get; set; }

            static Config()
            {
                EditType = EditTypes.SetGain;
                // The starting loudness is copied once from WaveModel's target, the first time
                // Config is used.
                LoudnessDecibel = Models.WaveModel.Config.TargetLoudnessDecibel;
            }
        }
        public enum EditTypes
        {
            SetGain,
            ChangeGain,
            SetLoudness,
        }
        public EditDialog()
        {
            InitializeComponent();
            // Stores the loudness on every close, including cancel, as long as the mode is
            // SetLoudness.
            this.Closed += (s, e) =>
            {
                switch (Config.EditType)
                {
                    case EditTypes.SetLoudness:
                        Config.LoudnessDecibel = (float)gainTextBox.Value;
                        break;
                }
            };
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    cancelButton_Click(null, null);
                    // Marked handled so Escape does not travel further once the dialog has been
                    // cancelled.
                    e.Handled = true;
                }
            };
            // Selects the whole value on load so typing replaces it.
            this.Loaded += (s, e) => gainTextBox.SelectAll();
        }
        public bool? ShowDialog(Window owner, float gainDecibel, bool bold)
        {
            Owner = owner;
            this.Icon = owner.Icon;
            DefaultGainDecibel = gainDecibel;
            if (bold) gainTextBox.FontWeight = FontWeights.Bold;
            switch (Config.EditType)
            {
                case EditTypes.SetGain:
                    setGainRadio.IsChecked = true;
                    gainTextBox.Value = gainDecibel;
                    break;
                case EditTypes.ChangeGain:
                    changeGainRadio.IsChecked = true;
                    // ChangeGain starts from a delta of 0.
                    gainTextBox.Value = 0d;
                    break;
                case EditTypes.SetLoudness:
                    setLoudnessRadio.IsChecked = true;
                    gainTextBox.Value = Config.LoudnessDecibel;
                    unitLabel.Content = "LUFS";
                    break;
            }
            return base.ShowDialog();
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// Checks each radio in turn, so it works for whichever one is checked. Switching mode
        /// resets the value and unit to that mode's starting point, for example 0 dB for
        /// ChangeGain.
        /// </summary>
        private void setGainRadio_Click(object sender, RoutedEventArgs e)
        {
            if (setGainRadio.IsChecked == true)
            {
                Config.EditType = EditTypes.SetGain;
                gainTextBox.Value = DefaultGainDecibel;
                unitLabel.Content = "dB";
            }
            else if (changeGainRadio.IsChecked == true)
            {
                Config.EditType = EditTypes.ChangeGain;
                gainTextBox.Value = 0d;
                unitLabel.Content = "dB";
            }
            else if (setLoudnessRadio.IsChecked == true)
            {
                Config.EditType = EditTypes.SetLoudness;
                gainTextBox.Value = Config.LoudnessDecibel;
                unitLabel.Content = "LUFS";
            }
        }
    }
}
