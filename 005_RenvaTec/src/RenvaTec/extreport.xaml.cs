/*
 * Shows a per-day status grid of task results for the meters currently listed in the main window
 * for one month, and prints it or exports it to Excel. On load, the header row matching the main
 * list's selection mode is shown and one ReportRecord per listed meter is added, and FillDays
 * builds the day columns for the chosen month. The refresh button starts Report on a worker
 * thread. Report reads the form through Dispatcher.Invoke and queues one database check per meter
 * and day back onto the UI thread, each writing a status mark into Results. Printing builds a
 * FlowDocument from the grid, and Excel export copies the grid into plain lists on the UI thread
 * and hands them to ExportTable on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;
using System.Data;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for extreport.xaml
    /// </summary>
    public partial class ExtReport : Window
    {
        /// <summary>
        /// Window that opens this report. Its selection mode, selected ids, database access,
        /// converter and report folder settings are read throughout, and Window_Loaded dereferences
        /// it, so it has to be set before the window loads.
        /// </summary>
        public MainWindow Main;

        public ExtReport()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // All four info rows are collapsed first, so that only the one matching the selection
            // mode below becomes visible with Auto height.
            for (int i = 0; i < 4; i++)
                MainGrid.RowDefinitions[i].Height = new GridLength(0);
            // The selection mode of the main list picks the header: 0 is group, 1 is consumer, 2
            // is controller and 3 is all meters. Any other index leaves every header row
            // collapsed.
            switch (Main.CountersList.ShowType.SelectedIndex)
            {
                case 0:
                    // An id of 0 means nothing is selected. Setting DialogResult closes a window
                    // shown with ShowDialog, and the return skips filling the list.
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        this.DialogResult = false;
                        return;
                    }
                    MainGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                    // The group id is turned into display text by the main window's converter,
                    // called with null for the other three arguments.
                    Group_NameEdt.Text = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
                    break;
                case 1:
                    if (Main.LastConsumer == 0)
                    {
                        MessageBox.Show("Потребитель не выбран");
                        this.DialogResult = false;
                        return;
                    }
                    MainGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Auto);
                    // Consumer fields are read from the first row of the result, so an id with no
                    // matching row makes Rows[0] throw.
                    DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"=" + Main.LastConsumer);
                    Consumer_NameEdt.Text = dt.Rows[0]["Name"].ToString();
                    // The address id goes through the same converter as the group id. A non-empty
                    // address comment is appended in parentheses.
                    string adr = Main.g_gnc.Convert(dt.Rows[0]["Address_id"].ToString(), null, null, null).ToString();
                    if (dt.Rows[0]["Address_Comment"].ToString() != "")
                        adr += " (" + dt.Rows[0]["Address_Comment"].ToString() + ")";
                    Consumer_AddressEdt.Text = adr;
                    Consumer_ContactEdt.Text = dt.Rows[0]["Contact"].ToString();
                    Consumer_AccountEdt.Text = dt.Rows[0]["Account"].ToString();
                    Consumer_PhoneEdt.Text = dt.Rows[0]["Phone"].ToString();
                    Consumer_MailEdt.Text = dt.Rows[0]["mail"].ToString();
                    Consumer_FaxEdt.Text = dt.Rows[0]["fax"].ToString();
                    break;
                case 2:
                    if (Main.LastController == 0)
                    {
                        MessageBox.Show("Контроллер не выбран");
                        this.DialogResult = false;
                        return;
                    }
                    MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
                    DataTable dt1 = Main.db.Query("select \"Serial\" from \"Controller\" where \"id\"=" + Main.LastController);
                    Controller_SerialEdt.Text = dt1.Rows[0]["Serial"].ToString();
                    break;
                case 3:
                    MainGrid.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Auto);
                    break;
            }
            // Adds one row per meter currently listed in the main window. The items are
            // DataRowView rows whose Controller and id columns are unboxed as int, so those
            // columns have to hold int values.
            for (int j = 0; j < Main.CountersList.CountersList.Items.Count; j++)
            {
                ReportRecord Record = new ReportRecord();
                Record.Counter = ((System.Data.DataRowView)Main.CountersList.CountersList.Items[j])["Serial"].ToString();
                Record.Controller = (int)((System.Data.DataRowView)Main.CountersList.CountersList.Items[j])["Controller"];
                Record.id = (int)((System.Data.DataRowView)Main.CountersList.CountersList.Items[j])["id"];
                ReportView.Items.Add(Record);
            }
            // SelectedIndex is zero-based, so the current month number minus one is used. For
            // example, in March this selects index 2 and FillDays builds 31 day columns.
            MonthCombo.SelectedIndex = DateTime.Now.Month - 1;
            YearEdt.Text = DateTime.Now.Year.ToString();
            FillDays(DateTime.Now.Month - 1, DateTime.Now.Year);
        }

        /// <summary>
        /// Rebuilds the day columns of ReportView for a zero-based month and returns that month's
        /// number of days. The first two columns are kept, every later column is removed, and one
        /// column per day is added, bound to Results[day - 1]. A month index outside 0..11, such as
        /// -1 when nothing is selected, throws at Days[Month].
        /// </summary>
        private int FillDays(int Month, int Year)
        {
            byte[] Days = { 31,28,31,30,31,30,31,31,30,31,30,31 };

            // February gets 29 days in every fourth year counted from 2000. For example, 2024
            // gives 24 % 4 = 0, so 29 days, while 2023 gives 3, so 28 days.
            if ((Year - 2000) % 4 == 0)
                Days[1] = 29;

            GridView gv = (GridView)ReportView.View;
            int count = gv.Columns.Count;

            // Index 2 is removed count - 2 times. Each removal shifts the next day column into
            // index 2, so every column after the first two is cleared.
            for (int i = 2; i < count; i++)
                gv.Columns.RemoveAt(2);

            for (int i = 0; i < Days[Month]; i++)
            {
                GridViewColumn col = new GridViewColumn();
                col.Header = (i + 1).ToString();
                // The binding path indexes the Results list, so the column headed "1" shows
                // Results[0]. Results always holds 31 entries, so every month length is covered.
                col.DisplayMemberBinding = new System.Windows.Data.Binding("Results[" + i + "]");
                gv.Columns.Add(col);
            }
            return Days[Month];
        }

        /// <summary>
        /// One report row: the meter's database id used in the TaskEvent queries, its serial shown
        /// as Counter, its controller number, and one status mark per day.
        /// </summary>
        public class ReportRecord
        {
            public int id { get; set; }
            public string Counter { get; set; }
            public int Controller { get; set; }
            public List<string> Results { get; set; }

            public ReportRecord()
            {
                // Results is prefilled with 31 empty strings, so the day columns and Report can
                // index Results[0..30] for any month without growing the list.
                Results = new List<string>();
                for (int i = 0; i < 31; i++)
                    Results.Add("");
            }
        }

        /// <summary>
        /// Worker-thread body started by RefreshBtn_Click, with the progress window as its
        /// argument. The form is read once through Invoke. Then, for each meter and day, a delegate
        /// is queued with BeginInvoke, so every database query and every write to Results runs on
        /// the UI thread in queue order. Queuing stops once the progress window reports a cancel,
        /// and SetOK is called at the end in every case.
        /// </summary>
        private void Report(object o)
        {
            // These defaults apply if reading the form fails. With ItemsCount or MonthDays left at
            // 0, the loops below do nothing and only SetOK runs.
            int Month = 1, Year = DateTime.Now.Year, MonthDays = 0, ItemsCount = 0;
            ExportProgressWnd pw = (ExportProgressWnd)o;
            int i, j;
            // Invoke blocks until the UI thread has read the month, the year and the item count
            // and has rebuilt the day columns. This is why these values are set before the loops
            // start.
            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate()
            {
                try
                {
                    Month = MonthCombo.SelectedIndex;
                    Year = int.Parse(YearEdt.Text);
                    ItemsCount = ReportView.Items.Count;
                    MonthDays = this.FillDays(Month, Year);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }), null);
            Thread.Sleep(1000);
            // Progress denominator of one step per meter and day. For example, 10 meters in a
            // 30-day month give 300 steps, and step 150 shows 50.
            double AllDays = (double)ItemsCount * (double)MonthDays;
            double CurrentDay = 0;

            for (i = 0; (i < ItemsCount) && !pw.IsCanceled; i++)
            {
                // Declared inside the loop, so each meter's delegates share their own Record. It
                // is set by the delegate queued just below, which the dispatcher runs before the
                // day delegates queued after it at the same priority.
                ReportRecord Record = null;
                // The loop values are copied so that the queued delegates read the meter and the
                // day that were current, not later values of i and j.
                int Item = i;
                this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate()
                {
                    Record = (ReportRecord)ReportView.Items[Item];
                }), null);
                for (j = 0; (j < MonthDays) && !pw.IsCanceled; j++)
                {
                    // The step is counted when a day is queued; the query for that day runs later
                    // on the UI thread.
                    CurrentDay++;
                    int Day = j;
                    this.Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate()
                    {
                        StringBuilder sb = new StringBuilder();
                        try
                        {
                            // Builds an SQL date literal from the zero-based month and day, with
                            // the year padded to four digits. For example, Month 2 and Day 4 give
                            // DATE('YYYY-03-05'). The same literal is used as both bounds of each
                            // query, which selects one calendar day.
                            sb.AppendFormat("DATE('{0:D4}-{1:D2}-{2:D2}')", Year, Month + 1, Day + 1);
                        }
                        catch (Exception) { }
                        // The status checks run in order and the first match wins. Any event with
                        // Status 1 for the day gives "*".
                        DataTable dt = Main.db.Query("select * from \"TaskEvent\" where \"AccountPoint_id\"=" + Record.id + " and \"Status\"=1 AND DATE(\"Time\")>=" + sb.ToString() + " AND DATE(\"Time\")<=" + sb.ToString());

                        if (dt.Rows.Count != 0)
                        {
                            Record.Results[Day] = "*";
                            return;
                        }
                        // When there is no Status 1 event, a Status 2 event whose Text contains
                        // the given substring gives "X".
                        DataTable dtx = Main.db.Query("select * from \"TaskEvent\" where \"AccountPoint_id\"=" + Record.id + " and \"Status\"=2 AND DATE(\"Time\")>=" + sb.ToString() + " AND DATE(\"Time\")<=" + sb.ToString() + " AND \"Text\" LIKE '%превышение%'");
                        if (dtx.Rows.Count != 0)
                        {
                            Record.Results[Day] = "X";
                            return;
                        }
                        // Any other Status 2 event gives "O".
                        DataTable dt1 = Main.db.Query("select * from \"TaskEvent\" where \"AccountPoint_id\"=" + Record.id + " and \"Status\"=2 AND DATE(\"Time\")>=" + sb.ToString() + " AND DATE(\"Time\")<=" + sb.ToString());
                        if (dt1.Rows.Count != 0)
                        {
                            Record.Results[Day] = "O";
                            return;
                        }
                        // Day + 1 of Month + 1 is a valid date here, because FillDays created
                        // columns only for days that exist in that month.
                        DateTime dt2 = new DateTime(Year, Month + 1, Day + 1);
                        // Today counts as past, because midnight of the day is not later than the
                        // current time. A past day with no event of any status gets "_", and a
                        // future day gets an empty mark. Only the fall-through path below
                        // refreshes the list; RefreshBtn_Click refreshes it again after the
                        // progress window closes.
                        if (dt2 <= DateTime.Now)
                        {
                            DataTable dt3 = Main.db.Query("select * from \"TaskEvent\" where \"AccountPoint_id\"=" + Record.id + " AND DATE(\"Time\")>=" + sb.ToString() + " AND DATE(\"Time\")<=" + sb.ToString());
                            if (dt3.Rows.Count == 0)
                            {
                                Record.Results[Day] = "_";
                                return;
                            }
                        }
                        else
                        {
                            Record.Results[Day] = "";
                            return;
                        }
                        // Events exist for the day, but none with Status 1 or 2, and this case is
                        // also marked "O".
                        Record.Results[Day] = "O";
                        ReportView.Items.Refresh();
                    }), null);
                    // Progress is an integer percentage of AllDays. For example, step 75 of 300
                    // gives 25.
                    pw.SetValue((int)(CurrentDay / AllDays * 100));
                }

            }
            // Reached both when the loops finish and after a cancel.
            pw.SetOK();
        }

        /// <summary>
        /// Validates the year, then runs Report on a separate thread while the progress window is
        /// shown modally.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            int Month = MonthCombo.SelectedIndex;
            int Year = DateTime.Now.Year;
            try
            {
                Year = int.Parse(YearEdt.Text);
                // The year has to lie within DateTime's range of 1 to 9999, because Report builds
                // a DateTime for each day. A parse failure or an out-of-range year shows an error,
                // and nothing runs.
                if (Year < DateTime.MinValue.Year || Year > DateTime.MaxValue.Year)
                    throw new ArgumentOutOfRangeException();
            }
            catch (Exception)
            {
                MessageBox.Show("Не верно задан год", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The progress window is passed to the thread as its argument. Report reads its cancel
            // flag and sets its value.
            ExportProgressWnd pw = new ExportProgressWnd();
            pw.Owner = this;
            Thread t = new Thread(new ParameterizedThreadStart(Report));
            t.Start(pw);
            // ShowDialog blocks here until the progress window closes. The refresh afterwards
            // shows the marks that Report wrote into Results.
            pw.ShowDialog();
            ReportView.Items.Refresh();
        }

        /// <summary>
        /// Integer values for Excel border settings. ExportTable assigns xlContinuous as the
        /// LineStyle of each border of the table range.
        /// </summary>
        private const int xlDiagonalDown = 5;
        private const int xlDiagonalUp = 6;
        private const int xlEdgeLeft = 7;
        private const int xlContinuous = 1;
        private const int xlThin = 2;
        private const int xlEdgeTop = 8;
        private const int xlEdgeBottom = 9;
        private const int xlEdgeRight = 10;
        private const int xlInsideVertical = 11;
        private const int xlInsideHorizontal = 12;

        /// <summary>
        /// Builds a printable FlowDocument and shows it in TablePrintWnd, whose reader has printing
        /// enabled. The document holds a borderless two-column info table (title, selection
        /// details, time, user, and year and month with the mark legend), followed by a bordered
        /// copy of ReportView. The selection checks match those on load, but here they only return.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (Main.CountersList.ShowType.SelectedIndex)
            {
                case 0:
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    break;
                case 1:
                    if (Main.LastConsumer == 0)
                    {
                        MessageBox.Show("Потребитель не выбран");
                        return;
                    }
                    break;
                case 2:
                    if (Main.LastController == 0)
                    {
                        MessageBox.Show("Контроллер не выбран");
                        return;
                    }
                    break;
            }
            TablePrintWnd pw = new TablePrintWnd();
            FlowDocument doc = new FlowDocument();
            pw.DocReader.Document = doc;
            pw.DocReader.IsPrintEnabled = true;

            // Info table with labels in the 200-pixel column and values in the 500-pixel column.
            Table table = new Table();
            table.FontSize = 12;
            table.FontFamily = new FontFamily("Seqoe UI");
            table.CellSpacing = 5;
            table.BorderThickness = new Thickness(0);
            table.TextAlignment = TextAlignment.Left;
            TableColumn col;
            col = new TableColumn();
            col.Width = new GridLength(200, GridUnitType.Pixel);
            table.Columns.Add(col);
            col = new TableColumn();
            col.Width = new GridLength(500, GridUnitType.Pixel);
            table.Columns.Add(col);
            table.RowGroups.Add(new TableRowGroup());
            table.RowGroups[0].Rows.Add(new TableRow());

            TableCell cell;
            Paragraph paragraph;
            Run run;
            cell = new TableCell();
            paragraph = new Paragraph();
            run = new Run("Отчет по выполненым заданиям");
            run.FontSize = 14;
            run.FontWeight = FontWeights.Bold;
            paragraph.Inlines.Add(run);
            cell.Blocks.Add(paragraph);
            table.RowGroups[0].Rows[0].Cells.Add(cell);

            // Row 0 holds the title, row 1 stays empty as a gap, and the info lines start at row
            // 2. After each line a new row is appended, so row curRow always exists for the next
            // AddCell.
            int curRow = 2;

            table.RowGroups[0].Rows.Add(new TableRow());
            table.RowGroups[0].Rows.Add(new TableRow());

            switch (Main.CountersList.ShowType.SelectedIndex)
            {
                case 0:
                    Main.CountersList.AddCell(table, curRow, "Группа:");
                    Main.CountersList.AddCell(table, curRow, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 1:
                    Main.CountersList.AddCell(table, curRow, "Потребитель:");
                    // Same consumer query as on load; here the address is printed without the
                    // comment that is appended there.
                    DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"=" + Main.LastConsumer);
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["Name"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "Адрес:");
                    Main.CountersList.AddCell(table, curRow, Main.g_gnc.Convert(dt.Rows[0]["Address_id"].ToString(), null, null, null).ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "Контакт:");
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["Contact"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "Счет:");
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["Account"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "Телефон:");
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["Phone"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "e-mail:");
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["mail"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    Main.CountersList.AddCell(table, curRow, "Факс:");
                    Main.CountersList.AddCell(table, curRow, dt.Rows[0]["fax"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());

                    break;
                case 2:
                    Main.CountersList.AddCell(table, curRow, "Контроллер:");
                    DataTable dt1 = Main.db.Query("select \"Serial\" from \"Controller\" where \"id\"=" + Main.LastController);
                    Main.CountersList.AddCell(table, curRow, dt1.Rows[0]["Serial"].ToString());
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 3:
                    Main.CountersList.AddCell(table, curRow, "Все счетчики");
                    curRow++;
                    table.RowGroups[0].Rows.Add(new TableRow());
                    break;
            }

            DateTime dtn = DateTime.Now;
            StringBuilder sb = new StringBuilder();
            dtn = DateTime.Now;
            sb = new StringBuilder();
            // The creation time is formatted as dd.MM.yyyy HH:mm:ss.
            sb.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", dtn);
            Main.CountersList.AddCell(table, curRow, "Время формирования:");
            Main.CountersList.AddCell(table, curRow, sb.ToString());
            curRow++;
            table.RowGroups[0].Rows.Add(new TableRow());

            Main.CountersList.AddCell(table, curRow, "Пользователь:");
            Main.CountersList.AddCell(table, curRow, Properties.Settings.Default.ServerUserName);
            curRow++;
            table.RowGroups[0].Rows.Add(new TableRow());

            string Month = "";
            int Year = DateTime.Now.Year;
            // The month text is the selected item's content. The year is read again, and a value
            // that is not a number stops printing before the document is shown.
            Month = ((ComboBoxItem)MonthCombo.SelectedItem).Content.ToString();
            if (!int.TryParse(YearEdt.Text, out Year))
            {
                MessageBox.Show("Не верно задан год", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            Main.CountersList.AddCell(table, curRow, "Год:");
            // The year and month lines also carry the legend of the four day marks, separated by
            // tabs.
            Main.CountersList.AddCell(table, curRow, Year.ToString() + "\t\t_-контроллер не выходил на связь\t    X-ошибка подкючения ко счетчику");
            curRow++;
            table.RowGroups[0].Rows.Add(new TableRow());
            Main.CountersList.AddCell(table, curRow, "Месяц:");
            Main.CountersList.AddCell(table, curRow, Month.ToString() + "\t\tO-разрыв соединения\t\t    *-успешно");
            // curRow advances twice and two rows are added, which leaves empty rows below the info
            // lines.
            curRow++;
            curRow++;
            table.RowGroups[0].Rows.Add(new TableRow());
            table.RowGroups[0].Rows.Add(new TableRow());
            doc.Blocks.Add(table);

            // Grid table with borders on the table and on each cell and no cell spacing, so the
            // cells draw as a ruled grid.
            Table table1 = new Table();
            table1.FontSize = 12;
            table1.FontFamily = new FontFamily("Seqoe UI");
            table1.CellSpacing = 0;
            table1.BorderThickness = new Thickness(1);
            table1.BorderBrush = Brushes.Black;
            table1.RowGroups.Add(new TableRowGroup());

            StringBuilder prt_sb = new StringBuilder();
            GridView gv = null;
            double Total = 0;
            int ColumnCount = 0;
            gv = (GridView)ReportView.View;
            ColumnCount = gv.Columns.Count;
            int ColumnsTotal = 0;
            // The grid is built column by column. Each ReportView column adds a TableColumn sized
            // from its on-screen width plus 2 pixels, a gray centered header in row 0, and one
            // cell per meter in rows 1..n. The rows are created on demand while the first column
            // is filled.
            for (int i = 0; i < ColumnCount; i++)
            {
                string ColumnName = "";
                int ItemsCount = 0;
                double ColumnWidth = 100;
                ColumnName = gv.Columns[i].Header.ToString();
                ColumnWidth = gv.Columns[i].ActualWidth;
                ItemsCount = ReportView.Items.Count;
                // A column with this header is left out of the printout.
                if (ColumnName == "Состояние")
                    continue;
                col = new TableColumn();
                col.Width = new GridLength(ColumnWidth + 2, GridUnitType.Pixel);
                table1.Columns.Add(col);
                if (table1.RowGroups[0].Rows.Count == 0)
                    table1.RowGroups[0].Rows.Add(new TableRow());
                cell = Main.CountersList.AddCell(table1, 0, ColumnName);
                cell.BorderThickness = new Thickness(1);
                cell.BorderBrush = System.Windows.Media.Brushes.Black;
                cell.Background = System.Windows.Media.Brushes.LightGray;
                cell.TextAlignment = TextAlignment.Center;
                ((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);
                for (int j = 0; j < ItemsCount; j++)
                {
                    if (table1.RowGroups[0].Rows.Count <= (j + 1))
                        table1.RowGroups[0].Rows.Add(new TableRow());
                    string Value = "";
                    // Column 0 prints the serial, column 1 the controller number, and each column
                    // i from 2 on prints Results[i - 2], matching the bindings that FillDays
                    // created.
                    if (i < 2)
                    {
                        if (i == 0)
                            Value = ((ReportRecord)ReportView.Items[j]).Counter;
                        else
                        {
                            int Controller = ((ReportRecord)ReportView.Items[j]).Controller;
                            Value = Controller.ToString();
                        }
                    }
                    else
                        Value = ((ReportRecord)ReportView.Items[j]).Results[i - 2].ToString();
                    cell = Main.CountersList.AddCell(table1, j + 1, Value);
                    cell.TextAlignment = TextAlignment.Right;
                    cell.BorderBrush = System.Windows.Media.Brushes.Black;
                    cell.BorderThickness = new Thickness(1);
                    ((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);

                    Total++;
                }
                ColumnsTotal++;
            }

             doc.Blocks.Add(table1);

             // The page size comes from the printable area of the print dialog. Setting
             // ColumnWidth to the full page width and making it fixed keeps the document in a
             // single column per page.
             System.Windows.Controls.PrintDialog pd = new System.Windows.Controls.PrintDialog();
             doc.PageHeight = pd.PrintableAreaHeight;
             doc.PageWidth = pd.PrintableAreaWidth;
             doc.ColumnWidth = pd.PrintableAreaWidth;
             doc.IsColumnWidthFlexible = false;
             // The document is shown for viewing, and printing goes through the reader.
             pw.ShowDialog();
        }

        /// <summary>
        /// Exports the report to Excel as printing does: the creation time, the user, the year and month
        /// with the legend, then the report table (counter, controller, days). Runs on a worker
        /// thread; the window is read through Dispatcher.
        /// </summary>
        private void ExcelExport(object obj)
        {
            List<string> Header = new List<string>();
            List<string[]> Rows = new List<string[]>();
            string Year = "";
            string Month = "";
            // Invoke blocks until every header text and cell value has been copied into plain
            // lists, so ExportTable can work on the worker thread without touching WPF controls.
            // With no month selected, the month text is empty.
            Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
            {
                Year = YearEdt.Text;
                Month = MonthCombo.SelectedItem == null ? "" : ((ComboBoxItem)MonthCombo.SelectedItem).Content.ToString();
                GridView gv = (GridView)ReportView.View;
                for (int i = 0; i < gv.Columns.Count; i++)
                    Header.Add(gv.Columns[i].Header.ToString());
                // Columns 0 and 1 are the counter and controller, column i from 2 is Results[i - 2].
                foreach (ReportRecord rec in ReportView.Items)
                {
                    string[] Row = new string[Header.Count];
                    for (int i = 0; i < Header.Count; i++)
                        Row[i] = i == 0 ? rec.Counter : i == 1 ? rec.Controller.ToString() : rec.Results[i - 2];
                    Rows.Add(Row);
                }
            });
            // The legend lines use spaces in place of the tabs used for printing.
            ExportTable((ExportProgressWnd)obj, Main, "Отчет по выполненым заданиям",
                Year + "    _-контроллер не выходил на связь    X-ошибка подкючения ко счетчику",
                Month + "    O-разрыв соединения    *-успешно", Header, Rows);
        }

        /// <summary>
        /// Shared export of a monthly report to Excel (ExtReport, ExtReport3): the title, the creation
        /// time, the user, the year and month with the legend, then the table.
        /// The workbook is saved in the reports folder as dd_MM_yyyy_report_N.
        /// </summary>
        internal static void ExportTable(ExportProgressWnd epw, MainWindow Main, string Title, string YearLine, string MonthLine, List<string> Header, List<string[]> Rows)
        {
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            try
            {
                // Creating the Excel COM application fails when Excel is not available. That case
                // is reported through the progress window, and nothing else runs.
                excelApp = new Microsoft.Office.Interop.Excel.Application();
            }
            catch (Exception)
            {
                excelApp = null;
            }
            if (excelApp == null)
            {
                epw.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
                return;
            }
            Microsoft.Office.Interop.Excel.Workbook excelWorkbook = null;
            try
            {
                // The workbook is created with three sheets, and only the first sheet is written.
                excelApp.SheetsInNewWorkbook = 3;
                excelWorkbook = excelApp.Workbooks.Add(Type.Missing);
                Microsoft.Office.Interop.Excel.Worksheet sheet = excelWorkbook.Worksheets[1];
                Microsoft.Office.Interop.Excel.Range aRange = sheet.Range["B2", "B2"];
                aRange.Value2 = Title;
                aRange.Font.Size = 14;
                aRange.Font.Bold = true;

                StringBuilder MyStr = new StringBuilder();
                MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                string[,] Lines = { { "Время формирования:", MyStr.ToString() }, { "Пользователь:", Properties.Settings.Default.ServerUserName },
                    { "Год:", YearLine }, { "Месяц:", MonthLine } };
                // Layout: the title is at B2 and the four label/value lines fill B4:C7. TableRow
                // is then 8 and becomes 9 after the blank row, so the headers go to row 9 and the
                // data starts at row 10, beginning in column B.
                int TableRow = 4;
                for (int i = 0; i < Lines.GetLength(0); i++, TableRow++)
                {
                    sheet.Range["B" + TableRow, "B" + TableRow].Value2 = Lines[i, 0];
                    sheet.Range["C" + TableRow, "C" + TableRow].Value2 = Lines[i, 1];
                }
                TableRow++;

                // The progress total counts header cells plus data cells. For example, 33 columns
                // and 10 meters give 33 * 11 = 363. Done grows by one per data cell.
                double Total = Header.Count * (Rows.Count + 1);
                double Done = 0;
                for (int i = 0; i < Header.Count && !epw.IsCanceled; i++)
                {
                    // The sheet is filled column by column: the header cell first, then that
                    // column's data cells below it, then AutoFit for the column.
                    aRange = sheet.Cells[TableRow, 2 + i];
                    aRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                    aRange.Interior.Color = 14211288;
                    aRange.Value2 = Header[i];
                    for (int j = 0; j < Rows.Count && !epw.IsCanceled; j++)
                    {
                        aRange = sheet.Cells[TableRow + 1 + j, 2 + i];
                        // "@" is Excel's text format, so marks and serials are stored as text and
                        // are not converted to numbers or dates.
                        aRange.NumberFormat = "@";
                        aRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlRight;
                        aRange.Value2 = Rows[j][i];
                        epw.SetValue((int)(++Done / Total * 100.0));
                    }
                    aRange.EntireColumn.AutoFit();
                }
                // On cancel, the partly filled workbook is shown without borders and is not saved.
                if (epw.IsCanceled)
                {
                    epw.SetOK();
                    excelApp.Visible = true;
                    return;
                }
                // draw the borders
                aRange = sheet.Range[sheet.Cells[TableRow, 2], sheet.Cells[TableRow + Rows.Count, 1 + Header.Count]];
                // aRange spans from the header row to the last data row and from column 2 to
                // column 1 + Header.Count. For example, 33 headers give B through AH. Every outer
                // and inner border is set to a continuous line.
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = xlContinuous;
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = xlContinuous;
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = xlContinuous;
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = xlContinuous;
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = xlContinuous;
                aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = xlContinuous;
            }
            catch (Exception error)
            {
                // Any exception ends the export. The message goes to the progress window, and
                // Excel is shown with whatever was written.
                epw.SetError(error.Message);
                excelApp.Visible = true;
                return;
            }
            // The progress window is told the export has finished before the workbook is saved.
            epw.SetOK();
            StringBuilder timestr = new StringBuilder();
            // The file name is the reports folder, a backslash unless the folder already ends with
            // one, then dd_MM_yyyy_report_N, where N comes from ReportsCount. For example, count 3
            // gives a name ending in _report_3.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
                timestr.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            else
                timestr.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            // The counter advances even when saving fails, so the next export uses a new number.
            Main.ReportsCount++;
            try
            {
                // SaveAs is given only the file name and the access mode. A failed save is
                // ignored, and Excel is still shown.
                excelWorkbook.SaveAs(timestr.ToString(), System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                    System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            }
            catch (Exception)
            {
            }
            excelApp.Visible = true;
        }


        /// <summary>
        /// Runs the same selection checks as printing. ExcelExport then runs on a separate thread
        /// while the progress window, owned by the main window, is shown modally until it closes.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (Main.CountersList.ShowType.SelectedIndex)
            {
                case 0:
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    break;
                case 1:
                    if (Main.LastConsumer == 0)
                    {
                        MessageBox.Show("Потребитель не выбран");
                        return;
                    }
                    break;
                case 2:
                    if (Main.LastController == 0)
                    {
                        MessageBox.Show("Контроллер не выбран");
                        return;
                    }
                    break;
            }
            ExportProgressWnd pw = new ExportProgressWnd();
            pw.Owner = Main;
            Thread t = new Thread(new ParameterizedThreadStart(ExcelExport));
            t.Start(pw);
            pw.ShowDialog();
        }
    }
}
