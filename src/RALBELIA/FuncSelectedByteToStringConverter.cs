/*
 * Converts a byte code 0 to 3 into the labels "F0" to "F3" for a binding, and converts a label
 * back to its code. A null value, or any value outside the four cases, returns Binding.DoNothing,
 * so neither the target nor the source is changed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RALBELIA
{
    public class FuncSelectedByteToStringConverter : IValueConverter
    {
        private const string F0 = "F0";
        private const string F1 = "F1";
        private const string F2 = "F2";
        private const string F3 = "F3";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Binding.DoNothing;

            // The source must be a boxed byte. Unboxing any other type, such as a boxed int,
            // throws InvalidCastException.
            switch ((byte)value)
            {
                case 0:
                    return F0;
                case 1:
                    return F1;
                case 2:
                    return F2;
                case 3:
                    return F3;
            }
            return Binding.DoNothing;
        }

        /// <summary>
        /// This reverses Convert, so "F2" gives the byte 2. An unrecognised string leaves the
        /// source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Binding.DoNothing;

            // The returned codes are boxed bytes, matching the byte source that Convert reads.
            switch ((string)value)
            {
                case F0:
                    return (byte)0;
                case F1:
                    return (byte)1;
                case F2:
                    return (byte)2;
                case F3:
                    return (byte)3;
            }
            return Binding.DoNothing;
        }
    }
}
