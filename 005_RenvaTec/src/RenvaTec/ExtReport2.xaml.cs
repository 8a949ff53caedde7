/*
 * Shows load profiles for a set of metering points and exports them to Excel. On load, each
 * account point id in Counters is looked up through Main.db, and its description row goes into
 * CountersList, sorted by serial number. Selecting or clicking a row, or changing the end date,
 * reloads that point's active and reactive profile for the chosen date range into ProfileGraph.
 * The Excel button opens a modal progress window and runs ExcelExport on its own thread, which
 * writes every listed counter to one worksheet with a chart each, then saves the workbook into
 * Main.ReportsDir and shows Excel. The caller must set Main and Counters before the window loads.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Text;




namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для ExtReport2.xaml
    /// </summary>
    public partial class ExtReport2 : Window
    {
        /// <summary>
        /// These are the integer values of Excel's border-index, line-style and border-weight
        /// enumerations, so they can be passed to interop calls as plain ints.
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
        /// Owner window that supplies the database (db), the report folder (ReportsDir) and the
        /// running report number (ReportsCount); it is dereferenced on load, so it must be assigned
        /// before the window is shown.
        /// </summary>
        public MainWindow Main;
        /// <summary>
        /// Account point ids to list; they are read only once, in Window_Loaded.
        /// </summary>
        public List<int> Counters = new List<int>();

        public ExtReport2()
        {
            InitializeComponent();
            // Starts the graph in line mode; ExcelExport later reads ProfileGraph.Gistogram, so
            // the mode chosen here or by the buttons decides the exported chart type.
            ProfileGraph.ShowLine();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < Counters.Count; i++)
            {
                // Fetches one descriptive row per account point: comment, id, consumer name,
                // counter serial and model, controller serial, and an address. The address starts
                // from the Group named by Address_id and climbs up to four parents through
                // Group_Group links with Relation 0, then joins the names top-down with ", ".
                // PostgreSQL ARRAY_TO_STRING drops NULL elements, so a shorter chain gives fewer
                // parts.
                System.Data.DataTable dt = Main.db.Query("select  \"Comment\", \"AccountPoint\".\"id\",\r\n" +
        "\t\t(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
        "(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n" +
        "(\r\n" +
        "select \r\n" +
        "\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n" +
        "\t\t\"Name3\",\r\n" +
        "\t\t\"Name2\",\r\n" +
        "\t\t\"Name1\",\r\n" +
        "\t\t\"Name0\"\r\n" +
        "\tfrom\r\n" +
        "\t(\r\n" +
        "\tselect \r\n" +
        "\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n" +
        "\t\t\"Name2\",\r\n" +
        "\t\t\"Name1\",\r\n" +
        "\t\t\"Name0\",\r\n" +
        "\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n" +
        "\tfrom\r\n" +
        "\t\t(\r\n" +
        "\t\tselect \r\n" +
        "\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n" +
        "\t\t\t\"Name1\",\r\n" +
        "\t\t\t\"Name0\",\r\n" +
        "\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n" +
        "\t\tfrom\r\n" +
        "\t\t\t(\r\n" +
        "\t\t\tselect\r\n" +
        "\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n" +
        "\t\t\t\t\"Name0\",\r\n" +
        "\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n" +
        "\t\t\tfrom\r\n" +
        "\t\t\t\t(\r\n" +
        "\t\t\t\tselect\r\n" +
        "\t\t\t\t\t\"Name\" as \"Name0\",\r\n" +
        "\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n" +
        "\t\t\t\tfrom\r\n" +
        "\t\t\t\t\t\"Group\"\r\n" +
        "\t\t\t\twhere\r\n" +
        "\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n" +
        "\t\t\t\t) as \"LQ0\"\r\n" +
        "\t\t\t) as \"LQ2\"\r\n" +
        "\t\t) as \"LQ3\"\r\n" +
        "\t) as \"LQ4\"\r\n" +
        ") as \"LQ5\"\r\n" +
        ") as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
        "\t\t(select \"Model\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Model\",\r\n" +
        "\t\t(select \"Serial\" from \"Controller\" where \"AccountPoint\".\"Controller_id\"=\"Controller\".\"id\") as \"Controller\"\r\n" +
       "\tfrom \"AccountPoint\" where \"id\"=" + Counters[i]);
                // Ids with no matching AccountPoint row are skipped. Only the first row is added,
                // as a DataRowView, so later code can read columns such as "id" and "Serial" by
                // name.
                if (dt.Rows.Count != 0)
                {
                    CountersList.Items.Add(dt.DefaultView[0]);
                }
            }

            // Mix mode is switched on in both areas because every later update passes two series
            // (active and reactive) through SetDatumInMixMode.
            ProfileGraph.LineArea.MixMode = true;
            ProfileGraph.GistArea.MixMode = true;
            // The sort applies to the items view, so the indices used by ExcelExport follow serial
            // order rather than the order of Counters.
            CountersList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Serial", System.ComponentModel.ListSortDirection.Ascending));
        }


        private void ProfileShowLine_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.ShowLine();
        }

        private void ProfileShowGist_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.ShowGistogram();
        }

        /// <summary>
        /// Loads both profiles of the selected account point for the picked date range and hands
        /// them to the graph. It ignores sender and e, which lets other handlers call it with
        /// nulls.
        /// </summary>
        private void CountersList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The guard covers a cleared selection and calls made from the mouse-up or date
            // handlers before anything is selected.
            if (CountersList.SelectedItem == null) return;

            System.Data.DataRow DR = (CountersList.SelectedItem as System.Data.DataRowView).Row;
            // Unboxing with (int) requires the "id" column to come back as a 32-bit integer; any
            // other numeric type would throw here.
            int Counter = (int)DR["id"];
            // When no date is picked, the month the calendar is showing (DisplayDate) is used as
            // the bound instead.
            DateTime dt1 = (FromDate.SelectedDate??FromDate.DisplayDate);
            DateTime dt2 = (TillDate.SelectedDate ?? TillDate.DisplayDate);
            StringBuilder createdt = new StringBuilder();
            StringBuilder till = new StringBuilder();
            createdt.AppendFormat("{0:D4}-{1:D2}-{2:D3}", dt1.Year, dt1.Month, dt1.Day);
            till.AppendFormat("{0:D4}-{1:D2}-{2:D3}", dt2.Year, dt2.Month, dt2.Day);
            // The dates are inserted as yyyy-MM-dd text in the invariant culture, so the SQL does
            // not depend on the current culture's date format. The
            // bounds compare whole days and include both ends.
            System.Data.DataTable dac = Main.db.Query("SELECT * FROM \"ProfileAC\" WHERE \"AccountPoint\"=" +
                Counter + " AND DATE(\"Date\")>=DATE('" +
                    dt1.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') AND DATE(\"Date\")<=DATE('" + dt2.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') ORDER BY \"Date\"");

            System.Data.DataTable dtp = Main.db.Query("SELECT * FROM \"ProfileRC\" WHERE \"AccountPoint\"=" +
                Counter + " AND DATE(\"Date\")>=DATE('" +
                    dt1.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') AND DATE(\"Date\")<=DATE('" + dt2.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') ORDER BY \"Date\"");
            // Each point uses the reading time in ticks as X and the value as Y. For example, two
            // readings 30 minutes apart differ in X by 30*60*10,000,000 = 18,000,000,000. Both
            // date and value pass through ToString and Parse, which use the current culture.
            List<Point> ac = new List<Point>();
            for (int i=0; i<dac.Rows.Count; i++)
            {
                DateTime vdt = DateTime.Parse(dac.Rows[i]["Date"].ToString());
                Double acl = (double)vdt.Ticks;
                Double acv = double.Parse(dac.Rows[i]["Value"].ToString());
                ac.Add(new Point(acl, acv));
            }
            // Units and title are reset on every load, so they stay correct whatever the graph
            // showed before.
            ProfileGraph.Scale.ScaleTitle = "кВт";
            ProfileGraph.LineArea.Units = "кВт";
            ProfileGraph.GistArea.Units = "кВт";
            ProfileGraph.GraphTitle.Text = "Профиль активной/реактивной нагрузки";
            List<Point> pc = new List<Point>();
            for (int i=0; i<dtp.Rows.Count; i++)
            {
                DateTime vdt = DateTime.Parse(dtp.Rows[i]["Date"].ToString());
                Double posl = vdt.Ticks;
                Double posv = double.Parse(dtp.Rows[i]["Value"].ToString());
                pc.Add(new Point(posl, posv));
            }
            // The timeline is moved only when active rows exist; with an empty result it keeps its
            // previous position.
            if (dac.Rows.Count>0) { 
            ProfileGraph.TimeLine.Now = DateTime.Parse(dac.Rows[0]["Date"].ToString());
            }

            ProfileGraph.SetDatumInMixMode(ac, pc);
           
        }

        /// <summary>
        /// A click on the already-selected item raises no SelectionChanged, so mouse-up forces a
        /// reload. A click that does change the selection therefore loads twice.
        /// </summary>
        private void CountersList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CountersList_SelectionChanged(null, null);
        }

        /// <summary>
        /// A new end date reloads the current counter with the new range.
        /// </summary>
        private void TillDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CountersList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Runs on a worker thread with an ExportProgressWnd as its argument and reports through
        /// SetValue, SetError and SetOK. Every exit path, whether error, cancel or finish, makes
        /// Excel visible; a workbook is saved only after all counters are written.
        /// </summary>
        private void ExcelExport(object obj)
        {
            ExportProgressWnd wnd = (ExportProgressWnd)obj;
            // Start Excel and get Application object.
            Microsoft.Office.Interop.Excel.Application oXL = null;

            // Creating the COM Application throws when Excel is not registered; any exception
            // becomes null and is reported as an error.
            try
            {
                oXL = new Microsoft.Office.Interop.Excel.Application();
            }
            catch (Exception )
            {
                oXL = null;
            }
            if (oXL == null)
            {
                wnd.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
                return;
            }


            Microsoft.Office.Interop.Excel.Workbook oWB;
            Microsoft.Office.Interop.Excel.Worksheet oSheet;

            // Add table headers going cell by cell.

            StringBuilder sb1, sb2;
            try
            {
                // This is set before Workbooks.Add so the new workbook gets three sheets; only the
                // first is written.
                oXL.SheetsInNewWorkbook = 3;
                // Get a new workbook.
                oWB = oXL.Workbooks.Add(Type.Missing);
                oSheet =  oWB.Worksheets[1] ;
                TaskMeasureConverter mc = new TaskMeasureConverter();
                DateTime dt1 = DateTime.Now;
                DateTime dt2 = DateTime.Now;
                // The date pickers belong to the UI thread, so their values are read through
                // Dispatcher.Invoke, which blocks until the delegate has run there.
                this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
                {
                    dt1 = (FromDate.SelectedDate ?? FromDate.DisplayDate);
                    dt2 = (TillDate.SelectedDate ?? TillDate.DisplayDate);
                });
                sb1 = new StringBuilder();
                // The dd.MM.yyyy strings are used only in the chart titles.
                sb1.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dt1);
                sb2 = new StringBuilder();
                sb2.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dt2);
                // Each counter gets a block whose header row is rowstart after the +2 below, with
                // data starting one row lower. For example, the first counter has its header in
                // row 4 and 96 rows in rows 5–100; rowstart then becomes 4+96+2=102, and the next
                // block's header lands in row 104.
                int rowstart = 2;
                double max_progress = 0.0;
                for (int i = 0; i < CountersList.Items.Count; i++)
                {

                    System.Data.DataRow DR = (CountersList.Items[i] as System.Data.DataRowView).Row;
                    Microsoft.Office.Interop.Excel.Range dc = oSheet.Range["B" + (2 + 16 * i), "B" + (2 + 20 * i)];
                    string chartTitle = "Профиль активной/реактивной нагрузки для счетчика № " + DR["Serial"] + ". Период с "
                        + sb1.ToString() + " до " + sb2.ToString();
                    rowstart += 2;

                    int Counter = (int)DR["id"];
                    DateTime Begin = DateTime.Now;
                    DateTime End = DateTime.Now;
                    // The date range is read again for each counter, again through the UI thread.
                    this.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
                    {
                        Begin = (FromDate.SelectedDate ?? FromDate.DisplayDate);
                        End = (TillDate.SelectedDate ?? TillDate.DisplayDate);

                    });
                    System.Data.DataTable dac = Main.db.Query("SELECT * FROM \"ProfileAC\" WHERE \"AccountPoint\"=" +
                        Counter + " AND DATE(\"Date\")>=DATE('" +
                            Begin.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') AND DATE(\"Date\")<=DATE('" +End.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') ORDER BY \"Date\"");

                    System.Data.DataTable dtp = Main.db.Query("SELECT * FROM \"ProfileRC\" WHERE \"AccountPoint\"=" +
                        Counter + " AND DATE(\"Date\")>=DATE('" +
                           Begin.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') AND DATE(\"Date\")<=DATE('" + End.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "') ORDER BY \"Date\"");

                    StringBuilder sb = new StringBuilder();

                    double progress_ = 0.0;
                    if (max_progress==0)
                    {
                        // The progress scale is fixed from the first counter that has active rows,
                        // using integer arithmetic. For example, with 96 rows and 3 counters it is
                        // 4*96*3/5 = 230. While the count is zero, it is recomputed for the next
                        // counter.
                        max_progress = 4* dac.Rows.Count* CountersList.Items.Count/5;
                    }
                    // This pass writes column C (values) and then column D (dates) from the active
                    // profile, one cell at a time.
                    for (int j = 0; j < 2  && !wnd.IsCanceled; j++)
                    {
                        int rows_num = dac.Rows.Count;
                        sb.Clear();
                        // Adding j to 'C' gives the column letter, C then D. The header row is
                        // rowstart.
                        sb.AppendFormat("{0}{1:D}", (char)((int)'C' + j), rowstart);
                        dc = oSheet.Range[sb.ToString(), sb.ToString()];
                        dc.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        dc.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        if (j == 0)
                        {
                            dc.Value2 = "Value";
                        }
                        else
                        {
                            dc.Value2 = "Date";
                        }

                        for (int k = 0; k < rows_num && !wnd.IsCanceled; k++)
                        {
                            sb.Clear();
                            sb.AppendFormat("{0}{1:D}", (char)((int)'C' + j), rowstart + k + 1);
                            dc = oSheet.Range[sb.ToString(), sb.ToString()];


                            string sv = "";
                            if (j == 0)
                            {
                                sv = dac.Rows[k]["Value"].ToString();
                            }
                            else
                            {
                                sv = dac.Rows[k]["Date"].ToString();
                            }
                            // Each cell is first given the raw text under text format. The value
                            // column then switches to three decimals and stores the parsed number,
                            // and the date column keeps the string under Excel's system long-date
                            // format. A value of "-1" leaves the cell blank in both columns.
                            dc.NumberFormat = "@";
                            dc.Value2 = sv;
                            if (j == 0)
                            {
                                dc.NumberFormat = "0.000";
                                if (sv == "-1")
                                {
                                    dc.Value2 = "";
                                } else { 
                                dc.Value2 = double.Parse(sv);
                                }
                            }
                            else
                            {
                                dc.NumberFormat = @"[$-F800]dddd, mmmm dd, yyyy";
                                if (sv == "-1")
                                {
                                    dc.Value2 = "";
                                }
                                else { 
                                dc.Value2 =  sv;
                                }
                            }
                          
                            dc.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlRight;
                            dc.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                            // Progress grows by one per written cell across all counters, so the
                            // percentage is relative to the scale fixed above.
                            progress_++;
                            wnd.SetValue((int)(progress_ / max_progress * 100.0));
                        }
                        // dc is the last cell written in this column, so AutoFit applies to the
                        // whole of that column.
                        dc.EntireColumn.AutoFit();

                        // On cancel, Excel is shown with whatever has been written so far, and the
                        // method returns without saving or changing ReportsCount.
                        if (wnd.IsCanceled)
                        {
                            wnd.SetOK();
                            oXL.Visible = true;
                            return;
                        }
                    }
                    // This pass is the same as the one above but writes the reactive profile into
                    // columns E (values) and F (dates).
                    for (int j = 0; j < 2 && !wnd.IsCanceled; j++)
                    {
                        int rows_num = dtp.Rows.Count ;
                        sb.Clear();
                        sb.AppendFormat("{0}{1:D}", (char)((int)'E' + j), rowstart);
                        dc = oSheet.Range[sb.ToString(), sb.ToString()];
                        dc.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        dc.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        if (j == 0)
                        {
                            dc.Value2 = "Value";
                        }
                        else
                        {
                            dc.Value2 = "Date";
                        }

                        for (int k = 0; k < rows_num && !wnd.IsCanceled; k++)
                        {
                            sb.Clear();
                            sb.AppendFormat("{0}{1:D}", (char)((int)'E' + j), rowstart + k + 1);
                            dc = oSheet.Range[sb.ToString(), sb.ToString()];


                            string sv = "";
                            if (j == 0)
                            {
                                sv = dtp.Rows[k]["Value"].ToString();
                            }
                            else
                            {
                                sv = dtp.Rows[k]["Date"].ToString();
                            }
                            dc.NumberFormat = "@";
                            dc.Value2 = sv;
                            if (j == 0)
                            {
                                dc.NumberFormat = "0.000";
                                if (sv == "-1")
                                {
                                    dc.Value2 = "";
                                } else { 
                                dc.Value2 = double.Parse(sv);
                                }
                            }
                            else
                            {
                                dc.NumberFormat = @"[$-F800]dddd, mmmm dd, yyyy";
                                if (sv == "-1")
                                {
                                    dc.Value2 = "";
                                }
                                else { 
                                dc.Value2 =  sv;
                                }
                            }
                            dc.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlRight;
                            dc.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                            progress_++;
                            wnd.SetValue((int)(progress_ / max_progress * 100.0));
                        }
                        dc.EntireColumn.AutoFit();

                        if (wnd.IsCanceled)
                        {
                            wnd.SetOK();
                            oXL.Visible = true;
                            return;
                        }
                    }

                    sb.Clear();
                    // The block from B2 through column G at the last active row gets a white font,
                    // hiding the numbers on screen; the chart series below still read them.
                    sb.AppendFormat("{0}{1:D}", (char)((int)'G'), (rowstart + dac.Rows.Count));
                    dc = oSheet.Range["B2", sb.ToString()];
                   dc.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                    Microsoft.Office.Interop.Excel.ChartObjects charts = (oSheet.ChartObjects(Type.Missing) as Microsoft.Office.Interop.Excel.ChartObjects);
                    // One chart per counter is stacked vertically and sized like ProfileGraph.
                    // With a graph height of 300, chart 0 sits at top 50 and chart 1 at top 400.
                    Microsoft.Office.Interop.Excel.ChartObject mchart = charts.Add(50.0, (ProfileGraph.ActualHeight + 50.0) * (double)i + 50.0, (ProfileGraph.ActualWidth), (ProfileGraph.ActualHeight));
                    mchart.Activate();
                  Microsoft.Office.Interop.Excel.Chart chart = oWB.ActiveChart;
                    // The chart type follows the graph's current mode: columns for histogram,
                    // lines otherwise.
                    if (ProfileGraph.Gistogram)
                    {
                        chart.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlColumnClustered;
                    }
                    else
                    {
                        chart.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlLine;
                    }
                    chart.HasTitle = true;
                    chart.ChartTitle.Text = chartTitle;
                    // The title font size is 12, the value of that constant.
                    chart.ChartTitle.Font.Size = xlInsideHorizontal;
                    // Two series are always added, active then reactive; a series whose profile is
                    // empty keeps no ranges.
                    Microsoft.Office.Interop.Excel.SeriesCollection scoll = ((Microsoft.Office.Interop.Excel._Chart)oXL.ActiveChart).SeriesCollection(Type.Missing) as Microsoft.Office.Interop.Excel.SeriesCollection;
                    Microsoft.Office.Interop.Excel.Series oseries = scoll.NewSeries();
                    oseries.Name = "Активная нагрузка";
                    if (dac.Rows.Count > 0) { 
                    // For a block with rowstart 4 and 96 rows, X comes from D5:D100 and Y from
                    // C5:C100.
                    oseries.XValues = oSheet.Range["D" + (rowstart + 1).ToString(), "D" + (rowstart + dac.Rows.Count).ToString()];
                    oseries.Values = oSheet.Range["C" + (rowstart + 1).ToString(), "C" + (rowstart + dac.Rows.Count).ToString()];
                   }
                    oseries = scoll.NewSeries();
                    oseries.Name = "Реактивная нагрузка";
                    if (dtp.Rows.Count > 0)
                    {
                        oseries.XValues = oSheet.Range["F" + (rowstart + 1).ToString(), "F" + (rowstart + dtp.Rows.Count).ToString()];
                        oseries.Values = oSheet.Range["E" + (rowstart + 1).ToString(), "E" + (rowstart + dtp.Rows.Count).ToString()];
                    }
                    // The next block starts two rows below the longer of the two profiles.
                    rowstart += Math.Max(dtp.Rows.Count, dac.Rows.Count)+2;
                }
            }
            catch (Exception ex)
            {
                // Any interop or parse error ends the export with its message and shows Excel
                // unsaved.
                wnd.SetError(ex.Message);
                oXL.Visible = true;
                return;
            }
            // The progress window is told the export finished before the save is attempted.
            wnd.SetOK();
            // Save the sheet.
            StringBuilder filename_to_save = new StringBuilder();
            // A backslash is added only when ReportsDir doesn't already end with one. The name is
            // day_month_year_report_N, built from the current time and ReportsCount.
            if (Main.ReportsDir[Main.ReportsDir.Length-1]=='\\')
            {
                filename_to_save.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            }
            else
            {
                filename_to_save.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            }
            // The report number advances before SaveAs, whether or not the save then succeeds.
            Main.ReportsCount++;
            try
            {
                // Only the file name and access mode are given; the other arguments are left to
                // Excel. Any save error is swallowed, and Excel is shown anyway.
                oWB.SaveAs(filename_to_save.ToString(),
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing);

            }
            catch (Exception )
            {

            }
            oXL.Visible = true;
        }

        /// <summary>
        /// Nothing happens when the list is empty; otherwise the export starts on a new thread with
        /// the progress window as its argument.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CountersList.Items.Count == 0) return;
            ExportProgressWnd wnd = new ExportProgressWnd();
            wnd.Owner = Main;
              
               
            
            System.Threading.Thread thr = new System.Threading.Thread(ExcelExport);
            thr.Start(wnd) ;
            // ShowDialog blocks this handler until the progress window closes, while the export
            // thread keeps updating it.
            wnd.ShowDialog();
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
