/*
 * Runs a batch export dialog that encodes each given WaveModel, one at a time through BassManager,
 * to the chosen format, bitrate and folder. ShowDialog loads the static Config into the controls.
 * The bounce button checks the folder and encoder availability, then starts the first model. Each
 * DecodeComplete event advances _encodeIndex and calls Encode again until every model is done,
 * while DecodeProgress drives the percent bar. The handlers are attached in the constructor and
 * detached when the window closes. While _encoding is true the window refuses to close, except
 * through Cancel, which clears the flag first.
 */
using FrameworkLibrary.Components;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using Volt.Models;

namespace Volt.Views
{
    /// <summary>
    /// BounceDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class BounceDialog : Window
    {
        /// <summary>
        /// Static settings shared by every BounceDialog instance for the life of the process. The
        /// control handlers write to it, so the next dialog reopens with the last choices.
        /// </summary>
        public static class Config
        {
            public static BassManager.EncodeFormat BounceFormat { get; set; }
            public static int BounceBitrate { get; set; }
            public static string BounceDirectory { get; set; }
            public static bool BounceOverwrite { get; set; }
            /// <summary>
            /// Defaults are WAV, 128 kbps, no overwrite and an empty folder. An empty folder fails
            /// Directory.Exists, so the first bounce always opens the folder picker.
            /// </summary>
            static Config()
            {
                BounceFormat = BassManager.EncodeFormat.WAV;
                BounceDirectory = string.Empty;
                BounceBitrate = 128;
                BounceOverwrite = false;
            }
        }
        #region variables
        /// <summary>
        /// 処理対象のモデル
        /// </summary>
        private List<WaveModel> _models = new List<WaveModel>();
        /// <summary>
        /// 処理中のモデルのインデックス
        /// </summary>
        private int _encodeIndex = 0;
        /// <summary>
        /// 処理中フラグ
        /// </summary>
        private bool _encoding = false;
        #endregion

        #region constructor
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BounceDialog()
        {
            InitializeComponent();
            // The events are static, so these handlers stay attached and keep this window
            // referenced until Window_Closed removes them.
            BassManager.DecodeProgress += BassManager_DecodeProgress;
            BassManager.DecodeComplete += BassManager_DecodeComplete;
        }
        #endregion
        /// <summary>
        /// ダイアログを表示
        /// </summary>
        /// <returns></returns>
        public bool? ShowDialog(Window owner, List<WaveModel> models)
        {
            //  設定
            this.Owner = owner;
            // owner must not be null, because its Icon is read here.
            this.Icon = owner.Icon;
            //  変数を設定
            this._models = models;
            //  UI を設定
            directoryTextBox.Text = Config.BounceDirectory;
            overwriteCheckBox.IsChecked = Config.BounceOverwrite;
            // Called before the window has loaded, so the SelectionChanged handlers ignore the
            // index changes these two calls make.
            UpdateBounceFormat();
            UpdateBounceBitrate();
            //  Bounce ボタンをフォーカス
            bounceButton.Focus();
            //  ダイアログを表示
            return base.ShowDialog();
        }
        /// <summary>
        /// フォーマットを更新
        /// </summary>
        private void UpdateBounceFormat()
        {
            // Maps the format to a combo index. formatComboBox_SelectionChanged holds the reverse
            // map, so the item order in both places must stay in step. Unknown values fall back to
            // index 0, which is WAV.
            switch (Config.BounceFormat)
            {
                case BassManager.EncodeFormat.WAV:
                    formatComboBox.SelectedIndex = 0;
                    break;
                case BassManager.EncodeFormat.AIF:
                    formatComboBox.SelectedIndex = 1;
                    break;
                case BassManager.EncodeFormat.FLAC:
                    formatComboBox.SelectedIndex = 2;
                    break;
                case BassManager.EncodeFormat.MP3:
                    formatComboBox.SelectedIndex = 3;
                    break;
                case BassManager.EncodeFormat.OGG:
                    formatComboBox.SelectedIndex = 4;
                    break;
                case BassManager.EncodeFormat.AAC:
                    formatComboBox.SelectedIndex = 5;
                    break;
                case BassManager.EncodeFormat.neroAAC:
                    formatComboBox.SelectedIndex = 6;
                    break;
                default:
                    formatComboBox.SelectedIndex = 0;
                    break;
            }
            // Indexes 0 to 2 are WAV, AIF and FLAC, which take no bitrate, so the bitrate combo is
            // disabled for them.
            if (formatComboBox.SelectedIndex <= 2) bitrateComboBox.IsEnabled = false;
            else bitrateComboBox.IsEnabled = true;
        }
        /// <summary>
        /// ビットレートを更新
        /// </summary>
        private void UpdateBounceBitrate()
        {
            // The combo lists bitrates from 320 down to 32. An unlisted value, such as 0 from a
            // failed parse, shows the 128 row at index 6. Config.BounceBitrate stays 0 until the
            // user picks a row, because no SelectionChanged handling runs before load.
            switch (Config.BounceBitrate)
            {
                case 320:
                    bitrateComboBox.SelectedIndex = 0;
                    break;
                case 256:
                    bitrateComboBox.SelectedIndex = 1;
                    break;
                case 224:
                    bitrateComboBox.SelectedIndex = 2;
                    break;
                case 192:
                    bitrateComboBox.SelectedIndex = 3;
                    break;
                case 160:
                    bitrateComboBox.SelectedIndex = 4;
                    break;
                case 144:
                    bitrateComboBox.SelectedIndex = 5;
                    break;
                case 128:
                    bitrateComboBox.SelectedIndex = 6;
                    break;
                case 112:
                    bitrateComboBox.SelectedIndex = 7;
                    break;
                case 96:
                    bitrateComboBox.SelectedIndex = 8;
                    break;
                case 64:
                    bitrateComboBox.SelectedIndex = 9;
                    break;
                case 56:
                    bitrateComboBox.SelectedIndex = 10;
                    break;
                case 48:
                    bitrateComboBox.SelectedIndex = 11;
                    break;
                case 32:
                    bitrateComboBox.SelectedIndex = 12;
                    break;
                default:
                    bitrateComboBox.SelectedIndex = 6;
                    break;
            }
        }
        /// <summary>
        /// Select output directory.
        /// </summary>
        /// <returns></returns>
        private bool SelectBounceDirectory()
        {
            // Config and the text box change only when the user presses OK. Cancelling returns
            // false and leaves both as they were.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select output directory.";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Config.BounceDirectory = dialog.SelectedPath;
                directoryTextBox.Text = Config.BounceDirectory;
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 指定のモデルをエンコード（バウンス）
        /// </summary>
        private void Encode()
        {
            // Starts encoding the model at _encodeIndex, so _encodeIndex must be below
            // _models.Count. Format, bitrate, folder and overwrite are read from Config on every
            // call. Completion arrives in BassManager_DecodeComplete, which calls this again for
            // the next index.
            BassManager.Encode(Config.BounceFormat, Config.BounceBitrate, _models[_encodeIndex].Filename, Config.BounceDirectory, _models[_encodeIndex].Gain, _models[_encodeIndex].GetPlayRangeDatas(true), Config.BounceOverwrite);
            filenameLabel.Text = Path.GetFileName(_models[_encodeIndex].Filename);
            // For example, the second of five models shows "2 / 5", with the bar at 2 out of 5.
            countLabel.Content = (_encodeIndex + 1).ToString() + " / " + _models.Count.ToString();
            countBar.Maximum = _models.Count;
            countBar.Value = _encodeIndex + 1;
        }
        #region event
        /// <summary>
        /// Select button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void directorySelectButton_Click(object sender, RoutedEventArgs e)
        {
            SelectBounceDirectory();
        }
        /// <summary>
        /// Bounce button event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bounceButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is disabled only in the finished state set by BassManager_DecodeComplete. At
            // that point this button reads "Close" and simply closes the window.
            if (!CancelButton.IsEnabled)
            {
                //  エンコードが終了した後の場合はダイアログを閉じる
                this.Close();
                return;
            }
            //  保存先が存在しない場合はダイアログを表示
            if (!Directory.Exists(directoryTextBox.Text) && !SelectBounceDirectory())
            {
                //  保存先が有効でない場合はキャンセル
                return;
            }
            //  必要なエンコーダが存在しない場合は Wave 形式で出力するか確認
            if ((((Config.BounceFormat == BassManager.EncodeFormat.MP3) || (Config.BounceFormat == BassManager.EncodeFormat.WAV && _models.Any(x => Path.GetExtension(x.Filename).ToLower() == ".mp3")))
                && BassManager.EncoderExistsLame == false)
                || (((Config.BounceFormat == BassManager.EncodeFormat.OGG) || (Config.BounceFormat == BassManager.EncodeFormat.WAV && _models.Any(x => Path.GetExtension(x.Filename).ToLower() == ".ogg")))
                && !BassManager.EncoderExistsOgg)
                || (((Config.BounceFormat == BassManager.EncodeFormat.neroAAC) || (Config.BounceFormat == BassManager.EncodeFormat.WAV && _models.Any(x => Path.GetExtension(x.Filename).ToLower() == ".m4a")))
                && !BassManager.EncoderExistsAac))
            {
                if (MessageBox.Show("Selected format requires a encorder." + Environment.NewLine + "Bounce all files in Wave format?",
                    "Volt", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            //  先頭項目の処理を開始
            _encodeIndex = 0;
            //  フォーム上の操作が出来ないようにする
            bounceButton.IsEnabled = false;
            // Locks the settings for the whole batch, because each Encode call rereads Config.
            overwriteCheckBox.IsEnabled = false;
            directorySelectButton.IsEnabled = false;
            directoryTextBox.IsEnabled = false;
            formatComboBox.IsEnabled = false;
            bitrateComboBox.IsEnabled = false;
            countBar.Visibility = Visibility.Visible;
            percentBar.Visibility = Visibility.Visible;
            // Set before the first Encode so that Window_Closing refuses to close while the batch
            // runs.
            _encoding = true;
            Encode();
        }
        /// <summary>
        /// Cancel button event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            //  キャンセル時にダイアログを閉じる
            if (BassManager.IsEncodeing) BassManager.CancelEncode();
            // Cleared before Close, because otherwise Window_Closing would cancel this close.
            _encoding = false;
            this.Close();
        }
        /// <summary>
        /// Cancel when closing while processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Blocks every close, from the title bar or the keyboard, while a batch is running.
            if (_encoding) e.Cancel = true;
        }
        /// <summary>
        /// Remove handler when closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaches from the static events so a closed dialog no longer receives encode
            // notifications.
            BassManager.DecodeProgress -= BassManager_DecodeProgress;
            BassManager.DecodeComplete -= BassManager_DecodeComplete;
        }
        /// <summary>
        /// Received notification of encode progress
        /// </summary>
        /// <param name="percent"></param>
        private void BassManager_DecodeProgress(int percent)
        {
            // The percent is shown as received, on both the bar and the label.
            percentBar.Value = percent;
            percentLabel.Content = percent.ToString() + "%";
        }
        /// <summary>
        /// Received notification of completion of encoding
        /// </summary>
        /// <param name="success"></param>
        private void BassManager_DecodeComplete(bool success)
        {
            // A failure is reported for the current file, but the batch still goes on to the next
            // model.
            if (!success)
            {
                //  error
                System.Windows.MessageBox.Show("Bounce failed." + System.Environment.NewLine + _models[_encodeIndex].Filename, "Volt", System.Windows.MessageBoxButton.OK);
            }
            // The index is advanced before the check. With 3 models, finishing the third sets it
            // to 3, 3 > 3 is false, and the finished branch runs.
            _encodeIndex++;
            // Forces the bar to 100 in case the last progress report stopped short.
            percentBar.Value = 100d;
            percentLabel.Content = "100%";
            if (_models.Count > _encodeIndex)
            {
                Encode();
            }
            else
            {
                //  All finish
                filenameLabel.Text = "Finished.";
                // Disabling Cancel here is the signal bounceButton_Click uses to treat the next
                // click as Close.
                bounceButton.IsEnabled = true;
                bounceButton.Content = "Close";
                bounceButton.Focus();
                CancelButton.IsEnabled = false;
                overwriteCheckBox.IsEnabled = true;
                directorySelectButton.IsEnabled = true;
                directoryTextBox.IsEnabled = true;
                //  フォーマットタイプのコンボボックスを再度アクティブ
                formatComboBox.IsEnabled = true;
                //  ビットレートコンボボックスの制御
                if (formatComboBox.SelectedIndex <= 2) bitrateComboBox.IsEnabled = false;
                else bitrateComboBox.IsEnabled = true;
                // Closing is allowed again once the batch is done.
                _encoding = false;
            }
        }
        /// <summary>
        /// Click object remembers state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void overwriteCheckBox_Click(object sender, RoutedEventArgs e)
        {
            Config.BounceOverwrite = overwriteCheckBox.IsChecked.Value;
        }
        /// <summary>
        /// WPF's dialog is not canceled by ESC
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape goes through the Cancel handler, so a running encode is cancelled and
            // _encoding is cleared before closing.
            if (e.Key == Key.Escape) CancelButton_Click(null, null);
        }
        /// <summary>
        /// Bounce Formatcombobox selection change event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void formatComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selection changes made before the window loads, such as those from
            // UpdateBounceFormat in ShowDialog.
            if (this.IsLoaded)
            {
                switch (formatComboBox.SelectedIndex)
                {
                    case 1:
                        Config.BounceFormat = BassManager.EncodeFormat.AIF;
                        break;
                    case 2:
                        Config.BounceFormat = BassManager.EncodeFormat.FLAC;
                        break;
                    case 3:
                        Config.BounceFormat = BassManager.EncodeFormat.MP3;
                        break;
                    case 4:
                        Config.BounceFormat = BassManager.EncodeFormat.OGG;
                        break;
                    case 5:
                        Config.BounceFormat = BassManager.EncodeFormat.AAC;
                        break;
                    case 6:
                        Config.BounceFormat = BassManager.EncodeFormat.neroAAC;
                        break;
                    default:
                        Config.BounceFormat = BassManager.EncodeFormat.WAV;
                        break;
                }
                // Called again only to refresh whether the bitrate combo is enabled. It selects
                // the same index, so it does not change the selection again.
                UpdateBounceFormat();
            }
        }
        /// <summary>
        /// Bounce bitratecombobox selection change event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bitrateComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                var result = 0;
                // Assumes the items are ComboBoxItems with text like "192 kbps", which parses to
                // 192. Text that cannot be parsed stores 0.
                if (int.TryParse(((System.Windows.Controls.ComboBoxItem)bitrateComboBox.SelectedItem).Content.ToString().Replace("kbps", string.Empty).Trim(), out result)) Config.BounceBitrate = result;
                else Config.BounceBitrate = 0;
            }
        }
        #endregion
    }
}
