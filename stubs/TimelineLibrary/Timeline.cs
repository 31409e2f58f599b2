// Stand-in for TimelineLibrary: a tray of timeline bands over a span of time, showing duration
// events as bars and the current time as a line. Dragging a band moves the current time,
// double-clicking tells the time under the mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TimelineLibrary
{
    public class TimelineEvent
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Title { get; set; }
        public string EventColor { get; set; }
        public int RowOverride { get; set; }
        public int TopOverride { get; set; }
        public bool IsDuration { get; set; }
    }

    [ContentProperty(nameof(Bands))]
    public class TimelineTray : ContentControl
    {
        private readonly StackPanel _panel = new StackPanel();
        private List<TimelineEvent> _events = new List<TimelineEvent>();
        private DateTime _currentDateTime = DateTime.Now;

        public TimelineTray()
        {
            Content = _panel;
        }

        public event EventHandler CurrentDateChanged;

        public event Action<DateTime, Point> TimelineDoubleClick;

        public UIElementCollection Bands => _panel.Children;

        public DateTime MinDateTime { get; set; } = DateTime.MinValue;

        public DateTime MaxDateTime { get; set; } = DateTime.MaxValue;

        public DateTime CurrentDateTime
        {
            get { return _currentDateTime; }
            set
            {
                _currentDateTime = value;
                RefreshEvents();
            }
        }

        internal IEnumerable<TimelineEvent> Events => _events;

        public void ResetEvents(List<TimelineEvent> events, bool refresh)
        {
            _events = events;
            if (refresh)
            {
                RefreshEvents();
            }
        }

        public void RefreshEvents()
        {
            foreach (var band in Bands.OfType<TimelineBand>())
            {
                band.Draw();
            }
        }

        /// <summary>
        /// Moves the current time within MinDateTime and MaxDateTime, as a band's drag asks.
        /// </summary>
        internal void MoveTo(DateTime dateTime)
        {
            if (dateTime < MinDateTime) dateTime = MinDateTime;
            if (dateTime > MaxDateTime) dateTime = MaxDateTime;
            CurrentDateTime = dateTime;
            CurrentDateChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void DoubleClicked(DateTime dateTime, Point point)
        {
            TimelineDoubleClick?.Invoke(dateTime, point);
        }
    }

    /// <summary>
    /// One band of the tray: the first shows an hour around the current time, the others a day.
    /// </summary>
    public class TimelineBand : Canvas
    {
        private Point? _dragStart;
        private DateTime _dragStartTime;

        public TimelineBand()
        {
            Height = 40;
            Background = Brushes.Black;
            ClipToBounds = true;
            SizeChanged += (s, e) => Draw();
        }

        public event Action<Point> OnCanvasBeginDrag;

        public event Action<Point> OnCanvasEndDrag;

        private TimelineTray Tray => (TimelineTray)((FrameworkElement)Parent).Parent;

        private TimeSpan Span => Tray.Bands.IndexOf(this) == 0 ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);

        private DateTime Start => Tray.CurrentDateTime - new TimeSpan(Span.Ticks / 2);

        private double X(DateTime dateTime) => (dateTime - Start).Ticks / (double)Span.Ticks * ActualWidth;

        private DateTime TimeAt(double x) => Start + new TimeSpan((long)(x / ActualWidth * Span.Ticks));

        internal void Draw()
        {
            Children.Clear();
            if (ActualWidth <= 0)
                return;
            foreach (var ev in Tray.Events)
            {
                // RowOverride, TopOverride and IsDuration are not read in this stub, so every
                // event is a bar in one row; TimelineLibrary uses them to place events.
                double left = Math.Max(0, X(ev.StartDate)), right = Math.Min(ActualWidth, X(ev.EndDate));
                if (right <= left)
                    continue;
                var bar = new Rectangle { Width = Math.Max(1, right - left), Height = Height / 2, Fill = (Brush)new BrushConverter().ConvertFromString(ev.EventColor), ToolTip = ev.Title };
                SetLeft(bar, left);
                SetTop(bar, Height / 4);
                Children.Add(bar);
            }
            Children.Add(new Line { X1 = ActualWidth / 2, X2 = ActualWidth / 2, Y1 = 0, Y2 = Height, Stroke = Brushes.Red, StrokeThickness = 2 });
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                Tray.DoubleClicked(TimeAt(e.GetPosition(this).X), e.GetPosition(this));
                return;
            }
            _dragStart = e.GetPosition(this);
            _dragStartTime = Tray.CurrentDateTime;
            CaptureMouse();
            OnCanvasBeginDrag?.Invoke(_dragStart.Value);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragStart.HasValue)
            {
                double dx = e.GetPosition(this).X - _dragStart.Value.X;
                Tray.MoveTo(_dragStartTime - new TimeSpan((long)(dx / ActualWidth * Span.Ticks)));
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragStart.HasValue)
            {
                _dragStart = null;
                ReleaseMouseCapture();
                OnCanvasEndDrag?.Invoke(e.GetPosition(this));
            }
        }

        /// <summary>
        /// Dragging moves the time only while the mouse is held, so there is no scroll to stop.
        /// </summary>
        public void StopInertialScroll()
        {
        }
    }
}
