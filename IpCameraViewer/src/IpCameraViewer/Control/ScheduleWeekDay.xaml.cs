/*
 * A WPF user control that edits one weekday time range held in a TimeRangeInWeekDay and exposes
 * its day, start and end as bindable properties that raise PropertyChanged. The time setters keep
 * the start at or before the end, at minute granularity, and report edits through
 * TimeRangeChanged. A parent record keeps its check box visible and may only raise
 * AddRangeClicked. A dependent record may only raise RemoveRangeClicked, and its check box is
 * hidden or collapsed depending on its checked state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Globalization;
using IpCameraViewer.Tools;

namespace IpCameraViewer.Control {
	/// <summary>
	/// Interaction logic for ScheduleWeekDay.xaml
	/// </summary>
	public partial class ScheduleWeekDay : System.Windows.Controls.UserControl, INotifyPropertyChanged {

		private TimeRangeInWeekDay _timeRangeInWeekDay;

		public int OrderNum {
			// The enum's integer value, from 0 for Sunday to 6 for Saturday.
			get { return (int)_timeRangeInWeekDay.DayOfWeek; }
		}
		public string WeekDayName {
			// Localized through the current culture's day names.
			get { return DateTimeFormatInfo.CurrentInfo.GetDayName( _timeRangeInWeekDay.DayOfWeek ); }
		}
		public DayOfWeek DayOfWeek {
			get { return _timeRangeInWeekDay.DayOfWeek; }
			set {
				_timeRangeInWeekDay.DayOfWeek = value;
				NotifyPropertyChanged( "OrderNum" );
				NotifyPropertyChanged( "WeekDayName" );
			}
		}
		public TimeSpan TimeFrom {
			get { return _timeRangeInWeekDay.TimeFrom; }
			set {
				// Seconds are dropped, so the start always sits at :00 and re-setting the same
				// minute raises nothing.
				var v = new TimeSpan( value.Hours, value.Minutes, 0 );
				if (_timeRangeInWeekDay.TimeFrom != v) {
					// If the new start is not before the end, the end moves to the same minute's
					// :59. For example, setting 10:30 when the end is 09:00 gives 10:30:00 to
					// 10:30:59.
					if (v < _timeRangeInWeekDay.TimeTo)
						_timeRangeInWeekDay.TimeFrom = v;
					else {
						_timeRangeInWeekDay.TimeFrom = v;
						_timeRangeInWeekDay.TimeTo = new TimeSpan( value.Hours, value.Minutes, 59 );
						NotifyPropertyChanged( "TimeTo" );
					}
					NotifyPropertyChanged( "TimeFrom" );
					TimeRangeChanged?.Invoke( this, EventArgs.Empty );
				}
			}
		}
		public TimeSpan TimeTo {
			get { return _timeRangeInWeekDay.TimeTo; }
			set {
				// The end always sits at :59. If it is not after the start, the start moves to the
				// same minute's :00.
				var v = new TimeSpan( value.Hours, value.Minutes, 59 );
				if (_timeRangeInWeekDay.TimeTo != v) {
					if (v > _timeRangeInWeekDay.TimeFrom)
						_timeRangeInWeekDay.TimeTo = v;
					else {
						_timeRangeInWeekDay.TimeTo = v;
						_timeRangeInWeekDay.TimeFrom = new TimeSpan(value.Hours, value.Minutes, 0 );
						NotifyPropertyChanged( "TimeFrom" );
					}
					NotifyPropertyChanged( "TimeTo" );
					TimeRangeChanged?.Invoke( this, EventArgs.Empty );
				}
			}
		}
		public bool? IsChecked {
			// Read straight from the check box, so it needs InitializeComponent to have run first.
			get { return _checkWeekDay.IsChecked; }
			set {
				_checkWeekDay.IsChecked = value;
				// Visibility depends on IsParentRecord at the moment of setting, so it must be
				// assigned before IsChecked.
				if (IsParentRecord)
					_checkWeekDay.Visibility = Visibility.Visible;
				else
				if (value == true)
					_checkWeekDay.Visibility = Visibility.Hidden;
				else
					_checkWeekDay.Visibility = Visibility.Collapsed;
			}
		}

		private bool _isParentRecord;
		public bool IsParentRecord {
			get { return _isParentRecord; }
			set {
				_isParentRecord = value;
				NotifyPropertyChanged( "IsParentRecord" );
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler WeekDayChecked;
		public event EventHandler TimeRangeChanged;
		public event EventHandler AddRangeClicked;
		public event EventHandler RemoveRangeClicked;

		public ScheduleWeekDay(bool isParent, DayOfWeek dayOfWeek, TimeSpan timeFrom, TimeSpan timeTo, bool isChecked):
			this(isParent, new TimeRangeInWeekDay( dayOfWeek, timeFrom, timeTo ), isChecked) { }

		public ScheduleWeekDay( bool isParent, TimeRangeInWeekDay timeRangeInWeekDay, bool isChecked ) {
			_timeRangeInWeekDay = timeRangeInWeekDay;
			InitializeComponent();
			IsParentRecord = isParent;
			IsChecked = isChecked;
		}

		private void _checkWeekDay_CheckChanged( object sender, RoutedEventArgs e ) {
			WeekDayChecked?.Invoke(this, e);
		}
		private void NotifyPropertyChanged( string propertyName ) {
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
		}

		private void buttonAdd_Click( object sender, RoutedEventArgs e ) {
			// Throws for dependent records before any handler runs.
			if (!IsParentRecord)
				throw new InvalidOperationException( "Operation is not allowed for dependend ranges" );
			AddRangeClicked?.Invoke( this, EventArgs.Empty );
		}

		private void buttonRemove_Click( object sender, RoutedEventArgs e ) {
			if (IsParentRecord)
				throw new InvalidOperationException( "Operation is not allowed for root ranges" );
			RemoveRangeClicked?.Invoke( this, EventArgs.Empty );
		}
	}
}
