// Заменитель Microsoft.Office.Interop.Excel (Excel - внешняя программа): диаграммы листа.
// Они хранятся в памяти (вид, заголовок, ряды с областями данных); в файл .xlsx ClosedXML их не пишет.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class ChartObjects
    {
        private readonly Worksheet sheet;
        private readonly List<ChartObject> list = new List<ChartObject>();

        internal ChartObjects(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// Новая диаграмма на листе в точках от левого верхнего угла.
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            ChartObject chart = new ChartObject(sheet, Left, Top, Width, Height);
            list.Add(chart);
            return chart;
        }
    }

    public class ChartObject
    {
        private readonly Worksheet sheet;
        internal readonly double Left, Top, Width, Height;
        internal readonly Chart Chart = new Chart();

        internal ChartObject(Worksheet sheet, double left, double top, double width, double height)
        {
            this.sheet = sheet;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Делает диаграмму активной в книге и в приложении (ActiveChart).
        /// </summary>
        public void Activate()
        {
            sheet.Book.ActiveChart = Chart;
            sheet.Book.App.ActiveChart = Chart;
        }
    }

    public interface _Chart
    {
        dynamic SeriesCollection(object Index);
    }

    public class Chart : _Chart
    {
        private readonly SeriesCollection series = new SeriesCollection();

        public XlChartType ChartType { get; set; }

        public bool HasTitle { get; set; }

        public ChartTitle ChartTitle { get; } = new ChartTitle();

        /// <summary>
        /// Все ряды диаграммы.
        /// </summary>
        public dynamic SeriesCollection(object Index)
        {
            return series;
        }
    }

    public class ChartTitle
    {
        public string Text { get; set; }

        public Font Font { get; } = new Font(null);
    }

    public class SeriesCollection
    {
        private readonly List<Series> list = new List<Series>();

        public Series NewSeries()
        {
            Series series = new Series();
            list.Add(series);
            return series;
        }
    }

    /// <summary>
    /// Ряд диаграммы: имя, значения и подписи оси X (обычно области листа).
    /// </summary>
    public class Series
    {
        public string Name { get; set; }

        public object Values { get; set; }

        public object XValues { get; set; }
    }
}
