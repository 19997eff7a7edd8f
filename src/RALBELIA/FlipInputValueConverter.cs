/*
 * Shows one digit of a bound integer: the value is padded to at least three digits and the
 * converter parameter gives the index of the digit returned as a char; converting back is
 * unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RALBELIA
{
    public class FlipInputValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            char bitValue;

            int convertedValue = (int)value;

            // For example, 5 becomes "005", so parameter "2" yields '5', and a non-numeric
            // parameter leaves the target unchanged.
            string si = convertedValue.ToString("00#");

            int paramValue = 0;
            if (Int32.TryParse((string)parameter, out paramValue))
                bitValue = si[paramValue];
            else
                return Binding.DoNothing;

            return bitValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
