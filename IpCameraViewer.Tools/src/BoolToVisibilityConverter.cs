/*
 * WPF value converters for bindings: a bool turns into a strike-through text decoration or into a
 * visibility value, and the visibility converters can also map back to a bool.
 * BoolToHiddenConverter overrides only Convert, so it inherits the base ConvertBack and differs
 * only in returning Hidden, which keeps the element's layout space, where the base returns
 * Collapsed. In the visibility converters a null or non-bool input counts as false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IpCameraViewer.Tools
{
    public class TextDecorationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A direct cast, so a null or non-bool value throws here instead of being read as
            // false as in the visibility converters below.
            if ((bool)value)
                return TextDecorations.Strikethrough;

            // Null sets no decoration, so the text is drawn plainly.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; a TwoWay binding that writes back through this converter throws.
            throw new NotImplementedException();
        }
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Virtual so a subclass can choose what false maps to while keeping this class's
            // ConvertBack.
            if (value is bool && (bool)value)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden, Collapsed and any non-Visibility value all come back as false.
            if (value is Visibility && (Visibility)value == Visibility.Visible)
                return true;
            else
                return false;
        }
    }

    public class BoolToHiddenConverter : BoolToVisibilityConverter
    {
        /// <summary>
        /// ConvertBack is inherited, so Hidden maps back to false, just as Collapsed does.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool && (bool)value)
                return Visibility.Visible;
            else
                return Visibility.Hidden;
        }
    }

    public class ReverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a true bool collapses; null or any non-bool value leaves the element visible.
            if (value is bool && (bool)value)
                return Visibility.Collapsed;
            else
                return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value except Visible, including Hidden, Collapsed or null, comes back as true.
            if (value is Visibility && (Visibility)value == Visibility.Visible)
                return false;
            else
                return true;
        }

    }
}
