/*
 * Converts a task activation code to its Russian caption: "0" means immediately, "1" on connection
 * and "2" by time, and any other value gives "Неизвестно". The value is matched as text, so an int
 * 1 and a string "1" get the same caption.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace DraneNex
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TaskActivationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, 
                              object parameter, CultureInfo culture)
        {
            string s = (string)value.ToString();

            switch(s)
            {
                case "0":
                return "Немедленно";

                case "1":
                return "При подключении";

                case "2":
                return "По времени";
            }

            return "Неизвестно";
        }


        public object ConvertBack(object value, Type targetType, 
                                  object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
