/*
 * Draws editing markers over a rendered waveform and turns mouse input on it into region,
 * split-point and play-range edits on the bound WaveModel. The nested PointBar class owns one
 * vertical Line and, except for the play-position kind, a clickable Polygon head; a 10 ms timer
 * follows the mouse while its head is dragged and raises PositionChanged on release. WaveView
 * keeps one PointBar per split point plus the play-start, play-end and play-position bars, and
 * repositions them whenever the model raises its change events. A 100 ms hover timer shows the pen
 * cursor for split insertion and applies the right-drag region gain, using the shared fields for
 * the mouse-down point, target region and base gain. Each edit that changes several region values
 * is wrapped in RegionEditStart and RegionEditEnd on the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Volt.Models;

namespace Volt.Views
{
    /// <summary>
    /// WaveView.xaml の相互作用ロジック
    /// </summary>
    public partial class WaveView : UserControl
    {
        /// <summary>
        /// 配置設定
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// スプリットモードフラグ
            /// </summary>
            public static bool IsSplitMode { get; set; }

            /// <summary>
            /// The static constructor makes split mode start off; the left-click and hover-timer
            /// handlers in WaveView read it to decide whether a click inserts a split point.
            /// </summary>
            static Config()
            {
                IsSplitMode = false;
            }
        }

        /// <summary>
        /// 点バー
        /// </summary>
        public class PointBar
        {
            /// <summary>
            /// 位置が変更された際のイベントハンドラ
            /// </summary>
            public delegate void PositionChangedHandler(int index, int position);

            /// <summary>
            /// 種類
            /// </summary>
            public enum BarTypes
            {
                /// <summary>
                /// Split bars get a pentagon head at the top with a right-click remove menu,
                /// PlayStart and PlayEnd get blue triangle heads at the bottom, and PlayPosition
                /// gets no head at all.
                /// </summary>
                Split,              // スプリットバー
                PlayStart,          // 再生開始位置バー
                PlayEnd,            // 再生終了位置バー
                PlayPosition,       // 再生位置バー
            }

            /// <summary>
            /// ポリゴン
            /// </summary>
            public Polygon Head { get; private set; }

            /// <summary>
            /// バー
            /// </summary>
            public Line Bar { get; private set; }

            /// <summary>
            /// インデックス
            /// </summary>
            public int Index { get; private set; }

            /// <summary>
            /// デフォルト位置
            /// </summary>
            public int DefaultPosition { get; private set; }

            /// <summary>
            /// 現在位置
            /// </summary>
            public int CurrentPosition { get; private set; }

            /// <summary>
            /// 最小位置
            /// </summary>
            public int MinPosition { get; private set; }

            /// <summary>
            /// 最大位置
            /// </summary>
            public int MaxPosition { get; private set; }

            /// <summary>
            /// 点バーの種類を取得
            /// </summary>
            public BarTypes BarType { get; private set; }

            /// <summary>
            /// 位置が変化した際に発生するイベント
            /// </summary>
            public event PositionChangedHandler PositionChanged;

            /// <summary>
            /// 削除された際に発生するイベント
            /// </summary>
            public event PositionChangedHandler PositionRemoved;

            /// <summary>
            /// 全削除の際に発生するイベント
            /// </summary>
            public event PositionChangedHandler PositionAllRemoved;

            /// <summary>
            /// 位置を変更している際に発生するイベント
            /// </summary>
            public event System.EventHandler PositionChanging;

            /// <summary>
            /// タイマー
            /// </summary>
            private DispatcherTimer _timer;

            /// <summary>
            /// 属するキャンバス
            /// </summary>
            private Canvas _canvas;

            /// <summary>
            /// Builds the head and line for the given kind and arms the drag timer; the bar is not
            /// on any canvas until SetPosition is called with one.
            /// </summary>
            public PointBar(BarTypes barType)
            {
                BarType = barType;

                // ハンドル生成
                if (barType != BarTypes.PlayPosition)
                {
                    // Heads exist only for draggable kinds, so Head stays null for a PlayPosition
                    // bar and every later use of Head is guarded by the bar kind.
                    Head = new Polygon();
                    Head.Points = new PointCollection();
                    Head.Stroke = Brushes.Black;
                    Head.StrokeThickness = 1;
                    Head.Cursor = Cursors.Hand;
                    // Pressing the head tells the owner a drag is starting (WaveView switches its
                    // EditMode here) and starts the polling timer only when the bar is placed on a
                    // canvas, so a freed bar cannot be dragged.
                    Head.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        if (PositionChanging != null)
                        {
                            PositionChanging(this, null);
                        }

                        if (_canvas != null)
                        {
                            _timer.Start();
                        }

                        // Marking the press handled keeps it from reaching the waveform image
                        // below, whose left-click handler would otherwise seek playback or insert
                        // a split point at the same spot.
                        e.Handled = true;
                    };

                    // Head points are in pixels and form shapes six wide; the left offsets used on
                    // each tick and in SetPosition are chosen to match these widths.
                    switch (barType)
                    {
                        case BarTypes.Split:
                            Head.Points.Add(new Point(0, 0));
                            Head.Points.Add(new Point(6, 0));
                            Head.Points.Add(new Point(6, 5));
                            Head.Points.Add(new Point(3, 7));
                            Head.Points.Add(new Point(0, 5));
                            Head.Fill = new SolidColorBrush(Colors.OrangeRed);

                            // Right-clicking a split head opens a two-item menu; both items only
                            // report this bar's Index, and the owner decides what removal means.
                            Head.PreviewMouseRightButtonDown += (s, e) =>
                            {
                                // コンテキストメニュー表示
                                ContextMenu menu = new ContextMenu();
                                MenuItem mi;

                                mi = new MenuItem();
                                menu.Items.Add(mi);
                                mi.Header = "Remove Split Point";
                                mi.Click += (ss, ee) =>
                                {
                                    if (PositionRemoved != null)
                                    {
                                        // The position argument is not used for removals, so 0 is
                                        // passed.
                                        PositionRemoved(Index, 0);
                                    }
                                };

                                mi = new MenuItem();
                                menu.Items.Add(mi);
                                mi.Header = "Remove All Split Points";
                                mi.Click += (ss, ee) =>
                                {
                                    if (PositionAllRemoved != null)
                                    {
                                        PositionAllRemoved(Index, 0);
                                    }
                                };

                                // Setting IsOpen on a menu with no placement target opens it at
                                // the mouse pointer.
                                menu.IsOpen = true;
                            };
                            break;
                        case BarTypes.PlayStart:
                            // Right-angled triangle whose vertical edge sits on the bar, so with a
                            // left offset of x the head points into the play range to the right.
                            Head.Points.Add(new Point(0, 0));
                            Head.Points.Add(new Point(6, 6));
                            Head.Points.Add(new Point(0, 6));
                            Head.Fill = new SolidColorBrush(Colors.Blue);
                            break;
                        case BarTypes.PlayEnd:
                            // Mirror of the PlayStart triangle; its left offset of x - 6 puts the
                            // vertical edge on the bar, pointing into the range to the left.
                            Head.Points.Add(new Point(6, 0));
                            Head.Points.Add(new Point(0, 6));
                            Head.Points.Add(new Point(6, 6));
                            Head.Fill = new SolidColorBrush(Colors.Blue);
                            break;
                    }
                }
 
                // バー生成   
                Bar = new Line();
                // X1 and X2 are both 0 because horizontal placement is done with Canvas.SetLeft;
                // the line spans the full waveform height.
                Bar.X1 = 0;
                Bar.X2 = 0; 
                Bar.Y1 = 0;
                Bar.Y2 = WaveModel.Config.WaveHeight;
                Bar.StrokeThickness = 1;
                // Tag links the WPF Line back to its PointBar so code that finds the shape on the
                // canvas can reach the bar.
                Bar.Tag = this;

                switch (barType)
                {
                    case BarTypes.Split:
                        Bar.Stroke = Brushes.Black;
                        break;

                    case BarTypes.PlayStart:
                    case BarTypes.PlayEnd:
                        Bar.Stroke = Brushes.Blue;
                        break;

                    case BarTypes.PlayPosition:
                        Bar.Stroke = Brushes.Red;
                        // The play-position bar is drawn red and twice as thick so it stays
                        // visible where it crosses a split or range bar.
                        Bar.StrokeThickness = 2;
                        break;
                }

                Index = 0;
                CurrentPosition = 0;
                MinPosition = 0;
                // Until SetPosition supplies real limits, a drag is clamped to the full waveform
                // width, 0 to WaveWidth - 1.
                MaxPosition = WaveModel.Config.WaveWidth - 1;

                // タイマー設定
                _timer = new DispatcherTimer();
                // A 10 ms interval polls the mouse about a hundred times a second, which keeps the
                // bar close to the pointer while dragging.
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 10);
                // Each tick moves the bar to the pointer's x within the limits and ends the drag
                // when the left button is no longer held; releasing the mouse is detected by
                // polling, not by an event.
                _timer.Tick += (s, e) =>
                {
                    // ポイント調整
                    Point p = Mouse.GetPosition(_canvas);
                    // The pointer is read relative to the canvas the bar lives on, so x is
                    // directly a waveform pixel column.
                    CurrentPosition = (int)p.X;
                    // Clamping keeps a split bar between its neighbours; with limits 1 and 299, a
                    // pointer at x = 350 leaves the bar at 299 and one at x = -10 leaves it at 1.
                    if (CurrentPosition < this.MinPosition)
                    {
                        CurrentPosition = this.MinPosition;
                    }
                    else if (CurrentPosition > this.MaxPosition)
                    {
                        CurrentPosition = this.MaxPosition;
                    }

                    Canvas.SetTop(Bar, 0);
                    Canvas.SetLeft(Bar, CurrentPosition);

                    // These offsets match the ones in SetPosition, so a bar looks the same whether
                    // placed by code or by dragging.
                    if (BarType == BarTypes.Split)
                    {
                        Canvas.SetTop(Head, -2);
                        Canvas.SetLeft(Head, CurrentPosition - 3);
                    }
                    else if (BarType == BarTypes.PlayStart)
                    {
                        Canvas.SetTop(Head, WaveModel.Config.WaveHeight - 7);
                        Canvas.SetLeft(Head, CurrentPosition);
                    }
                    else if (BarType == BarTypes.PlayEnd)
                    {
                        Canvas.SetTop(Head, WaveModel.Config.WaveHeight - 7);
                        Canvas.SetLeft(Head, CurrentPosition - 6);
                    }

                    // Polling the global button state still catches a release made outside the
                    // window, because the drag then ends on the next tick.
                    if (Mouse.LeftButton != MouseButtonState.Pressed)
                    {
                        _timer.Stop();

                        // 位置変更イベント発生
                        if (PositionChanged != null)
                        {
                            // When a PositionChanged handler is attached, the final clamped
                            // position becomes the new DefaultPosition and is reported with the
                            // bar's Index; WaveView uses that Index to identify which split point
                            // moved.
                            this.DefaultPosition = CurrentPosition;
                            PositionChanged(this.Index, CurrentPosition);
                        }
                    }
                };
            }

            /// <summary>
            /// キャンバスにバーを登録して調整する
            /// </summary>
            /// <param name="canvas">キャンバス</param>
            /// <param name="index">インデックス</param>
            /// <param name="x">現在の位置</param>
            /// <param name="min">最小値</param>
            /// <param name="max">最大値</param>
            public void SetPosition(Canvas canvas, int index, int x, int min, int max)
            {
                // A null canvas makes the whole call do nothing, so the position, index and limits
                // only change together with placing the bar.
                if (canvas != null)
                {
                    _canvas = canvas;
                    Canvas.SetTop(Bar, 0);
                    Canvas.SetLeft(Bar, x);

                    // Draggable kinds are added once and then only moved; adding a WPF element
                    // that already has a parent throws, so both Bar and Head are added only when
                    // Bar is not yet a child of this canvas.
                    if (BarType != BarTypes.PlayPosition)
                    {
                        if (BarType == BarTypes.Split)
                        {
                            Canvas.SetTop(Head, -2);
                            Canvas.SetLeft(Head, x - 3);
                        }
                        else if (BarType == BarTypes.PlayStart)
                        {
                            Canvas.SetTop(Head, WaveModel.Config.WaveHeight - 7);
                            Canvas.SetLeft(Head, x);
                        }
                        else if (BarType == BarTypes.PlayEnd)
                        {
                            Canvas.SetTop(Head, WaveModel.Config.WaveHeight - 7);
                            Canvas.SetLeft(Head, x - 6);
                        }

                        if (Bar.Parent != _canvas)
                        {
                            _canvas.Children.Add(Bar);
                            _canvas.Children.Add(Head);
                        }
                    }
                    else
                    {
                        // The play-position bar is always removed and added again, which puts it
                        // last in Children so it is drawn over the split and range bars.
                        if (Bar.Parent != null)
                        {
                            _canvas.Children.Remove(Bar);
                        }

                        _canvas.Children.Add(Bar);
                    }

                    // Index, position and limits are replaced together, so a later drag is clamped
                    // to the limits from the latest update.
                    this.Index = index;
                    this.CurrentPosition = x;
                    this.DefaultPosition = x;
                    this.MinPosition = min;
                    this.MaxPosition = max;                    
                }
            }

            /// <summary>
            /// キャンパスから登録を削除する
            /// </summary>
            public void Free()
            {
                // Clearing _canvas both detaches the shapes and stops the head press handler from
                // starting a drag; calling Free again does nothing.
                if (_canvas != null)
                {
                    _canvas.Children.Remove(Bar);
                    _canvas.Children.Remove(Head);
                    _canvas = null;
                }
            }
        }

        // 変数
        private WaveModel _model;
        /// <summary>
        /// Hover timer for the waveform image, started when the pointer enters it and stopped by
        /// the MouseLeave handler or by _timer_Tick itself.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();

        /// <summary>
        /// 波形データモデルを取得する
        /// </summary>
        public WaveModel Model
        {
            get { return _model; }
        }

        /// <summary>
        /// Image-relative point of the latest left or right press; the gain drag measures its
        /// vertical distance from here.
        /// </summary>
        private System.Windows.Point _mouseDownPoint = new Point(0, 0);
        /// <summary>
        /// Armed by a single right-click over a waveform with more than one region; the mouse-move
        /// handler turns it into a gain edit once the drag distance is exceeded.
        /// </summary>
        private bool _mouseRightDragging;
        private bool _mouseRightDown = false;
        /// <summary>
        /// When set, the next right-button release that is not a drag skips the context menu once
        /// and clears the flag.
        /// </summary>
        private bool _ignoreContextMenuPopup = false;
        /// <summary>
        /// Region under the latest press, -1 when none; the gain drag writes to this region.
        /// </summary>
        private int _targetRegionIndex = -1;
        /// <summary>
        /// Gain of the target region when the right button went down; the gain drag adds its offset
        /// to this value instead of to the current gain, so the result does not grow on every tick.
        /// </summary>
        private float _baseGain = 1;
        /// <summary>
        /// True while the pointer is off the image; the hover timer stops itself once this is set
        /// and the right button is released.
        /// </summary>
        private bool _outside = true;

        /// <summary>
        /// 編集モード
        /// </summary>
        public enum EditModes
        {
            /// <summary>
            /// ChangeRangePosition and ChangePlayRange are set while a PointBar head is dragged,
            /// and ChangeRangeGain during a right-drag on a region.
            /// </summary>
            None,                   // 編集していない
            ChangeRangePosition,    // レンジの位置変更中
            ChangeRangeGain,        // レンジのゲイン変更中
            ChangePlayRange,        // 再生レンジ変更中
        }

        /// <summary>
        /// 現在の編集モードを取得する
        /// </summary>
        public EditModes EditMode { get; private set; }

        // ツールチップ
        private ToolTip _tooltip = new ToolTip();

        // スプリットポイントバー
        List<PointBar> _splitBars = new List<PointBar>();

        // 再生開始位置バー
        PointBar _playStartBar;

        // 再生終了位置バー
        PointBar _playEndBar;

        // 再生位置バー
        PointBar _playPositionBar;

        #region イベントハンドラ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WaveView()
        {
            // The progress bar is centred vertically over the waveform; the extra -4 pixels move
            // it slightly above the exact centre.
            InitializeComponent();

            // ProgressBarの位置調整
            Canvas.SetTop(this.progressbar, WaveModel.Config.WaveHeight / 2 - this.progressbar.Height / 2 - 4);

            // ポインタの設定
            EditMode = EditModes.None;

            // タイマー設定
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // A tick every 100 ms is enough for hover feedback and the gain drag, which need no
            // finer steps than that.
            _timer.Tick += new EventHandler(_timer_Tick);

            // データコンテキスト更新時のイベントハンドラ
            this.DataContextChanged += (s, e) =>
            {
                // Only an exact WaveModel is accepted because the check compares types directly;
                // any other DataContext leaves _model and the bars unchanged.
                if(e.NewValue != null && e.NewValue.GetType() == typeof(WaveModel))
                {
                    _model = this.DataContext as WaveModel;
                    if(_model != null)
                    {
                        // Subscriptions are added for the model just bound, and both handlers
                        // redraw from the model's current state rather than from the event
                        // arguments.
                        _model.PlayRangeChanged += (ss, o, n) =>
                        {
                            UpdatePlayRangeBar();
                        };

                        _model.PlayPositionChanged += (ss, ee) =>
                        {
                            UpdatePlayPositionBar();
                        };

                        // 再生範囲バーの更新
                        UpdatePlayRangeBar();

                        // Reference models only show the play range; split bars and the events
                        // that redraw them are wired up only for editable models.
                        if (_model.IsReference == false)
                        {
                            // スプリットバーの更新
                            UpdateSplitBar();
                            _model.RequireUpdateBars += (ss, ee) =>
                            {
                                UpdateSplitBar();
                                UpdatePlayRangeBar();
                            };
                            _model.SplitPointChanged += (ss, ee) =>
                            {
                                UpdateSplitBar();
                            };
                        }
                    }
                }
            };

            // マウスがイベント発生元の上方に移動したときのイベントハンドラ
            this.image.MouseEnter += (s, e) =>
            {
                // Hover tracking runs only over an editable model, so reference waveforms never
                // show the pen cursor or hover line.
                if (_model != null && _model.IsReference == false)
                {
                    _outside = false;
                    _timer.Start();
                }
            };

            // マウスがイベント発生元の領域外に移動したときのイベントハンドラ
            this.image.MouseLeave += (s, e) =>
            {
                // -1 tells the model that no hover line should be drawn.
                if (this.Model != null)
                {
                    this.Model.HooverBarPixel = -1;
                }
                _outside = true;

                // During a gain drag the timer is kept running so the drag still updates the gain,
                // and still ends, after the pointer leaves the image.
                if (_timer.IsEnabled && EditMode != EditModes.ChangeRangeGain)
                {
                    _timer.Stop();
                }
            };

            // 再生開始位置バー生成
            _playStartBar = new PointBar(PointBar.BarTypes.PlayStart);

            // 再生開始位置変更中のイベントハンドラ
            _playStartBar.PositionChanging += (s, e) =>
            {
                // Switching to ChangePlayRange makes _timer_Tick return early so the hover cursor
                // does not fight the drag, and the hand cursor is set on the whole window so it
                // stays while the pointer is off the head.
                this.EditMode = EditModes.ChangePlayRange;
                Application.Current.MainWindow.Cursor = Cursors.Hand;
            };

            // 再生開始位置変更終了イベントハンドラ
            _playStartBar.PositionChanged += (i, p) =>
            {
                this.EditMode = EditModes.None;
                Application.Current.MainWindow.Cursor = null;

                // Both current bar positions are sent together, so moving either bar sends the
                // complete range to the model.
                Model.SetPlayRange(_playStartBar.CurrentPosition, _playEndBar.CurrentPosition, true);
            };

            // 再生終了位置バー生成
            _playEndBar = new PointBar(PointBar.BarTypes.PlayEnd);

            // 再生終了位置変更中のイベントハンドラ
            _playEndBar.PositionChanging += (s, e) =>
            {
                this.EditMode = EditModes.ChangePlayRange;
                Application.Current.MainWindow.Cursor = Cursors.Hand;
            };
            
            // 再生終了位置変更終了イベントハンドラ
            _playEndBar.PositionChanged += (i, p) => 
            {
                this.EditMode = EditModes.None;
                Application.Current.MainWindow.Cursor = null;

                Model.SetPlayRange(_playStartBar.CurrentPosition, _playEndBar.CurrentPosition, true);
            };

            // 再生位置バー生成
            _playPositionBar = new PointBar(PointBar.BarTypes.PlayPosition);
        }

        /// <summary>
        /// タイマーイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _timer_Tick(object sender, EventArgs e)
        {
            // スプリットポイント追加
            if (Config.IsSplitMode && Model.IsReference == false)
            {
                // カーソル変更
                this.image.Cursor = Cursors.Pen;
                // Split mode shows the pen cursor and hover line on every tick and returns before
                // the outside check below, so while split mode is on the timer keeps running until
                // MouseLeave stops it.
                this.Model.HooverBarPixel = (int)Mouse.GetPosition(this.image).X;
                return;
            }
            else if (this.EditMode == WaveView.EditModes.ChangeRangePosition || this.EditMode == WaveView.EditModes.ChangePlayRange)
            {
                // While a PointBar drags itself with its own 10 ms timer, this timer leaves cursor
                // and hover state alone.
                return;
            }
            else if (this.EditMode == WaveView.EditModes.ChangeRangeGain)
            {
                // The right button still being held is what keeps a gain drag going; releasing it
                // is caught here even when it happens outside the image.
                if (Mouse.RightButton == MouseButtonState.Pressed)
                {
                    // Gain rises by 0.05 for every pixel the pointer is above the press point;
                    // with a base gain of 1, dragging 20 pixels up gives 1 + 20 * 0.05 = 2.0 and
                    // 20 pixels down gives 0.0.
                    this.Model.SetRegionGain(_targetRegionIndex, (float)(_baseGain + (_mouseDownPoint.Y - Mouse.GetPosition(this.image).Y) * 0.05));
                    // The tooltip shows the gain the model reports after the change, converted to
                    // decibels with two decimals.
                    _tooltip.Content = FrameworkLibrary.Components.Utility.GetDecibel(Model.GetRegionGain(_targetRegionIndex)).ToString("0.00") + " dB";
                    return;
                }
                else
                {
                    // The gain-drag end here undoes everything the mouse-move handler set up, so a
                    // release missed by the right-button-up handler still closes the edit.
                    this.image.Cursor = null;
                    Application.Current.MainWindow.Cursor = null;
                    this.EditMode = EditModes.None;

                    _mouseRightDragging = false;
                    _mouseRightDown = false;

                    // RegionEditEnd pairs with the RegionEditStart made when the drag began in
                    // image_PreviewMouseMove.
                    Model.RegionEditEnd();
                    _tooltip.IsOpen = false;
                    IsRegionGainChanging = false;
                }
            }

            // Once the pointer is off the image and no right drag is active, the timer stops
            // itself and the hover line is cleared.
            if (_outside && Mouse.RightButton != MouseButtonState.Pressed)
            {
                _timer.Stop();

                // RegionEditEnd is also called here even when no edit is open.
                Model.RegionEditEnd();
                Model.HooverBarPixel = -1;
            }

            // スプリットポイント追加
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // カーソル変更
                this.image.Cursor = Cursors.Pen;
                // Holding Ctrl alone previews where a left click would add a split point; any
                // other modifier combination clears the preview.
                this.Model.HooverBarPixel = (int)Mouse.GetPosition(this.image).X;
            }
            else
            {
                this.Model.HooverBarPixel = -1;
                this.image.Cursor = null;
            }
        }

        /// <summary>
        /// リージョン編集中か取得する
        /// </summary>
        public static bool IsRegionGainChanging { get; private set; }

        /// <summary>
        /// スプリットバー更新
        /// </summary>
        private void UpdateSplitBar()
        {
            // Every bar is taken off the canvas first, so bars beyond the needed count stay hidden
            // while their objects are kept in the list for later reuse.
            foreach (PointBar pb in _splitBars)
            {
                pb.Free();
            }

            // バー配置
            if (_model.Regions.Count > 1)
            {
                PointBar newBar;
                // New bars are only created when there are too few; with three regions two bars
                // are needed, and the list is never shortened.
                while (_splitBars.Count < _model.Regions.Count - 1)
                {
                    newBar = new PointBar(PointBar.BarTypes.Split);

                    // バー位置変更中のイベントハンドラ
                    newBar.PositionChanging += (s, e) =>
                    {
                        // ChangeRangePosition makes the hover timer step aside while the split
                        // head is dragged.
                        this.EditMode = EditModes.ChangeRangePosition;
                        Application.Current.MainWindow.Cursor = Cursors.Hand;
                    };

                    // バー位置変更終了イベントハンドラ
                    newBar.PositionChanged += (i, p) =>
                    {
                        this.EditMode = EditModes.None;
                        Application.Current.MainWindow.Cursor = null;

                        // i is the bar's Index, which is the index of the region whose start it
                        // marks, and p is its clamped final pixel.
                        _model.RegionEditStart();
                        _model.SetSplitPoint(i, p);
                        _model.RegionEditEnd();
                    };

                    // バー直接削除イベントハンドラ
                    newBar.PositionRemoved += (i, p) =>
                    {
                        // Removing a single split point is passed straight to the model without
                        // wrapping it in RegionEditStart and RegionEditEnd.
                        _model.RemoveSplitPoint(i);
                    };

                    // バー全削除イベントハンドラ
                    newBar.PositionAllRemoved += (i, p) =>
                    {
                        // Any split bar's menu clears every region of the model, not only the one
                        // next to it.
                        _model.RegionEditStart();
                        _model.ClearRegions();
                        _model.RegionEditEnd();
                    };

                    // 配置
                    _splitBars.Add(newBar);
                }

                // バーインスタンスの座標を更新
                for (int i = 0; i < _model.Regions.Count - 1; i++)
                {
                    // A split may move from one pixel after the previous region's start to the
                    // next region's end; with regions 0..99 and 100..299 the bar sits at 100 with
                    // limits 1 and 299.
                    int min = _model.Regions[i].Start + 1;
                    int max = _model.Regions[i + 1].End;
                    // Index i + 1 makes the bar report the region whose start it is, which is the
                    // index SetSplitPoint receives after a drag.
                    _splitBars[i].SetPosition(this.canvas, i + 1, _model.Regions[i + 1].Start, min, max);
                }

                // 再生中の場合は再生位置更新
                if (Model.IsPlaying)
                {
                    // The play-position bar is placed again after the split bars so it is drawn
                    // above them.
                    _playPositionBar.SetPosition(this.canvas, 0, Model.PlayPosition, 0, Model.PlayEnd - 1);
                }
            }
        }

        /// <summary>
        /// 再生範囲バー更新
        /// </summary>
        private void UpdatePlayRangeBar()
        {
            // Range bars are hidden only for editable models with play range turned off; reference
            // models always show them.
            if (WaveModel.Config.UsePlayRange == false && this.Model.IsReference == false)
            {
                _playStartBar.Free();
                _playEndBar.Free();
                return;
            }

            // The start bar may move from 0 up to one pixel before the end; with PlayStart 10 and
            // PlayEnd 500 it is limited to 0..499 and the end bar to 11..WaveWidth - 1, so the two
            // cannot cross.
            _playStartBar.SetPosition(this.canvas, 0, Model.PlayStart, 0, Model.PlayEnd - 1);
            _playEndBar.SetPosition(this.canvas, 0, Model.PlayEnd, Model.PlayStart + 1, WaveModel.Config.WaveWidth - 1);

            // 再生中の場合は再生位置更新
            if (Model.IsPlaying)
            {
                _playPositionBar.SetPosition(this.canvas, 0, Model.PlayPosition, 0, Model.PlayEnd - 1);
            }
        }

        /// <summary>
        /// 再生位置バー更新
        /// </summary>
        private void UpdatePlayPositionBar()
        {
            // The play-position bar is shown only while the model is playing and is removed from
            // the canvas when playback stops.
            if (Model.IsPlaying)
            {
                _playPositionBar.SetPosition(this.canvas, 0, Model.PlayPosition, 0, Model.PlayEnd - 1);
            }
            else
            {
                _playPositionBar.Free();
            }
        }

        /// <summary>
        /// マウス移動イベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Only an armed right press is checked; ordinary pointer movement does nothing here.
            if (_mouseRightDragging)
            {
                Point p = e.GetPosition(this.image);

                // マウスが一定距離以上移動したら、ドラッグ動作とみなす
                if (Math.Abs(_mouseDownPoint.X - p.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(_mouseDownPoint.Y - p.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Past the system drag threshold the gain edit opens, and _timer_Tick then
                    // applies the gain until the right button is released.
                    Model.RegionEditStart();
                    this.EditMode = EditModes.ChangeRangeGain;
                    _tooltip.IsOpen = true;
                    _tooltip.Content = FrameworkLibrary.Components.Utility.GetDecibel(Model.GetRegionGain(_targetRegionIndex)).ToString("0.00") + " dB";
                    IsRegionGainChanging = true;
                }
            }
        }

        /// <summary>
        /// 画像クリックイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A left press cancels any edit mode and records the press point and the region under
            // it, which is -1 when the model finds none.
            this.EditMode = EditModes.None;
            _mouseDownPoint = e.GetPosition(this.image);
            _targetRegionIndex = this.Model.GetRegionIndex((int)_mouseDownPoint.X);

            if (e.ClickCount == 1)
            {
                // Only single clicks are used; in split mode, or with Ctrl alone held, the click
                // adds a split point at that pixel and stops here for editable models.
                if (Config.IsSplitMode || System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // スプリットポイント追加
                    if (_model.IsReference == false)
                    {
                        Model.AddSplitPoint((int)_mouseDownPoint.X);
                        e.Handled = true;
                        return;
                    }
                }

                // A plain click with no modifiers seeks playback but only while playing; when
                // stopped it is left unhandled.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    // 再生位置変更
                    if (this.Model.IsPlaying)
                    {
                        // The pixel is converted to a sample offset by SamplePerPixel; with 441
                        // samples per pixel, a click at x = 100 seeks to sample 44100.
                        FrameworkLibrary.Components.BassManager.SetCurrentSample(FrameworkLibrary.Components.BassManager.DefaultStreamHandle, (long)(Model.SamplePerPixel * _mouseDownPoint.X));
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// 画像クリック解除イベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the left button clears the edit mode and target region; split-bar and
            // range-bar drags end through their own timers instead.
            this.EditMode = EditModes.None;
            _targetRegionIndex = -1;                
        }

        /// <summary>
        /// 画像クリック解除イベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releases without a matching right press on an editable model are ignored, so neither
            // the gain edit nor the menu react to them.
            if ( _model == null || _model.IsReference || !_mouseRightDown ) { return; }

            _targetRegionIndex = -1;
            _mouseRightDown = false;

            // A drag that reached gain mode ends here with the same steps as in _timer_Tick and
            // consumes the release; otherwise the release counts as a click.
            if(_mouseRightDragging && this.EditMode != EditModes.None)
            {
                _mouseRightDragging = false;

                if (this.EditMode != EditModes.None)
                {                
                    this.EditMode = EditModes.None;
                    Application.Current.MainWindow.Cursor = null;

                    Model.RegionEditEnd();
                    _tooltip.IsOpen = false;
                    IsRegionGainChanging = false;
                }
                e.Handled = true;
            }
            else
            {
                _mouseRightDragging = false;
                this.EditMode = EditModes.None;

                // イベントブロックされていない場合、コンテキストメニュー表示
                if (_ignoreContextMenuPopup == true)
                {
                    // The flag is consumed here, so only one release is swallowed per setting.
                    _ignoreContextMenuPopup = false;
                }
                else
                {
                    // Handling the release and opening a menu built in code stops any other
                    // right-click menu from opening at the same time.
                    e.Handled = true;
                    // The click pixel is captured now because the menu items run later, when the
                    // pointer may be elsewhere.
                    int p = (int)e.GetPosition(this.image).X;

                    // コンテキストメニュー表示
                    ContextMenu menu = new ContextMenu();
                    MenuItem mi;

                    mi = new MenuItem();
                    mi.Header = "Normalize Regions";
                    mi.Click += (s, ee) =>
                    {
                        Model.RegionEditStart();
                        Model.NormalizeRegions();
                        Model.RegionEditEnd();
                    };
                    menu.Items.Add(mi);

                    mi = new MenuItem();
                    mi.Header = "Reset Region Gain";
                    mi.Click += (s, ee) =>
                    {
                        Model.RegionEditStart();
                        // A gain of 1 resets only the region under the original right-click,
                        // looked up again when the item is chosen.
                        Model.SetRegionGain(Model.GetRegionIndex(p), 1);
                        Model.RegionEditEnd();
                    };
                    menu.Items.Add(mi);

                    mi = new MenuItem();
                    mi.Header = "R_eset All Region Gain";
                    mi.Click += (s, ee) =>
                    {
                        Model.RegionEditStart();
                        Model.ResetAllRegionGain();
                        Model.RegionEditEnd();
                    };
                    menu.Items.Add(mi);

                    menu.Items.Add(new Separator());

                    mi = new MenuItem();
                    mi.Header = "Clear A_ll Regions";
                    mi.Click += (s, ee) =>
                    {
                        Model.RegionEditStart();
                        Model.ClearRegions();
                        Model.RegionEditEnd();
                    };
                    menu.Items.Add(mi);

                    menu.IsOpen = true;
                }
            }            
        }

        /// <summary>
        /// 画像右クリックイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void image_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reference models take no right-button editing at all, so the matching release is
            // also ignored.
            if (_model == null || _model.IsReference) { return; }

            _mouseRightDown = true;
            _mouseDownPoint = e.GetPosition(this.image);

            // Gain dragging needs at least two regions; with one region the press is still
            // recorded, so the release opens the context menu.
            if (this.Model.Regions.Count > 1)
            {
                _targetRegionIndex = Model.GetRegionIndex((int)_mouseDownPoint.X);
                if (_targetRegionIndex != -1)
                {
                    // The starting gain is read only for a valid region; for -1 the previous value
                    // of _baseGain stays in place.
                    _baseGain = Model.Regions[_targetRegionIndex].Gain;
                }

                if (e.ClickCount == 1)
                {
                    // A double right-click does not arm the drag, so its release opens the context
                    // menu instead of starting a gain edit.
                    _mouseRightDragging = true;
                }
            }
        }
        #endregion
    }
}
