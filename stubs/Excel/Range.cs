// Заменитель Microsoft.Office.Interop.Excel (Excel - внешняя программа): область ячеек и её форматы
// (значения, формат чисел, выравнивание, шрифт, заливка, рамки), записанные в ячейки книги ClosedXML.
using System;
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Прямоугольник ячеек листа (строки и столбцы с 1).
    /// </summary>
    public class Range
    {
        internal readonly Worksheet Sheet;
        internal readonly int Row1, Col1, Row2, Col2;

        internal Range(Worksheet sheet, int row1, int col1, int row2, int col2)
        {
            Sheet = sheet;
            Row1 = row1;
            Col1 = col1;
            Row2 = row2;
            Col2 = col2;
        }

        internal IXLRange Xl
        {
            get { return Sheet.Xl.Range(Row1, Col1, Row2, Col2); }
        }

        /// <summary>
        /// По адресам ("B2", "B2:D5" или Range) - область от первого до второго адреса;
        /// по числам - ячейка (строка, столбец) от левого верхнего угла этой области.
        /// </summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (RowIndex is string || RowIndex is Range)
                {
                    Range a = Area(RowIndex);
                    Range b = Given(ColumnIndex) ? Area(ColumnIndex) : a;
                    return new Range(Sheet, Math.Min(a.Row1, b.Row1), Math.Min(a.Col1, b.Col1),
                        Math.Max(a.Row2, b.Row2), Math.Max(a.Col2, b.Col2));
                }
                int row = Row1 + Convert.ToInt32(RowIndex) - 1;
                int col = Col1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(Sheet, row, col, row, col);
            }
        }

        /// <summary>
        /// Значение левой верхней ячейки: null, string, double (даты - числом дней, как в Excel), bool;
        /// запись ставит значение во все ячейки области.
        /// Строка, записанная в ячейку не текстового формата ("@"), разбирается как при вводе:
        /// число или дата становятся числом или датой.
        /// </summary>
        public dynamic Value2
        {
            get { return Get(Sheet.Xl.Cell(Row1, Col1)); }
            set
            {
                object given = value;
                for (int r = Row1; r <= Row2; r++)
                    for (int c = Col1; c <= Col2; c++)
                    {
                        IXLCell cell = Sheet.Xl.Cell(r, c);
                        object v = given;
                        if (v is string s && cell.Style.NumberFormat.Format != "@")
                            v = Typed(s);
                        cell.Value = XLCellValue.FromObject(v, CultureInfo.CurrentCulture);
                    }
            }
        }

        public object NumberFormat
        {
            set { Xl.Style.NumberFormat.Format = value.ToString(); }
        }

        /// <summary>
        /// xlCenter / xlHAlignCenter, xlRight, xlLeft; прочее - обычное.
        /// </summary>
        public object HorizontalAlignment
        {
            set
            {
                int v = Convert.ToInt32(value);
                Xl.Style.Alignment.Horizontal = v == -4108 ? XLAlignmentHorizontalValues.Center
                    : v == -4152 ? XLAlignmentHorizontalValues.Right
                    : v == -4131 ? XLAlignmentHorizontalValues.Left : XLAlignmentHorizontalValues.General;
            }
        }

        /// <summary>
        /// xlCenter / xlVAlignCenter, xlTop; прочее - по нижнему краю.
        /// </summary>
        public object VerticalAlignment
        {
            set
            {
                int v = Convert.ToInt32(value);
                Xl.Style.Alignment.Vertical = v == -4108 ? XLAlignmentVerticalValues.Center
                    : v == -4160 ? XLAlignmentVerticalValues.Top : XLAlignmentVerticalValues.Bottom;
            }
        }

        /// <summary>
        /// Поворот текста в градусах.
        /// </summary>
        public object Orientation
        {
            set { Xl.Style.Alignment.TextRotation = Convert.ToInt32(value); }
        }

        public Font Font
        {
            get { return new Font(this); }
        }

        public Interior Interior
        {
            get { return new Interior(this); }
        }

        public Borders Borders
        {
            get { return new Borders(this); }
        }

        /// <summary>
        /// Столбцы этой области целиком.
        /// </summary>
        public Range EntireColumn
        {
            get { return new Range(Sheet, 1, Col1, XLHelper.MaxRowNumber, Col2); }
        }

        /// <summary>
        /// Подбирает ширину столбцов области по содержимому.
        /// </summary>
        public void AutoFit()
        {
            Sheet.Xl.Columns(Col1, Col2).AdjustToContents();
        }

        public void Merge(object Across = null)
        {
            Xl.Merge();
        }

        internal static bool Given(object value)
        {
            return value != null && !(value is Missing);
        }

        /// <summary>
        /// Цвет OLE (0xBBGGRR).
        /// </summary>
        internal static XLColor Ole(object value)
        {
            int ole = Convert.ToInt32(value);
            return XLColor.FromArgb(ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF);
        }

        private Range Area(object cell)
        {
            if (cell is Range range)
                return range;
            IXLRangeAddress a = Sheet.Xl.Range(cell.ToString()).RangeAddress;
            return new Range(Sheet, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber,
                a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
        }

        /// <summary>
        /// Строка как при вводе в ячейку: пустая - пусто, число или дата текущей культуры - число или дата.
        /// </summary>
        private static object Typed(string s)
        {
            if (s.Length == 0)
                return null;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
                return number;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date))
                return date;
            return s;
        }

        private static object Get(IXLCell cell)
        {
            XLCellValue v = cell.Value;
            if (v.IsBlank)
                return null;
            if (v.IsBoolean)
                return v.GetBoolean();
            if (v.IsText)
                return v.GetText();
            return v.IsUnifiedNumber ? (object)v.GetUnifiedNumber() : v.ToString();
        }
    }

    /// <summary>
    /// Шрифт области или заголовка диаграммы (диаграммы в файл не пишутся, и шрифт заголовка не хранится).
    /// </summary>
    public class Font
    {
        private readonly Range range;

        internal Font(Range range)
        {
            this.range = range;
        }

        public object Size
        {
            set
            {
                if (range != null)
                    range.Xl.Style.Font.FontSize = Convert.ToDouble(value);
            }
        }

        public object Bold
        {
            set
            {
                if (range != null)
                    range.Xl.Style.Font.Bold = Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Цвет OLE (0xBBGGRR).
        /// </summary>
        public object Color
        {
            set
            {
                if (range != null)
                    range.Xl.Style.Font.FontColor = Range.Ole(value);
            }
        }
    }

    /// <summary>
    /// Заливка области.
    /// </summary>
    public class Interior
    {
        private readonly Range range;

        internal Interior(Range range)
        {
            this.range = range;
        }

        /// <summary>
        /// Цвет OLE (0xBBGGRR) сплошной заливки.
        /// </summary>
        public object Color
        {
            set { range.Xl.Style.Fill.BackgroundColor = Range.Ole(value); }
        }

        /// <summary>
        /// xlNone снимает заливку, любой иной узор даёт сплошную.
        /// </summary>
        public object Pattern
        {
            set
            {
                range.Xl.Style.Fill.PatternType = Convert.ToInt32(value) == (int)Constants.xlNone
                    ? XLFillPatternValues.None : XLFillPatternValues.Solid;
            }
        }

        /// <summary>
        /// Цвет штриховки: у сплошной заливки его не видно, остаётся цвет по умолчанию.
        /// </summary>
        public object PatternColorIndex
        {
            set { }
        }
    }

    public class Borders
    {
        private readonly Range range;

        internal Borders(Range range)
        {
            this.range = range;
        }

        public Border this[XlBordersIndex Index]
        {
            get { return new Border(range, Index); }
        }
    }

    /// <summary>
    /// Одна из линий области: край, внутренние линии или диагональ.
    /// </summary>
    public class Border
    {
        private readonly Range range;
        private readonly XlBordersIndex index;

        internal Border(Range range, XlBordersIndex index)
        {
            this.range = range;
            this.index = index;
        }

        /// <summary>
        /// xlNone / xlLineStyleNone убирает линию, иной вид даёт сплошную тонкую.
        /// </summary>
        public object LineStyle
        {
            set { Draw(Convert.ToInt32(value) == (int)Constants.xlNone ? XLBorderStyleValues.None : XLBorderStyleValues.Thin); }
        }

        /// <summary>
        /// Толщина: 1 - волосяная, 2 (xlThin) - тонкая, -4138 - средняя, 4 - толстая.
        /// </summary>
        public object Weight
        {
            set
            {
                int w = Convert.ToInt32(value);
                Draw(w == 1 ? XLBorderStyleValues.Hair : w == -4138 ? XLBorderStyleValues.Medium
                    : w == 4 ? XLBorderStyleValues.Thick : XLBorderStyleValues.Thin);
            }
        }

        /// <summary>
        /// Цвет из палитры: 0 и xlColorIndexAutomatic - цвет по умолчанию, его линия и имеет.
        /// </summary>
        public object ColorIndex
        {
            set { }
        }

        private void Draw(XLBorderStyleValues style)
        {
            Range r = range;
            for (int row = r.Row1; row <= r.Row2; row++)
                for (int col = r.Col1; col <= r.Col2; col++)
                {
                    IXLBorder b = r.Sheet.Xl.Cell(row, col).Style.Border;
                    switch (index)
                    {
                        case XlBordersIndex.xlEdgeLeft: if (col == r.Col1) b.LeftBorder = style; break;
                        case XlBordersIndex.xlEdgeRight: if (col == r.Col2) b.RightBorder = style; break;
                        case XlBordersIndex.xlEdgeTop: if (row == r.Row1) b.TopBorder = style; break;
                        case XlBordersIndex.xlEdgeBottom: if (row == r.Row2) b.BottomBorder = style; break;
                        case XlBordersIndex.xlInsideVertical: if (col > r.Col1) b.LeftBorder = style; break;
                        case XlBordersIndex.xlInsideHorizontal: if (row > r.Row1) b.TopBorder = style; break;
                        case XlBordersIndex.xlDiagonalDown: b.DiagonalBorder = style; b.DiagonalDown = style != XLBorderStyleValues.None; break;
                        case XlBordersIndex.xlDiagonalUp: b.DiagonalBorder = style; b.DiagonalUp = style != XLBorderStyleValues.None; break;
                    }
                }
        }
    }
}
