/*
 * Hosts the FileView and connects it to the menus, shortcut keys and title bar, and also runs
 * start-up and shut-down. The constructor first reads the saved settings into the static Config
 * classes of BassManager, WaveModel, WaveManager, FileView and this window, and only then starts
 * BassManager and WaveManager, so both begin with the saved values. Nearly every menu handler and
 * shortcut forwards to a single FileView method; project commands also refresh the title, which
 * IsEditedChanged keeps current while editing. Closing asks about unsaved changes, and Closed then
 * stores the recent references and settings before stopping the managers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using FrameworkLibrary.Components;
using Microsoft.Win32;
using Volt.Components;
using Volt.Models;
using Volt.Views;

namespace Volt
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Application-wide settings that belong to no view.
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// Folder for the settings file and the wave cache database.
            /// </summary>
            public static string AppDataDirectory { get; set; }

            /// <summary>
            /// Program that FileView.EditInExternal opens files in. Empty means none.
            /// </summary>
            public static string ExternalApplication { get; set; }

            /// <summary>
            /// Runs before the first use of Config, so AppDataDirectory is set by the time
            /// LoadSettings and SaveSettings combine it with SETTING_FILE_NAME; the path is the
            /// user's roaming application data folder plus "Volt".
            /// </summary>
            static Config()
            {
                AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Volt");
                ExternalApplication = string.Empty;
            }
        }

        #region private const

        /// <summary>
        /// Combined with Config.AppDataDirectory by both LoadSettings and SaveSettings, so the two
        /// always use the same file.
        /// </summary>
        private const string SETTING_FILE_NAME = "settings.xml";

        /// <summary>
        /// The description and the pattern are the same text, so the dialog shows the extension
        /// list as its only filter entry.
        /// </summary>
        private const string AUDIO_FILE_FILTER = "*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a|*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a";

        private const string PROJECT_FILE_FILTER = "*.vlt|*.vlt";

        #endregion

        #region Constructor

        public MainWindow()
        {
            InitializeComponent();

            // The settings are read first, so playback starts on the saved device and rate.
            LoadSettings();

            // Uses the device and rate that LoadSettings may just have replaced; without a
            // settings file these are BassManager's defaults.
            BassManager.Initialize(BassManager.DefaultPlaybackDeviceID, BassManager.DefaultPlaybackFrequency);
            // Opened after LoadSettings, so any WaveManager setting read from the file is already
            // in place.
            WaveManager.Open();

            // Edits made inside the view raise IsEditedChanged, which keeps the " *" mark in the
            // title current.
            fileView.IsEditedChanged += (s, e) =>
                {
                    UpdateTitle();
                };

            // With no project yet this shows just "Volt", plus " *" if the view already reports an
            // edit.
            UpdateTitle();
        }

        #endregion

        #region Private Method

        /// <summary>
        /// Shows the project name and the edit mark in the title bar.
        /// </summary>
        private void UpdateTitle()
        {
            // For a project "mix.vlt" with unsaved edits the result is "Volt - mix *".
            string title = "Volt";

            if (string.IsNullOrEmpty(fileView.Filename) == false)
            {
                title += " - " + Path.GetFileNameWithoutExtension(fileView.Filename);
            }

            if (fileView.IsEdited == true)
            {
                title += " *";
            }

            Title = title;
        }

        /// <summary>
        /// Project name used in questions, "(Untitled)" before the first save.
        /// </summary>
        private string GetProjectName()
        {
            // GetFileNameWithoutExtension gives null for a null name and an empty string for an
            // empty one; the check below covers both.
            string name = Path.GetFileNameWithoutExtension(fileView.Filename);
            if (string.IsNullOrEmpty(name) == true)
            {
                name = "(Untitled)";
            }
            return name;
        }

        /// <summary>
        /// Clears the project, after asking the same question as FileView.Load when it is edited.
        /// </summary>
        private void NewProject()
        {
            // An unedited project is cleared without a question.
            if (fileView.IsEdited == true)
            {
                // Any answer except Yes, including closing the box, leaves the project as it is.
                if (MessageBox.Show("Close '" + GetProjectName() + "' without saving changes?", "Volt", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            fileView.Clear();

            // The title is refreshed here because Clear may change the file name and the edit
            // state.
            UpdateTitle();
        }

        private void OpenProject()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = PROJECT_FILE_FILTER;

            // ShowDialog returns true only when a file was chosen; a cancelled dialog changes
            // nothing.
            if (dialog.ShowDialog(this) == true)
            {
                // Load asks about unsaved changes itself.
                fileView.Load(dialog.FileName);

                UpdateTitle();
            }
        }

        /// <summary>
        /// saveAs is true from Save As and Ctrl+Shift+S, which let the user pick a new name; false
        /// saves under the current name when there is one.
        /// </summary>
        private void SaveProject(bool saveAs)
        {
            fileView.Save(saveAs);

            // The file name can change here, even when writing then fails.
            UpdateTitle();
        }

        /// <summary>
        /// Reads the settings file. A missing or unreadable file leaves the defaults.
        /// </summary>
        private void LoadSettings()
        {
            string filename = Path.Combine(Config.AppDataDirectory, SETTING_FILE_NAME);
            // With no file yet, every setting keeps the value it was initialised with.
            if (File.Exists(filename) == false)
            {
                return;
            }

            try
            {
                // A malformed file makes Load throw, and the catch below then keeps all the
                // defaults; a throw later on keeps the values already assigned before it.
                var xml = XDocument.Load(filename);

                // A missing group is read as an empty element, so every value keeps its default.
                var bass = xml.Root.Element("BassManager") ?? new XElement("BassManager");
                // Each group is read on its own, so a file with only some of the groups still
                // fills those.
                var wave = xml.Root.Element("WaveModel") ?? new XElement("WaveModel");
                var manager = xml.Root.Element("WaveManager") ?? new XElement("WaveManager");
                var main = xml.Root.Element("MainWindow") ?? new XElement("MainWindow");
                var file = xml.Root.Element("FileView") ?? new XElement("FileView");

                //BassManager
                BassManager.DefaultPlaybackDeviceID = (int)bass.ParseElement("DefaultPlaybackDeviceID", BassManager.DefaultPlaybackDeviceID);
                // A string default takes the element's text as it is, without conversion; an empty
                // element gives an empty string.
                BassManager.DefaultPlaybackDeviceName = (string)bass.ParseElement("DefaultPlaybackDeviceName", BassManager.DefaultPlaybackDeviceName);
                // Text "48000" becomes the int 48000; text that is not a whole number keeps the
                // current frequency.
                BassManager.DefaultPlaybackFrequency = (int)bass.ParseElement("DefaultPlaybackFrequency", BassManager.DefaultPlaybackFrequency);

                //WaveModel
                WaveModel.Config.GainChangeIntervalSmall = (float)wave.ParseElement("GainChangeIntervalSmall", WaveModel.Config.GainChangeIntervalSmall);
                // Floats are parsed with the invariant culture, so "0.5" is read the same whatever
                // the system locale.
                WaveModel.Config.GainChangeIntervalLarge = (float)wave.ParseElement("GainChangeIntervalLarge", WaveModel.Config.GainChangeIntervalLarge);
                WaveModel.Config.TargetLoudnessDecibel = (float)wave.ParseElement("TargetLoudnessDecibel", WaveModel.Config.TargetLoudnessDecibel);
                WaveModel.Config.LoudnessAllowanceDecibel = (float)wave.ParseElement("LoudnessAllowanceDecibel", WaveModel.Config.LoudnessAllowanceDecibel);
                // Boolean text such as "true" or "False" is accepted in any letter case.
                WaveModel.Config.CheckWithinAllowance = (bool)wave.ParseElement("CheckWithinAllowance", WaveModel.Config.CheckWithinAllowance);

                //WaveManager
                WaveManager.Config.CacheClearDays = (int)manager.ParseElement("CacheClearDays", WaveManager.Config.CacheClearDays);

                //MainWindow
                Config.ExternalApplication = (string)main.ParseElement("ExternalApplication", Config.ExternalApplication);

                //FileView
                FileView.Config.ColumnVisibleDuration = (bool)file.ParseElement("ColumnVisibleDuration", FileView.Config.ColumnVisibleDuration);
                // Each column flag is read separately, so a missing element keeps only that
                // column's current visibility.
                FileView.Config.ColumnVisibleChannelCount = (bool)file.ParseElement("ColumnVisibleChannelCount", FileView.Config.ColumnVisibleChannelCount);
                FileView.Config.ColumnVisibleBit = (bool)file.ParseElement("ColumnVisibleBit", FileView.Config.ColumnVisibleBit);
                FileView.Config.ColumnVisibleSampleRate = (bool)file.ParseElement("ColumnVisibleSampleRate", FileView.Config.ColumnVisibleSampleRate);
                FileView.Config.ColumnVisibleLoudness = (bool)file.ParseElement("ColumnVisibleLoudness", FileView.Config.ColumnVisibleLoudness);

                // Widths are read as double, matching the type of the current values used as
                // defaults.
                FileView.Config.ColumnWidthIsEdited = (double)file.ParseElement("ColumnWidthIsEdited", FileView.Config.ColumnWidthIsEdited);
                FileView.Config.ColumnWidthFilename = (double)file.ParseElement("ColumnWidthFilename", FileView.Config.ColumnWidthFilename);
                FileView.Config.ColumnWidthDuration = (double)file.ParseElement("ColumnWidthDuration", FileView.Config.ColumnWidthDuration);
                FileView.Config.ColumnWidthChannelCount = (double)file.ParseElement("ColumnWidthChannelCount", FileView.Config.ColumnWidthChannelCount);
                FileView.Config.ColumnWidthBit = (double)file.ParseElement("ColumnWidthBit", FileView.Config.ColumnWidthBit);
                FileView.Config.ColumnWidthSampleRate = (double)file.ParseElement("ColumnWidthSampleRate", FileView.Config.ColumnWidthSampleRate);
                FileView.Config.ColumnWidthLoudness = (double)file.ParseElement("ColumnWidthLoudness", FileView.Config.ColumnWidthLoudness);
                FileView.Config.ColumnWidthWave = (double)file.ParseElement("ColumnWidthWave", FileView.Config.ColumnWidthWave);
                FileView.Config.ColumnWidthGain = (double)file.ParseElement("ColumnWidthGain", FileView.Config.ColumnWidthGain);

                FileView.Config.AutoPlay = (bool)file.ParseElement("AutoPlay", FileView.Config.AutoPlay);

                // The saved order is kept, newest first.
                FileView.Config.RecentReferences.Clear();
                // Elements over the sequence also covers a missing RecentReferences group, which
                // yields no items and leaves the list empty.
                foreach (var r in file.Elements("RecentReferences").Elements("RecentReference"))
                {
                    // A fresh RecentReference supplies the default for any attribute that is
                    // missing or does not parse.
                    var recent = new FileView.RecentReference();

                    recent.Filename = (string)r.ParseAttribute("Filename", recent.Filename);
                    recent.GainDecibel = (float)r.ParseAttribute("GainDecibel", recent.GainDecibel);
                    // PlayStart and PlayEnd are whole numbers, so text such as "1.5" fails to
                    // parse and the default of RecentReference is kept.
                    recent.PlayStart = (int)r.ParseAttribute("PlayStart", recent.PlayStart);
                    recent.PlayEnd = (int)r.ParseAttribute("PlayEnd", recent.PlayEnd);

                    // Items are added in document order, which is the order SaveSettings wrote
                    // them.
                    FileView.Config.RecentReferences.Add(recent);
                }
            }
            catch (Exception)
            {
                // An unreadable file is ignored.
            }
        }

        /// <summary>
        /// Writes the settings file. BounceDialog and EditDialog settings last for the process only
        /// and are not saved.
        /// </summary>
        private void SaveSettings()
        {
            var doc = new XDocument();
            // LoadSettings looks only at the group elements under the root and never checks the
            // root's name.
            doc.Add(new XElement("VoltSetting"));

            //BassManager
            var bass = new XElement("BassManager");
            // The group names here must match the ones LoadSettings reads, or that group's values
            // fall back to their defaults.
            doc.Root.Add(bass);
            // Numbers and booleans are written in XML's culture-independent form, for example
            // 48000, 0.5 or true, which LoadSettings reads back with the invariant culture.
            bass.Add(new XElement("DefaultPlaybackDeviceID", BassManager.DefaultPlaybackDeviceID));
            // A null name is written as an empty element and comes back as an empty string.
            bass.Add(new XElement("DefaultPlaybackDeviceName", BassManager.DefaultPlaybackDeviceName));
            bass.Add(new XElement("DefaultPlaybackFrequency", BassManager.DefaultPlaybackFrequency));

            //WaveModel
            var wave = new XElement("WaveModel");
            doc.Root.Add(wave);
            wave.Add(new XElement("GainChangeIntervalSmall", WaveModel.Config.GainChangeIntervalSmall));
            wave.Add(new XElement("GainChangeIntervalLarge", WaveModel.Config.GainChangeIntervalLarge));
            wave.Add(new XElement("TargetLoudnessDecibel", WaveModel.Config.TargetLoudnessDecibel));
            wave.Add(new XElement("LoudnessAllowanceDecibel", WaveModel.Config.LoudnessAllowanceDecibel));
            wave.Add(new XElement("CheckWithinAllowance", WaveModel.Config.CheckWithinAllowance));

            //WaveManager
            var manager = new XElement("WaveManager");
            doc.Root.Add(manager);
            // Paired with the CacheClearDays element read in LoadSettings.
            manager.Add(new XElement("CacheClearDays", WaveManager.Config.CacheClearDays));

            //MainWindow
            var main = new XElement("MainWindow");
            doc.Root.Add(main);
            // An empty string is saved as an empty element and read back as empty, so "no external
            // program" survives the round trip.
            main.Add(new XElement("ExternalApplication", Config.ExternalApplication));

            //FileView
            var file = new XElement("FileView");
            doc.Root.Add(file);
            file.Add(new XElement("ColumnVisibleDuration", FileView.Config.ColumnVisibleDuration));
            file.Add(new XElement("ColumnVisibleChannelCount", FileView.Config.ColumnVisibleChannelCount));
            file.Add(new XElement("ColumnVisibleBit", FileView.Config.ColumnVisibleBit));
            file.Add(new XElement("ColumnVisibleSampleRate", FileView.Config.ColumnVisibleSampleRate));
            file.Add(new XElement("ColumnVisibleLoudness", FileView.Config.ColumnVisibleLoudness));

            file.Add(new XElement("ColumnWidthIsEdited", FileView.Config.ColumnWidthIsEdited));
            file.Add(new XElement("ColumnWidthFilename", FileView.Config.ColumnWidthFilename));
            file.Add(new XElement("ColumnWidthDuration", FileView.Config.ColumnWidthDuration));
            file.Add(new XElement("ColumnWidthChannelCount", FileView.Config.ColumnWidthChannelCount));
            file.Add(new XElement("ColumnWidthBit", FileView.Config.ColumnWidthBit));
            file.Add(new XElement("ColumnWidthSampleRate", FileView.Config.ColumnWidthSampleRate));
            file.Add(new XElement("ColumnWidthLoudness", FileView.Config.ColumnWidthLoudness));
            file.Add(new XElement("ColumnWidthWave", FileView.Config.ColumnWidthWave));
            file.Add(new XElement("ColumnWidthGain", FileView.Config.ColumnWidthGain));

            file.Add(new XElement("AutoPlay", FileView.Config.AutoPlay));

            // The list is written in its current order, so the next start rebuilds it the same
            // way.
            var recents = new XElement("RecentReferences");
            file.Add(recents);
            foreach (var recent in FileView.Config.RecentReferences)
            {
                var recentElement = new XElement("RecentReference");
                recents.Add(recentElement);
                // Attributes rather than child elements, matching the ParseAttribute calls in
                // LoadSettings.
                recentElement.Add(new XAttribute("Filename", recent.Filename));
                recentElement.Add(new XAttribute("GainDecibel", recent.GainDecibel));
                recentElement.Add(new XAttribute("PlayStart", recent.PlayStart));
                recentElement.Add(new XAttribute("PlayEnd", recent.PlayEnd));
            }

            // Only creating the folder and writing the file are guarded; a failure is shown, and
            // closing goes on without saved settings.
            try
            {
                // CreateDirectory also creates any missing parent folders of AppDataDirectory.
                if (Directory.Exists(Config.AppDataDirectory) == false)
                {
                    Directory.CreateDirectory(Config.AppDataDirectory);
                }

                doc.Save(Path.Combine(Config.AppDataDirectory, SETTING_FILE_NAME));
            }
            catch (Exception e)
            {
                // The exception's own message is shown, without a title.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Runs the command bound to a shortcut key. Returns false when the key has no command.
        /// </summary>
        private bool ExecuteShortcut(ModifierKeys modifiers, Key key)
        {
            // Modifiers must match exactly, so Ctrl+Alt+S or Shift+Space match no case and return
            // false.
            if (modifiers == ModifierKeys.None)
            {
                switch (key)
                {
                    // Space plays the current file through the view, like the Play menu item.
                    case Key.Space:
                        fileView.Play();
                        return true;
                    case Key.Escape:
                        fileView.Stop();
                        return true;
                    case Key.Delete:
                        // Delete goes to the view, which acts on the current selection.
                        fileView.Delete();
                        return true;
                    case Key.F5:
                        fileView.Reload();
                        return true;
                }
            }
            else if (modifiers == ModifierKeys.Control)
            {
                switch (key)
                {
                    case Key.N:
                        NewProject();
                        return true;
                    case Key.O:
                        OpenProject();
                        return true;
                    case Key.S:
                        SaveProject(false);
                        return true;
                    case Key.Z:
                        fileView.Undo();
                        return true;
                    case Key.Y:
                        fileView.Redo();
                        return true;
                    case Key.C:
                        fileView.CopyToClipboard();
                        return true;
                    case Key.A:
                        fileView.SelectAll();
                        return true;
                    case Key.Up:
                        // Ctrl+Up and Ctrl+Down use the small interval, and Ctrl+Shift+Up and
                        // Ctrl+Shift+Down the large one, read at each key press.
                        fileView.ChangeGain(WaveModel.Config.GainChangeIntervalSmall);
                        return true;
                    case Key.Down:
                        fileView.ChangeGain(-WaveModel.Config.GainChangeIntervalSmall);
                        return true;
                }
            }
            else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                switch (key)
                {
                    case Key.S:
                        // Ctrl+Shift+S is Save As, while plain Ctrl+S saves under the current
                        // name.
                        SaveProject(true);
                        return true;
                    case Key.Up:
                        fileView.ChangeGain(WaveModel.Config.GainChangeIntervalLarge);
                        return true;
                    case Key.Down:
                        fileView.ChangeGain(-WaveModel.Config.GainChangeIntervalLarge);
                        return true;
                }
            }

            // False leaves the key unhandled, so it reaches the focused control as usual.
            return false;
        }

        #endregion

        #region Window Event

        /// <summary>
        /// PreviewKeyDown tunnels from the window down to the focused element, so a bound key is
        /// taken before any control sees it; Ctrl+A, for example, selects all rows even when a text
        /// box has the focus.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pressed while the menu has the focus are left to the menu.
            if (mainMenu.IsKeyboardFocusWithin == true)
            {
                return;
            }

            // Keyboard.Modifiers is read at the moment of the key press, so held Ctrl and Shift
            // select the group of shortcuts.
            if (ExecuteShortcut(Keyboard.Modifiers, e.Key) == true)
            {
                // Handled stops the key from reaching the focused control after the shortcut has
                // run.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Offers to save an edited project. Cancel, or a save that does not happen, keeps the
        /// window open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // An unedited project closes without a question.
            if (fileView.IsEdited == false)
            {
                return;
            }

            // Yes saves, No discards, and Cancel or closing the box keeps the window open.
            switch (MessageBox.Show("Save changes to '" + GetProjectName() + "'?", "Volt", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation))
            {
                case MessageBoxResult.Yes:
                    // Save returns false when nothing was written, and the window then stays open,
                    // so no edits are lost.
                    if (fileView.Save(false) == false)
                    {
                        e.Cancel = true;
                    }
                    break;
                case MessageBoxResult.No:
                    break;
                // Covers Cancel and a box closed without an answer.
                default:
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// Closed runs only when Closing was not cancelled, so any save question has already been
        /// answered.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // The current reference goes into the recent list before the settings are saved.
            fileView.UpdateRecentReference();
            // SaveSettings shows its own errors, so shut-down below always runs.
            SaveSettings();

            // Work and playback are stopped first, then WaveManager is closed and BassManager
            // freed last, the reverse of Initialize and Open in the constructor.
            WaveManager.Cancel();
            BassManager.StopAll();
            WaveManager.Close();
            BassManager.Free();
        }

        #endregion

        #region File Menu

        private void newMenuItem_Click(object sender, RoutedEventArgs e)
        {
            NewProject();
        }

        private void openMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenProject();
        }

        /// <summary>
        /// Same action as Ctrl+S.
        /// </summary>
        private void saveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveProject(false);
        }

        private void saveAsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveProject(true);
        }

        private void addFilesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = AUDIO_FILE_FILTER;
            // Several files can be picked at once; they are all passed together to AddFiles.
            dialog.Multiselect = true;

            if (dialog.ShowDialog(this) == true)
            {
                fileView.AddFiles(dialog.FileNames.ToList());
            }
        }

        private void addFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker, shown without an owner window.
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select folder to add.";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The folder path goes to AddFiles as a one-item list, the same method that takes
                // file names.
                fileView.AddFiles(new List<string> { dialog.SelectedPath });
            }
        }

        private void exportCSVMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.OutputCSV();
        }

        private void bounceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The selection is bounced, or every file when nothing is selected.
            List<WaveModel> models;
            if (fileView.SelectedCount > 0)
            {
                // Only the selected models are bounced here, even when many files are loaded.
                models = fileView.SelectedModels;
            }
            else
            {
                models = fileView.AllModels;
            }

            // BounceDialog reads the first model, so an empty list is not passed.
            if (models.Any() == true)
            {
                // Shown modally with this window as owner, so the main window waits until the
                // dialog closes.
                new BounceDialog().ShowDialog(this, models);
            }
        }

        private void exitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, so Exit asks the same unsaved-changes question as the window's
            // close button.
            Close();
        }

        #endregion

        #region Edit Menu

        private void undoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Undo();
        }

        private void redoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Redo();
        }

        private void copyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.CopyToClipboard();
        }

        private void copyPathMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.CopyPathToClipboard();
        }

        private void selectAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.SelectAll();
        }

        private void deleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Delete();
        }

        #endregion

        #region Play Menu

        private void playMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Other code can change the value while the menu is closed.
            autoPlayMenuItem.IsChecked = FileView.Config.AutoPlay;
        }

        private void playMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Same action as the Space key.
            fileView.Play();
        }

        private void playReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.PlayReference();
        }

        private void stopMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Stop();
        }

        private void scrollToPlayingFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ScrollToPlayingFile();
        }

        private void autoPlayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Toggled in the static config, which SaveSettings writes on close.
            FileView.Config.AutoPlay = !FileView.Config.AutoPlay;
            // The check mark is set from the new value, so the menu and the config agree.
            autoPlayMenuItem.IsChecked = FileView.Config.AutoPlay;
        }

        #endregion

        #region Gain Menu

        // The intervals are read on each click, because SettingDialog can change them.

        private void gainUpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ChangeGain(WaveModel.Config.GainChangeIntervalSmall);
        }

        private void gainDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ChangeGain(-WaveModel.Config.GainChangeIntervalSmall);
        }

        private void gainUpLargeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ChangeGain(WaveModel.Config.GainChangeIntervalLarge);
        }

        private void gainDownLargeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ChangeGain(-WaveModel.Config.GainChangeIntervalLarge);
        }

        private void setGainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.SetGain();
        }

        private void setMaxGainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // False and true select the two Set Max Gain variants; true is the one that keeps the
            // relations between files.
            fileView.SetMaxGain(false);
        }

        private void setMaxGainKeepingRelationsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.SetMaxGain(true);
        }

        private void resetGainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ResetGain();
        }

        private void normalizeAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The three Normalize items differ only in the NormalizeTypes value passed to the
            // view.
            fileView.Normalize(FileView.NormalizeTypes.All);
        }

        private void normalizeAllToTargetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Normalize(FileView.NormalizeTypes.AllToTarget);
        }

        private void normalizeAllToReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Normalize(FileView.NormalizeTypes.AllToReference);
        }

        #endregion

        #region Regions Menu

        private void regionsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Other code can change the values while the menu is closed.
            splitModeMenuItem.IsChecked = WaveView.Config.IsSplitMode;
            usePlayRangeMenuItem.IsChecked = WaveModel.Config.UsePlayRange;
        }

        private void splitRegionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.SplitRegions();
        }

        private void quickSplitRegionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.QuickSplitRegions();
        }

        private void normalizeRegionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.NormalizeRegions();
        }

        private void resetAllRegionGainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ResetAllRegionGain();
        }

        private void clearRegionsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ClearRegions();
        }

        private void splitModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Split mode is a static WaveView setting, so it applies to every wave view at once.
            WaveView.Config.IsSplitMode = !WaveView.Config.IsSplitMode;
            splitModeMenuItem.IsChecked = WaveView.Config.IsSplitMode;

            // The bars are redrawn at once, because their look depends on this mode.
            fileView.UpdateBars();
        }

        private void usePlayRangeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // UsePlayRange is a static WaveModel setting that applies to all models.
            WaveModel.Config.UsePlayRange = !WaveModel.Config.UsePlayRange;
            usePlayRangeMenuItem.IsChecked = WaveModel.Config.UsePlayRange;

            // Redrawn so the bars show the play range state right away.
            fileView.UpdateBars();
        }

        #endregion

        #region Reference Menu

        private void setReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Reference commands go to the view, which holds the current reference.
            fileView.SetReference();
        }

        private void setSelectedToReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.SetSelectedToReference();
        }

        private void clearReferenceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ClearReference();
        }

        /// <summary>
        /// Rebuilds the recent list each time it opens, with the current reference first.
        /// </summary>
        private void recentReferencesMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Called first, so the list reflects the current reference before it is shown.
            fileView.UpdateRecentReference();

            // Cleared on each open, so items are not added twice.
            recentReferencesMenuItem.Items.Clear();

            foreach (var recent in FileView.Config.RecentReferences)
            {
                // Underscores are doubled, so they are shown instead of read as access keys.
                var menu = new MenuItem() { Header = recent.Filename.Replace("_", "__") };
                // The name is copied when the menu is built, so each item keeps the file it shows
                // even if the list changes later.
                string filename = recent.Filename;
                menu.Click += (s, _e) =>
                {
                    fileView.SetReference(filename);
                };
                recentReferencesMenuItem.Items.Add(menu);
            }

            // An item is kept, so the submenu can still open next time.
            if (recentReferencesMenuItem.Items.Count == 0)
            {
                // The placeholder is disabled, so clicking it does nothing.
                recentReferencesMenuItem.Items.Add(new MenuItem() { Header = "(Empty)", IsEnabled = false });
            }
        }

        #endregion

        #region Tools Menu

        private void reloadMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.Reload();
        }

        private void showInExplorerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ShowInExplorer();
        }

        private void propertiesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            fileView.ShowProperty();
        }

        private void editInExternalMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The configured program is passed in; an empty value means none is configured.
            fileView.EditInExternal(Config.ExternalApplication);
        }

        private void settingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The target loudness and allowance may have changed.
            if (new SettingDialog().ShowDialog(this) == true)
            {
                // Only an OK result triggers the update; a cancelled dialog leaves the loudness
                // display as it was.
                fileView.UpdateLoudness();
            }
        }

        #endregion

        #region Help Menu

        private void aboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Modal with this window as owner.
            new AboutDialog().ShowDialog(this);
        }

        #endregion
    }
}
