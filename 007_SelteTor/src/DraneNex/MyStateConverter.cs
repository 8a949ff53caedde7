/*
 * Picks the state icon for a state value by matching the value's text against fixed codes and
 * returning one of five icon URIs. Unrecognised codes fall back to the Unknown icon, and so does
 * any text that is not one of the listed numbers. The URIs are created once per converter
 * instance, and the same objects are returned on every call.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace DraneNex
{
    public class MyStateConverter : IValueConverter
    {

        Uri Unknown = new Uri("/Resources/Unknown.ico", UriKind.RelativeOrAbsolute);
        Uri Offline = new Uri("/Resources/Offline.ico", UriKind.RelativeOrAbsolute);
        Uri OfflineError = new Uri("/Resources/OfflineError.ico", UriKind.RelativeOrAbsolute);
        Uri Online = new Uri("/Resources/Online.ico", UriKind.RelativeOrAbsolute);
        Uri OnlineError = new Uri("/Resources/OnlineError.ico", UriKind.RelativeOrAbsolute);

        public object Convert(object value, Type targetType, 
                              object parameter, CultureInfo culture)
        {
            string s = value.ToString();

            // Codes 2 and 3 share OfflineError, 16 and 17 share Online, and 18 and 19 share
            // OnlineError. A value such as 4 or 20 falls through to Unknown.
            switch (s)
            {
                case "0":
                    return Unknown;

                case "1":
                    return Offline;

                case "2":
                    return OfflineError;

                case "3":
                    return OfflineError;

                case "16":
                    return Online;

                case "17":
                    return Online;

                case "18":
                    return OnlineError;

                case "19":
                    return OnlineError;
            }

            return Unknown;
        }


        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
