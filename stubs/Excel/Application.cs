// Заменитель Microsoft.Office.Interop.Excel (Excel - внешняя программа): приложение, книги и листы.
// Книга хранится в памяти как книга ClosedXML; Workbook.SaveAs пишет, Workbooks.Open читает настоящий файл .xlsx.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Приложение: открытые книги и диаграмма, активированная последней.
    /// </summary>
    public class Application
    {
        internal int BooksCreated;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; private set; }

        public int SheetsInNewWorkbook { get; set; } = 3;

        public Chart ActiveChart { get; internal set; }

        /// <summary>
        /// Показ приложения: каждая открытая книга открывается программой, связанной с .xlsx
        /// (сохранённая - из своего файла, новая - из временного).
        /// </summary>
        public bool Visible
        {
            set
            {
                if (value)
                {
                    foreach (Workbook book in Workbooks.List)
                        book.Show();
                }
            }
        }
    }

    public class Workbooks
    {
        private readonly Application app;
        internal readonly List<Workbook> List = new List<Workbook>();

        internal Workbooks(Application app)
        {
            this.app = app;
        }

        /// <summary>
        /// Книга по номеру (с 1).
        /// </summary>
        public Workbook this[int Index]
        {
            get { return List[Index - 1]; }
        }

        /// <summary>
        /// Новая книга из SheetsInNewWorkbook пустых листов.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            XLWorkbook xl = new XLWorkbook();
            for (int i = 1; i <= app.SheetsInNewWorkbook; i++)
                xl.AddWorksheet("Лист" + i);
            Workbook book = new Workbook(app, xl, "Книга" + (++app.BooksCreated));
            List.Add(book);
            return book;
        }

        /// <summary>
        /// Читает файл .xlsx.
        /// </summary>
        public Workbook Open(string Filename)
        {
            Workbook book = new Workbook(app, new XLWorkbook(Filename), Path.GetFileName(Filename));
            book.FullName = Path.GetFullPath(Filename);
            List.Add(book);
            return book;
        }
    }

    public class Workbook
    {
        internal readonly Application App;
        internal readonly XLWorkbook Xl;
        internal string Name;
        internal string FullName;

        internal Workbook(Application app, XLWorkbook xl, string name)
        {
            App = app;
            Xl = xl;
            Name = name;
            Worksheets = new Sheets(this);
        }

        public Sheets Worksheets { get; private set; }

        public Chart ActiveChart { get; internal set; }

        /// <summary>
        /// Пишет книгу в файл .xlsx; как и Excel, добавляет расширение, если в имени его нет.
        /// Диаграммы остаются только в памяти: ClosedXML их не записывает.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
            object ReadOnlyRecommended = null, object CreateBackup = null,
            XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null,
            object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            string path = Filename.ToString();
            if (Path.GetExtension(path) == "")
                path += ".xlsx";
            Xl.SaveAs(path);
            FullName = Path.GetFullPath(path);
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// Закрывает книгу без сохранения (программы передают SaveChanges = false).
        /// </summary>
        public void Close(object SaveChanges)
        {
            App.Workbooks.List.Remove(this);
            Xl.Dispose();
        }

        internal void Show()
        {
            string path = FullName;
            if (path == null)
            {
                path = Path.Combine(Path.GetTempPath(), Name + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".xlsx");
                Xl.SaveAs(path);
            }
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // нет программы для .xlsx: книга остаётся в файле
            }
        }
    }

    public class Sheets
    {
        private readonly List<Worksheet> list = new List<Worksheet>();

        internal Sheets(Workbook book)
        {
            foreach (IXLWorksheet sheet in book.Xl.Worksheets)
                list.Add(new Worksheet(book, sheet));
        }

        /// <summary>
        /// Лист по номеру (с 1).
        /// </summary>
        public dynamic this[int Index]
        {
            get { return list[Index - 1]; }
        }
    }

    public class Worksheet
    {
        internal readonly Workbook Book;
        internal readonly IXLWorksheet Xl;
        internal readonly ChartObjects Charts;

        internal Worksheet(Workbook book, IXLWorksheet xl)
        {
            Book = book;
            Xl = xl;
            Charts = new ChartObjects(this);
        }

        /// <summary>
        /// Весь лист; Range["B2", "D5"], Range["B2:D5"] - область, Cells[строка, столбец] - ячейка.
        /// </summary>
        public Range Range
        {
            get { return new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber); }
        }

        public Range Cells
        {
            get { return Range; }
        }

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            return Range[Cell1, Cell2];
        }

        /// <summary>
        /// Все диаграммы листа.
        /// </summary>
        public dynamic ChartObjects(object Index)
        {
            return Charts;
        }
    }
}
