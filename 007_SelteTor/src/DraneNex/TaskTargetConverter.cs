/*
 * Converts a task target code to a Russian caption: "0" or "10" means individual, "1" or "11"
 * group, and "2" or "12" global. Any other text gives "Неизвестно". Both forms of each code lead
 * to the same caption.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace DraneNex
{
    public class TaskTargetConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, 
                              object parameter, CultureInfo culture)
        {
            string s = (string)value.ToString();

            switch (s)
            {
                case "10":
                case "0":
                return "Индивидуальное";

                case "11":
                case "1":
                return "Групповое";

                case "12":
                case "2":
                return "Глобальное";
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
