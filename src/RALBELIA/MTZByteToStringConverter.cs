/*
 * Converts a byte code 0 to 3 into the labels "МТЗ-v", "МТЗ-1", "МТЗ-2" and "МТЗ-3", and converts
 * a label back to its code. A null value, or anything else that matches none of the cases, returns
 * Binding.DoNothing, so the binding leaves the other side unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RALBELIA
{
    public class MTZByteToStringConverter : IValueConverter
    {
        private const string MTZV = "МТЗ-v";
        private const string MTZ1 = "МТЗ-1";
        private const string MTZ2 = "МТЗ-2";
        private const string MTZ3 = "МТЗ-3";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Binding.DoNothing;

            // The source must be a boxed byte, otherwise unboxing throws InvalidCastException.
            // Code 0 maps to "МТЗ-v" rather than a number.
            switch ((byte)value)
            {
                case 0:
                    return MTZV;
                case 1:
                    return MTZ1;
                case 2:
                    return MTZ2;
                case 3:
                    return MTZ3;
            }
            return Binding.DoNothing;
        }

        /// <summary>
        /// This reverses Convert, so "МТЗ-3" gives the byte 3. Comparison is exact and
        /// case-sensitive.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Binding.DoNothing;

            // The returned codes are boxed bytes, matching the byte source that Convert reads.
            switch ((string)value)
            {
                case MTZV:
                    return (byte)0;
                case MTZ1:
                    return (byte)1;
                case MTZ2:
                    return (byte)2;
                case MTZ3:
                    return (byte)3;
            }
            return Binding.DoNothing;
        }
    }
}
