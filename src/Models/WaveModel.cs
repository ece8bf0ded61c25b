/*
 * Holds one audio file's waveform summary, gain and split regions, draws them into a small palette
 * bitmap, and plays the file through BassManager. GetFileInfo or CreateWaveBuffer/SetWaveBuffer
 * set SamplePerPixel and the per-pixel min/max arrays. SetLoudnessBase then derives the per-pixel
 * peaks and their total, which the region loudness rates, automatic splitting and normalisation
 * read. Every gain or region edit ends in UpdateRegionVisual, which redraws the bitmap, recolours
 * the loudness brush and text, and pushes new ranges or gains to a playing stream. Region edits
 * meant for undo are bracketed by RegionEditStart and RegionEditEnd, which report old and new
 * copies through SplitRegionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FrameworkLibrary.Components;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Windows.Controls;
using FrameworkLibrary.Models;

namespace Volt.Models
{
    /// <summary>
    /// View model for one file. Bound UI reads it through property-change notifications raised with
    /// OnPropertyChanged from BaseModel. Many setters fire "Model" as well, so bindings that go
    /// through the Model self-reference re-evaluate after any visual change.
    /// </summary>
    public class WaveModel : BaseModel
    {
        #region 内部類宣言

        /// <summary>
        /// Mutable static layout, colour and threshold settings shared by every instance. Static
        /// field initialisers run in text order, so each derived value can only use fields declared
        /// above it; that is why the stereo lower-lane index sits after CenterIndex. With
        /// StereoWaveMax 6: StereoLeftCenterIndex is 8, MonoWaveMax is 14, CenterIndex is 16,
        /// StereoRightCenterIndex is 24 and WaveHeight is 33. So the stereo lanes span rows 2..14
        /// and 18..30, the mono lane spans 2..30, and rows 0 and 32 are left for the frame.
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// 波形の幅
            /// </summary>
            public static int WaveWidth = 200;

            #region ステレオ波形の設定

            /// <summary>
            /// ステレオ時の波形の最大高さ
            /// </summary>
            public static int StereoWaveMax = 6;

            /// <summary>
            /// ステレオ時の上段の基準線の位置
            /// </summary>
            public static int StereoLeftCenterIndex = Config.StereoWaveMax + 2;

            #endregion

            #region モノラル波形の設定

            /// <summary>
            /// モノラル時の波形の最大高さ
            /// </summary>
            public static int MonoWaveMax = Config.StereoWaveMax * 2 + 2;

            /// <summary>
            /// モノラル時の基準線の位置
            /// </summary>
            public static int CenterIndex = Config.MonoWaveMax + 2;

            #endregion

            #region ステレオ波形の設定

            /// <summary>
            /// ステレオ時の下段の基準線の位置
            /// </summary>
            public static int StereoRightCenterIndex = Config.CenterIndex + Config.StereoWaveMax + 2;

            /// <summary>
            /// 波形の高さ
            /// </summary>
            public static int WaveHeight = Config.StereoWaveMax * 4 + 9;

            #endregion

            #region 波形の色設定

            /// <summary>
            /// 再生範囲内の波形の色のindex
            /// </summary>
            public static byte WaveColorIndex = Utility.GetColor256Index(Colors.Green);

            /// <summary>
            /// 再生範囲外の波形の色のindex
            /// </summary>
            public static byte OutOfRangeWaveColorIndex = Utility.GetColor256Index(Colors.LightGray);

            /// <summary>
            /// 再生中の波形の色のindex
            /// </summary>
            public static byte PlayingWaveColorIndex = Utility.GetColor256Index(Colors.Purple);

            /// <summary>
            /// ゲインが引き上げられた波形の色のindex
            /// </summary>
            public static byte GainUpWaveColorIndex = Utility.GetColor256Index(Color.FromArgb(255, 255, 106, 0));

            /// <summary>
            /// ゲインが引き下げられた波形の色のindex
            /// </summary>
            public static byte GainDownWaveColorIndex = Utility.GetColor256Index(Colors.YellowGreen);

            /// <summary>
            /// 波形の枠の色のindex
            /// </summary>
            public static byte FrameColorIndex = Utility.GetColor256Index(Colors.Gray);

            /// <summary>
            /// 波形の縁の色のindex
            /// </summary>
            public static byte EdgeColorIndex = Utility.GetColor256Index(Colors.LightGray);

            /// <summary>
            /// 分割ラインの色のindex
            /// </summary>
            public static byte PositionBarColorIndex = Utility.GetColor256Index(Colors.Red);

            /// <summary>
            /// マウスオーバーラインの色のindex
            /// </summary>
            public static byte HooverBarColorIndex = Utility.GetColor256Index(Colors.DarkRed);

            #endregion

            /// <summary>
            /// ゲインの小刻みな変更時の値
            /// </summary>
            public static float GainChangeIntervalSmall = 0.01f;

            /// <summary>
            /// ゲインの大幅な変更時の値
            /// </summary>
            public static float GainChangeIntervalLarge = 0.1f;

            /// <summary>
            /// ゲイン０制限の値(全体の波形の最大値に対しての比率)
            /// </summary>
            public static float ZeroGainLimit = 0.15f;

            /// <summary>
            /// ゲインの誤差許容値
            /// </summary>
            public static float MaxGainAllowance = 0.001f;

            /// <summary>
            /// ラウドネスの目標値
            /// </summary>
            public static float TargetLoudnessDecibel = -6;

            /// <summary>
            /// ラウドネスの許容誤差値
            /// </summary>
            public static float LoudnessAllowanceDecibel = 1;

            /// <summary>
            /// 目標値との差が許容範囲内かをチェックするか否か
            /// </summary>
            public static bool CheckWithinAllowance = false;

            /// <summary>
            /// 区間分割を行うピークの最小値
            /// </summary>
            public static float SplitPeakGain = Utility.GetGain(-15);

            /// <summary>
            /// 区間分割を行う無音とみなす最大値
            /// </summary>
            public static float SplitSilentGain = Utility.GetGain(-30);

            /// <summary>
            /// 再生範囲の機能を使用するか
            /// </summary>
            public static bool UsePlayRange = false;
        }

        /// <summary>
        /// 区間データの構造体
        /// </summary>
        public class RegionData
        {
            /// <summary>
            /// 開始地点(pixel)
            /// </summary>
            public int Start { get; set; }

            /// <summary>
            /// 終了地点(pixel)
            /// </summary>
            public int End { get; set; }

            /// <summary>
            /// ゲイン
            /// </summary>
            public float Gain { get; set; }

			/// <summary>
			/// 全体のラウドネスに占める比率
			/// </summary>
			public float LoudnessRate { get; set; }

			/// <summary>
			/// A default region covers the whole width with unity gain, e.g. 0..199 for a width of
			/// 200. ResetRegions relies on this to produce the single starting region. SetPlayRange
			/// also uses it as a carrier for old and new play ranges, filling only Start and End.
			/// </summary>
			public RegionData()
			{
				this.Start = 0;
				this.End = WaveModel.Config.WaveWidth - 1;
				this.Gain = 1f;
				this.LoudnessRate = 0f;
			}

			/// <summary>
			/// Field-by-field copy. Snapshots and event arguments are built with it so that later
			/// edits to the live Regions entries cannot change a copy that was already handed out
			/// or stored.
			/// </summary>
			public RegionData(RegionData data)
			{
				this.Start = data.Start;
				this.End = data.End;
				this.Gain = data.Gain;
				this.LoudnessRate = data.LoudnessRate;
			}
        }

        #endregion

        #region 公開プロパティ

        /// <summary>
        /// 波形の幅
        /// </summary>
        public int WaveWidth
        {
            // Read from the static Config on every access, so the value always matches the current
            // setting rather than one captured at construction.
            get { return Config.WaveWidth; }
        }

        /// <summary>
        /// 波形の高さ
        /// </summary>
        public int WaveHeight
        {
            get { return Config.WaveHeight; }
        }

        /// <summary>
        /// 対象パス
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// 対象のファイルのMD5
        /// </summary>
        public string MD5 { get; set; }

        /// <summary>
        /// ファイルサイズ(byte)
        /// </summary>
        public long FileSize { get { return this.Sound.FileSize; } }

        /// <summary>
        /// 最終更新日時
        /// </summary>
        public DateTime DateModified { get { return this.Sound.DateModified; } }

        /// <summary>
        /// チャンネル数
        /// </summary>
        public int ChannelCount { get { return this.Sound.ChannelCount; } }

        /// <summary>
        /// ビット数
        /// </summary>
        public int Bit { get { return this.Sound.Bit; } }

        /// <summary>
        /// サンプリング周波数
        /// </summary>
        public int SampleRate { get { return this.Sound.SampleRate; } }

        /// <summary>
        /// 再生時間
        /// </summary>
        public double Duration { get { return this.Sound.Duration; } }

        /// <summary>
        /// 総サンプル数
        /// </summary>
        public long SampleCount { get { return this.Sound.SampleCount; } }

        /// <summary>
        /// 音声ファイル情報
        /// </summary>
        public SoundModel Sound { get; private set; }

        /// <summary>
        /// 左チャンネルの各ピクセルでの最大値
        /// </summary>
        public float[] WaveLeftMaxs { get; private set; }

        /// <summary>
        /// 左チャンネルの各ピクセルでの最小値
        /// </summary>
        public float[] WaveLeftMins { get; private set; }

        /// <summary>
        /// 右チャンネルの各ピクセルでの最大値
        /// </summary>
        public float[] WaveRightMaxs { get; private set; }

        /// <summary>
        /// 右チャンネルの各ピクセルでの最小値
        /// </summary>
        public float[] WaveRightMins { get; private set; }

        /// <summary>
        /// 1pixelあたりのサンプル数
        /// </summary>
        public long SamplePerPixel { get; private set; }

        /// <summary>
        /// 再生中の音声波
        /// </summary>
        public bool IsPlaying
        {
            // The position -1 is the stopped marker. The constructors, the timer when the stream
            // reports an out-of-range sample, and BassManager_PlayEnd set it, so IsPlaying follows
            // the timer's view rather than querying the stream.
            get { return _playPosition != -1; }
        }

        /// <summary>
        /// ゲイン(線形)
        /// </summary>
        public float Gain { get; private set; }

        /// <summary>
        /// 再生範囲の開始地点(pixel)
        /// </summary>
        public int PlayStart { get; private set; }

        /// <summary>
        /// 再生範囲の終点(pixel)
        /// </summary>
        public int PlayEnd { get; private set; }

        /// <summary>
        /// 分割パーツのリスト
        /// 0番が必ずファイルの先頭になる
        /// </summary>
        public List<RegionData> Regions { get; private set; }

        /// <summary>
        /// このクラスの自身の参照
        /// </summary>
        public WaveModel Model
        {
            // Returns the instance itself, so XAML bindings can pass the whole model to a
            // converter and refresh whenever "Model" is raised.
            get { return this; }
        }

        /// <summary>
        /// 編集済みかどうか
        /// </summary>
        public bool IsEdited { get; private set; }

        /// <summary>
        /// LoudnessBarの分割ラインを表示するか
        /// </summary>
        public bool DrawSplitBar { get; set; }

        /// <summary>
        /// LoudnessBrushの更新が必要か
        /// </summary>
        public bool RequireUpdateWave { get; set; }

		/// <summary>
		/// 現在再生中のsample index
		/// </summary>
		public int PlayPosition
		{
			get { return this._playPosition; }
			private set
			{
				// The event fires only on an actual change. Timer ticks that land on the same
				// pixel column therefore raise nothing.
				if (this._playPosition != value)
				{
					this._playPosition = value;
					if (this.PlayPositionChanged != null)
					{
                        // Subscribers get null event args and must read PlayPosition themselves.
                        this.PlayPositionChanged(this, null);
					}
				}
			}
		}

        /// <summary>
        /// 現在のラウドネスデシベル値
        /// </summary>
        public float LoudnessDecibel { get; private set; }

        /// <summary>
        /// ゲイン０時のラウドネスデシベル値
        /// </summary>
        public float LoudnessBaseDecibel { get; private set; }

        /// <summary>
        /// ゲインのデシベル値
        /// </summary>
        public float GainDecibel
        {
            get { return this._gainDecibel; }
        }

        /// <summary>
        /// ロード済みかどうか
        /// </summary>
        public bool? HasWave
        {
            get { return this._hasWave; }
            set
            {
                // This is a tri-state: true means the waveform is loaded, false means loading
                // failed, and null means loading is in progress. Assigning the value already held
                // does nothing at all, which is why the constructor's assignment of null has no
                // effect.
                if (this._hasWave != value)
                {
                    this._hasWave = value;

                    // Dispatcher.Invoke runs the block synchronously on the UI thread, so a loader
                    // thread may set HasWave and continue only after the bitmap and visibility
                    // state have been applied.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (this._hasWave == true)
                        {
                            // The peaks are there now, so the region loudness rates (0 for regions
                            // loaded from a project) are computed before the wave and brushes.
                            this.UpdateRegionVisual(true);
                            this.WaveVisibility = Visibility.Visible;
                            this.ProgressVisibility = Visibility.Collapsed;
                            // The WaveBitmap getter returns null until the state is true, so this
                            // notification makes bound images pick up the bitmap now.
                            this.OnPropertyChanged("WaveBitmap");
                            this.OnPropertyChanged("ProgressVisibility");
                            this.OnPropertyChanged("WaveVisibility");
                            this.OnPropertyChanged("Model");
                        }
                        else if (this._hasWave == false)
                        {
                            // In the failed state UpdateLoudnessBrush switches the bar to the grey
                            // pair instead of computing a loudness colour.
                            this.UpdateLoudnessBrush();
                            this.WaveVisibility = Visibility.Hidden;
                            this.ProgressVisibility = Visibility.Collapsed;
                            this.OnPropertyChanged("ProgressVisibility");
                            this.OnPropertyChanged("WaveVisibility");
                            this.OnPropertyChanged("Model");
                        }
                        else
                        {
                            // Back to the loading state: the brush goes all white, the wave is
                            // collapsed and the progress bar is shown, as Reload expects.
                            this.UpdateLoudnessBrush();
                            this.WaveVisibility = Visibility.Collapsed;
                            this.ProgressVisibility = Visibility.Visible;
                            this.OnPropertyChanged("ProgressVisibility");
                            this.OnPropertyChanged("WaveVisibility");
                            this.OnPropertyChanged("Model");
                        }

                        this.OnPropertyChanged("ChannelCount");
                        this.OnPropertyChanged("Bit");
                        this.OnPropertyChanged("SampleRate");
                        this.OnPropertyChanged("Duration");
                    }));

                    // Raised after the UI work has finished and on the setter's own thread, not on
                    // the dispatcher.
                    if (this.HasWaveChanged != null)
                    {
                        this.HasWaveChanged(this, null);
                    }
                }
            }
        }

        /// <summary>
        /// 読み込みが完了している波形の長さ
        /// </summary>
        public int LoadProgress
        {
            get { return this._loadProgress; }
            set
            {
                // No change check, so every assignment raises LoadProgress even when the value is
                // the same.
                this._loadProgress = value;
                this.OnPropertyChanged("LoadProgress");
            }
        }

		/// <summary>
		/// SplitBarにカーソルが合っているときのBarIndex
		/// </summary>
		public int TargetRegionBarIndex
		{
			get { return this._targetRegionBarIndex; }
		}

        /// <summary>
        /// マウスオーバー位置(pixel)、範囲外は-1
        /// </summary>
        public int HooverBarPixel
        {
            get { return this._hooverBarPixel; }
            set
            {
                // Anything outside 0..WaveWidth-1 becomes -1, meaning no hover line. For example,
                // with a width of 200 both -5 and 200 become -1.
                if (value < 0 || value >= WaveModel.Config.WaveWidth)
                {
                    value = -1;
                }
                if (this._hooverBarPixel != value)
                {
                    this._hooverBarPixel = value;
                    // Only a real change redraws the whole bitmap, since each mouse move would
                    // otherwise repaint it.
                    this.UpdateWaveBitmap();
                }
            }
        }

        /// <summary>
        /// 音声情報の波形を示すBitmap
        /// </summary>
        public WriteableBitmap WaveBitmap
        {
            get
            {
                // Before the load completes there is no meaningful content in the back buffer, so
                // null is exposed instead.
                if (this._hasWave == true)
                {
                    return _waveBitmap;
                }
                return null;
            }
        }

        /// <summary>
        /// 基準となるファイルかどうか
        /// </summary>
        public bool IsReference
        {
            get { return this._isReference; }
            set
            {
                // IsReference changes how GetPlayRangeDatas trims ranges, where Play starts and
                // which text colours UpdateTextBrush picks. This setter only raises notifications,
                // so the brushes change on the next UpdateTextBrush call.
                if (this._isReference != value)
                {
                    this._isReference = value;
                    this.OnPropertyChanged("Model");
                    this.OnPropertyChanged("IsReference");
                }
            }
        }

        #region UIアクセス系のプロパティ

        /// <summary>
        /// 波形の表示状態
        /// </summary>
        public Visibility WaveVisibility { get; private set; }

        /// <summary>
        /// LoadBarの表示状態
        /// </summary>
        public Visibility ProgressVisibility { get; private set; }

        /// <summary>
        /// ラウドネス表示のTextBlockのForeground
        /// </summary>
        public SolidColorBrush LoudnessTextBrush { get; private set; }

        /// <summary>
        /// ゲイン表示のTextBlockのForeground
        /// </summary>
        public SolidColorBrush GainTextBrush { get; private set; }

        /// <summary>
        /// ラウドネスの表示色
        /// </summary>
        public GradientBrush LoudnessBrush { get; private set; }

        #endregion

        #endregion //プロパティ

        #region 公開イベント

        /// <summary>
        /// 編集済み状態が変更された時
        /// </summary>
        public event EventHandler IsEditedChanged;

        /// <summary>
        /// 音声ファイルのロードが試され完了かエラーが出た時
        /// </summary>
        public event EventHandler HasWaveChanged;

        /// <summary>
        /// 分割位置が変更された時
        /// </summary>
        public event EventHandler SplitPointChanged;

        /// <summary>
        /// 再生停止及び区間編集が行われたとき
        /// </summary>
        public event EventHandler SplitRegionChanging;

        /// <summary>
        /// 区間編集のデリゲート
        /// </summary>
        /// <param name="sender">イベントを発行したオブジェクト</param>
        /// <param name="oldRegions">変更前のリスト</param>
        /// <param name="newRegions">変更後のリスト</param>
        /// <param name="oldGainDecibel">変更前のゲイン</param>
        /// <param name="newGainDecibel">変更後のゲイン</param>
        public delegate void SplitRegionChangedHandler(object sender, List<RegionData> oldRegions, List<RegionData> newRegions, float oldGainDecibel, float newGainDecibel);

		/// <summary>
		/// 区間編集が行われた時
		/// </summary>
		public event SplitRegionChangedHandler SplitRegionChanged;

		/// <summary>
		/// 再生範囲設定のデリゲート
		/// </summary>
		/// <param name="sender">イベントを発行したオブジェクト</param>
		/// <param name="oldRange">変更前の再生範囲</param>
		/// <param name="newRange">変更後の再生範囲</param>
		public delegate void PlayRangeChangedHandler(object sender, RegionData oldRange, RegionData newRange);

		/// <summary>
		/// 再生範囲が変更された時
		/// </summary>
		public event PlayRangeChangedHandler PlayRangeChanged;

		/// <summary>
		/// 再生位置が変更された時
		/// </summary>
		public event EventHandler PlayPositionChanged;

		/// <summary>
		/// LoudnessBarの表示更新を要請する時
		/// </summary>
		public event EventHandler RequireUpdateBars;

        #endregion //イベント

        #region 公開メソッド

		/// <summary>
		/// 再生を開始する
		/// </summary>
		public void Play()
		{
			// A zero SamplePerPixel means no file info has been read yet. Sound info is fetched
			// here and samples per pixel are derived by integer division, e.g. 441000 samples over
			// 200 pixels gives 2205.
			if (this.SamplePerPixel == 0)
			{
				SoundFileManager.UpdateSoundInfo(this.Sound, true);
				this.SamplePerPixel = this.Sound.SampleCount / WaveModel.Config.WaveWidth;
                this.OnPropertyChanged("ChannelCount");
                this.OnPropertyChanged("Bit");
                this.OnPropertyChanged("SampleRate");
                this.OnPropertyChanged("Duration");
			}
			// すべてのストリームを停止
			BassManager.StopAll();
			// StopAll runs first so that only one stream plays at a time. The new handle replaces
			// the shared default handle that the timer and range updates use.
			BassManager.DefaultStreamHandle = BassManager.Play(this.Filename, BassManager.DefaultVolume,
				BassManager.DefaultIsLoop, this.GetPlayRangeDatas(false));
			// A handle of 0 means the stream did not start. In that case no position, timer or
			// handler is set up, so IsPlaying stays false.
			if (BassManager.DefaultStreamHandle != 0)
			{
				// With the play range in use the cursor starts at PlayStart (a pixel), matching
				// the trimmed ranges GetPlayRangeDatas produced; otherwise it starts at column 0.
				if (WaveModel.Config.UsePlayRange || this.IsReference)
				{
					this.PlayPosition = this.PlayStart;
				}
				else
				{
					this.PlayPosition = 0;
				}

				this.UpdateWaveBitmap();
				// Both the stop and the end event go to the same handler, which removes both
				// subscriptions and the timer hook. Each Play adds them again, so they stay
				// paired.
				BassManager.PlayStop += BassManager_PlayEnd;
				BassManager.PlayEnd += BassManager_PlayEnd;
				// タイマースタート
				BassManager.DefaultTimer.Tick += DefaultTimer_Tick;
				// The cursor refresh rate follows the clip length. A 3-unit clip ticks every 10
				// ms, 20 gives 25 ms, 45 gives 50 ms and anything of 60 or more gives 100 ms, so
				// short clips move visibly per tick.
				if (this.Duration < 5)
				{
					BassManager.DefaultTimer.Interval = TimeSpan.FromMilliseconds(10);
				}
				else if (this.Duration < 30)
				{
					BassManager.DefaultTimer.Interval = TimeSpan.FromMilliseconds(25);
				}
				else if (this.Duration < 60)
				{
					BassManager.DefaultTimer.Interval = TimeSpan.FromMilliseconds(50);
				}
				else
				{
					BassManager.DefaultTimer.Interval = TimeSpan.FromMilliseconds(100);
				}
				BassManager.DefaultTimer.Start();
			}
		}

        /// <summary>
        /// ファイルの情報を取得する
        /// </summary>
        /// <returns>ファイルの情報が取得できたか</returns>
        public bool GetFileInfo()
        {
            // A missing file marks the sound invalid and returns without raising the channel, bit,
            // rate or duration notifications.
            if (!File.Exists(this.Filename))
            {
                this.Sound.IsValid = false;
                return false;
            }

            FileInfo info = new FileInfo(this.Filename);
            if (info != null)
            {
                this.Sound.FileSize = info.Length;
                this.Sound.DateModified = info.LastWriteTime;
                // Size and timestamp are filled in from the file system before UpdateSoundInfo
                // reads the rest. SamplePerPixel is updated only when that read leaves the sound
                // valid.
                SoundFileManager.UpdateSoundInfo(this.Sound, true);
                if (this.Sound.IsValid)
                {
                    // Integer division truncates here, e.g. 441001 samples / 200 gives 2205, while
                    // CreateWaveBuffer rounds up.
                    this.SamplePerPixel = this.Sound.SampleCount / WaveModel.Config.WaveWidth;
                }

                this.OnPropertyChanged("ChannelCount");
                this.OnPropertyChanged("Bit");
                this.OnPropertyChanged("SampleRate");
                this.OnPropertyChanged("Duration");
            }

            return this.Sound.IsValid;
        }

        /// <summary>
        /// 波形描画用のバッファを作成する
        /// </summary>
        public void CreateWaveBuffer()
        {
            // 1ピクセルあたりのサンプル数を設定
            this.SamplePerPixel = (int)Math.Ceiling((double)this.SampleCount / WaveModel.Config.WaveWidth);
            // 端数が出て、かつ1以外ならば1減らしてあげる
            if (this.SamplePerPixel % 2 != 0 && this.SamplePerPixel != 1)
            {
                // SamplePerPixel is rounded up, then an odd value other than 1 is reduced by one.
                // For example, 441000 samples gives ceil(2205) = 2205, which becomes 2204; 441001
                // gives 2206 and stays; 150 samples gives 1 and stays.
                this.SamplePerPixel -= 1;
            }

            // 最大値バッファの初期化
            this.WaveLeftMaxs = new float[WaveModel.Config.WaveWidth];

            // 最小値バッファの初期化
            this.WaveLeftMins = new float[WaveModel.Config.WaveWidth];

            // ステレオならば右チャンネルの幅を確保してあげる
            if (this.ChannelCount == 2)
            {
                // Stereo needs a second pair of per-pixel arrays of the same width.
                this.WaveRightMaxs = new float[WaveModel.Config.WaveWidth];
                this.WaveRightMins = new float[WaveModel.Config.WaveWidth];
            }
            else
            {
                // Mono gets empty arrays rather than null, so copying with ToArray works. Every
                // reader checks ChannelCount == 2 before indexing them.
                this.WaveRightMaxs = new float[0];
                this.WaveRightMins = new float[0];
            }
        }

        /// <summary>
        /// 波形描画用のバッファをセットする
        /// </summary>
        public void SetWaveBuffer(byte[] leftMaxValues, byte[] leftMinValues, byte[] rightMaxValues, byte[] rightMinValues)
        {
            // 1ピクセルあたりのサンプル数を設定
            this.SamplePerPixel = (int)Math.Ceiling((double)this.SampleCount / WaveModel.Config.WaveWidth);
            // 端数が出て、かつ1以外ならば1減らしてあげる
            if (this.SamplePerPixel % 2 != 0 && this.SamplePerPixel != 1)
            {
                // This is the same even-adjusted sample-per-pixel rule as CreateWaveBuffer, so
                // saved buffers map pixels to samples the same way as freshly scanned ones.
                this.SamplePerPixel -= 1;
            }

            // バイナリをそのままfloat型配列に変換する
            this.WaveLeftMaxs = Utility.ByteToFloat(leftMaxValues);
            // The byte arrays are the stored form of the float buffers and are turned back into
            // floats by Utility.ByteToFloat.
            this.WaveLeftMins = Utility.ByteToFloat(leftMinValues);
            if (this.ChannelCount == 2)
            {
                this.WaveRightMaxs = Utility.ByteToFloat(rightMaxValues);
                this.WaveRightMins = Utility.ByteToFloat(rightMinValues);
            }
            else
            {
                this.WaveRightMaxs = new float[0];
                this.WaveRightMins = new float[0];
            }

            // Buffers were supplied directly, so the flag that Reload sets before handing the
            // model to WaveManager is cleared.
            this.RequireUpdateWave = false;
        }

		/// <summary>
		/// 表示の再ロードを行う
		/// </summary>
		public void Reload()
		{
            // 再生中だったら再生を停止してあげる
            if (this.IsPlaying)
            {
                // Playback stops whenever a reload is requested, even when the file's content
                // turns out to be unchanged.
                BassManager.StopAll();
            }

            // ファイルのMD5を計算して、変更されていたら再ロードする
            string md5 = Utility.GetMD5(this.Filename);
            // Only a changed MD5 triggers a rescan. An unchanged file keeps its buffers, regions
            // and gain.
            if (this.MD5 != md5)
            {
                this.MD5 = md5;

				this.ProgressVisibility = Visibility.Visible;
				this.WaveVisibility = Visibility.Collapsed;
				this.LoadProgress = 0;
				// Setting null from a loaded state runs the HasWave setter's loading branch on the
				// UI thread and raises HasWaveChanged before WaveManager starts.
				this.HasWave = null;
				this.RequireUpdateWave = true;

				Components.WaveManager.UpdateWave(this);

				this.OnPropertyChanged("ProgressVisibility");
				this.OnPropertyChanged("WaveVisibility");
				this.OnPropertyChanged("Model");
			}
		}

		#region 区間編集系のメソッド

		/// <summary>
		/// 指定ピクセルの区間Indexを取得する
		/// </summary>
		/// <param name="pixel">対象の座標</param>
		/// <returns>区間のインデックス、見つからなければ-1</returns>
		public int GetRegionIndex(int pixel)
		{
			// Regions tile the width without overlap, so at most one normally matches. A pixel
			// outside every region, such as 250 with a width of 200, gives -1.
			var regions = this.Regions.Where(x => x.Start <= pixel && x.End >= pixel);
			if (regions.Any())
			{
				return this.Regions.IndexOf(regions.First());
			}
			return -1;
		}

        /// <summary>
        /// SplitRegionChangedイベント用の編集前ののRegionsの設定を保管しておく
        /// </summary>
        public void RegionEditStart()
        {
            // Nested calls are ignored while an edit is open, so the snapshot always holds the
            // state from before the first change.
            if (!this._regionEditing)
            {
                // Copies are taken, not references, because the edit methods mutate the Region
                // objects in place.
                this._tempRegions.Clear();
                foreach (RegionData region in this.Regions)
                {
                    this._tempRegions.Add(new RegionData(region));
                }
                this._tempGainDecibel = this.GainDecibel;
                this._regionEditing = true;

                // 再生を停止させる
                if (this.SplitRegionChanging != null)
                {
                    this.SplitRegionChanging(this, null);
                }
            }
        }

        /// <summary>
        /// SplitRegionChangedイベントを発行して、保管しておいた編集前の状態とともに編集後のデータを渡す
        /// </summary>
        /// <returns>変更が加えられていたかどうか</returns>
        public bool RegionEditEnd()
        {
            // Without an open edit there is no snapshot to compare, so nothing is reported.
            if (!this._regionEditing)
            {
                return false;
            }
            this._regionEditing = false;

            bool isChanged = false;
            // LoudnessRate is not compared; it is derived from Start and End. A change in master
            // gain or in region count counts as a change without checking each region.
            if (this._tempGainDecibel == this.GainDecibel && this._tempRegions.Count == this.Regions.Count)
            {
                for (int i = 0; i < this.Regions.Count; ++i)
                {
                    if (this._tempRegions[i].Start != this.Regions[i].Start || this._tempRegions[i].End != this.Regions[i].End ||
                        this._tempRegions[i].Gain != this.Regions[i].Gain)
                    {
                        isChanged = true;
                        break;
                    }
                }
            }
            else
            {
                isChanged = true;
            }

            if (isChanged)
            {
                // The edit is flagged with the IsEditedChanged event. Copies are made again for
                // the event so that handlers, for example an undo stack, can keep them while
                // _tempRegions is reused by the next edit.
                this.SetIsEdited(true, true);
                if (this.SplitRegionChanged != null)
                {
                    List<WaveModel.RegionData> olds = new List<WaveModel.RegionData>();
                    List<WaveModel.RegionData> news = new List<WaveModel.RegionData>();
                    foreach (WaveModel.RegionData data in this._tempRegions)
                    {
                        olds.Add(new WaveModel.RegionData(data));
                    }
                    foreach (WaveModel.RegionData data in this.Regions)
                    {
                        news.Add(new WaveModel.RegionData(data));
                    }
                    this.SplitRegionChanged(this, olds, news, this._tempGainDecibel, this.GainDecibel);
                }
            }

            return isChanged;
        }

        /// <summary>
        /// 与えられた地点に分割を追加する
        /// </summary>
        /// <param name="pixel">追加する座標</param>
        /// <returns>分割が追加できたか</returns>
        public bool AddSplitPoint(int pixel)
        {
            // The first and last columns cannot start a region, and a pixel that already starts
            // one is refused. With a width of 200, only pixels 1..198 qualify.
            if (pixel <= 0 || pixel >= WaveModel.Config.WaveWidth - 1 ||
                this.Regions.Where(x => x.Start == pixel).Any())
            {
                return false;
            }

            // 対象の範囲を開始位置順で取得する
            var regions = this.Regions.Where(x => x.Start < pixel && x.End > pixel).OrderBy(x => x.Start);
            // The query is deferred and runs again on each First() call. The region that strictly
            // contains the pixel is split. For example, 0..199 split at 80 becomes 0..79 and a new
            // region 80..199 that keeps the same gain.
            if (regions.Any())
            {
                this.RegionEditStart();

                // 元の分割をPixel位置で分ける
                RegionData newData = new RegionData();
                newData.Start = pixel;
                newData.End = regions.First().End;
                newData.Gain = regions.First().Gain;
                // After the Insert, First() still finds the original region, because the new one's
                // Start equals pixel and fails Start < pixel. Its End must therefore be cut last;
                // cutting it first would give newData an End of pixel-1.
                this.Regions.Insert(this.Regions.IndexOf(regions.First()) + 1, newData);
                regions.First().End = pixel - 1;

                // Region count always grows here, so the edit is reported. Rates are then
                // recomputed because both regions changed width.
                if (this.RegionEditEnd())
                {
                    // LoudnessRateも更新する
                    this.UpdateRegionVisual(true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 分割の位置を変更する
        /// </summary>
        /// <param name="regionIndex">区間のインデックス(not 分割のインデックス)</param>
        /// <param name="pixel">移動先の座標</param>
        /// <returns>分割が移動できたか</returns>
        public bool SetSplitPoint(int regionIndex, int pixel)
        {
			// 先頭の区間の開始位置は動かせない
			if (regionIndex < 1 || regionIndex >= this.Regions.Count || this.Regions.Count == 1)
			{
                // The first region always starts at 0, so only the boundary in front of region 1
                // or later can move.
                return false;
			}

			// 前後のpixel値の分割に被る場合は調整を行う
			if (this.Regions[regionIndex].Start > pixel)
			{
				// Moving left stops one pixel after the previous region's start so that region
				// keeps at least one column. With the previous region at 0..79, a target of 0
				// becomes 1.
				if (pixel <= this.Regions[regionIndex - 1].Start)
				{
					pixel = this.Regions[regionIndex - 1].Start + 1;
				}
			}
			else if (this.Regions[regionIndex].Start < pixel)
			{
				// Moving right stops at the region's own End, leaving it one column wide. With the
				// region at 80..199, a target of 250 becomes 199.
				if (pixel > this.Regions[regionIndex].End)
				{
					pixel = this.Regions[regionIndex].End;
				}
			}
			pixel = Utility.Clamp(pixel, 0, Config.WaveWidth - 1);

			if (this.Regions[regionIndex].Start == pixel)
			{
				return false;
			}

			// Only this region's Start and the previous region's End change, which keeps the
			// regions contiguous. No snapshot or IsEdited change happens here, so
			// SplitRegionChanged fires only if RegionEditStart came before and RegionEditEnd
			// after.
			this.Regions[regionIndex].Start = pixel;
			this.Regions[regionIndex - 1].End = this.Regions[regionIndex].Start - 1;

			// LoudnessRateを再計算する
			this.UpdateRegionVisual(true);

			return true;
		}

		/// <summary>
		/// 分割を削除する
		/// </summary>
		/// <param name="regionIndex">区間のインデックス</param>
		/// <returns>分割が削除できたか</returns>
		public bool RemoveSplitPoint(int regionIndex)
		{
			// With a single region there is no boundary to remove.
			if (regionIndex < 0 || regionIndex >= this.Regions.Count || this.Regions.Count == 1)
			{
                return false;
			}

            this.RegionEditStart();

            // The neighbour takes over the removed columns. Removing region 0 makes region 1 start
            // at 0. Removing the last region extends the previous one to the end. Removing a
            // middle region extends the previous one, e.g. 0..79, 80..139, 140..199 without index
            // 1 becomes 0..139, 140..199.
            if (regionIndex == 0)
            {
                this.Regions[regionIndex + 1].Start = 0;
            }
            else if (regionIndex == this.Regions.Count - 1)
            {
                this.Regions[regionIndex - 1].End = WaveModel.Config.WaveWidth - 1;
            }
            else
            {
                this.Regions[regionIndex - 1].End = this.Regions[regionIndex + 1].Start - 1;
            }
			
			this.Regions.RemoveAt(regionIndex);

            // 1つならばGainは1に戻しておく
            if (this.Regions.Count == 1)
            {
                // Per-region gain has no meaning with one region, so it goes back to 1 and the
                // file plays at master gain only.
                this.Regions[0].Gain = 1;
            }

			// LoudnessRateを再計算する
			if (this.RegionEditEnd())
			{
				this.UpdateRegionVisual(true);
				return true;
			}

			return false;
		}

        /// <summary>
        /// 指定区画のゲインを設定する
        /// </summary>
        /// <param name="regionIndex">区間インデックス</param>
        /// <param name="gain">ゲイン値</param>
        /// <returns>ゲインが変更できたか</returns>
        public bool SetRegionGain(int regionIndex, float gain)
        {
			// Per-region gain is refused with a single region, matching GetRegionGain and
			// ResetAllRegionGain.
			if (regionIndex < 0 || regionIndex >= this.Regions.Count || this.Regions.Count == 1)
			{
                return false;
			}

			if (gain < 0)
			{
				// Negative gains become 0, which silences the region.
				gain = 0;
			}

			if (this.Regions[regionIndex].Gain != gain)
			{
				// No snapshot and no IsEdited change happen here. Region widths did not change, so
				// the rates stay as they are and only the drawing, loudness and stream gains are
				// refreshed.
				this.Regions[regionIndex].Gain = gain;

                // 出来れば実行したくないが、どうしても全域でLoudnessを再計算しなければならない
				this.UpdateRegionVisual(false);

                return true;
			}

			return false;
        }

		/// <summary>
		/// ピークの設定値から自動で区間分割を行う
		/// </summary>
		/// <param name="peakGain">ピークの最小値(これ以上の値を探し始める)</param>
		/// <param name="silentGain">無音判定とする最大値</param>
		/// <returns>分割できたか</returns>
		public bool SplitRegions(float peakGain, float silentGain)
		{
            // 分割の境界の位置を探す
            List<int> splitIndice = new List<int>();
            // siIndex holds the pixel where the last silence ended, meaning the peak crossed up to
            // silentGain, or -1 when no such crossing is pending.
            int siIndex = -1;
            // The first qualifying silence-then-peak event is only recorded as seen and makes no
            // boundary; later events each make one.
            bool isFirstPeak = true;
            // Worked case with silentGain 0.03 and peakGain 0.2 on peaks [0, 0.5, 0.5, 0.01, 0.02,
            // 0.005, 0.04, 0.3]. i=1 sets siIndex 1, and i=2 is the ignored first peak. i=6 sets
            // siIndex 6. At i=7 the backward search keeps the lowest silent pixel, 5, so regions
            // become 0..4 and 5..199.
            for (int i = 1; i < this._peaks.Length; ++i)
            {
                // サイレントの終了を探す
                if (this._peaks[i - 1] < silentGain && this._peaks[i] >= silentGain)
                {
                    // The pixel that ends a silence is not tested against peakGain in the same
                    // step. The peak check happens on later pixels.
                    siIndex = i;
                }
                else
                {
                    // 突入点を探す
                    if (this._peaks[i] > peakGain && siIndex != -1)
                    {
                        // 先頭のピークは無視する
                        if (isFirstPeak)
                        {
                            // siIndex is still reset below, so the next boundary needs a new
                            // silence after this first peak.
                            isFirstPeak = false;
                        }
                        else
                        {
                            // サイレント終了から開始までの間で最小値を探す、ただしピークまで
                            int start = 0;
                            // The boundary goes at the quietest pixel of the silence. The search
                            // walks back from the crossing while peaks stay below silentGain and
                            // never crosses the previous boundary.
                            float min = this._peaks[siIndex];
                            if (splitIndice.Any())
                            {
                                // Searching starts after the last boundary, so boundaries strictly
                                // increase and no region can end up empty from a repeat.
                                start = splitIndice.Last() + 1;
                            }
                            for (int j = siIndex - 1; j >= start; --j)
                            {
                                if (this._peaks[j] >= silentGain)
                                {
                                    break;
                                }
                                // A strict comparison keeps the later pixel when values tie, since
                                // the scan runs backwards.
                                if (min > this._peaks[j])
                                {
                                    min = this._peaks[j];
                                    siIndex = j;
                                }
                            }

                            // One boundary per silence; the reset below makes the next boundary
                            // wait for another crossing.
                            splitIndice.Add(siIndex);
                        }

                        siIndex = -1;
                    }
                }
            }

            // 分割位置があった場合のみ置き換えを行う
            if (splitIndice.Any())
            {
                // The old layout is discarded and every new region has gain 1. For example,
                // boundaries [5, 120] give 0..4, 5..119 and 120..199.
                this.Regions.Clear();

                // 分割位置から次の開始位置を決めて行く
                int start = 0;
                foreach (int index in splitIndice)
                {
                    RegionData segment = new RegionData();
                    segment.Start = start;
                    // A boundary index is the Start of the next region, so the current one ends
                    // just before it.
                    segment.End = index - 1;
                    segment.Gain = 1;
                    this.Regions.Add(segment);
                    start = index;

                    // 最後の分割位置ならば末尾の区画も追加する
                    if (index == splitIndice.Last())
                    {
                        // The last boundary also opens the tail region that runs to the final
                        // column.
                        segment = new RegionData();
                        segment.Start = start;
                        segment.End = WaveModel.Config.WaveWidth - 1;
                        segment.Gain = 1;
                        this.Regions.Add(segment);
                    }
                }
            }
            // 分割位置がなく複数区画の場合、分割を初期化する
            else if (this.Regions.Count > 1)
            {
                // No boundaries found and more than one region makes the layout collapse back to a
                // single region. A layout that is already single is left alone.
                this.ResetRegions();
            }

            // This method always returns true and flags IsEdited without the event. It takes no
            // snapshot, so SplitRegionChanged is not raised.
            this.UpdateRegionVisual(true);
            this.SetIsEdited(true, false);

            return true;
		}

        /// <summary>
        /// 均一化を目指して区間ゲインを調整する
        /// </summary>
        /// <returns>正規化できたか</returns>
        public bool NormalizeRegions()
        {
            // Normalising needs at least two regions to balance.
            if (this.Regions.Count == 1)
            {
                return false;
            }

            // 平均ピークの80%未満のピクセルは無視する
            float PEAKGAIN = ((float)this._peakTotal / this._peaks.Length) * 0.8f;
            // factors keeps one entry per region, by index, so the loop below can pair each region
            // with its level.
            List<float> factors = new List<float>();
            float min = float.MaxValue;

            // 平均ラウドネスの最小値を探す
            foreach (RegionData region in this.Regions)
            {
                // A region's level is the mean of its peaks at or above 80% of the file's mean
                // peak, so quiet gaps do not pull the level down.
                float factor = 0;
                int count = 0;
                for (int i = region.Start; i <= region.End; ++i)
                {
                    if (this._peaks[i] >= PEAKGAIN)
                    {
                        factor += this._peaks[i];
                        ++count;
                    }
                }
                // ラウドネスを求める
                if (count != 0)
                {
                    // min ends up as the quietest level among regions that had qualifying pixels.
                    factors.Add(factor / count);
                    min = Math.Min(min, factors.Last());
                }
                // 意味のあるサンプルが含まれない区画は0としておく
                else
                {
                    factors.Add(0);
                }
            }

            // No region had a qualifying pixel, so there is no reference level.
            if (min == float.MaxValue)
            {
                return false;
            }

            // 各区間について平均ラウドネスの最小値との比からゲインを算出する
            bool isChanged = false;
            for (int i = 0; i < this.Regions.Count; ++i)
            {
                float newGain = 1;
                if (factors[i] != 0)
                {
                    // Each region is scaled down to the quietest level. For example, levels 0.4,
                    // 0.2 and 0 with min 0.2 give gains 0.5, 1 and 1; regions without data keep 1.
                    newGain = min / factors[i];
                }

                // ゲインが変化する場合、変更記録を取っておく
                if (this.Regions[i].Gain != newGain)
                {
                    this.Regions[i].Gain = newGain;
                    isChanged = true;
                }
            }

            // 設定できるゲインの最大値が変更されていた場合、GetMaxGain()を用いて調整する
            if (this.Gain != 1 / this.GetMaxGain() - WaveModel.Config.MaxGainAllowance)
            {
                // After the region gains change, master gain is set so the loudest scaled peak
                // sits just under 1. GetMaxGain already includes the new region gains, e.g. a
                // maximum of 0.5 gives 1/0.5 - 0.001 = 1.999.
                this.Gain = 1 / this.GetMaxGain() - WaveModel.Config.MaxGainAllowance;
                this._gainDecibel = Utility.GetDecibel(this.Gain);
                isChanged = true;
            }
            
            // Rates are not recomputed because region widths are unchanged. IsEdited is set
            // without the event.
            if (isChanged)
            {
                this.UpdateRegionVisual(false);
                this.SetIsEdited(true, false);
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// 全ての区画の分割と調整を解除する
        /// </summary>
        /// <returns>変更できたか</returns>
        public bool ClearRegions()
        {
            // Nothing to clear when only one region exists.
            if (this.Regions.Count == 1)
            {
                return false;
            }

            // Rates are recomputed so the single region gets a rate of 1 and SplitPointChanged
            // refreshes the split bars.
            this.ResetRegions();
            this.UpdateRegionVisual(true);
            this.SetIsEdited(true, false);

            return true;
        }

		/// <summary>
		/// リージョン設定を外部参照する
		/// </summary>
		/// <param name="regions"></param>
		public bool SetRegions(List<WaveModel.RegionData> regions)
        {
			// The same comparison as RegionEditEnd: count, Start, End and Gain, with LoudnessRate
			// ignored.
			bool isChanged = false;

			// 変更をチェック
			if (this.Regions.Count == regions.Count)
			{
				for (int i = 0; i < this.Regions.Count; ++i)
				{
					if (this.Regions[i].Start != regions[i].Start || this.Regions[i].End != regions[i].End ||
						this.Regions[i].Gain != regions[i].Gain)
					{
						isChanged = true;
						break;
					}
				}
			}
			else
			{
				isChanged = true;
			}

			// 変更がある場合
			if (isChanged)
			{
				// Copies are stored so the caller's list and objects stay independent of this
				// model. This path sets IsEdited without the event and raises no
				// SplitRegionChanged.
				this.Regions.Clear();
				foreach (WaveModel.RegionData data in regions)
				{
					this.Regions.Add(new WaveModel.RegionData(data));
				}
				this.UpdateRegionVisual(true);
				this.SetIsEdited(true, false);
				return true;
			}

            return false;
        }
		#endregion

        /// <summary>
        /// ゲイン全域を設定する
        /// </summary>
        /// <param name="gainDecibel">新たに設定するデシベル</param>
        /// <param name="allowOverMax">区間Maxの設定が可能な状態で、区間Maxを超える調整を行うことを許容するか</param>
        /// <returns>変更出来たか</returns>
        public bool SetGainDecibel(float gainDecibel, bool allowOverMax)
        {
            float decibel = this._gainDecibel;
            float gain = 0;
            // Anything below -96 dB is treated as silence, with gain 0 and the value pinned at
            // -96.
            if (gainDecibel < -96)
            {
                decibel = -96;
                gain = 0;
            }
            else
            {
                // The value is rounded to 0.01 dB, e.g. 3.14159 becomes 3.14, so small slider
                // jitter compares equal to the current value.
                decibel = (float)Math.Round(gainDecibel * 100) / 100;
                gain = Utility.GetGain(decibel);
                // 最大値を超えたら上書きされることを適用する
                if (!allowOverMax && this.GetMaxGain() * gain > 1)
                {
                    // Unless over-max is allowed, the gain is capped so the loudest region-scaled
                    // peak stays just under 1. For example, a maximum peak of 0.8 with a requested
                    // gain of 1.5 gives 1.2 > 1, so the gain becomes 1/0.8 - 0.001 = 1.249.
                    gain = 1 / this.GetMaxGain() - WaveModel.Config.MaxGainAllowance;
                    decibel = Utility.GetDecibel(gain);
                }
            }

            // Equality is checked on the rounded decibel value, not on the linear gain.
            if (decibel == this._gainDecibel)
            {
                return false;
            }

            this._gainDecibel = decibel;
            this.Gain = gain;

            this.UpdateRegionVisual(false);
            this.SetIsEdited(true, false);

            return true;
        }

        /// <summary>
        /// 指定区画のゲインを取得する
        /// </summary>
        /// <param name="regionIndex">ゲインを取得したい区画のインデックス</param>
        /// <returns>区間のゲイン</returns>
        public float GetRegionGain(int regionIndex)
        {
            if (regionIndex < 0 || regionIndex >= this.Regions.Count || this.Regions.Count == 1)
            {
                // 0 comes back both for an invalid index and for the single-region case, where the
                // effective region gain is really 1.
                return 0;
            }

            return this.Regions[regionIndex].Gain;
        }

        /// <summary>
        /// 区間ごとのゲインを全て１に戻す
        /// </summary>
        /// <returns>変更出来たか</returns>
        public bool ResetAllRegionGain()
        {
            // With one region, or when every gain is already 1, there is nothing to reset.
            if (this.Regions.Count == 1 || !this.Regions.Where(x => x.Gain != 1).Any())
            {
                return false;
            }

            foreach (RegionData region in this.Regions)
            {
                region.Gain = 1;
            }

            this.UpdateRegionVisual(false);
            this.SetIsEdited(true, false);

            return true;
        }

        /// <summary>
        /// 置換で区間ゲインが損なわれないギリギリのゲインにする
        /// </summary>
        /// <returns>設定できたか</returns>
        public bool SetMaxGain()
        {
            // For example, a maximum scaled peak of 0.5 gives 1.999, and 1.25 gives 0.799 before
            // the floor below is applied.
            float gain = 1 / this.GetMaxGain() - WaveModel.Config.MaxGainAllowance;
            // A result below 1 is raised to 1 for a single region, or when no region is boosted.
            // This leaves a peak above 1 possible in those cases.
            if (gain < 1 && (this.Regions.Count == 1 || !this.Regions.Where(x => x.Gain > 1).Any()))
            {
                gain = 1;
            }

            if (this.Gain != gain)
            {
                this.Gain = gain;
                this._gainDecibel = Utility.GetDecibel(this.Gain);

                this.UpdateRegionVisual(false);
                this.SetIsEdited(true, false);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Loudnessを更新するベースとなるデシベル値を設定する
        /// </summary>
        /// <param name="decibel">新たなベースとなるデシベル値</param>
        public void SetLoudnessBase(float decibel)
        {
            // The base is the loudness at zero gain in decibels. The current loudness is that base
            // plus the master gain in decibels until GetLoudnessColor recomputes it with region
            // shares.
            this.LoudnessBaseDecibel = decibel;
            this.LoudnessDecibel = this.LoudnessBaseDecibel + this.GainDecibel;
            this.UpdateTextBrush();

            // This must run after the min/max buffers exist and before any rate, split or
            // normalise work, all of which read _peaks and _peakTotal. For example, left 0.4/-0.6
            // and right 0.5/-0.2 give a peak of 0.6.
            this._peakTotal = 0;
            for (int i = 0; i < this.WaveLeftMaxs.Length; ++i)
            {
                this._peaks[i] = Math.Max(this.WaveLeftMaxs[i], Math.Abs(this.WaveLeftMins[i]));
                if (this.ChannelCount == 2)
                {
                    this._peaks[i] = Math.Max(this._peaks[i], Math.Max(this.WaveRightMaxs[i], Math.Abs(this.WaveRightMins[i])));
                }
                this._peakTotal += this._peaks[i];
            }
        }

		/// <summary>
		/// ゲイン０時のベースとなるデシベル値を取得する
		/// </summary>
		/// <returns>現在のラウドネスからゲイン量を引いたデシベル値</returns>
		public float GetLoudnessBase()
		{
			// With multiple regions the base is taken from the current loudness, which already
			// includes region gains, so it can differ from the stored base. For example, loudness
			// -8 with gain 2 dB gives -10.
			if (this.Regions.Count == 1)
			{
				return this.LoudnessBaseDecibel;
			}
			return this.LoudnessDecibel - this.GainDecibel;
		}

        /// <summary>
        /// ラウドネスを設定する
        /// </summary>
        /// <param name="loudnessDecibel">希望のラウドネスデシベル値</param>
        /// <returns>変更できたか</returns>
        public bool SetLoudness(float loudnessDecibel)
        {
            // Master gain shifts by the gap in decibels, e.g. current -10 and target -6 add 4 dB.
            // No peak cap is applied. LoudnessDecibel itself is recomputed only inside the brush
            // update when the wave is loaded.
            float addDecibel = loudnessDecibel - this.LoudnessDecibel;
            if (addDecibel != 0)
            {
                this._gainDecibel += addDecibel;
                this.Gain = Utility.GetGain(this._gainDecibel);
                this.UpdateRegionVisual(false);
                this.SetIsEdited(true, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 再生位置をpixel単位で指定する
        /// </summary>
        /// <param name="start">再生開始地点(pixel)</param>
        /// <param name="end">再生終了地点(pixel)</param>
        /// <param name="invokeEvent">再生範囲の変更イベントを発行するか</param>
        /// <returns>変更出来たか</returns>
        public bool SetPlayRange(int start, int end, bool invokeEvent)
        {
            // An empty or reversed range is refused. An end past the last column is pulled back,
            // e.g. (50, 300) becomes 50..199.
            if (start < 0 || start >= end)
            {
                return false;
            }
            if (end > WaveModel.Config.WaveWidth - 1)
            {
                end = WaveModel.Config.WaveWidth - 1;
            }

            if (this.PlayStart != start || this.PlayEnd != end)
            {
                RegionData oldRange = new RegionData();
                RegionData newRange = new RegionData();
                oldRange.Start = this.PlayStart;
                oldRange.End = this.PlayEnd;
                newRange.Start = start;
                newRange.End = end;

                this.PlayStart = start;
                this.PlayEnd = end;
                this.UpdateWaveBitmap();
                // A playing stream gets the new trimmed ranges at once. The change is flagged with
                // the IsEditedChanged event.
                if (this.IsPlaying)
                {
                    BassManager.SetRanges(BassManager.DefaultStreamHandle, this.GetPlayRangeDatas(false));
                }
                this.SetIsEdited(true, true);

                // invokeEvent lets callers that replay an earlier range skip raising
                // PlayRangeChanged again.
                if (invokeEvent)
                {
                    if (this.PlayRangeChanged != null)
                    {
                        this.PlayRangeChanged(this, oldRange, newRange);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// 編集状態をリセットする
        /// </summary>
        public void ResetIsEdited()
        {
            this.SetIsEdited(false, false);
        }

        /// <summary>
        /// 再生に必要なRangeDataを取得する
		/// RegionsをSamplePerPixel,Gainでマスターオーディオに合わせたものを
        /// </summary>
		/// <param name="ignorePlayRange">再生範囲を無視するかどうか</param>
		/// <returns>RegionsからRangeDataを生成して返す</returns>
        public List<BassManager.PlayRangeData> GetPlayRangeDatas(bool ignorePlayRange)
        {
            List<BassManager.PlayRangeData> datas = new List<BassManager.PlayRangeData>();

            foreach (RegionData region in this.Regions)
            {
                BassManager.PlayRangeData data = new BassManager.PlayRangeData();
                // Pixels map to samples by SamplePerPixel. With 2204, region 0..79 covers samples
                // 0..176319.
                data.RangeStart = region.Start * this.SamplePerPixel;
                data.RangeEnd = (region.End + 1) * this.SamplePerPixel - 1;
                // 中途終端のpixelの分まで足してしまうので補正をかける
                if (region == this.Regions.Last())
				{
                    // The last region ends at SampleCount, so any remainder that the pixel
                    // rounding left out still plays.
                    data.RangeEnd = this.SampleCount;
				}
				// Each range plays at master gain times region gain, e.g. 1.2 × 0.5 = 0.6.
				data.RangeGain = this.Gain * region.Gain;

                // 使う場合のみ、適用する
                if ((!ignorePlayRange && WaveModel.Config.UsePlayRange) || this.IsReference)
                {
                    // Regions outside the play range are skipped, so the returned list can be
                    // shorter than Regions and its indices may not match region indices.
                    if (region.End < this.PlayStart || region.Start > this.PlayEnd)
                    {
                        continue;
                    }

                    // 境界の再生範囲はカットしてしまう
                    if (region.Start < this.PlayStart)
                    {
                        // Edge regions are trimmed to the play range. With PlayStart 100, PlayEnd
                        // 149 and 2204 per pixel, region 80..199 becomes samples 220400..330599.
                        // This recomputes the end that was set for the last region.
                        data.RangeStart = this.PlayStart * this.SamplePerPixel;
                    }
                    if (region.End > this.PlayEnd)
                    {
                        data.RangeEnd = (this.PlayEnd + 1) * this.SamplePerPixel - 1;
                    }
                }

                datas.Add(data);
            }

            return datas;
        }

        /// <summary>
        /// LoudnessBarの描画を更新する
        /// </summary>
        public void UpdateLoudness()
        {
            // Recolours the loudness bar, which also recomputes LoudnessDecibel when loaded, then
            // refreshes the text colours against that value.
            this.UpdateLoudnessBrush();
            this.UpdateTextBrush();
        }

        /// <summary>
        /// 分割区間のパーツを更新する
        /// </summary>
        public void UpdateBars()
        {
            if (this.RequireUpdateBars != null)
            {
                // The model only signals; the view rebuilds its split parts from Regions.
                this.RequireUpdateBars(this, null);
            }
        }

		/// <summary>
		/// ゲイン調整に対応する最大値をデシベルで取得する
		/// </summary>
		/// <returns>ゲインデシベル</returns>
		public float GetMaxGainDecibel()
		{
			// This is the same limit SetGainDecibel and SetMaxGain apply, expressed through
			// Utility.GetDecibel rather than as 1/GetMaxGain().
			return -Utility.GetDecibel(this.GetMaxGain());
		}
        #endregion //公開メソッド

        #region プライベートメソッド

        /// <summary>
        /// 最大ゲインを取得する
        /// </summary>
        /// <returns>ゲイン調整に対応する最大値</returns>
        private float GetMaxGain()
        {
            // Starts at 0 and stays 0 while the buffers are missing. Master gain is left out, so
            // callers multiply by Gain to test for going over 1.
            float gain = 0;
            if (this.WaveLeftMaxs != null)
            {
                foreach (RegionData region in this.Regions)
                {
                    for (int i = region.Start; i <= region.End; ++i)
                    {
                        // The peak is the larger of max and |min|, scaled by the region's gain.
                        // For example, a peak of 0.5 in a region with gain 1.6 counts as 0.8.
                        gain = Math.Max(gain, Math.Max(this.WaveLeftMaxs[i], Math.Abs(this.WaveLeftMins[i])) * region.Gain);
                        if (this.ChannelCount == 2)
                        {
                            gain = Math.Max(gain, Math.Max(this.WaveRightMaxs[i], Math.Abs(this.WaveRightMins[i])) * region.Gain);
                        }
                    }
                }
            }

            return gain;
        }

        /// <summary>
        /// 区間分割を初期化する
        /// </summary>
        private void ResetRegions()
        {
            this.Regions.Clear();
            // Leaves exactly one region covering the full width, which the "0 is the file start"
            // rule on Regions depends on.
            this.Regions.Add(new RegionData());
        }

        /// <summary>
        /// 区間ごとのラウドネス係数取得し分割線やラウドネスバーなどの表示を更新し直す
        /// </summary>
        /// <param name="updateRegionLoudnessRate">区間のラウドネス係数を再計算するか</param>
        private void UpdateRegionVisual(bool updateRegionLoudnessRate)
        {
            if (updateRegionLoudnessRate)
            {
                // A single region owns all the loudness, so its rate is 1 and no peaks need to be
                // read.
                if (this.Regions.Count == 1)
                {
                    this.Regions[0].LoudnessRate = 1f;
                }
                else
                {
                    // Each rate is the region's share of the summed pixel peaks, and the shares
                    // total 1 when the regions tile the width. For example, a total of 40 with 10
                    // inside 0..79 gives 0.25.
                    foreach (RegionData region in this.Regions)
                    {
                        float total = 0;
                        for (int i = region.Start; i <= region.End; ++i)
                        {
                            total += this._peaks[i];
                        }
                        region.LoudnessRate = total / this._peakTotal;
                    }
                }

                // Raised only for layout changes; gain-only updates leave the split positions
                // untouched.
                if (this.SplitPointChanged != null)
                {
                    this.SplitPointChanged(this, null);
                }
            }

            this.UpdateWaveBitmap();
            this.UpdateLoudnessBrush();
            this.UpdateTextBrush();

            // A layout change rebuilds the stream ranges. A gain-only change updates the range
            // gains in the order of the ranges that play, which leave out regions outside the
            // play range.
            if (this.IsPlaying)
            {
                if (updateRegionLoudnessRate)
                {
                    BassManager.SetRanges(BassManager.DefaultStreamHandle, this.GetPlayRangeDatas(false));
                }
                else
                {
                    List<BassManager.PlayRangeData> ranges = this.GetPlayRangeDatas(false);
                    for (int i = 0; i < ranges.Count; ++i)
                    {
                        BassManager.SetRangeGain(BassManager.DefaultStreamHandle, i, ranges[i].RangeGain);
                    }
                }
            }
        }

        /// <summary>
        /// WaveBitmapの更新を行う
        /// </summary>
        private unsafe void UpdateWaveBitmap()
        {
            // Drawing needs the bitmap, a loaded wave and a nonzero samples-per-pixel value;
            // otherwise the call returns without touching the buffer.
            if (_waveBitmap != null && this._hasWave == true && this.SamplePerPixel != 0)
            {
				int nWidth = _waveBitmap.PixelWidth;
				int nHeight = _waveBitmap.PixelHeight;
				// With one byte per pixel the stride is the row length in pixels. Row j, column n
				// is at j * stride + n.
				int stride = _waveBitmap.BackBufferStride / sizeof(byte);

				// The back buffer may be written only between Lock and Unlock, which also holds
				// off rendering while the buffer is only partly drawn.
				_waveBitmap.Lock();

				byte* pBits = (byte*)_waveBitmap.BackBuffer;
				// Every byte of the buffer is reset first, so the wave is drawn fresh each time.
				for (int j = 0; j < nHeight * stride; ++j)
				{
					*(sbyte*)(pBits + j) = -1;    // 255 -> white
				}
                // Row limits for each column's vertical stroke; the right pair is used only in
                // stereo.
                int leftTop = 0, leftBottom = 0, rightTop = 0, rightBottom = 0;

                RegionData r = null;
                for (int n = 0; n < nWidth; ++n)
                {
                    // リージョン分割した時のGainを取得する
                    float regionGain = 1;
                    // Every column must lie in some region, as the region edits keep; First()
                    // throws otherwise.
                    r = this.Regions.Where(x => x.Start <= n && x.End >= n).First();
                    regionGain = this.Gain * r.Gain;

                    // gain>1のとき、波形がオーバーフローするが、クリッピングはしないことにした
                    byte color = WaveModel.Config.WaveColorIndex;
                    // Colour priority: playing beats gain-down, which beats gain-up. Only the
                    // region gain is checked, so master gain never changes the colour.
                    if (this.IsPlaying)
                    {
                        color = WaveModel.Config.PlayingWaveColorIndex;
                    }
                    else if (r.Gain < 1)
                    {
                        color = WaveModel.Config.GainDownWaveColorIndex;
                    }
                    else if (r.Gain > 1)
                    {
                        color = WaveModel.Config.GainUpWaveColorIndex;
                    }
                    if (this.ChannelCount == 2)
                    {
                        // Values are scaled to lane rows. For example, a left max of 0.5 at gain 1
                        // gives 0.5 × 6 = 3.
                        float totalLeftMaxValue = this.WaveLeftMaxs[n] * regionGain * WaveModel.Config.StereoWaveMax;
                        float totalLeftMinValue = this.WaveLeftMins[n] * regionGain * WaveModel.Config.StereoWaveMax;
                        float totalRightMaxValue = this.WaveRightMaxs[n] * regionGain * WaveModel.Config.StereoWaveMax;
                        float totalRightMinValue = this.WaveRightMins[n] * regionGain * WaveModel.Config.StereoWaveMax;
                        // 1ピクセルに満たない値は0か+-1に揃える

                        if (totalLeftMaxValue < 1)
                        {
                            // A stroke below one row is either dropped or forced to one row. The
                            // unscaled gained value decides: 0.1 is under 0.15 and gives 0, while
                            // 0.16 gives 0.96 and is raised to 1.
                            if ((this.WaveLeftMaxs[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalLeftMaxValue = 0;
                            }
                            else
                            {
                                totalLeftMaxValue = 1;
                            }
                        }
                        if (totalLeftMinValue > -1)
                        {
                            if ((-this.WaveLeftMins[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalLeftMinValue = 0;
                            }
                            else
                            {
                                totalLeftMinValue = -1;
                            }
                        }

                        if (totalRightMaxValue < 1)
                        {
                            if ((this.WaveRightMaxs[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalRightMaxValue = 0;
                            }
                            else
                            {
                                totalRightMaxValue = 1;
                            }
                        }
                        if (totalRightMinValue > -1)
                        {
                            if ((-this.WaveRightMins[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalRightMinValue = 0;
                            }
                            else
                            {
                                totalRightMinValue = -1;
                            }
                        }

                        // Rows grow downward, so the max is subtracted from the lane centre. The
                        // int cast truncates toward zero: max 3 gives top row 5, and min -1.5
                        // gives -1 and bottom row 9 in the upper lane.
                        leftTop = WaveModel.Config.StereoLeftCenterIndex - (int)totalLeftMaxValue;
                        leftBottom = WaveModel.Config.StereoLeftCenterIndex - (int)totalLeftMinValue;
                        rightTop = WaveModel.Config.StereoRightCenterIndex - (int)totalRightMaxValue;
                        rightBottom = WaveModel.Config.StereoRightCenterIndex - (int)totalRightMinValue;
                        // Gain above 1 can push a stroke past its lane; it is clamped to the lane
                        // edges. For example, 0.9 × 2 × 6 = 10.8 would reach row -2 and is held at
                        // row 2.
                        if (leftTop < WaveModel.Config.StereoLeftCenterIndex - WaveModel.Config.StereoWaveMax)
                        {
                            leftTop = WaveModel.Config.StereoLeftCenterIndex - WaveModel.Config.StereoWaveMax;
                        }
                        if (leftBottom > WaveModel.Config.StereoLeftCenterIndex + WaveModel.Config.StereoWaveMax)
                        {
                            leftBottom = WaveModel.Config.StereoLeftCenterIndex + WaveModel.Config.StereoWaveMax;
                        }
                        if (rightTop < WaveModel.Config.StereoRightCenterIndex - WaveModel.Config.StereoWaveMax)
                        {
                            rightTop = WaveModel.Config.StereoRightCenterIndex - WaveModel.Config.StereoWaveMax;
                        }
                        if (rightBottom > WaveModel.Config.StereoRightCenterIndex + WaveModel.Config.StereoWaveMax)
                        {
                            rightBottom = WaveModel.Config.StereoRightCenterIndex + WaveModel.Config.StereoWaveMax;
                        }

                        // The centre row is skipped so the baseline drawn later stays continuous.
                        for (int i = leftTop; i <= leftBottom; ++i)
                        {
                            if (i != WaveModel.Config.StereoLeftCenterIndex)
                            {
                                int lindex = i * stride + n;
                                *(pBits + lindex) = color;
                            }
                        }

                        for (int i = rightTop; i <= rightBottom; ++i)
                        {
                            if (i != WaveModel.Config.StereoRightCenterIndex)
                            {
                                int rindex = i * stride + n;
                                *(pBits + rindex) = color;
                            }
                        }
                    }
                    else  // モノラルの場合
                    {
                        // Mono uses one taller lane, with the same rules and MonoWaveMax 14 around
                        // row 16.
                        float totalMaxValue = this.WaveLeftMaxs[n] * regionGain * WaveModel.Config.MonoWaveMax;
                        float totalMinValue = this.WaveLeftMins[n] * regionGain * WaveModel.Config.MonoWaveMax;

                        // 1ピクセルに満たない値は0か+-1に揃える

                        if (totalMaxValue < 1)
                        {
                            // The same sub-pixel rule as the stereo lanes, using the 0.15
                            // threshold on the gained sample value.
                            if ((this.WaveLeftMaxs[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalMaxValue = 0;
                            }
                            else
                            {
                                totalMaxValue = 1;
                            }
                        }
                        if (totalMinValue > -1)
                        {
                            if ((-this.WaveLeftMins[n] * regionGain) < WaveModel.Config.ZeroGainLimit)
                            {
                                totalMinValue = 0;
                            }
                            else
                            {
                                totalMinValue = -1;
                            }
                        }

                        // For example, a max of 0.5 at gain 1 gives 7 rows, so the top row is 16 -
                        // 7 = 9.
                        leftTop = WaveModel.Config.CenterIndex - (int)totalMaxValue;
                        leftBottom = WaveModel.Config.CenterIndex - (int)totalMinValue;
                        // The mono stroke is held within rows 2..30.
                        if (leftTop < WaveModel.Config.CenterIndex - WaveModel.Config.MonoWaveMax)
                        {
                            leftTop = WaveModel.Config.CenterIndex - WaveModel.Config.MonoWaveMax;
                        }
                        if (leftBottom > WaveModel.Config.CenterIndex + WaveModel.Config.MonoWaveMax)
                        {
                            leftBottom = WaveModel.Config.CenterIndex + WaveModel.Config.MonoWaveMax;
                        }
                        // Row index × stride + column addresses the byte for that pixel.
                        for (int i = leftTop; i <= leftBottom; ++i)
                        {
                            if (i != WaveModel.Config.CenterIndex)
                            {
                                int lindex = i * stride + n;
                                *(pBits + lindex) = color;
                            }
                        }
                    }
                }

                // 縁取りを行う
                for (int i = stride; i < nWidth * nHeight - stride; ++i)
                {
                    // A white pixel touching any drawn pixel that is not already outline becomes
                    // outline. Ignoring outline neighbours stops the edge from spreading outward
                    // as the in-place scan moves on, so it stays one pixel thick. The scan starts
                    // one row in so the row above exists.
                    if (*(pBits + i) == 255)
                    {
                        if ((*(pBits + (i - 1)) != 255 && *(pBits + (i - 1)) != WaveModel.Config.EdgeColorIndex) ||
                            (*(pBits + (i + 1)) != 255 && *(pBits + (i + 1)) != WaveModel.Config.EdgeColorIndex) ||
                            (*(pBits + (i - stride)) != 255 && *(pBits + (i - stride)) != WaveModel.Config.EdgeColorIndex) ||
                            (*(pBits + (i + stride)) != 255 && *(pBits + (i + stride)) != WaveModel.Config.EdgeColorIndex))
                        {
                            *(pBits + i) = WaveModel.Config.EdgeColorIndex;
                        }
                    }
                }

                // 水平線をいれておく
                for (int i = 0; i < nWidth; ++i)
                {
                    // Baselines are drawn after the outline so they stay unbroken. Stereo draws
                    // both lane centres and also the middle row.
                    if (this.ChannelCount == 2)
                    {
                        *(pBits + (WaveModel.Config.StereoLeftCenterIndex * stride + i)) = Utility.GetColor256Index(Colors.WhiteSmoke);
                        *(pBits + (WaveModel.Config.StereoRightCenterIndex * stride + i)) = Utility.GetColor256Index(Colors.WhiteSmoke);
                    }
                    *(pBits + (WaveModel.Config.CenterIndex * stride + i)) = Utility.GetColor256Index(Colors.LightGray);
                }

                // 境界線を入れておく
                if (this.DrawSplitBar && this.Regions.Count > 1)
                {
                    // Region 0 always starts at column 0, so bars start from region 1, one
                    // full-height line at each Start.
                    for (int i = 1; i < this.Regions.Count; ++i)
                    {
                        // These bars are drawn after the wave and baselines, so they sit on top of
                        // them.
                        for (int j = 0; j < WaveModel.Config.WaveHeight; ++j)
                        {
                            int index = j * stride + this.Regions[i].Start;
                            *(pBits + index) = WaveModel.Config.PositionBarColorIndex;
                        }
                    }
                }

                // マウスオーバー位置に色をつけておく
                if (this._hooverBarPixel != -1)
                {
                    // The hover line comes after the split bars, so it wins where the two share a
                    // column.
                    for (int j = 0; j < WaveModel.Config.WaveHeight; ++j)
                    {
                        int index = j * stride + this._hooverBarPixel;
                        *(pBits + index) = WaveModel.Config.HooverBarColorIndex;
                    }
                }

                // 枠の色を決める
                for (int i = 0; i < WaveModel.Config.WaveWidth; ++i)
                {
                    *(pBits + i) = WaveModel.Config.FrameColorIndex;
                    *(pBits + (i + (nHeight - 1) * stride)) = WaveModel.Config.FrameColorIndex;
                }
                // The frame rows above and these frame columns are drawn last, so the border
                // overrides any stroke, bar or hover line at the edges.
                for (int i = 0; i < WaveModel.Config.WaveHeight; ++i)
                {
                    *(pBits + (stride * i)) = WaveModel.Config.FrameColorIndex;
                    *(pBits + (stride * i + (WaveModel.Config.WaveWidth - 1))) = WaveModel.Config.FrameColorIndex;
                }

                // The whole image is marked dirty because every byte was rewritten.
                _waveBitmap.AddDirtyRect(new Int32Rect(0, 0, nWidth, nHeight));

                _waveBitmap.Unlock();

                // Notifications go out after Unlock so bound images and visibility refresh
                // together.
                this.OnPropertyChanged("WaveBitmap");
                this.OnPropertyChanged("ProgressVisibility");
                this.OnPropertyChanged("WaveVisibility");
                this.OnPropertyChanged("Model");
            }
        }

        /// <summary>
        /// 文字色の調整
        /// </summary>
        private void UpdateTextBrush()
        {
            // ラウドネスの文字色を変える
            if (WaveModel.Config.CheckWithinAllowance &&
                Math.Abs(this.LoudnessDecibel - WaveModel.Config.TargetLoudnessDecibel) > WaveModel.Config.LoudnessAllowanceDecibel)
            {
                // Red appears only when checking is enabled and the loudness is more than 1 dB
                // from -6, e.g. -8.5. Otherwise a reference file shows blue.
                this.LoudnessTextBrush = Brushes.Red;
            }
            else if(this.IsReference)
            {
                this.LoudnessTextBrush = Brushes.Blue;
            }
            else
            {
                this.LoudnessTextBrush = Brushes.Black;
            }

            // ゲインの文字色を変える
            if (this.GetMaxGain() * this.Gain > 1)
            {
                // Red marks a gain that would push the loudest region-scaled peak past 1. For
                // example, a GetMaxGain of 0.8 with Gain 1.3 gives 1.04.
                this.GainTextBrush = Brushes.Red;
            }
            else if (this.IsReference)
            {
                this.GainTextBrush = Brushes.Blue;
            }
            else
            {
                this.GainTextBrush = Brushes.Black;
            }

            this.OnPropertyChanged("GainDecibel");
            this.OnPropertyChanged("LoudnessDecibel");
            this.OnPropertyChanged("GainTextBrush");
            this.OnPropertyChanged("LoudnessTextBrush");
        }

        /// <summary>
        /// Loudnessバーの色を更新する
        /// ラウドネスが目標値以上の場合は赤表示にする。
        /// </summary>
        private void UpdateLoudnessBrush()
        {
            // ラウドネスゲージの色を変える
            if (this.HasWave == true)
            {
                // The loudness colour is computed only once loaded, and computing it is also where
                // LoudnessDecibel gets refreshed. The constructor placed stop 0 at offset 0.5, so
                // the bar is solid colour up to the middle and then fades to white.
                this.LoudnessBrush.GradientStops[0].Color = this.GetLoudnessColor();
                this.LoudnessBrush.GradientStops[1].Color = Colors.White;

            }
            // 読み込みエラーの場合薄く表示する
            else if (this.HasWave == false)
            {
                // Failed loads get a muted grey pair so they stand apart from loaded files.
                this.LoudnessBrush.GradientStops[0].Color = Colors.Gray;
                this.LoudnessBrush.GradientStops[1].Color = Colors.WhiteSmoke;
            }
            // 読み込み中の場合、白以外を表示しない
            else
            {
                this.LoudnessBrush.GradientStops[0].Color = Colors.White;
                this.LoudnessBrush.GradientStops[1].Color = Colors.White;
            }

            this.OnPropertyChanged("LoudnessBrush");
        }

        /// <summary>
        /// 現時点でのラウドネスに応じて濃淡を表示する
        /// gain>1のとき、波形がオーバーフローするが、クリップはしない
        /// </summary>
        /// <returns>ラウドネスに応じた色</returns>
        private Color GetLoudnessColor()
        {
            // 全ての区画で１の場合はゲイン０時と等しくなる
            if (this.Regions.Count == 1 || !this.Regions.Where(x => x.Gain != 1).Any())
            {
                // With uniform region gains the loudness is the base plus master gain in decibels.
                this.LoudnessDecibel = this.LoudnessBaseDecibel + this.GainDecibel;
            }
            // 各区画間のプロポーションを適用する
            else
            {
                // With mixed region gains, each region's loudness share is weighted by its gain
                // and the master gain. For example, rates 0.25 and 0.75 with gains 2 and 1 and
                // master 1 give 1.25 before the decibel conversion.
                float loudness = 0;
                foreach (RegionData region in this.Regions)
                {
                    loudness += region.LoudnessRate * region.Gain * this.Gain;
                }
                this.LoudnessDecibel = this.LoudnessBaseDecibel + Utility.GetDecibel(loudness);
            }

            // 目標値に対する現在のラウドネスの比率を求める
            float ratio = Utility.GetGain(this.LoudnessDecibel) / Utility.GetGain(WaveModel.Config.TargetLoudnessDecibel);
            // The ratio compares the linear gains derived from current and target loudness.
            // Reaching or passing the target shows solid red.
            if (ratio >= 1)
            {
                return Color.FromArgb(255, 255, 0, 0);
            }
            // Near-zero ratios are pinned to blue so silence does not fall into the interpolation.
            if (ratio < 0.001f)  // 無音又はそれに近い場合は青色
            {
                return Color.FromArgb(255, 0, 0, 255);
            }
            else  // 目標値に近づくにつれて青から緑、黄を経て赤へ移り変わる
            {
                // The colour runs piecewise over quarters of the ratio. For example, 0.125 gives
                // (0,127,255), 0.375 gives (0,255,127), 0.625 gives (127,255,0) and 0.875 gives
                // (255,127,0).
                byte R = 0;
                byte G = 0;
                byte B = 0;
                if (ratio > 0.75)
                { R = 255; }
                else if (ratio < 0.5)
                { R = 0; }
                else
                { R = (byte)(255 * ((ratio - 0.5) / 0.25)); }
                if (ratio < 0.25)
                { G = (byte)(1020 * ratio); }
                else if (ratio > 0.75)
                { G = (byte)((-1020 * ratio) + 1020); }
                else
                { G = 255; }
                if (ratio > 0.5)
                { B = 0; }
                else if (ratio < 0.25)
                { B = 255; }
                else
                { B = (byte)((-1020 * ratio) + 510); }

                return Color.FromArgb(255, R, G, B);
            }
        }

        /// <summary>
        /// 編集済みかどうかを設定する
        /// </summary>
        /// <param name="isEdited">編集済みどうか</param>
        /// <param name="invokeEvent">編集済み状態の変更イベントを発行するか</param>
        private void SetIsEdited(bool isEdited, bool invokeEvent)
        {
            // Only a real change is applied. The event is optional so bulk or programmatic changes
            // can flag the state without notifying.
            if (this.IsEdited != isEdited)
            {
                this.IsEdited = isEdited;

                this.OnPropertyChanged("IsEdited");

                if (invokeEvent && this.IsEditedChanged != null)
                {
                    this.IsEditedChanged(this, null);
                }
            }
        }

        /// <summary>
        /// タイマー更新
        /// </summary>
        /// <param name="sender">タイマー</param>
        /// <param name="e">なし</param>
        /// <remarks>
        /// 再生位置カーソル線をタイマーで更新
        /// </remarks>
        private void DefaultTimer_Tick(object sender, EventArgs e)
        {
            // The sample position comes from the shared default stream. Anything outside
            // 0..SampleCount stops the cursor by setting -1.
            long sample = BassManager.GetCurrentSample(BassManager.DefaultStreamHandle);
            if (sample < 0 || sample > this.SampleCount)
            {
                this.PlayPosition = -1;
            }
            else
            {
                // Sample to column uses the same SamplePerPixel as the ranges, e.g. 220400 / 2204
                // = 100.
                this.PlayPosition = (int)(sample / this.SamplePerPixel);
            }
        }

        /// <summary>
        /// 再生位置カーソル線のタイマーを終了
        /// </summary>
        /// <param name="streamHandle">ストリームハンドル</param>
        private void BassManager_PlayEnd(int streamHandle)
        {
            // The timer and events are shared statics, so every hook that Play added is removed
            // here to avoid duplicate handlers on the next Play.
            BassManager.DefaultTimer.Stop();
            BassManager.PlayStop -= BassManager_PlayEnd;
            BassManager.PlayEnd -= BassManager_PlayEnd;
            BassManager.DefaultTimer.Tick -= DefaultTimer_Tick;
            // Stop and end events may arrive off the UI thread; the reset and redraw are
            // marshalled to the dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.PlayPosition = -1;
                this.UpdateWaveBitmap();
            }));
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// 通常のコンストラクタ（外部で音声ファイルの読み込みを行う）
        /// </summary>
        /// <param name="filename">ターゲットのファイルパス</param>
        /// <param name="isEdited">編集済みかどうか</param>
        public WaveModel(string filename, bool isEdited)
        {
            // 初期化
            this.Filename = filename;

            this.Sound = new SoundModel();
            this.Sound.Filename = filename;
            // _hasWave already starts null, so this assignment does nothing: no dispatcher call
            // and no event during construction.
            this.HasWave = null;

            this.RequireUpdateWave = false;
            this.LoadProgress = 0;

            this.Gain = 1;
            this.LoudnessDecibel = 0;
            this.LoudnessBaseDecibel = 0;
            this.Regions = new List<RegionData>();

            // IsEdited starts false, so only an edited start changes it. No handlers can be
            // attached yet, so no event reaches anyone.
            this.SetIsEdited(isEdited, true);

            // The field already holds -1, so no PlayPositionChanged is raised.
            this.PlayPosition = -1;
            this.PlayStart = 0;
            this.PlayEnd = WaveModel.Config.WaveWidth - 1;
            this.WaveVisibility = Visibility.Collapsed;
            this.ProgressVisibility = Visibility.Visible;
            this.LoudnessTextBrush = Brushes.Black;
            this.GainTextBrush = Brushes.Black;
            // The two-colour constructor creates stops at offsets 0 and 1, and the first is moved
            // to 0.5. UpdateLoudnessBrush relies on exactly these two stops.
            this.LoudnessBrush = new LinearGradientBrush(Colors.White, Colors.White, 0);
            this.LoudnessBrush.GradientStops[0].Offset = 0.5;
            this.LoudnessBrush.Opacity = 0.5;
            this.DrawSplitBar = false;

            // Regions starts empty above, and this adds the single full-width region that every
            // other method expects.
            this.ResetRegions();
        }

        /// <summary>
        /// 他モデルから一部情報を引き継いだコンストラクタ
        /// </summary>
        /// <param name="model">参照するモデル</param>
        public WaveModel(WaveModel model)
        {
            // 初期化
            this.Sound = new SoundModel();
            this.Sound.Filename = model.Filename;
            this.Sound.ChannelCount = model.ChannelCount;
            this.SamplePerPixel = model.SamplePerPixel;
            // The field is copied directly, skipping the HasWave setter, so no dispatcher work or
            // HasWaveChanged happens for the copy.
            this._hasWave = model.HasWave;

            this.LoadProgress = 0;

            this.Gain = 1;
            this.LoudnessDecibel = 0;
            this.LoudnessBaseDecibel = 0;
            this.Regions = new List<RegionData>();

            this.IsEdited = false;
            this.PlayPosition = -1;
            this.PlayStart = 0;
            this.PlayEnd = WaveModel.Config.WaveWidth - 1;
            this.WaveVisibility = Visibility.Visible;
            this.ProgressVisibility = Visibility.Collapsed;
            this.LoudnessTextBrush = Brushes.Black;
            this.GainTextBrush = Brushes.Black;
            this.LoudnessBrush = new LinearGradientBrush(Colors.White, Colors.White, 0);
            this.LoudnessBrush.GradientStops[0].Offset = 0.5;
            this.LoudnessBrush.Opacity = 0.5;

            // 対象ファイルの波形情報を複製する
            this.WaveLeftMaxs = model.WaveLeftMaxs.ToArray();
            this.WaveLeftMins = model.WaveLeftMins.ToArray();
            this.WaveRightMaxs = model.WaveRightMaxs.ToArray();
            this.WaveRightMins = model.WaveRightMins.ToArray();
            // Peaks and their total are copied too, so rates, splitting and normalising work
            // without calling SetLoudnessBase again.
            this._peaks = model._peaks.ToArray();
            this._peakTotal = model._peakTotal;

            this.DrawSplitBar = false;

            // The copy starts with one region, gain 1 and the full play range, whatever the source
            // had.
            this.ResetRegions();
        }

        #endregion

		#region プライベートフィールド

		// 遅延読み込みなので初期値入れないでおく
		private bool? _hasWave = null;
        private int _loadProgress;
        private bool _isReference;
		private int _targetRegionBarIndex = -1;
		private float _gainDecibel;
        /// <summary>
        /// Indexed8 with the Halftone256 palette stores one palette index byte per pixel. That is
        /// why every colour is kept as a byte from GetColor256Index and written directly into the
        /// back buffer.
        /// </summary>
        private WriteableBitmap _waveBitmap = new WriteableBitmap(
            Config.WaveWidth, Config.WaveHeight, 96, 96, PixelFormats.Indexed8, BitmapPalettes.Halftone256);
        private int _playPosition = -1;
        private int _hooverBarPixel = -1;
        /// <summary>
        /// Holds the snapshot between RegionEditStart and RegionEditEnd and is reused for each
        /// edit.
        /// </summary>
        private List<RegionData> _tempRegions = new List<RegionData>();
        private float _tempGainDecibel;
        /// <summary>
        /// This is the sum of _peaks; each region's LoudnessRate divides by it, and
        /// NormalizeRegions uses it for the mean peak.
        /// </summary>
        private float _peakTotal;
        /// <summary>
        /// One peak per pixel column, sized from WaveWidth when the instance is created and filled
        /// by SetLoudnessBase.
        /// </summary>
        private float[] _peaks = new float[Config.WaveWidth];
        /// <summary>
        /// True while a snapshot is open; it makes nested RegionEditStart calls no-ops and lets
        /// RegionEditEnd report only once.
        /// </summary>
        private bool _regionEditing;

		#endregion
	}
}
