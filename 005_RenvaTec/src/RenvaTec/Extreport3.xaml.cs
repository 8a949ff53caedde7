/*
 * Builds a month-by-day status grid for the controllers listed in the main window, with one row
 * per controller and one column per day, and offers printing and spreadsheet export of it. On load
 * it copies serial and id from the main controller list into ReportRecord rows and creates day
 * columns for the current month. Refresh checks the year and runs Report on a worker thread while
 * a progress window is shown modally. Report reads the window through the Dispatcher, queries
 * sessions for each controller and day, and writes a mark and colour into each record. Print and
 * Excel export both read the same grid columns and records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;


namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for ExtReport3.xaml
    /// </summary>
    public partial class ExtReport3 : Window
    {
        /// <summary>
        /// Numeric values of Excel's border index, line style and border weight constants.
        /// </summary>
        private const Int32 xlDiagonalDown = 5;
        private const Int32 xlDiagonalUp = 6;
        private const Int32 xlEdgeLeft = 7;
        private const Int32 xlContinuous = 1;
        private const Int32 xlThin = 2;
        private const Int32 xlEdgeTop = 8;
        private const Int32 xlEdgeBottom = 9;
        private const Int32 xlEdgeRight = 10;
        private const Int32 xlInsideVertical = 11;
        private const Int32 xlInsideHorizontal = 12;

        /// <summary>
        /// One grid row: a controller serial plus 31 day slots, enough for any month. Day columns
        /// bind to these slots by index through Results[i] and Color[i]. Empty text on a white
        /// background means no result.
        /// </summary>
        public class ReportRecord
        {
            public Int32 id { get; set; }
            public Int32 Controller { get; set; }
            public List<String> Results { get; set; }
            public List<Brush> Color { get; set; }

            public ReportRecord()
            {
                Results = new List<string>();
                Color = new List<Brush>();

                for (Int32 i = 0; i < 31; i++)
                {
                    Results.Add("");
                    Color.Add(Brushes.White);
                }
            }
        }

        /// <summary>
        /// Main window that supplies the controller list, display mode, selected group, database
        /// and the cell helper used for printing; it must be set before the window loads.
        /// </summary>
        public MainWindow Main;

        public ExtReport3()
        {
            InitializeComponent();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both header rows start collapsed, and the switch below expands only the row that
            // matches the main window's display mode.
            MainGrid.RowDefinitions[0].Height = new GridLength(0);
            MainGrid.RowDefinitions[1].Height = new GridLength(0);

            Int32 i;

            switch (Main.ControllersList.ShowType.SelectedIndex)
            {
                case 0: //показывать счетчики группы

                    // Group mode needs a chosen group; without one the window closes with a false
                    // result before any rows are added.
                    if (Main.LastGroup == 0)
                    {
                        System.Windows.MessageBox.Show("Группа не выбрана");
                        this.DialogResult = false;
                        return;
                    }


                    // Group mode shows the group row, filled with the text that g_gnc.Convert
                    // produces for LastGroup.
                    MainGrid.RowDefinitions[0].Height = new GridLength(1,GridUnitType.Auto);
                    Group_NameEdt.Text = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
                break;
                case 1:
                    MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
                    UngrouppedTitle.Content = "Не входящие в группы";
                break;
                case 2:
                    MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
                    UngrouppedTitle.Content = "Все контроллеры";
                break;
            }


            //Заполнение списка конттроллеров
            for (i = 0; i < Main.ControllersList.ControllersList.Items.Count; i++)
            {
                // Each item of the main controller list is a DataRowView whose Serial and id
                // columns become the record's Controller and id.
                ReportRecord rr = new ReportRecord();

                rr.Controller = (Int32)((DataRowView)Main.ControllersList.ControllersList.Items[i])["Serial"];
                rr.id = (Int32)((DataRowView)Main.ControllersList.ControllersList.Items[i])["id"];

                ReportView.Items.Add(rr);
            }

            //инициализация месяца и года
            MonthCombo.SelectedIndex = DateTime.Now.Month - 1;
            YearEdt.Text = DateTime.Now.Year.ToString();

            //инициализация колонок
            FillDays(DateTime.Now.Month - 1, DateTime.Now.Year);
        }

        /// <summary>
        /// Rebuilds the day columns for a zero-based Month and returns that month's day count.
        /// Every column after the first, which is the controller column, is removed by deleting
        /// index 1 repeatedly, using a count taken before any removal. February gets 29 days when
        /// Year minus 2000 is a multiple of 4; for example, 2024 gives 24 % 4 = 0.
        /// </summary>
        private Int32 FillDays(Int32 Month, Int32 Year)
        {
            Byte[] MonthDays = new Byte[12] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

            if (((Year - 2000) % 4) == 0)
            {
                MonthDays[1] = 29;
            }

            GridView gv = (GridView)ReportView.View;

            Int32 l = gv.Columns.Count;

            for (Int32 i = 1; i < l; i++)
            {
                gv.Columns.RemoveAt(1);
            }

            // Each day column binds its text and background to the same index in ReportRecord, so
            // day i + 1 reads Results[i] and Color[i]. Cells are right-aligned at a width of 50.
            for (Int32 i = 0; i < MonthDays[Month]; i++)
            {
                GridViewColumn gc = new GridViewColumn();
                gc.Header = (i + 1).ToString();

                DataTemplate gdt = new DataTemplate();
                FrameworkElementFactory ff = new FrameworkElementFactory(typeof(TextBlock));
                ff.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                ff.SetValue(TextBlock.WidthProperty, 50.0);
                ff.SetBinding(TextBlock.TextProperty, new Binding("Results[" + i + "]"));
                ff.SetBinding(TextBlock.BackgroundProperty, new Binding("Color[" + i + "]"));

                gdt.VisualTree = ff;
                gc.CellTemplate = gdt;
                gv.Columns.Add(gc);
            }

            return MonthDays[Month];
        }

        /// <summary>
        /// Runs on the worker thread started by RefreshBtn_Click, with the progress window as its
        /// argument. Window values are read through a synchronous Dispatcher.Invoke, which also
        /// rebuilds the day columns for the chosen month. Records are then filled in place, and the
        /// grid is refreshed at the end.
        /// </summary>
        private void Report(Object o)
        {
            ExportProgressWnd epw = (ExportProgressWnd)o;

            Int32 Month = 1;                    //Месяц
            Int32 Year = DateTime.Now.Year;     //Год
            Int32 ItemsCount = 0;               //Кол-во элементов
            Int32 ml = 0;                       //Кол-во дней в месяце

            //Данные для отображения прогресса
            Double percent;                     // Количество обработанных элементов для отображения прогресса   
            Double total;                       // Общее количество элементов

            System.Text.StringBuilder sb;       //Для построения строки запроса
            DateTime dt1;                       //Для проверки даты 

            //Для доступа к элементам окна - используем Dispatcher
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
            {
                Month = this.MonthCombo.SelectedIndex;
                Year = int.Parse(YearEdt.Text);
                ItemsCount = ReportView.Items.Count;
                ml = FillDays(Month, Year);
            }));

            //Ждем окончания получения информации из окна _- может не успеть нарисоваться или удалиться.
            System.Threading.Thread.Sleep(1000);

            //рассчитываем общее количество для прогресса
            total = ItemsCount * ml;
            // Progress counts every controller-day pair: 3 controllers in a 30-day month give a
            // total of 90, and after 45 pairs the bar shows 50.
            percent = 0; 

            //Перебираем все контроллеры из списка
            for (Int32 i = 0; i <  ItemsCount && !epw.IsCanceled; i++)
            {
                // Records are fetched from the grid on the UI thread. The IsCanceled checks stop
                // both loops, leaving records not yet reached unchanged.
                ReportRecord rr = null;

                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
                {
                    rr = (ReportRecord)this.ReportView.Items[i];
                }));

                //Перебираем все дни месяца
                for (Int32 j = 0; j < ml && !epw.IsCanceled; j++)
                {
                    percent++;

                    //Формируем строку запроса 
                    sb = new StringBuilder();
                    try
                    {
                        // Produces a SQL date literal such as DATE('2024-03-05'). Both queries use
                        // it as the lower and upper bound for DATE(StartTime), so they select that
                        // single day.
                        sb.AppendFormat("DATE('{0:D4}-{1:D2}-{2:D2}')", Year, (Month + 1), (j + 1));
                    }
                    catch (Exception) { }

                    dt1 = new DateTime(Year, (Month + 1), j + 1);

                    //если дата больше текущей - пропускаем
                    if (dt1 <= DateTime.Now)
                    {
                        //получаем список сессий
                        DataTable SessionsDS = Main.db.Query("select \"id\" from \"Session\" where \"SerialNumber\"=" + rr.Controller + 
                            " AND DATE(\"StartTime\")>=" + sb + " AND DATE(\"StartTime\")<=" + sb);

                        //Получаем список сессий за день, где есть битые сессии
                        DataTable NotGoodDS = Main.db.Query("select DISTINCT \"Session_id\" from \"SessionEvent\" where \"Session_id\" in " +
                                            "(select \"id\" from \"Session\" where \"SerialNumber\"=" + rr.Controller + " AND DATE(\"StartTime\")>=" + sb +
                                            " AND DATE(\"StartTime\")<=" + sb + ") and \"EventType\"=1");

                        //Если таблица битых пустая
                        if (NotGoodDS.Rows.Count == 0)
                        {
                            // A day with sessions but none carrying an event of type 1 is marked *
                            // on green; any such session makes it O on blue.
                            rr.Results[j] = "*";
                            rr.Color[j] = Brushes.LightGreen;
                        }
                        else
                        {
                            rr.Results[j] = "O";
                            rr.Color[j] = Brushes.DodgerBlue;
                        }

                        //Если в таблице сессий нет данных
                        if (SessionsDS.Rows.Count == 0)
                        {
                            // This check comes last, so a day with no sessions at all ends as _ on
                            // red, overriding the mark set above.
                            rr.Results[j] = "_";
                            rr.Color[j] = Brushes.Red;
                        }

                        // The lambda below runs later on the UI thread. Copying j gives it this
                        // iteration's day, because the loop variable itself keeps changing.
                        Int32 Day = j;

                        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate()
                        {
                            // When the success box is ticked, session counts are appended to the
                            // mark; for example, *(4/0) means four sessions and none with type-1
                            // events.
                            System.Nullable<Boolean> IsChecked = SuccessCheck.IsChecked;
                            if (IsChecked.GetValueOrDefault() == true && IsChecked.HasValue == true)
                            {
                                rr.Results[Day] += "(" + SessionsDS.Rows.Count + "/" + NotGoodDS.Rows.Count + ")";
                            }
                        }));
                        
                        //позиционируем прогресс
                        epw.SetValue((Int32)((percent / (double)total) * (double)100));
                    }
                    else
                    {
                        // Future days are reset, which clears marks left by an earlier run;
                        // progress is not advanced for them.
                        rr.Results[j] = "";
                        rr.Color[j] = Brushes.White;
                    }
                }

            }

            // Records were changed off the UI thread without any change notification, so the grid
            // is told to re-read them; SetOK is then called on the progress window.
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate()
            {
                ReportView.Items.Refresh();
            }));

            epw.SetOK();
        }

        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            Int32 Month = MonthCombo.SelectedIndex;
            Int32 Year = DateTime.Now.Year;

            // Rejects a year that does not parse or lies outside DateTime's range before any
            // worker thread starts.
            try
            {
                Year = int.Parse(YearEdt.Text);
                if (Year < DateTime.MinValue.Year || Year > DateTime.MaxValue.Year)
                    throw new ArgumentOutOfRangeException();
            }
            catch (Exception) {
                MessageBox.Show("Не верно задан год", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The worker thread starts first, and ShowDialog then blocks until the progress window
            // closes, after which the grid is refreshed once more.
            ExportProgressWnd Wnd = new ExportProgressWnd();
            Wnd.Owner = this;
            Thread t = new Thread(new ParameterizedThreadStart(Report));

            t.Start(Wnd);
            Wnd.ShowDialog();

            ReportView.Items.Refresh();
        }

        /// <summary>
        /// Builds a FlowDocument for the print window from two tables: a borderless header holding
        /// the title, selection, year, month and legend, then a bordered copy of the grid. Line is
        /// the row index that AddCell writes into, so each row is appended before Line reaches it.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            TablePrintWnd pw = new TablePrintWnd();

            FlowDocument doc = new FlowDocument();
            pw.DocReader.Document = doc;
            pw.DocReader.IsPrintEnabled = true;

            Table tb = new Table();

            tb.FontSize = 12.0;
            tb.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            tb.CellSpacing = 5;
            tb.BorderThickness = new Thickness(0);
            tb.TextAlignment = TextAlignment.Left;

            TableColumn tc = new TableColumn();
            tc.Width = new GridLength(200, GridUnitType.Pixel);
            tb.Columns.Add(tc);

            tc = new TableColumn();
            tc.Width = new GridLength(500, GridUnitType.Pixel);
            tb.Columns.Add(tc);


            tb.RowGroups.Add(new TableRowGroup());
            tb.RowGroups[0].Rows.Add(new TableRow());

            TableCell tcr = new TableCell();
            Paragraph p = new Paragraph();
            Run r = new Run("Отчет по выполнению заданий");
            r.FontSize = 14;
            r.FontWeight = FontWeights.Bold;

            p.Inlines.Add(r);
            tcr.Blocks.Add(p);

            tb.RowGroups[0].Rows[0].Cells.Add(tcr);

            // Row 0 holds the title and row 1 stays empty, so header text starts at row 2.
            Int32 Line = 2;     //Skips Title

            tb.RowGroups[0].Rows.Add(new TableRow());
            tb.RowGroups[0].Rows.Add(new TableRow());

            switch (Main.ControllersList.ShowType.SelectedIndex)
            {
                case 0:

                    Main.CountersList.AddCell(tb, Line, "Группа:");
                    Main.CountersList.AddCell(tb, Line, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString() + "\t\t* - успешно");
                    Line++;
                    tb.RowGroups[0].Rows.Add(new TableRow());

                    break;
                case 1:
                    Main.CountersList.AddCell(tb, Line, "Не входящие в группы" + "\t\t* - успешно");
                    Line++;
                    tb.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 2:
                    Main.CountersList.AddCell(tb, Line, "Все счетчики" + "\t\t* - успешно");
                    Line++;
                    tb.RowGroups[0].Rows.Add(new TableRow());
                    break;
            }

            Int32 Year = DateTime.Now.Year;
            String MonthStr = "";


                    // The month name comes from the selected combo item's content, and the year is
                    // parsed again from the text box.
                    MonthStr = ((ComboBoxItem)MonthCombo.SelectedItem).Content.ToString();

                    if (!int.TryParse(YearEdt.Text, out Year))
                    {
                        MessageBox.Show("Не верно задан год", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    Main.CountersList.AddCell(tb, Line, "Год:");
                    Main.CountersList.AddCell(tb, Line, Year.ToString() + "\t\t\t_ - контроллер не выходил на связь");
                    Line++;
                    tb.RowGroups[0].Rows.Add(new TableRow());
                    Main.CountersList.AddCell(tb, Line, "Месяц:");
                    Main.CountersList.AddCell(tb, Line, MonthStr.ToString() + "\t\t\tO - ошибка");
                    Line++;
                    // Advancing twice leaves an empty row at the end of the header table.
                    Line++;
                    tb.RowGroups[0].Rows.Add(new TableRow());
                    tb.RowGroups[0].Rows.Add(new TableRow());


            doc.Blocks.Add(tb);

            Table ts = new Table();

            ts.FontSize = 12.0;
            ts.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            ts.CellSpacing = 0;
            ts.BorderThickness = new Thickness(1);
            ts.BorderBrush = Brushes.Black;

            ts.RowGroups.Add(new TableRowGroup());

            GridView gv = (GridView)ReportView.View;

            // One table column is made per grid column, so the printout matches the controller
            // column plus the current day columns.
            Int32 Count = gv.Columns.Count;

            for (Int32 j = 0; j < Count; j++)
            {
                String CellText = "";
                Int32 RowsCount = 0;

                Double cWidth = 100;
                CellText = gv.Columns[j].Header.ToString();

                if (gv.Columns[j].Header is GridViewColumnHeader)
                {
                    cWidth = ((GridViewColumnHeader)gv.Columns[j].Header).ActualWidth;
                }
                else
                {
                    cWidth = gv.Columns[j].ActualWidth;
                }

                RowsCount = ReportView.Items.Count;

                TableColumn tc2 = new TableColumn();

                // Each printed column takes its on-screen width plus 2 pixels.
                tc2.Width = new GridLength(cWidth + 2, GridUnitType.Pixel);

                ts.Columns.Add(tc2);

                // Header row 0 is created by the first column, and each later column adds its
                // header cell to it.
                if (ts.RowGroups[0].Rows.Count == 0)
                {
                    ts.RowGroups[0].Rows.Add(new TableRow());
                }

                    TableCell tcx = Main.CountersList.AddCell(ts, 0, CellText);
                    tcx.BorderThickness = new Thickness(1.0);
                    tcx.BorderBrush = Brushes.Black;
                    tcx.Background = Brushes.LightGray;
                    tcx.TextAlignment = TextAlignment.Center;
                    ((Paragraph)tcx.Blocks.FirstBlock).Padding = new Thickness(1);

                for (Int32 i = 0; i < RowsCount; i++)
                {
                    String Value = "";
                    // Data rows are created while the first column is processed; later columns
                    // find them already present and add their cells in order.
                    if (ts.RowGroups[0].Rows.Count <= 1 + i)
                    {
                        ts.RowGroups[0].Rows.Add(new TableRow());
                    }

                    if (j < 1)
                    {
                        if (j == 0)
                        {
                            Int32 value = ((ReportRecord)ReportView.Items[i]).Controller;
                            Value = value.ToString();
                        }
                        else
                        {
                            Value = ((ReportRecord)ReportView.Items[i]).Controller.ToString();
                        }
                    }
                    else
                    {
                        // Day column j shows Results[j - 1], the same offset the grid bindings
                        // use.
                        Value = ((ReportRecord)ReportView.Items[i]).Results[j - 1].ToString();
                    }

                    TableCell tc3 = Main.CountersList.AddCell(ts, 1 + i, Value);

                    tc3.TextAlignment = TextAlignment.Right;
                    tc3.BorderBrush = Brushes.Black;
                    tc3.BorderThickness = new Thickness(1.0);
                    ((Paragraph)tc3.Blocks.FirstBlock).Padding = new Thickness(1);
                }
            }

            doc.Blocks.Add(ts);

            System.Windows.Controls.PrintDialog pd = new System.Windows.Controls.PrintDialog();

            // The print dialog is used only for its printable area, so the document's pages match
            // the printer's page; the print window then shows the document with printing enabled.
            doc.PageHeight = pd.PrintableAreaHeight;
            doc.PageWidth = pd.PrintableAreaWidth;
            doc.ColumnWidth = pd.PrintableAreaWidth;
            doc.IsColumnWidthFlexible = false;
            pw.ShowDialog();
        }

        /// <summary>
        /// Exports the report to Excel as printing does (ExtReport.ExportTable): the report table
        /// (controller, days). Runs on a worker thread; the window is read through Dispatcher.
        /// </summary>
        private void ExcelExport(object obj)
        {
            // These are filled on the UI thread below, so the export itself runs on this worker
            // thread with plain strings only.
            List<string> Header = new List<string>();
            List<string[]> Rows = new List<string[]>();
            string Year = "";
            string Month = "";
            Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
            {
                Year = YearEdt.Text;
                Month = MonthCombo.SelectedItem == null ? "" : ((ComboBoxItem)MonthCombo.SelectedItem).Content.ToString();
                GridView gv = (GridView)ReportView.View;
                for (int i = 0; i < gv.Columns.Count; i++)
                    Header.Add(gv.Columns[i].Header.ToString());
                // Column 0 is the controller, column i from 1 is Results[i - 1].
                foreach (ReportRecord rec in ReportView.Items)
                {
                    string[] Row = new string[Header.Count];
                    for (int i = 0; i < Header.Count; i++)
                        Row[i] = i == 0 ? rec.Controller.ToString() : rec.Results[i - 1];
                    Rows.Add(Row);
                }
            });
            // The year and month lines carry the legend for the marks, as in the printout.
            ExtReport.ExportTable((ExportProgressWnd)obj, Main, "Отчет по выполнению заданий",
                Year + "    _ - контроллер не выходил на связь    * - успешно", Month + "    O - ошибка", Header, Rows);
        }

        /// <summary>
        /// The progress window is owned by the main window and shown modally while the export runs
        /// on its own thread; no grid refresh follows, because the export leaves the records
        /// unchanged.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            ExportProgressWnd Wnd = new ExportProgressWnd();
            Wnd.Owner = Main;
            Thread t = new Thread(new ParameterizedThreadStart(ExcelExport));

            t.Start(Wnd);
            Wnd.ShowDialog();
        }
    }
}
