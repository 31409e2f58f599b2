/*
 * Draws a round badge showing a number, and exposes its number, size and colour as properties that
 * raise PropertyChanged so the XAML bindings refresh. Diameter drives a derived font size, and the
 * colour string is turned into a brush each time it is read.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IpCameraViewer.Control
{
    /// <summary>
    /// Interaction logic for NumberRounded.xaml
    /// </summary>
    public partial class NumberRounded : UserControl, INotifyPropertyChanged
    {
        int _diameter = 50;
        int _number;
        string _backColor = "#0095E8";

        /// <summary>
        /// Gets or sets the number shown in the badge.
        /// </summary>
        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
                NotifyPropertyChanged("Number");
            }
        }

        /// <summary>
        /// Gets or sets the diameter of the badge.
        /// </summary>
        public int Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                NotifyPropertyChanged("Diameter");
                // LabelFontSize has no setter or field of its own, so it is announced here
                // whenever Diameter changes.
                NotifyPropertyChanged("LabelFontSize");
            }
        }

        /// <summary>
        /// Half the diameter, computed as a float so odd sizes keep the fraction: 51 gives 25.5,
        /// and the default 50 gives 25.
        /// </summary>
        public float LabelFontSize { get { return (float)Diameter / 2; } }

        public Brush BackColorBrush
        {
            get
            {
                // A new brush is parsed from the colour string on every read; nothing is cached.
                return (SolidColorBrush) new BrushConverter().ConvertFrom(BackColor);
                
            }
        }

        public string BackColor
        {
            get { return _backColor; }
            set
            {
                _backColor = value;
                // Only BackColorBrush is announced, so bindings to BackColor itself are not
                // notified.
                NotifyPropertyChanged("BackColorBrush");
            }
        }


        #region importe

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Initializes a new instance of the NumberRounded class.
        /// </summary>
        public NumberRounded()
        {
            InitializeComponent();
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            // The event is null when nothing has subscribed, so it is checked before being raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
