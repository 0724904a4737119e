/*
 * Maps between an enum-valued property and a boolean binding, using the converter parameter as the
 * name of one enum member: Convert reports whether the bound value equals that member, and
 * ConvertBack yields that member only for true.
 */
namespace WellaRio.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// WPF Helper class to convert from enumeration to property binding.
    /// </summary>
    class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = parameter as string;

            if (val == null) return Binding.DoNothing;
            if (!Enum.IsDefined(value.GetType(), value)) return Binding.DoNothing;

            return (Enum.Parse(value.GetType(), val).Equals(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = parameter as string;

            // A false value returns Binding.DoNothing, so the source keeps its current member.
            if (!(bool)value) return Binding.DoNothing;
            if (val == null) return Binding.DoNothing;

            return Enum.Parse(targetType, val);
        }
    }
}
