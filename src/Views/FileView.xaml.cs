/*
 * Holds the user's list of audio files as WaveModel objects bound to listview, plus at most one
 * reference model shown in referenceListView, and turns menu, keyboard and mouse commands into
 * gain, region, playback, clipboard and file operations on them. The list is saved to and loaded
 * from an XML document, and most edits to the file list are pushed as BackupData entries onto
 * _backupDatas, where _backupIndex marks the last applied step, so Undo walks back and Redo
 * forward through the same list. Models are wired to this view's handlers when Load or AddFiles
 * adds them and unwired in Clear, and those handlers feed the edited flag, the load progress bar
 * and the history. Most commands first check whether referenceListView has keyboard focus and, if
 * so, act on the reference model alone without recording history. Column layout and recently used
 * reference settings live in the static Config class, shared by every FileView instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FrameworkLibrary.Components;
using Microsoft.Win32;
using System.Xml.Linq;
using Volt.Models;
using Volt.Components;
using Path = System.IO.Path;

namespace Volt.Views
{
    /// <summary>
    /// FileView.xaml の相互作用ロジック
    /// </summary>
    public partial class FileView : UserControl
    {
        /// <summary>
        /// Static settings shared by all FileView instances: column visibility and widths read by
        /// UpdateColumn and written back by header resizing, the auto-play switch, and a
        /// most-recent-first list of reference files with the gain and play range last used for
        /// each.
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// Visibility switches for the optional columns; UpdateColumn adds a column only when
            /// its switch is true, and the header context menu toggles them.
            /// </summary>
            public static bool ColumnVisibleDuration { get; set; }
            public static bool ColumnVisibleChannelCount { get; set; }
            public static bool ColumnVisibleBit { get; set; }
            public static bool ColumnVisibleSampleRate { get; set; }
            public static bool ColumnVisibleLoudness { get; set; }

            /// <summary>
            /// Column widths in WPF device-independent units, applied to both grid views by
            /// UpdateColumn and updated whenever a header is resized.
            /// </summary>
            public static double ColumnWidthIsEdited { get; set; }
            public static double ColumnWidthFilename { get; set; }
            public static double ColumnWidthDuration { get; set; }
            public static double ColumnWidthChannelCount { get; set; }
            public static double ColumnWidthBit { get; set; }
            public static double ColumnWidthSampleRate { get; set; }
            public static double ColumnWidthLoudness { get; set; }
            public static double ColumnWidthWave { get; set; }
            public static double ColumnWidthGain { get; set; }

            /// <summary>
            /// When true, selecting exactly one file that is not already playing starts playing it,
            /// as done in listview_SelectionChanged.
            /// </summary>
            public static bool AutoPlay { get; set; }

            /// <summary>
            /// The most recent entry sits at index 0; AddRecentRefernece keeps the order and the
            /// size limit, and ReferenceData reads this list to restore gain and play range when a
            /// file becomes the reference again.
            /// </summary>
            public static List<RecentReference> RecentReferences { get; private set; }

            public static int RecentReferenceMax { get; set; }

            static Config()
            {
                ColumnVisibleDuration = true;
                ColumnVisibleChannelCount = true;
                ColumnVisibleBit = true;
                ColumnVisibleSampleRate = true;
                ColumnVisibleLoudness = true;

                ColumnWidthIsEdited = 40;
                ColumnWidthFilename = 150;
                ColumnWidthDuration = 80;
                ColumnWidthChannelCount = 80;
                ColumnWidthBit = 60;
                ColumnWidthSampleRate = 100;
                ColumnWidthLoudness = 100;
                // The wave column is made 20 units wider than the wave image width configured in
                // WaveModel.Config.
                ColumnWidthWave = WaveModel.Config.WaveWidth + 20;
                ColumnWidthGain = 80;

                AutoPlay = false;

                RecentReferences = new List<RecentReference>();
                RecentReferenceMax = 10;
            }

            /// <summary>
            /// Records the current reference model's filename, gain and play range at the front of
            /// RecentReferences. A ReferenceData whose Model is null, meaning no reference is set,
            /// changes nothing.
            /// </summary>
            public static void AddRecentRefernece(ReferenceData data)
            {
                if (data.Model == null)
                {
                    return;
                }

                // Filenames match case-insensitively, so the same path written in different case
                // updates one entry instead of adding a second.
                var models = RecentReferences.Where(x => String.Compare(x.Filename, data.Model.Filename, true) == 0);

                // An existing entry takes the new values and moves to index 0; otherwise a new
                // entry is inserted there. Example: list [B, A, C] with reference A becomes [A, B,
                // C] holding A's current gain and range.
                if (models.Any())
                {
                    var model = models.First();
                    model.GainDecibel = data.Model.GainDecibel;
                    model.PlayStart = data.Model.PlayStart;
                    model.PlayEnd = data.Model.PlayEnd;

                    RecentReferences.Remove(model);
                    RecentReferences.Insert(0, model);
                }
                else
                {
                    var model = new RecentReference();
                    model.Filename = data.Model.Filename;
                    model.GainDecibel = data.Model.GainDecibel;
                    model.PlayStart = data.Model.PlayStart;
                    model.PlayEnd = data.Model.PlayEnd;

                    RecentReferences.Insert(0, model);
                }

                // Each call adds at most one entry, so removing only the oldest keeps the list at
                // RecentReferenceMax as long as it was within the limit beforehand. With the
                // default of 10, an eleventh distinct file drops the entry at the end.
                if (RecentReferences.Count > RecentReferenceMax)
                {
                    RecentReferences.Remove(RecentReferences.Last());
                }
            }

            /// <summary>
            /// Removes the first case-insensitive filename match; when there is no match the list
            /// is left unchanged.
            /// </summary>
            public static void RemoveRecentRefernece(string filename)
            {
                var models = RecentReferences.Where(x => String.Compare(x.Filename, filename, true) == 0);
                if (models.Any())
                {
                    RecentReferences.Remove(models.First());
                }
            }
        }

        /// <summary>
        /// One undoable step. What OldValue and NewValue hold depends on Action: a
        /// List&lt;float&gt; of gains in the same order as Models for ChangeGain, a
        /// List&lt;List&lt;RegionData&gt;&gt; with one region list per model for ChangeRegion and
        /// ChangeRegionAndGain, a single RegionData for ChangePlayRange, and null for Add and
        /// Remove. OldGainDecibels and NewGainDecibels are read only for ChangeRegionAndGain.
        /// </summary>
        public class BackupData
        {
            public enum ActionTypes
            {
                Add,
                Remove,
                ChangeGain,
                ChangeRegion,
                ChangePlayRange,
                ChangeRegionAndGain,
            }

            public ActionTypes Action;
            /// <summary>
            /// Holds the model objects themselves, so Undo and Redo act on the same instances the
            /// list shows, and Undo finds earlier entries for a model by reference with Contains.
            /// </summary>
            public List<WaveModel> Models;
            public object OldValue;
            public object NewValue;
            public List<float> OldGainDecibels;
            public List<float> NewGainDecibels;

            public BackupData(ActionTypes action, List<WaveModel> models, object oldValue, object newValue, List<float> oldGainDecibels, List<float> newGainDecibels)
            {
                Action = action;
                Models = models;
                OldValue = oldValue;
                NewValue = newValue;
                OldGainDecibels = oldGainDecibels;
                NewGainDecibels = newGainDecibels;
            }
        }

        /// <summary>
        /// Saved settings of one file that has been used as the reference. A new entry starts with
        /// 0 dB and a play range from 0 to WaveModel.Config.WaveWidth - 1, the span of the
        /// configured wave width.
        /// </summary>
        public class RecentReference
        {
            public string Filename { get; set; }

            public float GainDecibel { get; set; }

            public int PlayStart { get; set; }

            public int PlayEnd { get; set; }

            public RecentReference()
            {
                Filename = string.Empty;
                GainDecibel = 0;
                PlayStart = 0;
                PlayEnd = WaveModel.Config.WaveWidth - 1;
            }
        }

        /// <summary>
        /// Holds the single reference model inside a WaveModelCollection so it can serve as
        /// referenceListView's ItemsSource. Each replace or clear first writes the outgoing model's
        /// settings to Config.RecentReferences, so switching references keeps the last gain and
        /// range of each.
        /// </summary>
        public class ReferenceData
        {
            private WaveModelCollection _models = new WaveModelCollection();
            public WaveModelCollection Source
            {
                get
                {
                    return _models;
                }
            }
            /// <summary>
            /// First model of the collection, or null when no reference is set.
            /// </summary>
            public WaveModel Model
            {
                get
                {
                    return _models.FirstOrDefault();
                }
            }

            /// <summary>
            /// Makes filename the reference and returns true, or returns false and leaves the
            /// current reference untouched when GetFileInfo fails. Order matters: the outgoing
            /// reference is recorded first, the new model then picks up any gain and play range
            /// stored for its filename, and only after it has replaced the old model is it recorded
            /// at the front of the recent list.
            /// </summary>
            public bool SetReference(string filename)
            {
                //新しくモデルを生成
                var model = new WaveModel(filename, false);
                if (model.GetFileInfo())
                {
                    //_modelsに何かあったらRecentReferencesに追加
                    if (_models.Any())
                    {
                        Config.AddRecentRefernece(this);
                    }

                    //Gainを調整
                    var recent = Config.RecentReferences.Where(x => String.Compare(filename, x.Filename, true) == 0);
                    if (recent.Any())
                    {
                        model.SetGainDecibel(recent.First().GainDecibel, true);
                        model.SetPlayRange(recent.First().PlayStart, recent.First().PlayEnd, false);
                    }

                    model.IsReference = true;
                    _models.Clear();
                    _models.Add(model);

                    // Puts the new file at index 0 of the recent list with the settings it now
                    // has.
                    Config.AddRecentRefernece(this);

                    // Starts loading the wave data through WaveManager without waiting for it; the
                    // method returns true before loading ends.
                    WaveManager.GetWaveAsync(model);

                    return true;
                }
                return false;
            }

            /// <summary>
            /// Restores a reference from a saved entry, applying its gain and play range directly
            /// to the new model. Unlike the filename overload, it records only the outgoing model,
            /// not the new one, and reports nothing when GetFileInfo fails.
            /// </summary>
            public void SetReference(RecentReference recent)
            {
                var model = new WaveModel(recent.Filename, false);
                if (model.GetFileInfo())
                {
                    model.IsReference = true;
                    model.SetGainDecibel(recent.GainDecibel, true);
                    model.SetPlayRange(recent.PlayStart, recent.PlayEnd, false);

                    if (_models.Any())
                    {
                        Config.AddRecentRefernece(this);
                    }
                    _models.Clear();
                    _models.Add(model);

                    WaveManager.GetWaveAsync(model);
                }
            }

            /// <summary>
            /// Saves the current reference's settings to the recent list before emptying the
            /// collection; with no reference set nothing happens.
            /// </summary>
            public void ClearReference()
            {
                if (_models.Any())
                {
                    Config.AddRecentRefernece(this);
                    _models.Clear();
                }
            }
        }

        public WaveModelCollection Models { get; private set; }

        public string Filename { get; private set; }

        /// <summary>
        /// Reset to null by Clear; the reference model shown in the panel is held by
        /// _referenceData, not by this property.
        /// </summary>
        public WaveModel Reference { get; private set; }

        /// <summary>
        /// Changed only through SetIsEdited, which raises IsEditedChanged when the value flips.
        /// </summary>
        public bool IsEdited { get; private set; }

        public int SelectedCount { get { return listview.SelectedItems.Count; } }

        public WaveModel SelectedModel { get { return listview.SelectedItem as WaveModel; } }

        /// <summary>
        /// Copy of the selection in listview.SelectedItems order, which is not necessarily list
        /// order; later selection changes do not alter the returned list.
        /// </summary>
        public List<WaveModel> SelectedModels
        {
            get
            {
                List<WaveModel> models = new List<WaveModel>();
                foreach (var item in listview.SelectedItems)
                {
                    models.Add(item as WaveModel);
                }
                return models;
            }
        }

        /// <summary>
        /// Snapshot copy of Models, so callers can iterate it while the collection itself changes.
        /// </summary>
        public List<WaveModel> AllModels
        {
            get
            {
                List<WaveModel> models = new List<WaveModel>();
                foreach (var m in Models)
                {
                    models.Add(m);
                }
                return models;
            }
        }

        /// <summary>
        /// Filenames of the selected models, sorted with the default string comparer; ShowProperty
        /// passes this sorted list on.
        /// </summary>
        public List<string> SelectedFiles
        {
            get
            {
                List<string> files = new List<string>();
                foreach (WaveModel m in SelectedModels)
                {
                    files.Add(m.Filename);
                }
                files.Sort();
                return files;
            }
        }

        /// <summary>
        /// Sort arrow currently visible in a column header; GridViewColumnHeader_Click hides it
        /// when another header is clicked.
        /// </summary>
        private Polygon _arrow;
        /// <summary>
        /// Drag state shared by the ListViewItem mouse-down and mouse-up handlers and
        /// listview_PreviewMouseMove: where the press happened, which row was pressed, and whether
        /// a file drag may start.
        /// </summary>
        private Point _mouseDownPoint = new Point();
        private ListViewItem _mouseDownItem = null;
        private bool _dragging = false;

        public event EventHandler IsEditedChanged;

        /// <summary>
        /// Path of the last model or reference started by Play or PlayReference;
        /// ScrollToPlayingFile looks it up, and Undo and Redo clear it when they stop playback.
        /// </summary>
        private string _lastPlayingFile = string.Empty;

        /// <summary>
        /// Undo history. _backupIndex points at the last applied entry and is -1 when none is;
        /// entries above it are steps Redo can reapply until AddBackupData discards them. Save,
        /// Load and Clear empty it.
        /// </summary>
        private List<BackupData> _backupDatas = new List<BackupData>();
        private int _backupIndex = -1;

        /// <summary>
        /// True while AddFiles is going through its files. Clear sets it false to stop that loop,
        /// and model_HasWaveChanged keeps the progress bar open while it is true.
        /// </summary>
        private bool _fileAdding = false;

        /// <summary>
        /// Modes of Normalize: All matches every file to the quietest and then raises them
        /// together, AllToTarget sets each to the configured target loudness, AllToReference sets
        /// each to the reference model's loudness.
        /// </summary>
        public enum NormalizeTypes
        {
            All,
            AllToTarget,
            AllToReference,
        }

        private ReferenceData _referenceData = new ReferenceData();

        public FileView()
        {
            InitializeComponent();

            Models = new WaveModelCollection();
            Filename = string.Empty;
            Reference = null;
            IsEdited = false;

            // WaveManager reports unreadable files here; HasWave false drops the model from the
            // progress counts and from the clipboard and drag file lists, while null counts as
            // still loading.
            WaveManager.FindInvalidFile += (m) =>
                {
                    m.HasWave = false;
                };

            listview.ItemsSource = Models;
            referenceListView.ItemsSource = _referenceData.Source;

            Loaded += (s, e) =>
                {
                    UpdateColumn();
                };

            ContextMenuOpening += (s, e) =>
                {
                    //WaveViewのRegionGain変更を監視して、表示をキャンセル
                    if (WaveView.IsRegionGainChanging == true)
                    {
                        e.Handled = true;
                    }
                };
        }

        /// <summary>
        /// Shows the progress bar with counts taken from the current models: the maximum excludes
        /// files marked invalid and the value counts loaded ones. Example: five models with two
        /// loaded, one invalid and two pending give 2 / 4.
        /// </summary>
        private void StartProgress()
        {
            Cursor = Cursors.Wait;
            progressDock.Visibility = Visibility.Visible;

            progressbar.Maximum = Models.Where(x => (x.HasWave == true || x.HasWave == null)).Count();
            progressbar.Value = Models.Where(x => x.HasWave == true).Count();
            progressTextBlock.Text = progressbar.Value.ToString() + " / " + progressbar.Maximum.ToString();
        }

        private void EndProgress()
        {
            Cursor = null;
            progressDock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 読み込みを開始します。
        /// </summary>
        /// <param name="filename">読み込むファイル名を取得します。</param>
        /// <returns>読み込めればtrue、読み込めなければfalseを返します。falseの場合は編集状態が変更されます。</returns>
        public bool Load(string filename)
        {
            //保存済みかを確認
            if (IsEdited == true)
            {
                // The prompt names the current file without its extension, or (Untitled) for a
                // list never saved; answering anything but Yes returns false with nothing changed.
                string title = Path.ChangeExtension(Path.GetFileName(Filename), null);
                if (title == string.Empty)
                {
                    title = "(Untitled)";
                }
                if (MessageBox.Show("Close '" + title + "' without saving changes?", "Volt", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            //ファイルが開けるかを確認
            if (File.Exists(filename) == false)
            {
                return false;
            }

            //xmlをロードしてデータを取得
            try
            {
                // XDocument.Load runs before Clear, so a file that cannot be parsed leaves the
                // current list as it was; an exception after Clear leaves the view cleared or
                // partly filled.
                var xml = XDocument.Load(filename);

                Clear();

                StartProgress();

                //Settingを取得
                if (xml.Root.Descendants("Setting").Any() == true)
                {
                    // The reference is read from the Refernece attribute of the first Setting
                    // element, the name Save writes; it is set by filename, so its gain and play
                    // range come from the recent list.
                    string reference = (string)xml.Root.Descendants("Setting").First().ParseAttribute("Refernece", string.Empty);
                    if (reference != string.Empty)
                    {
                        SetReference(reference);
                    }
                }

                //モデル生成
                foreach (var file in xml.Root.Descendants("File"))
                {
                    // Each File element becomes a model; stored regions, gain and play range are
                    // applied before the edit and history handlers are attached.
                    var model = new WaveModel((string)file.ParseElement("Filename", string.Empty), false);
                    model.HasWaveChanged += model_HasWaveChanged;
                    Models.Add(model);

                    //各データ取得
                    if (file.Descendants("Region").Any() == true)
                    {
                        // Stored regions replace the model's default ones; a File without Region
                        // elements keeps the regions the model was constructed with.
                        model.Regions.Clear();

                        foreach (var r in file.Descendants("Region"))
                        {
                            var range = new WaveModel.RegionData();

                            range.Start = (int)r.ParseAttribute("Start", range.Start);
                            range.End = (int)r.ParseAttribute("End", range.End);
                            range.Gain = (float)r.ParseAttribute("Gain", range.Gain);

                            model.Regions.Add(range);
                        }
                    }

                    model.SetGainDecibel((float)file.ParseElement("GainDecibel", model.GainDecibel), true);

                    model.SetPlayRange((int)file.ParseElement("PlayStart", model.PlayStart), (int)file.ParseElement("PlayEnd", model.PlayEnd), false);

                    // Clears the edit flag raised by applying the stored values, so a freshly
                    // loaded list shows no file as edited.
                    model.ResetIsEdited();

                    // Attached after the stored values are applied and reset, so applying them
                    // cannot reach model_IsEditedChanged or add entries to the history.
                    model.IsEditedChanged += new EventHandler(model_IsEditedChanged);

                    model.SplitRegionChanging += new EventHandler(model_SplitRegionChanging);
                    model.SplitRegionChanged += new WaveModel.SplitRegionChangedHandler(model_SplitRegionChanged);
                    model.PlayRangeChanged += new WaveModel.PlayRangeChangedHandler(model_PlayRangeChanged);
                }

                // An empty file list ends the load with false, yet Clear has already emptied the
                // view, any stored reference has been set, and Filename stays empty.
                if (Models.Any() == true)
                {
                    // Loading starts for all models at once; the bar is reset to 0 of the model
                    // count, and model_HasWaveChanged recalculates it as files finish.
                    WaveManager.GetWaveAsync(Models);

                    //プログレスバー初期化
                    progressDock.Visibility = Visibility.Visible;
                    progressbar.Maximum = Models.Count();
                    progressbar.Value = 0;
                    progressTextBlock.Text = progressbar.Value.ToString() + " / " + progressbar.Maximum.ToString();

                    Filename = filename;
                }
                else
                {
                    EndProgress();
                    return false;
                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }

            // A successful load starts unedited with an empty history, which Clear has already
            // reset.
            SetIsEdited(false);

            UpdateStatusText();

            return true;
        }

        /// <summary>
        /// 現在の状態を保存します。
        /// </summary>
        /// <param name="saveAs">saveAsファイル指定での保存かを指定します。</param>
        /// <returns>保存できればtrue、保存できなければfalseを返します。falseの場合は編集状態が変更されます。</returns>
        public bool Save(bool saveAs)
        {
            // Three paths: Save As needs an existing Filename and shows the dialog; plain Save on
            // an untitled list shows the dialog only when there are edits; plain Save on a named
            // list writes without a dialog, again only when edited. Each returns false without
            // writing when its condition fails or the dialog is cancelled.
            if (Filename == string.Empty || saveAs == true)
            {
                if (saveAs == true)
                {
                    if (Filename == string.Empty)
                    {
                        return false;
                    }
                }
                else
                {
                    if (IsEdited == false)
                    {
                        return false;
                    }
                }

                //保存ダイアログ取得して、ファイル名取得
                var dialog = new SaveFileDialog();
                dialog.Filter = "*.vlt|*.vlt";
                // The dialog suggests the current file name; for an untitled list the suggested
                // name is empty.
                dialog.FileName = Path.GetFileName(Filename);
                if (dialog.ShowDialog(Application.Current.MainWindow) == true)
                {
                    // Filename takes the chosen path before the document is written, so it points
                    // at the new path even if the write below does not succeed.
                    Filename = dialog.FileName;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (IsEdited == false)
                {
                    return false;
                }
            }

            Cursor = Cursors.Wait;

            //xmlにデータ保存
            var doc = new XDocument();
            doc.Add(new XElement("VoltData"));

            // Root children are appended in order, so Elements().Last() below refers to Setting
            // here and to Files inside the loop.
            doc.Root.Add(new XElement("Setting"));

            //リファレンスのファイル名
            if (referenceListView.Visibility == System.Windows.Visibility.Visible)
            {
                doc.Root.Elements().Last().Add(new XAttribute("Refernece", _referenceData.Model.Filename));
            }

            //ファイル情報
            doc.Root.Add(new XElement("Files"));

            foreach (var model in Models)
            {
                //ファイル名
                var fileElement = new XElement("File");
                doc.Root.Elements().Last().Add(fileElement);

                fileElement.Add(new XElement("Filename", model.Filename));

                fileElement.Add(new XElement("GainDecibel", model.GainDecibel));

                fileElement.Add(new XElement("PlayStart", model.PlayStart));
                fileElement.Add(new XElement("PlayEnd", model.PlayEnd));

                //分割情報
                var rangesElement = new XElement("Regions");
                fileElement.Add(rangesElement);

                foreach (var range in model.Regions)
                {
                    var rangeElement = new XElement("Region");
                    rangesElement.Add(rangeElement);
                    rangeElement.Add(new XAttribute("Start", range.Start));
                    rangeElement.Add(new XAttribute("End", range.End));
                    rangeElement.Add(new XAttribute("Gain", range.Gain));
                }

                // Each model's edit flag is cleared while the document is being built, before the
                // write is attempted.
                model.ResetIsEdited();
            }

            try
            {
                doc.Save(Filename);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
            finally
            {
                Cursor = null;
            }

            // A successful write empties the history, so Undo cannot step back across a save.
            _backupDatas.Clear();
            _backupIndex = -1;

            SetIsEdited(false);

            return true;
        }

        /// <summary>
        /// 現在のモデルをすべてクリアします。
        /// </summary>
        public void Clear()
        {
            // Stops an AddFiles loop that is still running, since it checks this flag before each
            // file.
            _fileAdding = false;

            // Calls WaveManager.Cancel before the models are unwired and dropped.
            WaveManager.Cancel();

            // Handlers are detached so dropped models no longer mark this view edited, move its
            // progress bar or add history entries.
            foreach (var model in Models)
            {
                model.IsEditedChanged -= model_IsEditedChanged;

                model.HasWaveChanged -= model_HasWaveChanged;

                model.SplitRegionChanging -= model_SplitRegionChanging;
                model.SplitRegionChanged -= model_SplitRegionChanged;
                model.PlayRangeChanged -= model_PlayRangeChanged;
            }

            Models.Clear();
            Filename = string.Empty;
            // Only the Reference property is reset here; the reference panel and _referenceData
            // keep their model.
            Reference = null;

            // The history belongs to the cleared list, as Save empties it.
            _backupDatas.Clear();
            _backupIndex = -1;

            SetIsEdited(false);

            _lastPlayingFile = string.Empty;

            EndProgress();

            UpdateStatusText();
        }

        /// <summary>
        /// 現在のモデルに指定したファイル名のモデルを追加します。
        /// </summary>
        /// <param name="files"></param>
        public void AddFiles(List<string> files)
        {
            // Opens the progress bar with the counts of models already present; each added file
            // raises its maximum below.
            StartProgress();

            //追加したモデル
            List<WaveModel> addedModels = new List<WaveModel>();

            // _fileAdding and WaveManager.SetGettingFiles stay set for the whole loop and are
            // cleared on both ways out of it.
            _fileAdding = true;
            WaveManager.SetGettingFiles(true);

            // GetSoundFiles is lazy, so files are added while folders are still being scanned, and
            // a Clear run during Utility.DoEvents stops the loop before the next file.
            foreach (string filename in GetSoundFiles(files))
            {
                if (_fileAdding == false)
                {
                    WaveManager.SetGettingFiles(false);
                    EndProgress();
                    return;
                }

                // Paths already in the list, compared case-insensitively, are skipped, which also
                // drops duplicates within the input.
                if (Models.Where(x => String.Compare(x.Filename, filename, true) == 0).Any() == false)
                {
                    var model = new WaveModel(filename, true);
                    if (model != null)
                    {
                        if (IsEdited == false)
                        {
                            SetIsEdited(true);
                        }

                        Models.Add(model);

                        model.IsEditedChanged += new EventHandler(model_IsEditedChanged);

                        model.HasWaveChanged += model_HasWaveChanged;

                        model.SplitRegionChanging += new EventHandler(model_SplitRegionChanging);
                        model.SplitRegionChanged += new WaveModel.SplitRegionChangedHandler(model_SplitRegionChanged);
                        model.PlayRangeChanged += new WaveModel.PlayRangeChangedHandler(model_PlayRangeChanged);

                        // Each model starts loading as soon as it is added instead of after the
                        // whole scan.
                        WaveManager.GetWaveAsync(model);

                        addedModels.Add(model);

                        progressbar.Maximum = Models.Where(x => x.HasWave == true || x.HasWave == null).Count();
                        progressTextBlock.Text = progressbar.Value.ToString() + " / " + progressbar.Maximum.ToString();

                        UpdateStatusText();
                        // Lets the UI redraw and handle input between files; a Clear triggered
                        // here ends the loop on the next pass.
                        Utility.DoEvents();
                    }
                }
            }

            WaveManager.SetGettingFiles(false);
            _fileAdding = false;

            // All files added by one call form a single Add step, so one Undo removes them
            // together; a call that adds nothing records no step.
            if (addedModels.Any() == true)
            {
                SetIsEdited(true);

                AddBackupData(BackupData.ActionTypes.Add, addedModels, null, null, null, null);
            }

            //コンピューター低速で、即読み込み終了することがある。
            if (Models.Where(x => x.HasWave == null).Any() == false)
            {
                // model_HasWaveChanged does not close the bar while _fileAdding is true, so when
                // every file finished loading during the loop it is closed here.
                EndProgress();
            }
        }

        /// <summary>
        /// 現在選択中のモデルを削除します。
        /// </summary>
        public void Delete()
        {
            //参照側
            if (referenceListView.IsKeyboardFocusWithin == true)
            {
                // With the reference list focused, Delete clears the reference and leaves the file
                // list alone.
                ClearReference();
                return;
            }

            //音声側
            var models = SelectedModels;
            if (models.Any() == true)
            {
                // The index of the first selected model is remembered so a neighbouring row can be
                // selected afterwards; selection order decides which model that is.
                int position = Models.IndexOf(models.First());

                // Removing the whole list stops all playback; a partial removal stops playback
                // only when a removed model is playing.
                if (Models.Count == models.Count)
                {
                    BassManager.StopAll();

                    Models.Clear();
                }
                else
                {
                    foreach (var m in models)
                    {
                        if (m.IsPlaying == true)
                        {
                            BassManager.StopAll();
                        }

                        Models.Remove(m);
                    }
                }

                // The removed instances are kept in the Remove step so Undo can put the same
                // models back.
                AddBackupData(BackupData.ActionTypes.Remove, models, null, null, null, null);

                // Clamps the remembered index to the shortened list. Example: deleting the last of
                // five rows gives index 4, clamped to 3; deleting every row gives -1 and nothing
                // is selected.
                if (position >= Models.Count)
                {
                    position = Models.Count - 1;
                }

                if (position >= 0)
                {
                    listview.ScrollIntoView(Models[position]);
                    // ContainerFromIndex can return null when the row has no generated container,
                    // and then no row is selected.
                    var item = listview.ItemContainerGenerator.ContainerFromIndex(position) as ListViewItem;
                    if (item != null)
                    {
                        item.IsSelected = true;
                        item.Focus();
                    }
                }

                UpdateStatusText();
            }
        }

        /// <summary>
        /// FileDialogを開き、リファレンスを指定します。
        /// </summary>
        public void SetReference()
        {
            //ファイル指定
            var dialog = new OpenFileDialog();
            dialog.Filter = "*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a|*.wav;*.aif;*.aiff;*.mp3;*.ogg;*.wma;*.m4a";

            if (dialog.ShowDialog(Application.Current.MainWindow) == true && _referenceData.SetReference(dialog.FileName) == true)
            {
                referenceListView.Visibility = Visibility.Visible;

                // On success the panel is shown and the main grid view gets a header style that
                // collapses its column headers; ClearReference assigns a style that makes them
                // visible again.
                var dummyStyle = new Style();
                dummyStyle.Setters.Add(new Setter(ListView.VisibilityProperty, Visibility.Collapsed));

                gridview.ColumnHeaderContainerStyle = dummyStyle;
            }
        }

        /// <summary>
        /// 指定したファイルによってリファレンスを指定します。
        /// </summary>
        /// <param name="filename"></param>
        public bool SetReference(string filename)
        {
            // Same steps as the dialog overload for a known path; Load and drops on the reference
            // list use it, and the result tells whether the reference changed.
            if (_referenceData.SetReference(filename) == true)
            {
                referenceListView.Visibility = Visibility.Visible;

                var dummyStyle = new Style();
                dummyStyle.Setters.Add(new Setter(ListView.VisibilityProperty, Visibility.Collapsed));

                gridview.ColumnHeaderContainerStyle = dummyStyle;

                return true;
            }

            return false;
        }

        /// <summary>
        /// 現在選択中のモデルをリファレンスに指定します。
        /// </summary>
        public void SetSelectedToReference()
        {
            //時間の等しいファイルがあればヘッダーを表示
            // A new model is built from the filename, so the reference is separate from the list
            // entry and gain changes do not affect each other. The panel shows only when its info
            // could be read.
            if (SelectedCount == 1 && _referenceData.SetReference(SelectedModel.Filename) == true)
            {
                referenceListView.Visibility = Visibility.Visible;

                var dummyStyle = new Style();
                dummyStyle.Setters.Add(new Setter(ListView.VisibilityProperty, Visibility.Collapsed));

                gridview.ColumnHeaderContainerStyle = dummyStyle;
            }
        }

        /// <summary>
        /// リファレンスをクリアします。
        /// </summary>
        public void ClearReference()
        {
            // The outgoing reference is saved to the recent list, then the panel is hidden and the
            // main list's column headers are shown again.
            _referenceData.ClearReference();

            referenceListView.Visibility = System.Windows.Visibility.Collapsed;

            var dummyStyle = new Style();
            dummyStyle.Setters.Add(new Setter(ListView.VisibilityProperty, Visibility.Visible));

            gridview.ColumnHeaderContainerStyle = dummyStyle;
        }

        /// <summary>
        /// Gainを指定した値で変更します。
        /// </summary>
        /// <param name="deltaDecibel"></param>
        public void ChangeGain(float deltaDecibel)
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                // Reference gain changes are applied directly and are not recorded in the undo
                // history.
                _referenceData.Model.SetGainDecibel(_referenceData.Model.GainDecibel + deltaDecibel, true);
                return;
            }
            
            // A zero delta returns early, so no empty step is pushed.
            if (SelectedCount == 0 || deltaDecibel == 0)
            {
                return;
            }

            //gain
            List<WaveModel> models = new List<WaveModel>();
            List<float> oldDbs = new List<float>();
            List<float> newDbs = new List<float>();

            foreach (WaveModel model in SelectedModels)
            {
                float preGainDecibel = model.GainDecibel;

                // Each selected model is shifted by the same delta; a model whose gain ends up
                // unchanged is left out, keeping the old and new lists aligned index for index
                // with the models that moved.
                model.SetGainDecibel(model.GainDecibel + deltaDecibel, true);

                if (preGainDecibel != model.GainDecibel)
                {
                    models.Add(model);
                    oldDbs.Add(preGainDecibel);
                    newDbs.Add(model.GainDecibel);
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeGain, models, oldDbs, newDbs, null, null);
            }
        }

        /// <summary>
        /// Gainを最大にします。
        /// </summary>
        /// <param name="keepRelations">すべてのモデルのGain比を比べて、所定の比を維持します。</param>
        public void SetMaxGain(bool keepRelations)
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                // The reference is raised to its own maximum alone, without history.
                _referenceData.Model.SetMaxGain();
                return;
            }
            
            if (SelectedCount == 0)
            {
                return;
            }

            //gain
            List<WaveModel> models = new List<WaveModel>();
            List<float> oldDbs = new List<float>();
            List<float> newDbs = new List<float>();

            if (keepRelations == true)
            {
                // Headroom is how far each model can still be raised; adding the smallest headroom
                // to every model keeps their gain differences. Example: headrooms of 3 dB and 5 dB
                // add 3 dB to both, leaving the second 2 dB below its maximum.
                float minHeadroomDecibel = SelectedModels.Select(x => (x.GetMaxGainDecibel() - x.GainDecibel)).Min();

                foreach (WaveModel model in SelectedModels)
                {
                    var dB = model.GainDecibel;
                    model.SetGainDecibel(model.GainDecibel + minHeadroomDecibel, false);

                    if (dB != model.GainDecibel)
                    {
                        models.Add(model);
                        oldDbs.Add(dB);
                        newDbs.Add(model.GainDecibel);
                    }
                }
            }
            else
            {
                // Without keepRelations each model goes to its own maximum, so the gain
                // differences between them are not kept.
                foreach (WaveModel model in SelectedModels)
                {
                    var dB = model.GainDecibel;
                    model.SetMaxGain();

                    if (dB != model.GainDecibel)
                    {
                        models.Add(model);
                        oldDbs.Add(dB);
                        newDbs.Add(model.GainDecibel);
                    }
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeGain, models, oldDbs, newDbs, null, null);
            }
        }

        /// <summary>
        /// Gainを初期値（0dB）に戻します。
        /// </summary>
        public void ResetGain()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                _referenceData.Model.SetGainDecibel(0, true);
                return;
            }

            if (SelectedCount == 0)
            {
                return;
            }

            //gain
            List<WaveModel> models = new List<WaveModel>();
            List<float> oldDbs = new List<float>();
            List<float> newDbs = new List<float>();

            foreach (WaveModel model in SelectedModels)
            {
                var preDecibel = model.GainDecibel;

                // Models already at 0 dB keep the same gain and are left out of the step.
                model.SetGainDecibel(0, true);

                if (preDecibel != model.GainDecibel)
                {
                    models.Add(model);
                    oldDbs.Add(preDecibel);
                    newDbs.Add(model.GainDecibel);
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeGain, models, oldDbs, newDbs, null, null);
            }
        }

        /// <summary>
        /// 全ての分割ポイントのGainを初期値（0dB）に戻します。
        /// </summary>
        public void ResetAllRegionGain()
        {
            // Regions are edited only in the file list; with the reference focused nothing
            // happens.
            if (referenceListView.IsKeyboardFocusWithin == true)
            {
                return;
            }

            if (SelectedCount == 0)
            {
                return;
            }

            List<WaveModel> models = new List<WaveModel>();
            List<List<WaveModel.RegionData>> oldDatas = new List<List<WaveModel.RegionData>>();
            List<List<WaveModel.RegionData>> newDatas = new List<List<WaveModel.RegionData>>();

            foreach (WaveModel model in SelectedModels)
            {
                // Only models with more than one region and at least one region gain other than
                // 1.0 are touched, so the step lists just the models that change.
                if (model.Regions.Count > 1)
                {
                    if (model.Regions.Where(x => x.Gain != 1.0f).Any())
                    {
                        models.Add(model);
                        oldDatas.Add(new List<WaveModel.RegionData>());
                        newDatas.Add(new List<WaveModel.RegionData>());

                        foreach (WaveModel.RegionData r in model.Regions)
                        {
                            // RegionData copies are stored, so later edits to the live regions
                            // cannot alter the saved old and new states.
                            oldDatas.Last().Add(new WaveModel.RegionData(r));
                            newDatas.Last().Add(new WaveModel.RegionData(r));

                            newDatas.Last().Last().Gain = 1.0f;
                        }

                        model.ResetAllRegionGain();
                    }
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeRegion, models, oldDatas, newDatas, null, null);
            }
        }

        /// <summary>
        /// 全ての分割ポイントを削除します。
        /// </summary>
        public void ClearRegions()
        {
            if (referenceListView.IsKeyboardFocusWithin == true)
            {
                return;
            }

            if (SelectedCount == 0)
            {
                return;
            }

            List<WaveModel> models = new List<WaveModel>();
            List<List<WaveModel.RegionData>> oldDatas = new List<List<WaveModel.RegionData>>();
            List<List<WaveModel.RegionData>> newDatas = new List<List<WaveModel.RegionData>>();

            foreach (WaveModel model in SelectedModels)
            {
                // A model with a single region has nothing to clear and is skipped.
                if (model.Regions.Count > 1)
                {
                    models.Add(model);
                    oldDatas.Add(new List<WaveModel.RegionData>());
                    newDatas.Add(new List<WaveModel.RegionData>());

                    foreach (WaveModel.RegionData r in model.Regions)
                    {
                        oldDatas.Last().Add(new WaveModel.RegionData(r));
                    }
                    // The redo snapshot is the single full-width region that ClearRegions leaves.
                    newDatas.Last().Add(new WaveModel.RegionData());

                    model.ClearRegions();
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeRegion, models, oldDatas, newDatas, null, null);
            }
        }

        /// <summary>
        /// 現在選択中のモデルを再生します。
        /// </summary>
        public void Play()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                PlayReference();
                return;
            }

            // Plays only when exactly one file is selected, and remembers its path for
            // ScrollToPlayingFile.
            if (SelectedCount == 1)
            {
                SelectedModel.Play();

                _lastPlayingFile = SelectedModel.Filename;
            }
        }

        /// <summary>
        /// リファレンスを再生します。
        /// </summary>
        public void PlayReference()
        {
            // Needs the panel visible and a model present; otherwise nothing plays and
            // _lastPlayingFile stays as it was.
            if (referenceListView.Visibility == System.Windows.Visibility.Visible && _referenceData.Model != null)
            {
                _referenceData.Model.Play();

                _lastPlayingFile = _referenceData.Model.Filename;
            }
        }

        /// <summary>
        /// 現在のモデルの再生を停止します。
        /// </summary>
        public void Stop()
        {
            FrameworkLibrary.Components.BassManager.StopAll();
        }

        /// <summary>
        /// 現在のモデルをノーマライズします。
        /// </summary>
        public void Normalize(NormalizeTypes normalizeType)
        {
            // Acts on every model in the list, not just the selection; an empty list, or for
            // AllToReference a hidden or empty reference, returns with nothing changed.
            if (Models.Any() == false)
            {
                return;
            }

            if (normalizeType == NormalizeTypes.AllToReference)
            {
                if (referenceListView.Visibility != System.Windows.Visibility.Visible || _referenceData.Model == null)
                {
                    return;
                }
            }

            List<WaveModel> models = new List<WaveModel>();
            List<float> oldDbs = new List<float>();
            List<float> newDbs = new List<float>();

            switch (normalizeType)
            {
                case NormalizeTypes.All:
                    {
                        //beforeDbを記憶
                        var beforeDbs = new List<float>();

                        //すべての平均Loudnessの一番小さいモデルを基準
                        var baseModel = Models.OrderBy(x => x.GetLoudnessBase()).First();
                        // The quietest model's loudness base becomes the common level, and the
                        // loop below sets each gain to baseLoudness minus the model's own base.
                        // Example: bases of -20 and -14 give gains of 0 and -6 dB.
                        var baseLoudness = baseModel.GetLoudnessBase();

                        foreach (var model in Models)
                        {
                            // beforeDbs is filled in Models order and read back by index in the
                            // second loop, so Models must not change between the loops.
                            beforeDbs.Add(model.GainDecibel);

                            //Loudnessをターゲットにあわせる
                            model.SetGainDecibel(baseLoudness - model.GetLoudnessBase(), true);
                        }

                        //最小の余裕を取る
                        var gainRelative = Models.Select(x => x.GetMaxGainDecibel() - x.GainDecibel).Min();

                        //桁が多いほうが遅くなるのを防ぐため、もう1度ループ。
                        int index = 0;
                        foreach (var model in Models)
                        {
                            // Adding the smallest headroom to all models raises the whole set
                            // until the first one reaches its maximum, keeping the matched
                            // loudness. Example: gains of 0 and -6 dB with headrooms of 4 and 10
                            // dB become 4 and -2 dB.
                            model.SetGainDecibel(model.GainDecibel + gainRelative, false);

                            // Each gain is compared with the value from before the first loop, so
                            // a model that ends where it started is not recorded.
                            if (beforeDbs[index] != model.GainDecibel)
                            {
                                models.Add(model);
                                oldDbs.Add(beforeDbs[index]);
                                newDbs.Add(model.GainDecibel);
                            }

                            index++;
                        }
                    }
                    break;
                case NormalizeTypes.AllToTarget:
                    {
                        foreach (var model in Models)
                        {
                            var oldDb = model.GainDecibel;

                            // The change made by SetLoudness is read back from GainDecibel; only
                            // models whose gain moved are recorded.
                            model.SetLoudness(WaveModel.Config.TargetLoudnessDecibel);

                            if (oldDb != model.GainDecibel)
                            {
                                models.Add(model);
                                oldDbs.Add(oldDb);
                                newDbs.Add(model.GainDecibel);
                            }
                        }
                    }
                    break;
                case NormalizeTypes.AllToReference:
                    {
                        foreach (var model in Models)
                        {
                            var oldDb = model.GainDecibel;

                            // Every file is matched to the reference model's current
                            // LoudnessDecibel.
                            model.SetLoudness(_referenceData.Model.LoudnessDecibel);

                            if (oldDb != model.GainDecibel)
                            {
                                models.Add(model);
                                oldDbs.Add(oldDb);
                                newDbs.Add(model.GainDecibel);
                            }
                        }
                    }
                    break;
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeGain, models, oldDbs, newDbs, null, null);
            }
        }

        /// <summary>
        /// 現在のモデルのラウドネスを更新します。
        /// </summary>
        public void UpdateLoudness()
        {
            foreach (var model in Models)
            {
                model.UpdateLoudness();
            }
        }

        /// <summary>
        /// 現在のモデルを自動で分割します。
        /// </summary>
        public void SplitRegions()
        {
            if (SelectedCount == 0)
            {
                return;
            }

            var splitDialog = new SplitDialog();
            // The dialog receives only SelectedModel, but when it returns true QuickSplitRegions
            // splits every selected model.
            var result = splitDialog.ShowDialog(Application.Current.MainWindow, SelectedModel);

            if (result == true)
            {
                QuickSplitRegions();
            }
        }

        /// <summary>
        /// ダイアログなしで、現在のモデルを自動で分割します。
        /// </summary>
        public void QuickSplitRegions()
        {
            if (SelectedCount == 0)
            {
                return;
            }

            Cursor = Cursors.Wait;

            List<WaveModel> models = new List<WaveModel>();
            List<List<WaveModel.RegionData>> oldDatas = new List<List<WaveModel.RegionData>>();
            List<List<WaveModel.RegionData>> newDatas = new List<List<WaveModel.RegionData>>();

            foreach (WaveModel model in SelectedModels)
            {
                // Regions are copied before SplitRegions changes them; the copy is kept only when
                // the split reports a change.
                var old = new List<WaveModel.RegionData>();
                foreach (WaveModel.RegionData r in model.Regions)
                {
                    old.Add(new WaveModel.RegionData(r));
                }

                //分割実行
                if (model.SplitRegions(WaveModel.Config.SplitPeakGain, WaveModel.Config.SplitSilentGain) == true)
                {
                    models.Add(model);
                    oldDatas.Add(old);
                    newDatas.Add(new List<WaveModel.RegionData>());

                    foreach (WaveModel.RegionData r in model.Regions)
                    {
                        newDatas.Last().Add(new WaveModel.RegionData(r));
                    }
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeRegion, models, oldDatas, newDatas, null, null);
            }

            Cursor = null;
        }

        /// <summary>
        /// 現在のモデルの各分割内のピークが全て指定のPeakWaveになるようにゲインを調整します。
        /// </summary>
        public void NormalizeRegions()
        {
            if (SelectedCount == 0)
            {
                return;
            }

            Cursor = Cursors.Wait;

            List<WaveModel> models = new List<WaveModel>();
            List<List<WaveModel.RegionData>> oldDatas = new List<List<WaveModel.RegionData>>();
            List<List<WaveModel.RegionData>> newDatas = new List<List<WaveModel.RegionData>>();
            List<float> oldGainDecibels = new List<float>();
            List<float> newGainDecibels = new List<float>();

            foreach (WaveModel model in SelectedModels)
            {
                var oldDb = model.GainDecibel;
                var old = new List<WaveModel.RegionData>();
                foreach (WaveModel.RegionData r in model.Regions)
                {
                    old.Add(new WaveModel.RegionData(r));
                }

                // The model's overall gain is captured along with its regions, and both pairs are
                // recorded as one ChangeRegionAndGain step, so Undo restores regions and gain
                // together.
                if (model.NormalizeRegions() == true)
                {
                    models.Add(model);
                    oldDatas.Add(old);
                    newDatas.Add(new List<WaveModel.RegionData>());

                    foreach (WaveModel.RegionData r in model.Regions)
                    {
                        newDatas.Last().Add(new WaveModel.RegionData(r));
                    }

                    oldGainDecibels.Add(oldDb);
                    newGainDecibels.Add(model.GainDecibel);
                }
            }

            if (models.Any() == true)
            {
                AddBackupData(BackupData.ActionTypes.ChangeRegionAndGain, models, oldDatas, newDatas, oldGainDecibels, newGainDecibels);
            }

            Cursor = null;
        }

        /// <summary>
        /// 現在のモデルのゲインを統一します。
        /// </summary>
        public void SetGain()
        {
            if (SelectedCount == 0)
            {
                return;
            }

            var editDialog = new EditDialog();
            //startGainは最初の選択モデルのgain値。
            var result = editDialog.ShowDialog(Application.Current.MainWindow, SelectedModels.First().GainDecibel, (SelectedCount > 1));

            if (result == true)
            {
                List<WaveModel> models = new List<WaveModel>();
                List<float> oldDbs = new List<float>();
                List<float> newDbs = new List<float>();

                foreach (WaveModel model in SelectedModels)
                {
                    var oldDb = model.GainDecibel;

                    // The mode is read from the static EditDialog.Config after the dialog closes:
                    // SetGain uses the dialog's GainDecibel as an absolute value, ChangeGain as a
                    // delta, SetLoudness uses Config.LoudnessDecibel. Example: ChangeGain of 2 dB
                    // on models at -1 and 3 dB gives 1 and 5 dB.
                    switch (EditDialog.Config.EditType)
                    {
                        case EditDialog.EditTypes.SetGain:
                            model.SetGainDecibel(editDialog.GainDecibel, true);
                            break;
                        case EditDialog.EditTypes.ChangeGain:
                            model.SetGainDecibel(model.GainDecibel + editDialog.GainDecibel, true);
                            break;
                        case EditDialog.EditTypes.SetLoudness:
                            model.SetLoudness(EditDialog.Config.LoudnessDecibel);
                            break;
                    }

                    if (oldDb != model.GainDecibel)
                    {
                        models.Add(model);
                        oldDbs.Add(oldDb);
                        newDbs.Add(model.GainDecibel);
                    }
                }

                if (models.Any() == true)
                {
                    AddBackupData(BackupData.ActionTypes.ChangeGain, models, oldDbs, newDbs, null, null);
                }
            }
        }

        /// <summary>
        /// 元に戻す操作を行います。
        /// </summary>
        public void Undo()
        {
            // Undoes the entry at _backupIndex by applying its old state, then moves the index
            // down by one; with the index at -1 there is nothing to undo.
            if (_backupIndex >= 0)
            {
                switch (_backupDatas[_backupIndex].Action)
                {
                    case BackupData.ActionTypes.Add:
                        // Undoing an Add removes the added models, stopping all playback first if
                        // one of them is playing.
                        foreach (var model in _backupDatas[_backupIndex].Models)
                        {
                            if (model.IsPlaying == true)
                            {
                                BassManager.StopAll();
                                _lastPlayingFile = string.Empty;
                            }
                            Models.Remove(model);
                        }
                        break;
                    case BackupData.ActionTypes.Remove:
                        {
                            //selectedを記憶
                            string selectedFile = string.Empty;
                            // The current selection is remembered by path because restoring and
                            // sorting the list can move it to another row.
                            if (SelectedModel != null)
                            {
                                selectedFile = SelectedModel.Filename;
                            }

                            foreach (var model in _backupDatas[_backupIndex].Models)
                            {
                                Models.Add(model);

                                //Undo分を除くバックアップの中にモデルがなければリセット
                                if (_backupDatas.GetRange(0, _backupIndex).Where(x => x.Models.Contains(model)).Any() == false)
                                {
                                    // Entries 0 up to but not including _backupIndex are searched
                                    // by reference; since the history starts empty at load or
                                    // save, a model none of them mentions is back to that state
                                    // and its edit flag is cleared.
                                    model.ResetIsEdited();
                                }
                            }
                            // Restored models are appended and Models.Sort is then called, so they
                            // take their sorted place rather than their former index.
                            Models.Sort();

                            if (selectedFile != string.Empty)
                            {
                                var item = Models.Where(x => String.Compare(x.Filename, selectedFile, true) == 0);

                                if (item.Any() == true)
                                {
                                    listview.ScrollIntoView(item.First());

                                    var lvi = listview.ItemContainerGenerator.ContainerFromItem(item.First()) as ListViewItem;
                                    if (lvi != null)
                                    {
                                        lvi.IsSelected = true;
                                        lvi.Focus();
                                    }
                                }
                            }
                        }

                        // Restored models that are still loading reopen the progress bar if it has
                        // already closed.
                        if (Models.Where(x => x.HasWave == null).Any() == true && progressDock.Visibility == Visibility.Collapsed)
                        {
                            StartProgress();
                        }
                        break;
                    case BackupData.ActionTypes.ChangeGain:
                        List<float> oldValues = (List<float>)_backupDatas[_backupIndex].OldValue;

                        // Old gains are applied only when there is one per model; otherwise the
                        // gains stay as they are, though the index still moves back.
                        if (oldValues != null && oldValues.Count == _backupDatas[_backupIndex].Models.Count)
                        {
                            int pos = 0;
                            foreach (var model in _backupDatas[_backupIndex].Models)
                            {
                                model.SetGainDecibel(oldValues[pos], true);
                                pos++;

                                //Undo分を除くバックアップの中にモデルがなければリセット状態にする
                                if (_backupDatas.GetRange(0, _backupIndex).Where(x => x.Models.Contains(model)).Any() == false)
                                {
                                    model.ResetIsEdited();
                                }
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangeRegion:
                        {
                            var values = (List<List<WaveModel.RegionData>>)_backupDatas[_backupIndex].OldValue;
                            int pos = 0;
                            foreach (var model in _backupDatas[_backupIndex].Models)
                            {
                                // Regions are restored from the stored copies, one list per model
                                // in the same order as Models.
                                model.SetRegions(values[pos]);
                                pos++;

                                //Undo分を除くバックアップの中にモデルがなければリセット状態にする
                                if (_backupDatas.GetRange(0, _backupIndex).Where(x => x.Models.Contains(model)).Any() == false)
                                {
                                    model.ResetIsEdited();
                                }
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangePlayRange:
                        {
                            // A ChangePlayRange entry holds one model and one RegionData whose
                            // Start and End become the play range, after which the bars are
                            // redrawn.
                            var value = (WaveModel.RegionData)_backupDatas[_backupIndex].OldValue;
                            var model = _backupDatas[_backupIndex].Models.First();

                            if (value != null)
                            {
                                model.SetPlayRange(value.Start, value.End, false);

                                model.UpdateBars();

                                //Undo分を除くバックアップの中にモデルがなければリセット状態にする
                                if (_backupDatas.GetRange(0, _backupIndex).Where(x => x.Models.Contains(model)).Any() == false)
                                {
                                    model.ResetIsEdited();
                                }
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangeRegionAndGain:
                        {
                            var values = (List<List<WaveModel.RegionData>>)_backupDatas[_backupIndex].OldValue;
                            int pos = 0;
                            foreach (var model in _backupDatas[_backupIndex].Models)
                            {
                                model.SetRegions(values[pos]);
                                // Regions and overall gain are restored together, with
                                // OldGainDecibels indexed in step with Models.
                                model.SetGainDecibel(_backupDatas[_backupIndex].OldGainDecibels[pos], true);
                                pos++;

                                //Undo分を除くバックアップの中にモデルがなければリセット状態にする
                                if (_backupDatas.GetRange(0, _backupIndex).Where(x => x.Models.Contains(model)).Any() == false)
                                {
                                    model.ResetIsEdited();
                                }
                            }
                        }
                        break;
                }

                _backupIndex--;

                // Back at the start of the history the view counts as unedited, matching its state
                // right after load, save or clear.
                if (_backupIndex < 0)
                {
                    SetIsEdited(false);
                }

                UpdateStatusText();
            }
        }

        /// <summary>
        /// やり直しの操作を行います。
        /// </summary>
        public void Redo()
        {
            // Redo runs while an entry exists above _backupIndex; the index moves up first and
            // that entry's new state is applied.
            if (_backupDatas.Count > (_backupIndex + 1))
            {
                _backupIndex++;

                switch (_backupDatas[_backupIndex].Action)
                {
                    case BackupData.ActionTypes.Add:
                        {
                            //selectedを記憶
                            string selectedFile = string.Empty;
                            if (SelectedModel != null)
                            {
                                selectedFile = SelectedModel.Filename;
                            }

                            foreach (var model in _backupDatas[_backupIndex].Models)
                            {
                                // Redoing an Add puts the same model instances back, then sorts
                                // and restores the selection the same way Undo of a Remove does.
                                Models.Add(model);
                            }
                            Models.Sort();

                            if (selectedFile != string.Empty)
                            {
                                var item = Models.Where(x => String.Compare(x.Filename, selectedFile, true) == 0);

                                if (item.Any() == true)
                                {
                                    listview.ScrollIntoView(item.First());

                                    var lvi = listview.ItemContainerGenerator.ContainerFromItem(item.First()) as ListViewItem;
                                    if (lvi != null)
                                    {
                                        lvi.IsSelected = true;
                                        lvi.Focus();
                                    }
                                }
                            }

                            if (Models.Where(x => x.HasWave == null).Any() == true && progressDock.Visibility == Visibility.Collapsed)
                            {
                                StartProgress();
                            }
                        }
                        break;
                    case BackupData.ActionTypes.Remove:
                        // Redoing a Remove drops the models again, stopping playback if one of
                        // them is playing.
                        foreach (var model in _backupDatas[_backupIndex].Models)
                        {
                            if (model.IsPlaying == true)
                            {
                                BassManager.StopAll();
                                _lastPlayingFile = string.Empty;
                            }
                            Models.Remove(model);
                        }
                        break;
                    case BackupData.ActionTypes.ChangeGain:
                        {
                            List<float> newValues = (List<float>)_backupDatas[_backupIndex].NewValue;

                            if (newValues != null && newValues.Count == _backupDatas[_backupIndex].Models.Count)
                            {
                                int pos = 0;
                                foreach (var model in _backupDatas[_backupIndex].Models)
                                {
                                    model.SetGainDecibel(newValues[pos], true);
                                    pos++;
                                }
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangeRegion:
                        {
                            var values = (List<List<WaveModel.RegionData>>)_backupDatas[_backupIndex].NewValue;
                            if (values != null && values.Count == _backupDatas[_backupIndex].Models.Count)
                            {
                                int pos = 0;
                                foreach (var model in _backupDatas[_backupIndex].Models)
                                {
                                    model.SetRegions(values[pos]);
                                    pos++;
                                }
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangePlayRange:
                        {
                            var value = (WaveModel.RegionData)_backupDatas[_backupIndex].NewValue;
                            var model = _backupDatas[_backupIndex].Models.First();

                            if (value != null)
                            {
                                model.SetPlayRange(value.Start, value.End, false);

                                model.UpdateBars();
                            }
                        }
                        break;
                    case BackupData.ActionTypes.ChangeRegionAndGain:
                        {
                            var values = (List<List<WaveModel.RegionData>>)_backupDatas[_backupIndex].NewValue;
                            if (values != null && values.Count == _backupDatas[_backupIndex].Models.Count)
                            {
                                int pos = 0;
                                foreach (var model in _backupDatas[_backupIndex].Models)
                                {
                                    model.SetRegions(values[pos]);
                                    model.SetGainDecibel(_backupDatas[_backupIndex].NewGainDecibels[pos], true);
                                    pos++;
                                }
                            }
                        }
                        break;
                }

                // Any redone step leaves the view marked edited.
                SetIsEdited(true);

                UpdateStatusText();
            }
        }

        /// <summary>
        /// listviewで選択中のItemをコピーします。
        /// </summary>
        public void CopyToClipboard()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                // With the reference focused only its path is placed on the clipboard, as a
                // one-item file drop list.
                var data = new DataObject(DataFormats.FileDrop, new string[] { _referenceData.Model.Filename });
                Clipboard.SetDataObject(data);
                return;
            }

            if (SelectedCount == 0)
            {
                return;
            }

            // Models marked invalid are left out and the rest sorted by path; this is the FileDrop
            // format the drag in listview_PreviewMouseMove also uses.
            var filenames = SelectedModels.Where(x => (x.HasWave == true || x.HasWave == null)).OrderBy(x => x.Filename).Select(x => x.Filename).ToArray();
            var dataObject = new DataObject(DataFormats.FileDrop, filenames);
            Clipboard.SetDataObject(dataObject);
        }

        /// <summary>
        /// listviewで選択中のItemのパスをクリップボードにコピーします。
        /// </summary>
        public void CopyPathToClipboard()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                Clipboard.SetText(_referenceData.Model.Filename);
                return;
            }

            if (SelectedCount == 0)
            {
                return;
            }

            var filenames = SelectedModels.Where(x => (x.HasWave == true || x.HasWave == null)).OrderBy(x => x.Filename).Select(x => x.Filename).ToArray();

            //Dataに渡す文字列
            var builder = new System.Text.StringBuilder();
            // One path per line, each followed by a line break, including the last.
            for (int i = 0; i < filenames.Length; i++)
            {
                builder.AppendLine(filenames[i]);
            }

            Clipboard.SetText(builder.ToString());
        }

        /// <summary>
        /// listviewのアイテムをすべて選択します。
        /// </summary>
        public void SelectAll()
        {
            //references
            if (referenceListView.IsKeyboardFocusWithin == true)
            {
                referenceListView.SelectAll();
                return;
            }

            //files
            listview.SelectAll();
        }

        /// <summary>
        /// エクスプローラにファイルを表示します。
        /// </summary>
        public void ShowInExplorer()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                Utility.ShowInExplorer(_referenceData.Model.Filename);
                return;
            }

            //models
            foreach (WaveModel model in SelectedModels)
            {
                Utility.ShowInExplorer(model.Filename);
            }
        }

        /// <summary>
        /// ファイルのプロパティを表示します。
        /// </summary>
        public void ShowProperty()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                Utility.ShowPropertyWindow(_referenceData.Model.Filename);
                return;
            }

            //models
            if (SelectedCount > 0)
            {
                Utility.ShowPropertyWindow(SelectedFiles);
            }
        }

        /// <summary>
        /// リストビューで選択中のモデルを別のアプリケーションで開きます。
        /// </summary>
        /// <param name="exe"></param>
        public void EditInExternal(string exe)
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                Utility.FileOpen(_referenceData.Model.Filename, exe);
                return;
            }
            
            //models
            if (SelectedCount != 0)
            {
                // Paths are passed in selection order, unlike ShowProperty, which uses the sorted
                // SelectedFiles.
                List<string> files = new List<string>();
                foreach (WaveModel m in SelectedModels)
                {
                    files.Add(m.Filename);
                }

                Utility.FileOpen(files, exe);
            }
        }

        /// <summary>
        /// listviewで一番最後に再生したファイルが入っている位置までスクロールします。
        /// </summary>
        public void ScrollToPlayingFile()
        {
            // Looks up the last played path case-insensitively; when it belonged to the reference
            // or has left the list, nothing happens.
            var items = Models.Where(x => String.Compare(_lastPlayingFile, x.Filename, true) == 0);

            if (items.Any() == true)
            {
                listview.ScrollIntoView(items.First());

                var item = listview.ItemContainerGenerator.ContainerFromItem(items.First()) as ListViewItem;
                if (item != null)
                {
                    // The selection is reduced to that one row, which also takes focus.
                    listview.SelectedItems.Clear();
                    item.IsSelected = true;
                    item.Focus();
                }
            }
        }

        /// <summary>
        /// すべてのファイルのバーを再描画します。
        /// </summary>
        public void UpdateBars()
        {
            foreach (var model in Models)
            {
                model.UpdateBars();
            }
        }

        /// <summary>
        /// 選択モデルを再読み込みします。
        /// </summary>
        public void Reload()
        {
            //reference
            if (referenceListView.IsKeyboardFocusWithin == true && referenceListView.SelectedItem != null)
            {
                _referenceData.Model.Reload();
                return;
            }

            //files
            if (SelectedCount > 0)
            {
                // The bar is opened before reloading and closed again straight away when no model
                // is left with HasWave null; reloading the reference leaves the bar alone.
                StartProgress();

                foreach (var model in SelectedModels)
                {
                    model.Reload();
                }

                if (Models.Where(x => x.HasWave == null).Any() == false)
                {
                    EndProgress();
                }
            }
        }

        /// <summary>
        /// CSVファイルに情報を出力します。
        /// </summary>
        public void OutputCSV()
        {
            // The export needs every model's data, so it is refused while any model is still
            // loading.
            if (Models.Where(x => x.HasWave == null).Any() == true)
            {
                MessageBox.Show("Please wait until load is complete.", "Volt", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (Models.Any() == true)
            {
                //ダイアログ取得
                var dialog = new SaveFileDialog();
                dialog.Filter = "*.csv|*.csv";
                dialog.DefaultExt = "*.csv";
                dialog.AddExtension = true;

                // For a saved list the dialog opens in its folder and suggests its name with a
                // .csv extension.
                if (Filename != string.Empty)
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(Filename);
                    dialog.FileName = Path.GetFileName(Path.ChangeExtension(Filename, ".csv"));
                }

                if (dialog.ShowDialog(Application.Current.MainWindow) == true)
                {
                    //結果をビルド
                    var builder = new System.Text.StringBuilder();
                    // The header row and every data row have eight comma-separated fields in the
                    // same order.
                    builder.AppendLine("Directory, Filename, Time, Channels, Bit, SampleRate(Hz), Loudness(LUFS), Gain(dB)");

                    foreach (var model in Models)
                    {
                        // Each row splits the path into folder and file name; a channel count of 1
                        // is written as Mono and any other count as Stereo, and loudness and gain
                        // use two decimals.
                        string directory = Path.GetDirectoryName(model.Filename);
                        // A value containing a comma is wrapped in double quotes so it stays one
                        // CSV field.
                        if (directory.Contains(','))
                        {
                            directory = "\"" + directory + "\"";
                        }

                        string filename = Path.GetFileName(model.Filename);
                        if (filename.Contains(','))
                        {
                            filename = "\"" + filename + "\"";
                        }

                        //ファイル名、時間、チャンネル数、ビット、サンプリングレート、平均Loudness(LUFS)、ゲイン値
                        builder.AppendLine(directory + "," + filename + "," + Utility.GetTimeString(model.Duration, false) + "," + (model.ChannelCount == 1 ? "Mono" : "Stereo") + "," + model.Bit.ToString() + "," + model.SampleRate.ToString() + "," + model.LoudnessDecibel.ToString("0.00") + "," + model.GainDecibel.ToString("0.00"));
                    }

                    try
                    {
                        // ChangeExtension forces a .csv extension on whatever name the dialog
                        // returned.
                        File.WriteAllText(Path.ChangeExtension(dialog.FileName, ".csv"), builder.ToString(), System.Text.Encoding.Default);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        public void Find()
        {
        }

        public void FindNext(bool inverse)
        {
        }

        public void UpdateRecentReference()
        {
            // Stores the current reference's settings at the front of the recent list, but only
            // while the reference panel is visible.
            if (referenceListView.Visibility == System.Windows.Visibility.Visible)
            {
                Config.AddRecentRefernece(_referenceData);
            }
        }

        #region イベント

        void model_IsEditedChanged(object sender, EventArgs e)
        {
            // IsEditedChanged is raised for every model change, and SetIsEdited raises it a second
            // time only when the view was not yet marked edited.
            if (IsEditedChanged != null)
            {
                IsEditedChanged(this, null);
            }

            SetIsEdited(true);
        }

        void model_HasWaveChanged(object sender, EventArgs e)
        {
            // The update runs through the application dispatcher, so it executes on the UI thread
            // whichever thread raised the event; without a current Application it is skipped.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    // Only models still in the list can reopen the bar, so a notice from a removed
                    // model or the reference does not show it.
                    if (progressDock.Visibility == System.Windows.Visibility.Collapsed && Models.Contains(sender as WaveModel) == true)
                    {
                        progressDock.Visibility = Visibility.Visible;
                    }

                    progressbar.Maximum = Models.Where(x => x.HasWave == true || x.HasWave == null).Count();
                    progressbar.Value = Models.Where(x => x.HasWave == true).Count();
                    progressTextBlock.Text = progressbar.Value.ToString() + " / " + progressbar.Maximum.ToString();

                    // The bar closes once every model not marked invalid has loaded, but not while
                    // AddFiles is still adding; AddFiles closes it itself at the end.
                    if (_fileAdding == false && progressbar.Maximum == progressbar.Value)
                    {
                        EndProgress();
                    }
                }));
            }
        }

        void model_SplitRegionChanging(object sender, EventArgs e)
        {
        }

        void model_SplitRegionChanged(object sender, List<WaveModel.RegionData> oldRanges, List<WaveModel.RegionData> newRanges, float oldGainDecibel, float newGainDecibel)
        {
            // Records a region change made through the model itself as a one-model
            // ChangeRegionAndGain step, with the old and new regions and gains the model reports.
            var models = new List<WaveModel>();
            var oldValues = new List<List<WaveModel.RegionData>>();
            var newValues = new List<List<WaveModel.RegionData>>();
            var oldDbs = new List<float>();
            var newDbs = new List<float>();

            models.Add(sender as WaveModel);
            oldValues.Add(oldRanges);
            newValues.Add(newRanges);
            oldDbs.Add(oldGainDecibel);
            newDbs.Add(newGainDecibel);

            AddBackupData(BackupData.ActionTypes.ChangeRegionAndGain, models, oldValues, newValues, oldDbs, newDbs);
        }

        void model_PlayRangeChanged(object sender, WaveModel.RegionData oldRange, WaveModel.RegionData newRange)
        {
            // Stores the old and new RegionData as a ChangePlayRange step for the sending model.
            var models = new List<WaveModel>();
            models.Add(sender as WaveModel);

            AddBackupData(BackupData.ActionTypes.ChangePlayRange, models, oldRange, newRange, null, null);
        }

        //UIの変更があると、IsEditedがtrueになる。
        private void SetIsEdited(bool isEdited)
        {
            // IsEditedChanged is raised only when the flag actually flips, so repeated edits do
            // not raise it again.
            if (IsEdited != isEdited)
            {
                IsEdited = isEdited;

                if (IsEditedChanged != null)
                {
                    IsEditedChanged(this, null);
                }
            }
        }

        /// <summary>
        /// UndoDatasに変更データを記録します。
        /// </summary>
        /// <param name="action">実行したアクションを指定します。</param>
        /// <param name="models">実行したモデルを指定します。</param>
        /// <param name="oldValue">数値の変更前の状態を指定します。</param>
        /// <param name="newValue">数値の変更後の状態を指定します。</param>
        /// <param name="oldGainDecibels">Gain変更前の状態を指定します。必要ない場合はnullを指定してください。</param>
        /// <param name="newGainDecibels">Gain変更後の状態を指定します。必要ない場合はnullを指定してください。</param>
        private void AddBackupData(BackupData.ActionTypes action, List<WaveModel> models, object oldValue, object newValue, List<float> oldGainDecibels, List<float> newGainDecibels)
        {
            //不要になったUndoDatasを削除
            while (_backupIndex < _backupDatas.Count - 1)
            {
                // Redo entries above _backupIndex are discarded before the new one is appended.
                // Example: five entries with _backupIndex 2 after two undos keep entries 0 to 2,
                // the new step goes to index 3 and _backupIndex becomes 3.
                _backupDatas.RemoveAt(_backupDatas.Count - 1);
            }

            //データ追加
            var data = new BackupData(action, models, oldValue, newValue, oldGainDecibels, newGainDecibels);
            _backupDatas.Add(data);

            _backupIndex++;

            // Every recorded step marks the view edited.
            SetIsEdited(true);
        }

        private bool IsMouseOnImage()
        {
            var element = Mouse.DirectlyOver as IInputElement;

            //描画位置をクリックしてるかを見る
            if (element != null)
            {
                // Since && binds tighter than ||, this is true for an Image bound to a WaveModel
                // or for any Polygon; the drag handlers use it to leave presses on the wave
                // drawing to the drawing.
                if (element.GetType() == typeof(Image) && ((Image)element).DataContext.GetType() == typeof(WaveModel) || element.GetType() == typeof(Polygon))
                {
                    return true;
                }
            }

            return false;
        }

        private IEnumerable<string> GetSoundFiles(List<string> files)
        {
            // Yields audio paths one at a time: a folder contributes files from itself and every
            // folder Utility.GetAllDirectories returns, a single path must exist, and both need a
            // lower-cased extension found in BassManager.AudioExtentions. Other paths are skipped,
            // and duplicates are left for AddFiles to filter.
            foreach (var filename in files)
            {
                if (Directory.Exists(filename))
                {
                    //ディレクトリ
                    List<string> paths = Utility.GetAllDirectories(filename);
                    // The folder itself is inserted first, since the loop below lists only each
                    // folder's own files.
                    paths.Insert(0, filename);

                    foreach (string path in paths)
                    {
                        //サブディレクトリを再帰検索
                        string[] subDirectory = Directory.GetFiles(path);
                        foreach (string s in subDirectory)
                        {
                            if (FrameworkLibrary.Components.BassManager.AudioExtentions.Contains(Path.GetExtension(s).ToLower()) == true)
                            {
                                yield return s;
                            }
                        }
                    }
                }
                else
                {
                    //ファイル
                    if (File.Exists(filename) == true && FrameworkLibrary.Components.BassManager.AudioExtentions.Contains(Path.GetExtension(filename).ToLower()) == true)
                    {
                        yield return filename;
                    }
                }
            }
        }

        private void UpdateColumn()
        {
            #region

            // Both grid views are rebuilt in the same order from Config: edited marker and
            // filename first, optional columns as enabled, then wave and gain, which are always
            // present. Keeping the two identical keeps the reference row lined up with the file
            // list.
            gridview.Columns.Clear();

            gridview.Columns.Add(isEditedColumn);
            isEditedColumn.Width = Config.ColumnWidthIsEdited;

            gridview.Columns.Add(nameColumn);
            nameColumn.Width = Config.ColumnWidthFilename;

            if (Config.ColumnVisibleDuration == true)
            {
                gridview.Columns.Add(timeColumn);
                timeColumn.Width = Config.ColumnWidthDuration;
            }

            if (Config.ColumnVisibleChannelCount == true)
            {
                gridview.Columns.Add(channelColumn);
                channelColumn.Width = Config.ColumnWidthChannelCount;
            }

            if (Config.ColumnVisibleBit == true)
            {
                gridview.Columns.Add(bitColumn);
                bitColumn.Width = Config.ColumnWidthBit;
            }

            if (Config.ColumnVisibleSampleRate == true)
            {
                gridview.Columns.Add(sampleRateColumn);
                sampleRateColumn.Width = Config.ColumnWidthSampleRate;
            }

            if (Config.ColumnVisibleLoudness == true)
            {
                gridview.Columns.Add(loudnessColumn);
                loudnessColumn.Width = Config.ColumnWidthLoudness;
            }

            gridview.Columns.Add(waveColumn);
            waveColumn.Width = Config.ColumnWidthWave;

            gridview.Columns.Add(gainColumn);
            gainColumn.Width = Config.ColumnWidthGain;

            #endregion

            #region

            gridviewR.Columns.Clear();

            gridviewR.Columns.Add(isEditedColumnR);
            isEditedColumnR.Width = Config.ColumnWidthIsEdited;

            gridviewR.Columns.Add(nameColumnR);
            nameColumnR.Width = Config.ColumnWidthFilename;

            if (Config.ColumnVisibleDuration == true)
            {
                gridviewR.Columns.Add(timeColumnR);
                timeColumnR.Width = Config.ColumnWidthDuration;
            }

            if (Config.ColumnVisibleChannelCount == true)
            {
                gridviewR.Columns.Add(channelColumnR);
                channelColumnR.Width = Config.ColumnWidthChannelCount;
            }

            if (Config.ColumnVisibleBit == true)
            {
                gridviewR.Columns.Add(bitColumnR);
                bitColumnR.Width = Config.ColumnWidthBit;
            }

            if (Config.ColumnVisibleSampleRate == true)
            {
                gridviewR.Columns.Add(sampleRateColumnR);
                sampleRateColumnR.Width = Config.ColumnWidthSampleRate;
            }

            if (Config.ColumnVisibleLoudness == true)
            {
                gridviewR.Columns.Add(loudnessColumnR);
                loudnessColumnR.Width = Config.ColumnWidthLoudness;
            }

            gridviewR.Columns.Add(waveColumnR);
            waveColumnR.Width = Config.ColumnWidthWave;

            gridviewR.Columns.Add(gainColumnR);
            gainColumnR.Width = Config.ColumnWidthGain;

            #endregion
        }

        private void UpdateStatusText()
        {
            // Examples: no models gives "No files.", three models with none selected "3 files.",
            // two of three selected "2 / 3 files selected.".
            if (Models.Any() == false)
            {
                statusTextBlock.Text = "No files.";
            }
            else if (SelectedCount == 0)
            {
                if (Models.Count == 1)
                {
                    statusTextBlock.Text = "1 file.";
                }
                else
                {
                    statusTextBlock.Text = Models.Count.ToString() + " files.";
                }
            }
            else
            {
                if (Models.Count == 1)
                {
                    statusTextBlock.Text = "1 / 1 file selected.";
                }
                else
                {
                    statusTextBlock.Text = SelectedCount.ToString() + " / " + Models.Count.ToString() + " files selected.";
                }
            }
        }

        private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes before the control has loaded come from initial layout and are not
            // stored.
            if (IsLoaded == false)
            {
                return;
            }

            //変更通知
            var header = (GridViewColumnHeader)sender;
            if (header == null)
            {
                return;
            }

            // The wave column header carries no Tag; every other header's Tag is its sort key,
            // which picks the Config width to update.
            if (header.Tag == null)
            {
                Config.ColumnWidthWave = e.NewSize.Width;

                // Each resize writes Config and sets the matching column in both grid views,
                // keeping file and reference columns the same width.
                waveColumn.Width = Config.ColumnWidthWave;
                waveColumnR.Width = Config.ColumnWidthWave;

                return;
            }
            
            var key = (ModelsortKeys)header.Tag;
            
            if (key == ModelsortKeys.IsEdited)
            {
                Config.ColumnWidthIsEdited = e.NewSize.Width;

                isEditedColumn.Width = Config.ColumnWidthIsEdited;
                isEditedColumnR.Width = Config.ColumnWidthIsEdited;

                return;
            }

            if (key == ModelsortKeys.Filename)
            {
                Config.ColumnWidthFilename = e.NewSize.Width;

                nameColumn.Width = Config.ColumnWidthFilename;
                nameColumnR.Width = Config.ColumnWidthFilename;

                return;
            }

            if (key == ModelsortKeys.Duration)
            {
                Config.ColumnWidthDuration = e.NewSize.Width;

                timeColumn.Width = Config.ColumnWidthDuration;
                timeColumnR.Width = Config.ColumnWidthDuration;

                return;
            }

            if (key == ModelsortKeys.ChannelCount)
            {
                Config.ColumnWidthChannelCount = e.NewSize.Width;

                channelColumn.Width = Config.ColumnWidthChannelCount;
                channelColumnR.Width = Config.ColumnWidthChannelCount;

                return;
            }

            if (key == ModelsortKeys.Bit)
            {
                Config.ColumnWidthBit = e.NewSize.Width;

                bitColumn.Width = Config.ColumnWidthBit;
                bitColumnR.Width = Config.ColumnWidthBit;

                return;
            }

            if (key == ModelsortKeys.SampleRate)
            {
                Config.ColumnWidthSampleRate = e.NewSize.Width;

                sampleRateColumn.Width = Config.ColumnWidthSampleRate;
                sampleRateColumnR.Width = Config.ColumnWidthSampleRate;

                return;
            }

            if (key == ModelsortKeys.Loudness)
            {
                Config.ColumnWidthLoudness = e.NewSize.Width;

                loudnessColumn.Width = Config.ColumnWidthLoudness;
                loudnessColumnR.Width = Config.ColumnWidthLoudness;

                return;
            }

            if (key == ModelsortKeys.Gain)
            {
                Config.ColumnWidthGain = e.NewSize.Width;

                gainColumn.Width = Config.ColumnWidthGain;
                gainColumnR.Width = Config.ColumnWidthGain;

                return;
            }
        }

        private void GridViewColumnHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //WaveView.IsRegionGainChangingを監視して、右クリックメニューの表示を禁止

            if (WaveView.IsRegionGainChanging == true)
            {
                return;
            }

            // Builds a fresh menu on each release with one checkable entry per optional column;
            // each entry toggles its Config flag and rebuilds the columns, and All turns every
            // optional column back on. The menu is opened directly through IsOpen.
            var cm = new ContextMenu();
            MenuItem menu;

            menu = new MenuItem() { Header = "Time", IsChecked = Config.ColumnVisibleDuration };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleDuration = !Config.ColumnVisibleDuration;

                UpdateColumn();
            };

            menu = new MenuItem() { Header = "Channels", IsChecked = Config.ColumnVisibleChannelCount };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleChannelCount = !Config.ColumnVisibleChannelCount;

                UpdateColumn();
            };

            menu = new MenuItem() { Header = "Bit", IsChecked = Config.ColumnVisibleBit };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleBit = !Config.ColumnVisibleBit;

                UpdateColumn();
            };

            menu = new MenuItem() { Header = "SampleRate", IsChecked = Config.ColumnVisibleSampleRate };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleSampleRate = !Config.ColumnVisibleSampleRate;

                UpdateColumn();
            };

            menu = new MenuItem() { Header = "Loudness", IsChecked = Config.ColumnVisibleLoudness };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleLoudness = !Config.ColumnVisibleLoudness;

                UpdateColumn();
            };

            cm.Items.Add(new Separator());

            menu = new MenuItem() { Header = "All" };
            cm.Items.Add(menu);
            menu.Click += (s, _e) =>
            {
                Config.ColumnVisibleDuration = true;
                Config.ColumnVisibleChannelCount = true;
                Config.ColumnVisibleBit = true;
                Config.ColumnVisibleSampleRate = true;
                Config.ColumnVisibleLoudness = true;

                UpdateColumn();
            };

            cm.IsOpen = true;
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var header = (GridViewColumnHeader)sender;

            // Headers without a Tag, such as the wave column, do not sort.
            if (header.Tag == null)
            {
                return;
            }

            // Clicking the active sort column reverses it; clicking another column makes it the
            // sort key.
            if (Models.SortKey == (ModelsortKeys)header.Tag)
            {
                Models.SortInvert();
            }
            else
            {
                Models.SortKey = (ModelsortKeys)header.Tag;
            }

            if (_arrow != null)
            {
                _arrow.Visibility = System.Windows.Visibility.Hidden;
                _arrow = null;
            }

            _arrow = (Polygon)FrameworkLibrary.Components.Utility.GetChildDependencyObject(header.Content as DockPanel, typeof(Polygon));
            if (_arrow != null)
            {
                _arrow.Visibility = System.Windows.Visibility.Visible;
                RotateTransform tr = new RotateTransform();

                // The direction is read from the sort key's name: a name containing Descending
                // turns the arrow by 180 degrees, any other leaves it unrotated.
                if (Models.SortKey.ToString().Contains("Descending"))
                {
                    tr.Angle = 180;
                    //矢印の中心で回転
                    tr.CenterX = 3.5;
                    tr.CenterY = 4.5;
                }
                _arrow.RenderTransform = tr;
            }
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                Play();
            }
        }

        private void listview_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //listviewの空きスペースをクリックしたら選択解除
            DependencyObject d = Mouse.DirectlyOver as DependencyObject;

            // A release directly over the ScrollViewer means empty space was clicked; without Ctrl
            // or Shift this clears the selection.
            if (d != null)
            {
                //ScrollViewerをクリックしたら（Shift、Ctrlを押しながらでない場合）
                if (d.GetType() == typeof(ScrollViewer) && (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
                {
                    listview.SelectedItems.Clear();
                    listview.Focus();
                }
            }
        }

        //選択中のファイルでドラッグ開始する為のイベント
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //e.ClickCount == 1という条件分岐がないと、ドラッグ後にもう一度シングルクリックしただけでドラッグが始まってしまう
            if (e.ClickCount == 1)
            {
                _dragging = false;
                _mouseDownItem = null;

                //複数選択時に選択アイテムをクリックしても、IsSelected == trueになる。
                if (((ListViewItem)sender).IsSelected == true)
                {
                    // Pressing an already selected row outside the wave drawing marks the event
                    // handled, so the ListView does not reduce a multi-row selection before a drag
                    // can start.
                    _mouseDownPoint = e.GetPosition(this);
                    _mouseDownItem = (ListViewItem)sender;

                    //描画位置をクリックしてるかを見る
                    if (IsMouseOnImage() == false)
                    {
                        //ドラッグ開始
                        _dragging = true;
                        e.Handled = true;
                    }
                }
                else
                {
                    // Pressing an unselected row without modifiers lets normal selection happen
                    // and still arms a drag; with Ctrl or Shift no drag is armed and no row is
                    // remembered.
                    var modifiers = Keyboard.Modifiers;

                    //ファイルをクリックしたら
                    if (modifiers == ModifierKeys.None)
                    {
                        //描画位置をクリックしてるかを見る
                        if (IsMouseOnImage() == false)
                        {
                            _dragging = true;
                        }

                        _mouseDownPoint = e.GetPosition(this);
                        _mouseDownItem = (ListViewItem)sender;
                    }
                }
            }
        }

        //ドラッグ終了時のイベント
        private void ListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //ドラッグ操作終了
            if (e.ClickCount == 1 && _mouseDownItem != null)
            {
                //プレビュー対象を1つにする
                listview.SelectedItems.Clear();
                // A release on a pressed row that did not become a drag leaves only that row
                // selected. Example: three rows selected and one clicked without moving keeps just
                // that row. A finished drag clears _mouseDownItem, so this does not run after one.
                _mouseDownItem.IsSelected = true;
                _mouseDownItem.Focus();
            }
            _dragging = false;
        }

        //ファイルドラッグする為のイベント
        private void listview_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            //動いてなくてもこの処理に入ってしまう

            if (_dragging == true)
            {
                var nowPoint = e.GetPosition(this);

                // A drag starts only once the pointer has moved beyond the system minimum drag
                // distance from the press point on either axis.
                if (Math.Abs(_mouseDownPoint.X - nowPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(_mouseDownPoint.Y - nowPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Same filtering and ordering as CopyToClipboard: files marked invalid are
                    // left out and paths are sorted.
                    var dataObject = new DataObject(DataFormats.FileDrop, SelectedModels.Where(x => (x.HasWave == true || x.HasWave == null)).OrderBy(x => x.Filename).Select(x => x.Filename).ToArray());

                    //ドラッグ＆ドロップ操作実行
                    DragDrop.DoDragDrop(listview, dataObject, DragDropEffects.Copy);

                    //ドラッグ操作終了
                    _dragging = false;
                    // DoDragDrop returns only when the drop is finished, so clearing the state
                    // here ends the drag.
                    _mouseDownItem = null;
                }
            }
        }

        //ファイルドロップ受け取る為のイベント
        private void listview_DragEnter(object sender, DragEventArgs e)
        {
            // _dragging stays true while this list's own drag runs, so files dragged from the list
            // onto itself are refused and not added again.
            if (_dragging == false && e.Data.GetDataPresent(DataFormats.FileDrop) == true)
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        private void listview_Drop(object sender, DragEventArgs e)
        {
            if (_dragging == false && e.Data.GetDataPresent(DataFormats.FileDrop) == true)
            {
                string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Dropped files and folders go through AddFiles, which expands folders and skips
                // paths already listed.
                AddFiles(filenames.ToList());
            }
        }

        private void listview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With AutoPlay on, selecting a single row that is not already playing starts it.
            if (SelectedCount == 1 && Config.AutoPlay == true && SelectedModel.IsPlaying == false)
            {
                Play();
            }

            UpdateStatusText();
        }

        private void listview_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //先頭と末尾で上下キーを押したら反対側へ移動
            if (Keyboard.Modifiers == ModifierKeys.None && SelectedCount == 1 && Models.Count > 1)
            {
                // Up on the first row jumps to the last and Down on the last jumps to the first,
                // only with one row selected, no modifiers and at least two rows.
                if (e.Key == Key.Up && SelectedModel == Models.First())
                {
                    listview.ScrollIntoView(Models.Last());

                    var item = listview.ItemContainerGenerator.ContainerFromItem(Models.Last()) as ListViewItem;
                    if (item != null)
                    {
                        listview.SelectedItems.Clear();
                        item.IsSelected = true;
                        item.Focus();
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Down && SelectedModel == Models.Last())
                {
                    listview.ScrollIntoView(Models.First());

                    var item = listview.ItemContainerGenerator.ContainerFromItem(Models.First()) as ListViewItem;
                    if (item != null)
                    {
                        listview.SelectedItems.Clear();
                        item.IsSelected = true;
                        item.Focus();
                    }

                    e.Handled = true;
                }
            }
        }

        private void referenceListView_Drop(object sender, DragEventArgs e)
        {
            //参照に読み込む
            if (e.Data.GetDataPresent(DataFormats.FileDrop) == true)
            {
                string[] filenames = (string[])e.Data.GetData(DataFormats.FileDrop);

                // Only the first dropped path is used; SetReference accepts it only when its file
                // info can be read.
                SetReference(filenames[0]);
            }
        }
        #endregion
    }
}
