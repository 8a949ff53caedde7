/*
 * Builds a meter-reading summary report for one consumer, or for every consumer in a group, on a
 * chosen date, and shows it in the Report control. Window_Loaded sets up a two-level column header
 * whose bindings name the column aliases of the SQL query that Button_Click runs. That query's
 * DataTable becomes Report.DataContext. Excel export and printing do not query again: they read
 * the rows and the visible header nodes that Report already holds. ConsumerId and ConsumerGroupId
 * hold the current selection (-1 for none) and Main supplies the database, so Main must be
 * assigned before any handler that queries runs.
 */
using System;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Data;
using System.Reflection;
using Loya.Dameer;

namespace RenvaTec
{   
    /// <summary>
    /// Логика взаимодействия для SummaryReport.xaml
    /// </summary>
    public partial class SummaryReport : Window
    {
        private const int xlDiagonalDown = 5;
        private const int xlDiagonalUp = 6;
        private const int xlEdgeLeft = 7;
        /// <summary>
        /// Assigned in ExcelExport as the LineStyle of each of the six border edges drawn around
        /// the exported header and data block.
        /// </summary>
        private const int xlContinuous = 1;
        private const int xlThin = 2;
        private const int xlEdgeTop = 8;
        private const int xlEdgeBottom = 9;
        private const int xlEdgeRight = 10;
        private const int xlInsideVertical = 11;
        private const int xlInsideHorizontal = 12;

        /// <summary>
        /// Set only by GroupBtn_Click from the browse dialog. Button_Click, ExcelBtn_Click and
        /// PrintBtn_Click stop with an error on the group path while it is still -1. Its value is
        /// pasted straight into the group query's SQL text, and the Excel worker thread reads it
        /// directly.
        /// </summary>
        public int ConsumerGroupId = -1;
        /// <summary>
        /// Set only by ConsumerBtn_Click. The consumer path of every handler refuses to run while
        /// it is -1. The build and print queries concatenate it into SQL text, while ExcelExport
        /// passes it as a Npgsql parameter.
        /// </summary>
        public int ConsumerId = -1;
        /// <summary>
        /// Owning main window, null until the caller assigns it. This class dereferences it for db,
        /// g_gnc, ReportsDir and ReportsCount, and sets it as the owner of the export progress
        /// window.
        /// </summary>
        public MainWindow Main = null;
        public SummaryReport()
        {
            // Loads the XAML that creates the controls used below: Report, ReportDate, GroupCheck,
            // ConsumerCheck, GroupEdt and ConsumerEdt. No handler may touch them before this call.
            InitializeComponent();
        }

        /// <summary>
        /// Defines the report columns once, when the window loads. Nothing is queried here: the
        /// grid stays empty until Button_Click assigns a DataContext.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MyEmptyMeasureConverter c_empty = new MyEmptyMeasureConverter();
            MyDateConverter c_date = new MyDateConverter();
            // Every top-level leaf column receives rows (150) as its third argument and every
            // group node receives rows - 23 = 127. Leaf columns pass 2 as the fifth argument,
            // where group nodes and sub-columns pass 1. PutNode and CreateNode later span each
            // node over Node.Rows header rows.
            int rows = 150;
            // Every binding path must equal a column alias in the SELECT of Button_Click, such as
            // Consumer, Address, Serial, T1 to T5, Sum, EnergyRC or UA. ExcelExport and
            // PrintBtn_Click read these same paths back from DisplayMemberBinding to index the
            // DataRowView. Renaming one side alone leaves that column empty in the grid and breaks
            // the lookup in export and print.
            Report.AddColumn("Потребитель", 23, rows, Orientation.Vertical,2, new Binding("Consumer"), "Потребитель");
            Report.AddColumn("Адрес", 23, rows, Orientation.Vertical, 2, new Binding("Address"), "Адрес");
            Report.AddColumn("Серийный номер", 23, rows, Orientation.Vertical, 2, new Binding("Serial"), "Серийный номер");

            // A group node has no binding of its own: its data columns come only from its
            // sub-columns. Its orientation only changes how the header text is drawn. PutNode
            // rotates Vertical headers by 90 degrees in Excel and CreateNode by -90 in print.
            CMultiHeaderListView.CHeaderNode active_consumed = Report.AddColumn("Энергия активная\nпотребленная", 50, rows-23, Orientation.Horizontal, 1);
            // One MyEmptyMeasureConverter instance, c_empty, is shared by every numeric binding
            // below, so any change to it affects all measurement columns together.
            active_consumed.AddSubColumn("Т1", Orientation.Horizontal,1, new Binding("T1") { Converter = c_empty }, "Энергия активная потребленная, T1");
            active_consumed.AddSubColumn("Т2", Orientation.Horizontal, 1, new Binding("T2") { Converter = c_empty }, "Энергия активная потребленная, T2");
            active_consumed.AddSubColumn("Т3", Orientation.Horizontal, 1, new Binding("T3") { Converter = c_empty }, "Энергия активная потребленная, T3");
            active_consumed.AddSubColumn("Т4", Orientation.Horizontal, 1, new Binding("T4") { Converter = c_empty }, "Энергия активная потребленная, T4");
            active_consumed.AddSubColumn("Т5", Orientation.Horizontal, 1, new Binding("T5") { Converter = c_empty }, "Энергия активная потребленная, T5");
            // Sum is the EnergyAC total. The query fetches it with the same date filter and
            // ordering as T1 to T5.
            active_consumed.AddSubColumn("Ʃ", Orientation.Horizontal, 1, new Binding("Sum") { Converter = c_empty }, "Энергия активная потребленная, суммарная");
            
            CMultiHeaderListView.CHeaderNode reactive_consumed = Report.AddColumn("Энергия реактивная\nпотребленная", 50, rows - 23, Orientation.Vertical, 1);
            // Each reactive, returned and power group holds a single Ʃ sub-column. In the query,
            // these values must come from the report day itself.
            reactive_consumed.AddSubColumn("Ʃ",Orientation.Horizontal,1, new Binding("EnergyRC") { Converter = c_empty }, "Энергия реактивная потребленная");
            
            CMultiHeaderListView.CHeaderNode reactive_returned = Report.AddColumn("Энергия реактивная\nотданная", 50, rows - 23, Orientation.Vertical, 1);
            reactive_returned.AddSubColumn("Ʃ",Orientation.Horizontal,1, new Binding("EnergyRT") { Converter = c_empty }, "Энергия реактивная отданная");
            
            CMultiHeaderListView.CHeaderNode active_returned = Report.AddColumn("Энергия активная\nотданная", 50, rows - 23, Orientation.Vertical, 1);
            active_returned.AddSubColumn("Ʃ", Orientation.Horizontal, 1, new Binding("EnergyAT") { Converter = c_empty }, "Энергия активная отданная");
            
            CMultiHeaderListView.CHeaderNode reactive_power = Report.AddColumn("Мгновенная\nмощность реактивная\nпотребленная", 50, rows - 23, Orientation.Vertical, 1);
            reactive_power.AddSubColumn("Ʃ", Orientation.Horizontal, 1, new Binding("PowerR") { Converter = c_empty }, "Мгновенная мощность реактивная потребленная");
            
            CMultiHeaderListView.CHeaderNode active_power = Report.AddColumn("Мгновенная\nмощность активная\nпотребленная", 50, rows - 23, Orientation.Vertical, 1);
            active_power.AddSubColumn("Ʃ", Orientation.Horizontal, 1, new Binding("PowerA") { Converter = c_empty }, "Мгновенная мощность активная потребленная");
            
            CMultiHeaderListView.CHeaderNode voltage = Report.AddColumn("Напряжение", 50, rows - 23, Orientation.Vertical, 1);
            // The phase sub-columns bind UA, UB and UC, which the query selects from the A, B and
            // C columns of Voltage.
            voltage.AddSubColumn("A", Orientation.Horizontal, 1, new Binding("UA") { Converter = c_empty }, "Напряжение, фаза A");
            voltage.AddSubColumn("B", Orientation.Horizontal, 1, new Binding("UB") { Converter = c_empty }, "Напряжение, фаза B");
            voltage.AddSubColumn("C", Orientation.Horizontal, 1, new Binding("UC") { Converter = c_empty }, "Напряжение, фаза C");
                
            CMultiHeaderListView.CHeaderNode current = Report.AddColumn("Ток", 50, rows - 23, Orientation.Horizontal, 1);
            current.AddSubColumn("A", Orientation.Horizontal, 1, new Binding("IA") { Converter = c_empty }, "Ток, фаза A");
            current.AddSubColumn("B", Orientation.Horizontal, 1, new Binding("IB") { Converter = c_empty }, "Ток, фаза B");
            current.AddSubColumn("C", Orientation.Horizontal, 1, new Binding("IC") { Converter = c_empty }, "Ток, фаза C");
            
            // Frequency is a stand-alone column spanning the full header height, and it uses the
            // same converter as the measurements.
            Report.AddColumn("Частота", 23, rows, Orientation.Vertical, 2, new Binding("F") { Converter = c_empty }, "Частота");
            
            // Date binds the timestamp of the EnergyAC reading that was chosen, shown through
            // c_date. It tells how old the energy values are when no reading exists on the report
            // day itself.
            Report.AddColumn("Дата", 23, rows, Orientation.Horizontal, 2, new Binding("Date") { Converter = c_date }, "Дата");
            
            // Refresh is called once, after every node and sub-column has been added.
            Report.Refresh();
        }

        /// <summary>
        /// Opens the group browser modally. Only a true result updates ConsumerGroupId and the text
        /// box, so cancelling keeps the previous selection.
        /// </summary>
        private void GroupBtn_Click(object sender, RoutedEventArgs e)
        {
            ConsumerGroupBrowseWnd wnd = new ConsumerGroupBrowseWnd();
            wnd.Main = Main;
            if (wnd.ShowDialog() == true)
            {
                ConsumerGroupId = wnd.SelectedId;
                GroupEdt.Text = wnd.SelectedConsumerGroup;
            }
        }

        /// <summary>
        /// Same pattern as GroupBtn_Click, for a single consumer.
        /// </summary>
        private void ConsumerBtn_Click(object sender, RoutedEventArgs e)
        {
            ConsumerBrowseWnd wnd = new ConsumerBrowseWnd();
            wnd.Main = Main;
            if (wnd.ShowDialog() == true)
            {
                ConsumerId = wnd.SelectedId;
                ConsumerEdt.Text = wnd.SelectedConsumer;
            }
        }

        /// <summary>
        /// Checks run in order: date, at least one mode, a confirmation when both modes are on,
        /// then the chosen id. The first failure shows a message and ends the handler, leaving the
        /// current DataContext unchanged.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (ReportDate.SelectedDate == null)
            {
                MessageBox.Show("Дата не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Both checkboxes are tested with != true, so an indeterminate (null) state counts as
            // unchecked.
            if (GroupCheck.IsChecked != true && ConsumerCheck.IsChecked != true)
            {
                MessageBox.Show("Не выбрано ни группы потребителя, ни потребителя, для которых строить отчет", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Answering Yes continues with the consumer path, because the branch below tests
            // ConsumerCheck first. No ends the handler.
            if (GroupCheck.IsChecked == true && ConsumerCheck.IsChecked == true)
            {
                if (MessageBox.Show("Выбраны и группа потребителя и потребитель, построить отчет для выбранного потребителя?", "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                {
                    return;
                }
            }
            // Выбран потребитель
            if (ConsumerCheck.IsChecked == true)
            {
                if (ConsumerId == -1)
                {
                    MessageBox.Show("Потребитель не выбран", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // This pre-check only confirms that the consumer row exists. A null result is
                // treated as a database failure, and zero rows clears the grid instead of running
                // the large query.
                System.Data.DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"="+ConsumerId);
                if (dt == null)
                {
                    MessageBox.Show("Ошибка обращения к базе данных");
                    return;
                }
                if (dt.Rows.Count == 0)
                {
                    // Setting DataContext to null empties the grid, so the report no longer shows
                    // a previous consumer's rows.
                    Report.DataContext = null;
                    return;
                }
                // The query below returns one row per AccountPoint of the consumer. Every other
                // column is a correlated subquery taking the newest row by Date, with limit 1.
                // EnergyAC values and Date use DATE(Date) <= report date, so they show the last
                // reading on or before that day. Current, Voltage, EnergyRC, EnergyRT, EnergyAT,
                // PowerA, PowerR and Frequency require DATE(Date) = report date, so they are NULL
                // when that day has no reading.
                DateTime dt1 = ReportDate.SelectedDate ?? ReportDate.DisplayDate;
                // The literal is year-month-day without zero padding, so a one-digit month or day
                // stays one digit. It is then passed to SQL DATE() inside quotes.
                string date = "'" + dt1.Year + "-" + dt1.Month + "-" + dt1.Day + "'";
                // Each metering point's address is built by walking the group tree up from its
                // Address_id, at most five levels. Names are joined with ", " from the top level
                // down. Every step filters on Relation = 0.
                Report.DataContext = Main.db.Query("select  \r\n" +
"(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
"(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n" +
"(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n" +
"\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n" +
"\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n" +
"\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n" +
"\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n" +
"\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n" +
"\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n" +
"\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
"(select \"Sum\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"Sum\",\r\n" +
"(select \"T1\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"T1\",\r\n" +
"(select \"T2\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"T2\",\r\n" +
"(select \"T3\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"T3\",\r\n" +
"(select \"T4\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"T4\",\r\n" +
"(select \"T5\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE("+date+") order by \"Date\" desc limit 1 offset 0) as \"T5\",\r\n" +
"(select \"Date\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"Date\",\r\n" +
 "(select \"A\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IA\",\r\n" +
 "(select \"B\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IB\",\r\n" +
 "(select \"C\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IC\",\r\n" +
 "(select \"A\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UA\",\r\n" +
 "(select \"B\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UB\",\r\n" +
 "(select \"C\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UC\",\r\n" +
 "(select \"Sum\" from \"EnergyRC\" where \"EnergyRC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyRC\",\r\n" +
 "(select \"Sum\" from \"EnergyRT\" where \"EnergyRT\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyRT\",\r\n" +
 "(select \"Sum\" from \"EnergyAT\" where \"EnergyAT\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyAT\",\r\n" +
 "(select \"Consumed\" from \"PowerA\" where \"PowerA\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"PowerA\",\r\n" +
 "(select \"Consumed\" from \"PowerR\" where \"PowerR\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"PowerR\",\r\n" +
 "(select \"Value\" from \"Frequency\" where \"Frequency\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"F\"\r\n" +
"from \"AccountPoint\" where \"Consumer_id\"=" + ConsumerId);
            }
            // Выбрана группа
            else
            {
                // Group path, reached when ConsumerCheck is not checked. At this point GroupCheck
                // must be checked, because the earlier checks returned otherwise.
                if (ConsumerGroupId == -1)
                {
                    MessageBox.Show("Группа потребителя не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DateTime curDate = ReportDate.SelectedDate ?? ReportDate.DisplayDate;
                // Built the same way as the consumer path's date literal.
                string date = "'" + curDate.Year + "-" + curDate.Month + "-" + curDate.Day + "'";
                // Same column list and aliases as the consumer query, so any column change must be
                // made in both. Only the final WHERE differs. It takes the Object_id of Element
                // rows with Type = 0 that are linked through Group_Element to exactly this group
                // id, so only direct members of the group are included. Unlike the consumer path,
                // the result goes to DataContext without a null or empty check.
                Report.DataContext = Main.db.Query("select  (select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
"(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n" +
"(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n" +
"\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n" +
"\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n" +
"\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n" +
"\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n" +
"\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n" +
"\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n" +
"\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
"(select \"Sum\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"Sum\",\r\n" +
"(select \"T1\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"T1\",\r\n" +
"(select \"T2\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"T2\",\r\n" +
"(select \"T3\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"T3\",\r\n" +
"(select \"T4\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"T4\",\r\n" +
"(select \"T5\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"T5\",\r\n" +
"(select \"Date\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\"  and DATE(\"Date\")<=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"Date\",\r\n" +
 "(select \"A\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IA\",\r\n" +
 "(select \"B\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IB\",\r\n" +
 "(select \"C\" from \"Current\" where \"Current\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"IC\",\r\n" +
 "(select \"A\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UA\",\r\n" +
 "(select \"B\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UB\",\r\n" +
 "(select \"C\" from \"Voltage\" where \"Voltage\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"UC\",\r\n" +
 "(select \"Sum\" from \"EnergyRC\" where \"EnergyRC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyRC\",\r\n" +
 "(select \"Sum\" from \"EnergyRT\" where \"EnergyRT\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyRT\",\r\n" +
 "(select \"Sum\" from \"EnergyAT\" where \"EnergyAT\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"EnergyAT\",\r\n" +
 "(select \"Consumed\" from \"PowerA\" where \"PowerA\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"PowerA\",\r\n" +
 "(select \"Consumed\" from \"PowerR\" where \"PowerR\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"PowerR\",\r\n" +
 "(select \"Value\" from \"Frequency\" where \"Frequency\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")=DATE(" + date + ") order by \"Date\" desc limit 1 offset 0) as \"F\"\r\n" +
"from \"AccountPoint\" where \"Consumer_id\" in(\r\nselect \"Object_id\" from \"Element\" WHERE \"Type\"=0 AND \"id\" in (select \"Element_id\" from \"Group_Element\" WHERE \"Group_id\"="+ConsumerGroupId+")\r\n);");
            }
        }

        /// <summary>
        /// Repeats Button_Click's validation but builds no query. The export uses whatever rows
        /// Report currently shows, so the user must press the build button first to get data for
        /// the selected date.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ReportDate.SelectedDate == null)
            {
                MessageBox.Show("Дата не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (GroupCheck.IsChecked != true && ConsumerCheck.IsChecked != true)
            {
                MessageBox.Show("Не выбрано ни группы потребителя, ни потребителя, для которых строить отчет", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (GroupCheck.IsChecked == true && ConsumerCheck.IsChecked == true)
            {
                if (MessageBox.Show("Выбраны и группа потребителя и потребитель, построить отчет для выбранного потребителя?", "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                {
                    return;
                }
            }
            if (ConsumerCheck.IsChecked == true)
            {
                if (ConsumerId == -1)
                {
                    MessageBox.Show("Потребитель не выбран", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                if (GroupCheck.IsChecked == true)
                {
                    if (ConsumerGroupId == -1)
                    {
                        // Only reached when GroupCheck is checked. With neither box checked, the
                        // earlier check has already returned.
                        MessageBox.Show("Группа не выбран", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }

            // The progress window is owned by Main and passed to the worker as the thread
            // argument. ExcelExport reports through SetValue, SetOK and SetError and polls
            // IsCanceled.
            ExportProgressWnd progress_wnd = new ExportProgressWnd();
            progress_wnd.Owner = Main;
            System.Threading.Thread export = new System.Threading.Thread(ExcelExport);
            // The thread must be started before ShowDialog, because ShowDialog blocks this handler
            // until the progress window closes.
            export.Start(progress_wnd);
            progress_wnd.ShowDialog();
        }

        /// <summary>
        /// Exports the report to Excel as printing does: the title, the group or consumer, the report
        /// date, the time and the user, then the multi-level header (PutNode) and the report rows
        /// (-1, no value, gives an empty cell). Runs on a worker thread; the window is read through
        /// Dispatcher. The workbook is saved in the reports folder.
        /// </summary>
        private void ExcelExport(object obj)
        {
            ExportProgressWnd epw = (ExportProgressWnd)obj;
            // If Excel cannot be created, the error is reported to the progress window and the
            // method returns before any workbook exists.
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            try
            {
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
                // Three sheets are created, and only the first one is written.
                excelApp.SheetsInNewWorkbook = 3;
                excelWorkbook = excelApp.Workbooks.Add(Type.Missing);
                // Excel collections are 1-based, so index 1 is the first sheet.
                Microsoft.Office.Interop.Excel.Worksheet sheet = excelWorkbook.Worksheets[1];
                Microsoft.Office.Interop.Excel.Range aRange = sheet.Range["B2", "B2"];
                aRange.Value2 = "Отчет по показаниям";
                aRange.Font.Size = 14;
                aRange.Font.Bold = true;

                bool ByConsumer = false;
                DateTime curDate = DateTime.Now;
                // The checkbox and the date picker belong to the UI thread, so they are read
                // through Dispatcher.Invoke. The defaults set above are replaced by the values
                // read there.
                Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
                {
                    ByConsumer = ConsumerCheck.IsChecked == true;
                    curDate = ReportDate.SelectedDate ?? ReportDate.DisplayDate;
                });
                // Layout: title in B2, label and value pairs in columns B and C from row 4. The
                // consumer or group goes in row 4, the report date in row 5, the creation time in
                // row 6 and the user in row 7. TableRow then advances by 2, so the header starts
                // at row 9.
                int TableRow = 4;
                if (ByConsumer)
                {
                    sheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Потребитель:";
                    // Rows[0] throws if the consumer no longer exists. The outer catch then turns
                    // that into SetError, and no file is saved.
                    sheet.Range["C" + TableRow, "C" + TableRow].Value2 = Main.db.Query("select \"Name\" from \"Consumer\" where \"id\"=@id", new Npgsql.NpgsqlParameter("id", ConsumerId)).Rows[0]["Name"].ToString();
                }
                else
                {
                    sheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Группа:";
                    // PrintBtn_Click uses the same Main.g_gnc.Convert call, so the group text
                    // matches between print and Excel.
                    sheet.Range["C" + TableRow, "C" + TableRow].Value2 = Main.g_gnc.Convert(ConsumerGroupId, null, null, null).ToString();
                }
                TableRow++;
                StringBuilder MyStr = new StringBuilder();
                // The report date as day.month.year with two-digit day and month.
                MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", curDate);
                sheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Отчет на:";
                sheet.Range["C" + TableRow, "C" + TableRow].Value2 = MyStr.ToString();
                TableRow++;
                MyStr.Clear();
                MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                sheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Время формирования:";
                sheet.Range["C" + TableRow, "C" + TableRow].Value2 = MyStr.ToString();
                TableRow++;
                sheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Пользователь:";
                // The user line shows ServerUserName from the application settings, not the
                // operating system account.
                sheet.Range["C" + TableRow, "C" + TableRow].Value2 = RenvaTec.Properties.Settings.Default.ServerUserName;
                TableRow += 2;

                // Header: the visible top-level nodes from left to right; the report rows go below
                // the tallest of them. The values follow the visible columns of the list.
                int HeaderRows = 0;
                System.Collections.Generic.List<string[]> Rows = new System.Collections.Generic.List<string[]>();
                // The header nodes, the grid columns and the items are UI objects, so all of them
                // are read in one Invoke. PutNode's Excel calls for the header therefore run on
                // the UI thread, and the data cells are written later on the worker thread.
                Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate ()
                {
                    // col is the offset from column B. Each visible top-level node adds the width
                    // PutNode returns, so the next node starts right after it.
                    int col = 0;
                    for (int i = 0; i < Report.Columns.Count; i++)
                    {
                        // Hidden top-level nodes are skipped entirely, and the nodes after them
                        // shift left.
                        if (Report.Columns[i].border.Visibility != Visibility.Visible) continue;
                        int rows = 0;
                        int cols = 0;
                        PutNode(sheet, Report.Columns[i], TableRow, col, ref rows, ref cols);
                        col += cols;
                        HeaderRows = Math.Max(HeaderRows, rows);
                    }
                    // Fields keeps, in grid order, the binding path of each grid column whose
                    // header node is visible and that has a DisplayMemberBinding. Data columns in
                    // the sheet therefore line up with the visible leaf headers.
                    GridView gv = (GridView)Report.PART_List.View;
                    System.Collections.Generic.List<string> Fields = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < gv.Columns.Count; i++)
                        if (Report.GetHeaderNode(i).border.Visibility == Visibility.Visible && gv.Columns[i].DisplayMemberBinding != null)
                            Fields.Add(((Binding)gv.Columns[i].DisplayMemberBinding).Path.Path);
                    // Each item becomes an array of strings. A value of exactly "-1" becomes an
                    // empty cell in every field, including Consumer, Address and Date, which
                    // PrintBtn_Click leaves as they are.
                    foreach (DataRowView Item in Report.PART_List.Items)
                    {
                        string[] Row = new string[Fields.Count];
                        for (int i = 0; i < Fields.Count; i++)
                            Row[i] = Item[Fields[i]].ToString() == "-1" ? "" : Item[Fields[i]].ToString();
                        Rows.Add(Row);
                    }
                });
                // Data starts below the tallest top-level node. With the header at row 9 and
                // HeaderRows = 2, the first data row is 11.
                TableRow += HeaderRows;
                // Rows are written cell by cell. Column 2 + i starts the data at B. Format "@"
                // makes Excel keep each value as text. Progress is the rounded-down percentage of
                // rows done: after row 3 of 8, (3 * 100.0 / 8) = 37.5 gives 37.
                for (int j = 0; j < Rows.Count && !epw.IsCanceled; j++)
                {
                    for (int i = 0; i < Rows[j].Length; i++)
                    {
                        aRange = sheet.Cells[TableRow + j, 2 + i];
                        aRange.NumberFormat = "@";
                        aRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlRight;
                        aRange.Value2 = Rows[j][i];
                    }
                    epw.SetValue((int)((j + 1) * 100.0 / Rows.Count));
                }
                // On cancel, the partial sheet is shown in Excel without borders and is not saved.
                // SetOK is called so the progress window can close.
                if (epw.IsCanceled)
                {
                    epw.SetOK();
                    excelApp.Visible = true;
                    return;
                }
                // Rows[0] is needed for the width, so borders are drawn only when there is data.
                // The range runs from the first header row to the last data row, across columns B
                // to 1 + field count. For example, 20 fields reach column 21, which is U.
                if (Rows.Count > 0)
                {
                    // draw the borders of the header and rows
                    aRange = sheet.Range[sheet.Cells[TableRow - HeaderRows, 2], sheet.Cells[TableRow + Rows.Count - 1, 1 + Rows[0].Length]];
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = xlContinuous;
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = xlContinuous;
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = xlContinuous;
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = xlContinuous;
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = xlContinuous;
                    aRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = xlContinuous;
                }
            }
            catch (Exception error)
            {
                // Any COM or query error ends up here. The message goes to the progress window,
                // Excel is made visible with whatever was written, and nothing is saved. excelApp
                // cannot be null here, because the earlier check returned.
                epw.SetError(error.Message);
                excelApp.Visible = true;
                return;
            }
            // The progress window is told OK before the save, so a slow or failing SaveAs does not
            // hold it open.
            epw.SetOK();
            // The workbook is saved in the reports folder as dd_MM_yyyy_report_N.
            StringBuilder timestr = new StringBuilder();
            // The file name is ReportsDir, a backslash if ReportsDir does not already end with
            // one, then the current day, month and year joined with underscores, _report_ and
            // ReportsCount.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
                timestr.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            else
                timestr.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            // The counter goes up even if the save below fails, so each export in the session gets
            // a new number.
            Main.ReportsCount++;
            try
            {
                // A failed save is ignored. Excel is still made visible below, so the workbook
                // stays open and unsaved.
                excelWorkbook.SaveAs(timestr.ToString(), Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                    Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
            }
            catch (Exception)
            {
            }
            excelApp.Visible = true;
        }

        /// <summary>
        /// Writes one header node and, recursively, its visible children, starting at sheet column
        /// B + col and row row. On return, cols holds the number of sheet columns the node covers
        /// and rows holds Node.Rows. The rows returned cover only this node's own level, not its
        /// children.
        /// </summary>
        public void PutNode(Microsoft.Office.Interop.Excel.Worksheet sheet, CMultiHeaderListView.CHeaderNode Node, int row, int col, ref int rows, ref int cols)
        {
            // cols starts at 1, so col + cols - 1 is the first free column for the next child. The
            // extra 1 is removed after the loop. For three visible leaf children: child 0 at col,
            // cols = 2, child 1 at col + 1, cols = 3, child 2 at col + 2, cols = 4, and after the
            // decrement cols = 3.
            cols = 1;
            rows = Node.Rows;
            if (Node.Children.Count != 0)
            {
                for (int i = 0; i < Node.Children.Count; i++)
                {
                    if (Node.Children[i].border.Visibility == Visibility.Visible)
                    {
                        int rows_0 = 0;
                        int cols_0 = 0;
                        // Children go directly below this node's own rows, at row + Node.Rows.
                        PutNode(sheet, Node.Children[i], rows + row, col + cols - 1, ref rows_0, ref cols_0);
                        cols = cols + cols_0;
                    }
                }
                cols -= 1;
            }
            StringBuilder attr = new StringBuilder();
            attr.Clear();
            // 66 is the character B, so offset 0 maps to column B. Single-letter arithmetic works
            // only while 66 + col + cols - 1 stays at or below Z. For example, col 3, row 9, cols
            // 3 and rows 1 give E9:G9.
            attr.AppendFormat("{0}{1:D}:{2}{3:D}", (char)(66 + col), row, (char)(66 + col + cols - 1), row + rows - 1);
            Microsoft.Office.Interop.Excel.Range range = sheet.Range[attr.ToString(), Type.Missing];
            range.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
            range.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
            // The merge covers the node's whole span, and alignment is set on the full range
            // before the text is written.
            range.Merge(Type.Missing);
            if (Node.Orientation == Orientation.Vertical)
            {
                range.Orientation = 90;
            }
            attr.Clear();
            attr.AppendFormat("{0}{1:D}", (char)(66 + col), row);
            range = sheet.Range[attr.ToString(), attr.ToString()];
            // The header text goes into the top-left cell, which Excel keeps as the value of the
            // merged area.
            range.Value2 = Node.Header;
        }
        /// <summary>
        /// Adds a one-paragraph cell to the end of row Row in the first row group. A missing row is
        /// added only once, so Row may be at most equal to the current row count. With 3 rows, Row
        /// 3 adds a fourth row, while Row 5 would be out of range.
        /// </summary>
        public TableCell AddCell(Table table, int Row, string Text)
        {
            TableCell cell = new TableCell();
            Paragraph p = new Paragraph();
            Run run = new Run(Text);
            p.Inlines.Add(run);
            cell.Blocks.Add(p);
            if (table.RowGroups[0].Rows.Count <= Row)
            {
                table.RowGroups[0].Rows.Add(new TableRow());
            }
            table.RowGroups[0].Rows[Row].Cells.Add(cell);

            return cell;
        }

        /// <summary>
        /// Builds the print-header cell for Node at header row StartRow + Depth, then recurses into
        /// its visible children at Depth + 1. On return, Columns holds the number of table columns
        /// the node spans. The caller must already have added the table column where this node
        /// begins.
        /// </summary>
        public void CreateNode(Table BodyTable, CMultiHeaderListView.CHeaderNode Node, int Depth, ref int Columns, ref double Height, int StartRow)
        {
            // Ensures a table row exists for this depth before the cell is added.
            int Rows = BodyTable.RowGroups[0].Rows.Count - StartRow;
            if (Depth >= Rows)
            {
                TableRow row = new TableRow();
                BodyTable.RowGroups[0].Rows.Add(row);
            }
            TableCell Cell = null;
            // Both branches build the same bordered, gray, centered cell. Vertical nodes rotate
            // their TextBlock by -90 degrees. The Border height comes from Node.Height, so header
            // cells keep the heights set in Window_Loaded.
            if (Node.Orientation == Orientation.Horizontal)
            {
                Cell = new TableCell();
                BlockUIContainer cont = new BlockUIContainer();
                TextBlock tb = new TextBlock();
                tb.Text = Node.Header;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.VerticalAlignment = VerticalAlignment.Center;
                tb.TextAlignment = System.Windows.TextAlignment.Center;
                cont.TextAlignment = System.Windows.TextAlignment.Center;
                cont.Child = new Border() {Height=Node.Height, Child= tb };
                Cell.TextAlignment = System.Windows.TextAlignment.Center;
                Cell.Blocks.Add(cont);
                if (BodyTable.RowGroups[0].Rows.Count <= Depth+StartRow)
                {
                    BodyTable.RowGroups[0].Rows.Add(new TableRow());
                }
                BodyTable.RowGroups[0].Rows[Depth+StartRow].Cells.Add(Cell);
                Cell.BorderThickness=new Thickness(1);
                Cell.BorderBrush=Brushes.Black;
                Cell.Background = Brushes.LightGray;
                Cell.TextAlignment = System.Windows.TextAlignment.Center;
                cont.Padding=new Thickness(1);
            }
            else
            {
                Cell = new TableCell();
                BlockUIContainer cont = new BlockUIContainer();
                TextBlock tb = new TextBlock();
                tb.Text = Node.Header;
                RotateTransform rt = new RotateTransform(-90);
                tb.LayoutTransform = rt;
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.VerticalAlignment = VerticalAlignment.Center;
                tb.TextAlignment = System.Windows.TextAlignment.Center;
                cont.TextAlignment = System.Windows.TextAlignment.Center;
                cont.Child = new Border() { Height = Node.Height, Child = tb };
                Cell.TextAlignment = System.Windows.TextAlignment.Center;
                Cell.Blocks.Add(cont);
                if (BodyTable.RowGroups[0].Rows.Count <= Depth+StartRow)
                {
                    BodyTable.RowGroups[0].Rows.Add(new TableRow());
                }
                BodyTable.RowGroups[0].Rows[Depth+StartRow].Cells.Add(Cell);
                Cell.BorderThickness = new Thickness(1);
                Cell.BorderBrush = Brushes.Black;
                Cell.Background = Brushes.LightGray;
                Cell.TextAlignment = System.Windows.TextAlignment.Center;
                cont.Padding = new Thickness(1);
            }
            int ca = 0;
            int Cols = 0;
            int Span = 0;
            // The first visible child reuses the table column the caller added and only sets its
            // width. Each later child, once Cols > 0, gets a new TableColumn. For three leaf
            // children: the first sets the existing width and returns 1, the next two each add a
            // column, and Span = 3.
            for (ca = 0; ca < Node.Children.Count; ca++)
            {
                if (Node.Children[ca].border.Visibility == Visibility.Visible)
                {
                    if (Cols > 0)
                    {
                        TableColumn tc = new TableColumn();
                        BodyTable.Columns.Add(tc);
                        tc.Width = new GridLength(Node.Children[ca].border.ActualWidth, GridUnitType.Pixel);
                    }
                    BodyTable.Columns[BodyTable.Columns.Count - 1].Width = new GridLength(Node.Children[ca].border.ActualWidth, GridUnitType.Pixel);
                    CreateNode(BodyTable, Node.Children[ca], Depth + 1, ref Cols, ref Height, StartRow);
                    Span += Cols;
                }
            }
            // A leaf, or a node whose children are all hidden, spans one column.
            Columns = Span;
            if (Columns == 0)
            {
                Columns = 1;
            }
            Cell.ColumnSpan = Columns;
            // RowSpan follows Node.Rows, so a stand-alone column covers both header levels while a
            // group node covers only the top one.
            Cell.RowSpan = Node.Rows;
        }

        /// <summary>
        /// Validates like Button_Click, then builds a FlowDocument from the rows Report currently
        /// shows. The consumer or group id is checked later, inside the switch.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ReportDate.SelectedDate == null)
            {
                MessageBox.Show("Дата не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (GroupCheck.IsChecked != true && ConsumerCheck.IsChecked != true)
            {
                MessageBox.Show("Не выбрано ни группы потребителя, ни потребителя, для которых строить отчет", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (GroupCheck.IsChecked == true && ConsumerCheck.IsChecked == true)
            {
                if (MessageBox.Show("Выбраны и группа потребителя и потребитель, построить отчет для выбранного потребителя?", "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                {
                    return;
                }
            }
            TablePrintWnd wnd = new TablePrintWnd();
            FlowDocument doc = new FlowDocument();
            wnd.DocReader.Document = doc;
            wnd.DocReader.IsPrintEnabled = true;

            // 1 selects the consumer layout and 0 the group layout. When both boxes are checked
            // and the user confirmed, the consumer layout wins.
            int ShowType_SelectedIndex = 0;
            if (ConsumerCheck.IsChecked == true)
            {
                ShowType_SelectedIndex = 1;
            }
            else
            {
                ShowType_SelectedIndex = 0;
            }

            #region Хедер
            // The info table has two fixed columns, 200 px for labels and 500 px for values, and
            // no border.
            Table ht = new Table();
            ht.FontSize = 12;
            ht.FontFamily = new FontFamily("Seqoe UI");
            ht.CellSpacing = 5;
            ht.BorderThickness = new Thickness(0);
            ht.TextAlignment = TextAlignment.Left;
            TableColumn tc = new TableColumn();
            tc.Width = new GridLength(200, GridUnitType.Pixel);
            ht.Columns.Add(tc);
            tc = new TableColumn();
            tc.Width = new GridLength(500, GridUnitType.Pixel);
            ht.Columns.Add(tc);
            ht.RowGroups.Add(new TableRowGroup());
            ht.RowGroups[0].Rows.Add(new TableRow());
            TableCell cell = new TableCell();
            Paragraph p = new Paragraph();
            Run run;
            run = new Run("Отчет по показаниям");
            run.FontSize = 14;
            run.FontWeight = FontWeights.Bold;
            p.Inlines.Add(run);
            cell.Blocks.Add(p);

            ht.RowGroups[0].Rows[0].Cells.Add(cell);

            // Row 0 holds the title, and row 1 stays empty as a spacer. The group or consumer line
            // goes in row 2, which exists because two rows were just added.
            int rowcount = 2;
            ht.RowGroups[0].Rows.Add(new TableRow());
            ht.RowGroups[0].Rows.Add(new TableRow());
            switch (ShowType_SelectedIndex)
            {
                case 0:
                    if (ConsumerGroupId == -1)
                    {
                        MessageBox.Show("Группа не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    AddCell(ht, rowcount, "Группа:");
                    AddCell(ht, rowcount, Main.g_gnc.Convert(ConsumerGroupId, null, null, null).ToString());
                    rowcount++;
                    ht.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 1:
                    if (ConsumerId == -1)
                    {
                        MessageBox.Show("Потребитель не выбрана", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    AddCell(ht, rowcount, "Потребитель:");
                    // The consumer name is fetched again by id and concatenated into the SQL, as
                    // in Button_Click.
                    DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"=" + ConsumerId);
                    AddCell(ht, rowcount, dt.Rows[0]["Name"].ToString());
                    rowcount++;
                    ht.RowGroups[0].Rows.Add(new TableRow());
                    break;
            }
            DateTime curDate = DateTime.Now;
            curDate = ReportDate.SelectedDate ?? ReportDate.DisplayDate;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", curDate);
            // The date line lands in row 3, which was added inside the switch. The rows added
            // after it are left empty, leaving space above the body table.
            AddCell(ht, rowcount, "Отчет на:");
            AddCell(ht, rowcount, sb.ToString());
            rowcount++;
            ht.RowGroups[0].Rows.Add(new TableRow());
            rowcount++;
            rowcount++;
            ht.RowGroups[0].Rows.Add(new TableRow());
            ht.RowGroups[0].Rows.Add(new TableRow());

            doc.Blocks.Add(ht);
            #endregion
            // Zero cell spacing with one-pixel cell borders makes the body look like a single
            // grid.
            Table bt = new Table();
            bt.FontSize = 12;
            bt.FontFamily = new FontFamily("Seqoe UI");
            bt.CellSpacing = 0;
            bt.BorderThickness = new Thickness(1);
            bt.BorderBrush = Brushes.Black;

            bt.RowGroups.Add(new TableRowGroup());
            #region Body
            GridView gv = null;
            double total = 0;
            int i = 0;
            gv = (GridView)Report.PART_List.View;
            int Total = Report.PART_List.Items.Count * gv.Columns.Count;
            int ColumnCount = gv.Columns.Count;
            int ColumnWithPages = 0;
            double height = 0;
            // Each visible top-level node gets a table column as wide as its on-screen border.
            // CreateNode then fills header rows 0 and 1 starting from that column.
            for (i = 0; i < Report.Columns.Count; i++)
            {
                if (Report.Columns[i].border.Visibility == Visibility.Visible)
                {
                    TableColumn tc1 = new TableColumn();
                    bt.Columns.Add(tc1);
                    tc1.Width = new GridLength(Report.Columns[i].border.ActualWidth, GridUnitType.Pixel);
                    CreateNode(bt, Report.Columns[i], 0, ref ColumnWithPages, ref height, 0);
                }
            }
            i = 0;
            int Rows = 0;
            // Walks the grid columns by index and fills the data rows one column at a time. Each
            // AddCell appends to the end of its row, so cells end up in visible column order.
            for (; i < ColumnCount; i++)
            {
                bool isvisible = false;
                int ItemsCount = 0;
                string FieldName = "";
                string ColumnName = ((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString();
                CMultiHeaderListView.CHeaderNode Node = Report.GetHeaderNode(i);

                isvisible = Node.border.Visibility == Visibility.Visible;
                double ColumnWidth = Node.border.ActualWidth;
                ItemsCount = Report.PART_List.Items.Count;
                // FieldName is the same binding path set in Window_Loaded and is used to index
                // each DataRowView.
                if (((GridView)Report.PART_List.View).Columns[i].DisplayMemberBinding != null)
                {
                    FieldName = ((Binding)((GridView)Report.PART_List.View).Columns[i].DisplayMemberBinding).Path.Path;
                }
                if (isvisible)
                {
                    TableColumn tc1;
                    // A table column is created here only when CreateNode has not made one at this
                    // index. Its width is the on-screen width plus 2.
                    if (bt.Columns.Count <= i)
                    {
                        tc1 = new TableColumn();
                        tc1.Width = new GridLength(ColumnWidth + 2, GridUnitType.Pixel);
                        bt.Columns.Add(tc1);
                    }
                    else
                    {
                        tc1 = bt.Columns[i];
                    }
                    if (bt.RowGroups[0].Rows.Count == 0)
                    {
                        bt.RowGroups[0].Rows.Add(new TableRow());
                    }
                    for (int k = 0; k < ItemsCount; k++)
                    {
                        // Item k goes into table row k + 2, below the two header rows. This check
                        // makes rows up to k + 1 exist, so AddCell never has to add more than the
                        // single row it allows.
                        if (bt.RowGroups[0].Rows.Count <= k + 1)
                        {
                            bt.RowGroups[0].Rows.Add(new TableRow());
                        }
                        string Value = "";
                        Value = ((DataRowView)Report.PART_List.Items[k])[FieldName].ToString();
                        // Вырезаем специальные значения
                        switch (FieldName)
                        {
                            // Consumer, Address, Serial and Date are printed as they are. Every
                            // measurement field below turns an exact "-1" into an empty cell.
                            case "Consumer":
                                break;
                            case "Address":
                                break;
                            case "Serial":
                                break;
                            case "Sum":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "T1":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "T2":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "T3":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "T4":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "T5":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "Date":
                                break;
                            case "EnergyRC":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "EnergyRT":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "EnergyAT":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "PowerA":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "PowerR":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "UA":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "UB":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "UC":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "IA":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "IB":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "IC":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                            case "F":
                                if (Value == "-1")
                                {
                                    Value = "";
                                }
                                break;
                        }
                        // Data cells are right-aligned with their own one-pixel black border.
                        TableCell cell1 = AddCell(bt, k + 2, Value);
                        cell1.TextAlignment = TextAlignment.Right;
                        cell1.BorderBrush = Brushes.Black;
                        cell1.BorderThickness = new Thickness(1);
                        ((Paragraph)cell1.Blocks.FirstBlock).Padding = new Thickness(1);
                        total++;
                    }
                    Rows++;
                }
            }
            #endregion
            doc.Blocks.Add(bt);
            // The print dialog is never shown. It only supplies the default printer's printable
            // area for the page size.
            PrintDialog pd = new PrintDialog();
            doc.PageHeight = pd.PrintableAreaHeight;
            doc.PageWidth = pd.PrintableAreaWidth;
            // A column width equal to the page width that is not flexible keeps the document in
            // one column per page, so wide tables are not split into side-by-side columns.
            doc.ColumnWidth = pd.PrintableAreaWidth;
            doc.IsColumnWidthFlexible = false;
            // Printing is done from the viewer window, because DocReader has printing enabled.
            wnd.ShowDialog();
        }
    }
}
