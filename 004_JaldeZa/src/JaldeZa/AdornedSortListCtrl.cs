/*
 * Provides the arrow drawn on sorted list headers and a set of one-way value converters that turn
 * stored numeric codes and date strings into display text. The windows' header click handlers
 * create a new SortAdorner for each sort. The converters keep no state, and their ConvertBack
 * returns null, so bindings through them only flow from source to target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Data;
using System.Globalization;
using System.ComponentModel;

namespace JaldeZa
{
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// A 10 by 5 downward-pointing triangle is used for ascending order; the descending path is
        /// the same triangle pointing up.
        /// </summary>
        private static readonly Geometry _AscGeometry =
            Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

        private static readonly Geometry _DescGeometry =
            Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

        /// <summary>
        /// The header click handler reads this to decide whether the next click on the same column
        /// flips the order.
        /// </summary>
        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            this.Direction = dir;
        }

        /// <summary>
        /// Draws the triangle 15 units in from the right edge and centred vertically. For a 100 by
        /// 25 header it is moved to (85, 10), so the 10-unit-wide triangle spans 85 to 95.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Получение размера элемента содержимого
            Size sz = this.AdornedElement.RenderSize;

            // Если вся ширина меньше двадцати единиц,
            // то пропустить рисование треугольника
            if (sz.Width < 20d)
                return;
            // Установка отступа
            drawingContext.PushTransform(
                new TranslateTransform(
                    this.AdornedElement.RenderSize.Width - 15,
                    (this.AdornedElement.RenderSize.Height - 5) / 2));

            // Отрисовка геометрии
            drawingContext.DrawGeometry(
                Brushes.Black,
                null,
                this.Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);

            // Pop undoes the PushTransform so later drawing on the same context is not shifted.
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Formats a date string as day.month.year hours:minutes:seconds with zero padding, in 24-hour
    /// time.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class MyDateConverter : IValueConverter
    {
        public MyDateConverter() 
        {
        }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // A null value throws here; a DBNull turns into an empty string and is shown blank.
            string strDate = value.ToString();

            if (strDate == "")
                return "";
            // Parsing uses the thread's current culture, not the culture argument, and an
            // unparsable string throws.
            DateTime date = DateTime.Parse(strDate);
            string ret = string.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}", date.Day, date.Month, date.Year, date.Hour, date.Minute, date.Second);
            return ret;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps event type codes 0 to 5 to names; any other code gives an empty string.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class MyEventTypeConverter : IValueConverter
    {
        public MyEventTypeConverter() { }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            string eventtype = value.ToString();
            string ret = "";
            switch (eventtype)
            {
                case "0":
                    ret = "NOTIFY";
                    break;
                case "1":
                    ret = "ERROR";
                    break;
                case "2":
                    ret = "WARNING";
                    break;
                case "3":
                    ret = "STAGE";
                    break;
                case "4":
                    ret = "IO";
                    break;
                case "5":
                    ret = "DEBUG";
                    break;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps object type codes 0 to 6 to names; any other code gives an empty string.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class MyObjectTypeConverter : IValueConverter
    {
        public MyObjectTypeConverter() { }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            string objecttype = value.ToString();
            string ret = "";
            switch (objecttype)
            {
                case "0":
                    ret = "SERVER";
                    break;
                case "1":
                    ret = "DEVICE";
                    break;
                case "2":
                    ret = "STREAM";
                    break;
                case "3":
                    ret = "MSRV";
                    break;
                case "4":
                    ret = "RMI";
                    break;
                case "5":
                    ret = "MSRVPG";
                    break;
                case "6":
                    ret = "PGMSRV";
                    break;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps client type codes 0 to 13 to Russian labels; any other value falls through to the
    /// "unknown" label instead of an empty string as in the event and object converters.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class ClientTypeConverter : IValueConverter
    {
        public ClientTypeConverter() { }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            string cliType = value.ToString();
            switch (cliType)
            {
                case "0": return "Не определенно";
                case "1": return "Модуль CDMA";
                case "2": return "Модуль GSM";
                case "3": return "ПЦН Мираж";
                case "4": return "ПЦН Сибирь";
                case "5": return "Конфигуратор Мираж";
                case "6": return "Конфигуратор Сибирь";
                case "7": return "Модуль Ethernet";
                case "8": return "Модуль STM";
                case "9": return "Модуль GSM1";
                case "10": return "Модуль GSM2";
                case "11": return "Модуль CDMA1";
                case "12": return "Модуль CDMA2";
                case "13": return "Модуль USB";
            }

            return "Неизвестно";
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps channel codes 0 to 7 to labels, and other values to the "unknown" label.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class ChannelConverter : IValueConverter
    {
        public ChannelConverter() { }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            string Chanel = value.ToString();
            switch (Chanel)
            {
                case "0": return "Не определенно";
                case "1": return "SMS";
                case "2": return "DATA";
                case "3": return "GPRS";
                case "4": return "ETHERNET";
                case "5": return "STM";
                case "6": return "VOICE";
                case "7": return "LCFG";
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
