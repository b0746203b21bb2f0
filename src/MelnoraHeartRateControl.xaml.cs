/*
 * Shows a device's battery, heart rate, connection text and a scrolling ECG trace drawn over a
 * grid background. Incoming samples are scaled and appended to a cache by RefreshHeartRateSignal.
 * A thread-pool timer, started on Loaded and stopped on Unloaded, checks for missing data on each
 * tick, moves the 1200-point print window by one 100-sample chunk taken from the cache, and
 * redraws the trace through the Dispatcher. _ordinal records how many chunks have been consumed,
 * so it must stay in step with the cache's indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NT.Plugins.Melnora
{
    /// <summary>
    /// MelnoraHeartRateControl.xaml 的交互逻辑
    /// </summary>
    public partial class MelnoraHeartRateControl : UserControl
    {
        private const double _BIG_SCALE = 1.0;
        /// <summary>
        /// Evaluates to 0.3125. _scale is only ever assigned one of these two constants, which is
        /// why the exact == comparisons in SwitchElectrocardiogram are reliable.
        /// </summary>
        private const double _LITTLE_SCALE = (1.0 / 3.2);
        private double _scale = _LITTLE_SCALE;
        /// <summary>
        /// A 0/1 flag set through Interlocked.Exchange, so a tick that fires while the previous one
        /// is still running is skipped instead of overlapping it.
        /// </summary>
        private volatile int _timerLock;
        /// <summary>
        /// Counts consecutive ticks that found no complete chunk; it is reset to 0 as soon as a
        /// full chunk is available.
        /// </summary>
        private volatile int _dataNotEnoughTimes;
        private System.Threading.Timer _paperMoveTimer;
        private const string _DEFAULT_BATTERY_TEXT = "--%";
        private const string _DEFAULT_HEARTRATEBPM_TEXT = "---";
        private const string _CONNECTION_STATE_CONNECTED = "已连接";
        private const string _CONNECTION_STATE_CONNECTTING = "连接断开";
        private const string _CONNECTION_STATE_NOTCONNECTION = "连接断开";
        private const double _MV = 3.0;
        private const int _POINT_SECOND = 400;
        /// <summary>
        /// A raw sample of 1000 becomes 2.288 after scaling.
        /// </summary>
        private const double _GAIN_RATE = 0.002288;

        public const int _PAPER_CHUNK_COUNT = 12;
        public const int _CHUNK_POINT_COUNT = 100;
        /// <summary>
        /// Evaluates to (int)(2 × 3.0 × 80) = 480; the drawing baseline of 240 in
        /// DrawCurrentPaperMoveElectrocardiogram is half of this value.
        /// </summary>
        public const int _PAPER_PRINT_HEIGHT = (int)(2 * _MV * 80.0);
        /// <summary>
        /// Evaluates to 100 × 12 = 1200 plotted points, one canvas unit per point.
        /// </summary>
        public const int _PAPER_PRINT_LENGTH = _CHUNK_POINT_COUNT * _PAPER_CHUNK_COUNT;

        /// <summary>
        /// Index 0 is the oldest point, drawn at the left, and the last index is the newest. Each
        /// tick shifts the contents left by one chunk.
        /// </summary>
        private double[] _printValues = new double[_PAPER_PRINT_LENGTH];
        /// <summary>
        /// Only appended to. MovePaper reads it by absolute index derived from _ordinal, so
        /// removing items from the front would misalign every later read.
        /// </summary>
        private List<double> _cachedValues = new List<double>(200 * 60 * 20);
        /// <summary>
        /// Chunk k of the cache covers indexes [k × 100, (k + 1) × 100).
        /// </summary>
        private int _ordinal;
        public MelnoraHeartRateControl()
        {
            InitializeComponent();
            // Starts at the small scale, and also draws the background grid for the first time.
            SwitchElectrocardiogram(_scale);

            tbkBattery.Text = _DEFAULT_BATTERY_TEXT;
            tbkHeartRateBPM.Text = _DEFAULT_HEARTRATEBPM_TEXT;
            tbkConnectionState.Text = _CONNECTION_STATE_CONNECTTING;
        }

        private void SwitchElectrocardiogram()
        {
            if (this._scale == _LITTLE_SCALE)
            {
                SwitchElectrocardiogram(_BIG_SCALE);
            }
            else if (this._scale == _BIG_SCALE)
            {
                SwitchElectrocardiogram(_LITTLE_SCALE);
            }
        }

        /// <summary>
        /// Sets the button glyph so that it shows the opposite action: "-" at the big scale and "+"
        /// at the small one.
        /// </summary>
        private void SwitchElectrocardiogram(double scale)
        {
            this._scale = scale;
            if (this._scale == _BIG_SCALE)
            {
                btnScale.Content = "-";
            }
            else if (this._scale == _LITTLE_SCALE)
            {
                btnScale.Content = "+";
            }

            // RenderTransform does not change layout size, so the grid is sized explicitly to the
            // scaled canvas size so that it can hold the scaled trace.
            this.gridGraph.Width = this.canvasGraph.Width * scale;
            this.gridGraph.Height = this.canvasGraph.Height * scale;

            this.canvasGraph.RenderTransform.SetValue(ScaleTransform.ScaleXProperty, scale);
            this.canvasGraph.RenderTransform.SetValue(ScaleTransform.ScaleYProperty, scale);

            // The background lines are computed from gridGraph's width and height, so they must be
            // rebuilt after every resize.
            DrawPaperBackgroud();
        }

        private void btnScale_Click(object sender, RoutedEventArgs e)
        {
            SwitchElectrocardiogram();
        }

        /// <summary>
        /// Clearing the field makes a repeated Stop harmless. Disposing the timer prevents further
        /// ticks, but a callback that is already running can still finish.
        /// </summary>
        public void Stop()
        {
            if (_paperMoveTimer != null)
            {
                _paperMoveTimer.Dispose();
            }
            _paperMoveTimer = null;
        }

        public void Start()
        {
            // The first tick comes after 1000 ms, then one every 250 ms. At 100 points per tick
            // this gives 400 points per second. The callbacks run on pool threads, which is why
            // every UI change inside them goes through Dispatcher.Invoke.
            _paperMoveTimer = new Timer(state =>
            {
                // Exchange returns the previous value, so only the caller that changes the flag
                // from 0 to 1 runs the tick.
                if (Interlocked.Exchange(ref _timerLock, 1) == 0)
                {
                    CheckNetworkIsDisconnectted();
                    MovePaper();
                    DrawCurrentPaperMoveElectrocardiogram(this._printValues);
                    Interlocked.Exchange(ref _timerLock, 0);
                }
            }, null, 1000, 250);
        }

        public void CheckNetworkIsDisconnectted()
        {
            // Checks whether the next chunk is complete. For example, with _ordinal at 3 the cache
            // needs at least 400 samples.
            if (this._cachedValues.Count >= (_ordinal + 1) * _CHUNK_POINT_COUNT)
            {
                _dataNotEnoughTimes = 0;
            }
            else
            {
                _dataNotEnoughTimes += 1;
                // Twelve consecutive starved ticks, about 3 seconds at 250 ms per tick, switch the
                // UI to its disconnected state.
                if (_dataNotEnoughTimes >= _PAPER_CHUNK_COUNT)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.pgbBattery.Value = 0.0;
                        this.tbkBattery.Text = _DEFAULT_BATTERY_TEXT;
                        this.tbkConnectionState.Text = _CONNECTION_STATE_NOTCONNECTION;
                    });
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Start();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        public void RefreshBattery(long timestamp, int battery)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Any value outside 0–100 shows the placeholder text and an empty bar.
                if ((battery < 0) || (battery > 100))
                {
                    this.pgbBattery.Value = 0.0;
                    this.tbkBattery.Text = _DEFAULT_BATTERY_TEXT;
                }
                else
                {
                    this.pgbBattery.Value = battery;
                    this.tbkBattery.Text = String.Format("{0}%", battery);
                }
            });
        }

        public void RefreshHeartRate(long timestamp, int heartRate)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (heartRate <= 0)
                {
                    this.tbkHeartRateBPM.Text = _DEFAULT_HEARTRATEBPM_TEXT;
                }
                else
                {
                    this.tbkHeartRateBPM.Text = heartRate.ToString();
                }
            });
        }

        public void RefreshConnectionState(long timestamp, int connectionState)
        {
            this.Dispatcher.Invoke(() =>
            {
                // A state of 200 means connected and 0 means disconnected; any other value leaves
                // the text as it is.
                if (connectionState == 200)
                {
                    this.tbkConnectionState.Text = _CONNECTION_STATE_CONNECTED;
                }
                else if (connectionState == 0)
                {
                    this.tbkConnectionState.Text = _CONNECTION_STATE_NOTCONNECTION;
                }
            });
        }

        public void RefreshHeartRateSignal(long timestamp, int isLost, List<int> signalValues)
        {
            // Null or empty batches are ignored. The lock matches the one in MovePaper because
            // List is not thread-safe.
            if (signalValues != null && signalValues.Count > 0)
            {
                lock (this._cachedValues)
                {
                    // For example, a raw value of 500 is stored as 1.144.
                    this._cachedValues.AddRange(signalValues.Select(x => x * _GAIN_RATE));
                }
            }
        }

        public void MovePaper()
        {
            var newValuesLength = _CHUNK_POINT_COUNT;

            // Shifts the window left by one chunk: element 100 moves to 0, and so on until element
            // 1199 moves to 1099.
            for (int i = 0, count = _PAPER_PRINT_LENGTH - newValuesLength; i < count; i++)
            {
                this._printValues[i] = this._printValues[i + newValuesLength];
            }

            // If no full chunk is ready, the newest 100 points are set to 0, which draws a flat
            // line. _ordinal is left unchanged, so the same chunk is tried again on the next tick.
            if (this._cachedValues.Count < (_ordinal + 1) * _CHUNK_POINT_COUNT)
            {
                for (int index = 0; index < newValuesLength; index++)
                {
                    this._printValues[_PAPER_PRINT_LENGTH - index - 1] = 0;
                }
                return;
            }

            // For example, _ordinal goes from 0 to 1 and offset becomes 100. The loop copies
            // cache[99] down to cache[0] into print[1199] down to print[1100], so sample order is
            // kept.
            _ordinal += 1;
            var offset = _ordinal * _CHUNK_POINT_COUNT;
            lock (this._cachedValues)
            {
                for (int index = 0; index < newValuesLength; index++)
                {
                    var inx = offset - index - 1;
                    var v = this._cachedValues[inx];

                    this._printValues[_PAPER_PRINT_LENGTH - index - 1] = v;
                }
            }
        }

        public void DrawPaperBackgroud()
        {
            // The lines are collected first because removing them inside the foreach would modify
            // the collection being enumerated. Only Line children are removed.
            var removeLines = new List<Line>();
            foreach (UIElement ele in gridGraph.Children)
            {
                if (ele is Line)
                {
                    removeLines.Add(ele as Line);
                }
            }
            foreach (var line in removeLines)
            {
                this.gridGraph.Children.Remove(line);
            }

            // Called from the UI thread (through the constructor and the scale button), so Invoke
            // runs the delegate directly.
            this.Dispatcher.Invoke(() =>
            {
                int width = (int)this.gridGraph.Width;
                int height = (int)this.gridGraph.Height;

                // Draws 31 horizontal lines that divide the height into 30 bands, with every fifth
                // line thicker. The positions use integer arithmetic, so they truncate.
                for (int i = 0; i <= 30; i++)
                {
                    var line = new Line();
                    line.Stroke = Brushes.Red;
                    if (i % 5 == 0)
                        line.StrokeThickness = 0.3;
                    else
                        line.StrokeThickness = 0.1;
                    line.X1 = 0;
                    line.Y1 = i * height / 30;
                    line.X2 = width;
                    line.Y2 = i * height / 30;
                    this.gridGraph.Children.Add(line);
                }
                // Draws 76 vertical lines that divide the width into 75 columns, with the same
                // rule for every fifth line.
                for (int i = 0; i <= 75; i++)
                {
                    var line = new Line();
                    line.Stroke = Brushes.Red;
                    if (i % 5 == 0)
                        line.StrokeThickness = 0.3;
                    else
                        line.StrokeThickness = 0.1;
                    line.X1 = i * width / 75;
                    line.Y1 = 0;
                    line.X2 = i * width / 75;
                    line.Y2 = height;
                    this.gridGraph.Children.Add(line);
                }
            });
        }

        public void DrawCurrentPaperMoveElectrocardiogram(double[] currentPrintValues)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Clearing the canvas first keeps exactly one polyline on it.
                this.canvasGraph.Children.Clear();

                var line = new Polyline();
                line.Stroke = Brushes.Black;
                line.StrokeThickness = 1.55;
                var pointCollection = new PointCollection(currentPrintValues.Length);
                for (int i = 0, count = currentPrintValues.Length; i < count; i++)
                {
                    var v = currentPrintValues[i];
                    // Maps a value v to y = 240 − 160v. So v = 0 sits on the 240 baseline, v = 1.5
                    // reaches the top at 0, and v = −1.5 reaches 480.
                    var y = 160d * v;
                    pointCollection.Add(new Point(i, 240d - y));
                }
                line.Points = pointCollection;
                this.canvasGraph.Children.Add(line);
            });
        }
    }
}
