/*
 * Combines a timeline tray with hour and minute views into a control whose current time is a
 * two-way bindable property, and draws a list of date ranges as green duration events. Setting
 * CurrentDayTime moves the tray and resets its visible window. The tray's own date changes flow
 * back as the new value while the user drags, and are otherwise snapped back to CurrentDayTime.
 * The visible window spans the chain of ranges around the current date, computed into MinDayTime
 * and MaxDayTime, and falls back to the whole calendar day when no chain is found. Drag start and
 * end from either view toggle a shared flag and are forwarded as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TimelineLibrary;
using IpCameraViewer.Tools;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for TimelinePanel.xaml
    /// </summary>
    public partial class TimelinePanel : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// The default DateTime.Now is read once, when the property is registered, not per
        /// instance. The value binds two-way and pushes to its source on every change.
        /// </summary>
        public static readonly DependencyProperty CurrentDayTimeProperty =
            DependencyProperty.Register("CurrentDayTime", typeof(DateTime), typeof(TimelinePanel),
            new FrameworkPropertyMetadata(
                DateTime.Now,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                OnCurrentTimeChanged,
                CoerceCurrentTime, true, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));

        public DateTime CurrentDayTime
        {
            get { return (DateTime)GetValue(CurrentDayTimeProperty); }
            set { SetValue(CurrentDayTimeProperty, value); }
        }

        /// <summary>
        /// Assigning a new list recomputes the limits and rebuilds the tray's events. Adding to or
        /// removing from the same list instance does not trigger this.
        /// </summary>
        public static readonly DependencyProperty RangesProperty =
            DependencyProperty.Register("Ranges", typeof(IList<DateRange>), typeof(TimelinePanel),
            new FrameworkPropertyMetadata(OnRangesChanged)
            );

        public IList<DateRange> Ranges
        {
            get { return (IList<DateRange>)GetValue(RangesProperty); }
            set
            {
                SetValue(RangesProperty, value);
            }
        }

        #endregion

        #region Events

        public event Action<DateTime> TimelineDoubleClick;
        public event Action<DateTime> CurrentDateChanged;
        public event Action BeginDrag;
        public event Action EndDrag;

        #endregion



        /// <summary>
        /// Both are DateTime.MinValue when no limits are defined, and SetCurrentDayTime then uses
        /// the whole day instead.
        /// </summary>
        public DateTime MinDayTime { get; set; }
        public DateTime MaxDayTime { get; set; }

        /// <summary>
        /// True between a begin-drag and an end-drag from either view. It decides whether a tray
        /// date change counts as user input.
        /// </summary>
        private bool _isDragged = false;

        /// <summary>
        /// Set only while the drag handler writes CurrentDayTime, so OnCurrentTimeChanged can tell
        /// that write apart and leave the inertial scroll running.
        /// </summary>
        private bool _isMoveTimepanel = false;

        public TimelinePanel()
        {
            InitializeComponent();
            TimeTray.CurrentDateChanged += timeline_CurrentDateChanged;
            TimeTray.TimelineDoubleClick += timeline_TimelineDoubleClick;
            this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(TimelinePanel_IsEnabledChanged);

            _timelineMinutes.OnCanvasBeginDrag += Timeline_OnCanvasBeginDrag;
            _timelineHours.OnCanvasBeginDrag += Timeline_OnCanvasBeginDrag;


            _timelineMinutes.OnCanvasEndDrag += Timeline_OnCanvasEndDrag;
            _timelineHours.OnCanvasEndDrag += Timeline_OnCanvasEndDrag;
        }

        /// <summary>
        /// Dims the whole control to half opacity while it is disabled.
        /// </summary>
        void TimelinePanel_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                this.Opacity = 1;
            }
            else
            {
                this.Opacity = 0.5;
            }
        }

        /// <summary>
        /// Outside a drag, the tray is forced back to CurrentDayTime and the event reports that
        /// unchanged value, so only the property decides the shown time.
        /// </summary>
        void timeline_CurrentDateChanged(object sender, EventArgs e)
        {
            if (_isDragged)
            {
                if (CurrentDateChanged != null)
                {
                    CurrentDateChanged(((TimelineTray)sender).CurrentDateTime);
                }

                // Because the property binds two-way, this write also pushes the dragged time to
                // the bound source.
                _isMoveTimepanel = true;
                CurrentDayTime = ((TimelineTray)sender).CurrentDateTime;
                _isMoveTimepanel = false;
            }
            else
            {
                if (CurrentDateChanged != null)
                {
                    CurrentDateChanged(CurrentDayTime);
                }

                ((TimelineTray)sender).CurrentDateTime = CurrentDayTime;
            }
        }


        void timeline_TimelineDoubleClick(DateTime date, Point point)
        {
            if (TimelineDoubleClick != null)
                TimelineDoubleClick(date);
        }

        #region Public Members

        /// <summary>
        /// A change from outside a drag both moves the tray and stops inertial scrolling. A change
        /// made by the drag handler only moves the tray.
        /// </summary>
        static void OnCurrentTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = d as TimelinePanel;
            if (panel == null) return;
            if (e.NewValue == e.OldValue) return;
            panel.SetCurrentDayTime((DateTime)e.NewValue);
            if (!panel._isMoveTimepanel)
            {
                panel.StopInertialScroll();
            }
        }

        /// <summary>
        /// When ranges exist and the new day differs from the tray's day, the limits are recomputed
        /// for the new date and the tray's events are refreshed before the window is set.
        /// </summary>
        public void SetCurrentDayTime(DateTime newVal)
        {
            if (Ranges != null && Ranges.Count > 0 && newVal.Date != TimeTray.CurrentDateTime.Date)
            {
                FindMinMaxLimits(newVal);
                TimeTray.RefreshEvents();
            }
            DateTime minDateTime;
            DateTime maxDateTime;
            // With no usable limits, the window is the calendar day of newVal. For example, day D
            // at 14:30 gives D 00:00:00 to D 23:59:59.
            if (Ranges == null || Ranges.Count == 0 || MinDayTime == DateTime.MinValue || MaxDayTime == DateTime.MinValue)
            {
                maxDateTime = newVal.Date.AddDays(1).AddSeconds(-1);
                minDateTime = newVal.Date;
            }
            else
            {
                minDateTime = MinDayTime;
                maxDateTime = MaxDayTime;
            }

            // The order of the three writes keeps the tray's minimum from ever passing its
            // maximum. A window entirely later than the old one raises the maximum first, one
            // entirely earlier lowers the minimum first, and an overlapping one can set the
            // current time first.
            if (TimeTray.MaxDateTime <= minDateTime)
            {
                TimeTray.MaxDateTime = maxDateTime;
                TimeTray.MinDateTime = minDateTime;
                TimeTray.CurrentDateTime = newVal;
            }
            else
            {
                if (TimeTray.MinDateTime >= maxDateTime)
                {
                    TimeTray.MinDateTime = minDateTime;
                    TimeTray.CurrentDateTime = newVal;
                    TimeTray.MaxDateTime = maxDateTime;
                }
                else
                {
                    TimeTray.CurrentDateTime = newVal;
                    TimeTray.MinDateTime = minDateTime;
                    TimeTray.MaxDateTime = maxDateTime;
                }
            }
        }

        /// <summary>
        /// Returns every value unchanged.
        /// </summary>
        static object CoerceCurrentTime(DependencyObject d, Object value)
        {
            return value;
        }

        /// <summary>
        /// Ignores null and the same list instance. Limits for the current CurrentDayTime are
        /// computed before the events are rebuilt.
        /// </summary>
        private static void OnRangesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = d as TimelinePanel;
            if (panel != null && e.NewValue != null && e.NewValue != e.OldValue)
            {
                IList<DateRange> valueCollection = e.NewValue as IList<DateRange>;

                if (valueCollection != null)
                {
                    panel.FindMinMaxLimits(panel.CurrentDayTime);
                    panel.InitEvents(valueCollection);
                } 
            }
        }

        /// <summary>
        /// Builds the window from chains of ranges around forDate. Going backward from the range
        /// that starts at or before forDate and ends latest, and forward from the earliest-ending
        /// range that ends at or after forDate, each chain extends while the next range is at most
        /// one calendar day away.
        /// </summary>
        public void FindMinMaxLimits(DateTime forDate)
        {
            bool minDefined = false;
            bool maxDefined = false;

            if (Ranges != null && Ranges.Count > 0)
            {
                // Example with forDate D: range A runs D-3 to D-3 and range B runs D-1 to D. B is
                // taken first, so MinDayTime is D-1. A's end is two days before D-1, so the walk
                // stops there. Had A ended on D-2, MinDayTime would become A's start.
                var belowRanges = Ranges.Where(r => forDate >= r.BeginTime).OrderByDescending(o => o.EndTime);
                if (belowRanges != null && belowRanges.Count() > 0)
                {
                    MinDayTime = belowRanges.First().BeginTime;
                    foreach (DateRange range in belowRanges)
                    {
                        if ((MinDayTime.Date - range.EndTime.Date).TotalDays > 1)
                            break;
                        MinDayTime = range.BeginTime;
                    }

                    minDefined = true;
                }

                // A range containing forDate appears in both this set and the one below, so it
                // anchors both ends of the window.
                var aboveRanges = Ranges.Where(r => forDate <= r.EndTime).OrderBy(o => o.EndTime);
                if (aboveRanges != null && aboveRanges.Count() > 0)
                {
                    MaxDayTime = aboveRanges.First().EndTime;
                    foreach (DateRange range in aboveRanges)
                    {
                        if ((range.BeginTime.Date - MaxDayTime.Date).TotalDays > 1)
                            break;
                        MaxDayTime = range.EndTime;
                    }

                    maxDefined = true;
                }
            }

            // Unless both sides were found, neither is kept, so no stale limit survives from an
            // earlier date and the window falls back to the whole day.
            if (!minDefined || !maxDefined)
            {
                MinDayTime = DateTime.MinValue;
                MaxDayTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Creates one event per range, in list order, spanning that range. The tooltip shows only
        /// clock times when a range starts and ends on the same date, and full date-times
        /// otherwise. All events go to the tray in a single ResetEvents call.
        /// </summary>
        void InitEvents(IList<DateRange> ranges)
        {
            List<TimelineEvent> events = new List<TimelineEvent>();
            foreach (var range in ranges)
            {
                string tooltip = Properties.Resources.Timeline_Tooltip + ": ";
                
                tooltip += range.BeginTime.Date == range.EndTime.Date
                    ? range.BeginTime.ToLongTimeString() + " - " + range.EndTime.ToLongTimeString()
                    : range.BeginTime.ToString() + " - " + range.EndTime.ToString();

                TimelineEvent ev = new TimelineEvent()
                {
                    StartDate = range.BeginTime,
                    EndDate = range.EndTime,
                    Title = tooltip,
                    EventColor = "LimeGreen",
                    RowOverride = 0,
                    TopOverride = 0,
                    IsDuration = true
                };

                events.Add(ev);
            }

            TimeTray.ResetEvents(events, true);
        }

        /// <summary>
        /// Called from OnCurrentTimeChanged for every change that does not come from the drag
        /// handler.
        /// </summary>
        public void StopInertialScroll()
        {
            _timelineHours.StopInertialScroll();
            _timelineMinutes.StopInertialScroll();
        }

        /// <summary>
        /// Both views share these handlers, so a drag on either one sets the flag and raises the
        /// panel's event.
        /// </summary>
        void Timeline_OnCanvasBeginDrag(Point obj)
        {
            _isDragged = true;

            if (BeginDrag != null)
                BeginDrag();
        }

        void Timeline_OnCanvasEndDrag(Point obj)
        {
            _isDragged = false;
            if (EndDrag != null)
                EndDrag();
        }

        #endregion

    }
}
