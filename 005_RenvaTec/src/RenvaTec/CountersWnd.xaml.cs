/*
 * Shows counters in an AvalonDock document pane whose ListView is bound to a DataTable of counter
 * rows, and lets the user sort, hide columns, search, add, delete, print and export them to Excel.
 * The owner assigns Main and then calls Init, which attaches value converters to fixed column
 * positions and sorts by the second column. Most handlers then read Main for the database, the
 * last chosen group, consumer or controller, and the properties pane. Choosing a mode in ShowType
 * or a date asks Main to reload the list, and picking a row passes its id to Main.CounterChoosen.
 * Printing builds a FlowDocument, while export fills a workbook on a worker thread that reads
 * controls through Dispatcher.Invoke as a progress window is shown modally. Between calls the pane
 * keeps two kinds of state: the sort header with its adorner, and the typed search string with its
 * timestamp and last hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using AvalonDock;
using System.Windows.Input;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Documents;
using System.Windows.Media;
using Npgsql;
using System.Data;


namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for CountersWnd.xaml
    /// </summary>
    public partial class CountersWnd : DocumentContent
    {
        /// <summary>
        /// Excel border index and line-style numbers kept as plain ints; ExcelExport sets
        /// xlContinuous as the LineStyle of each border it draws, while the edges themselves come
        /// from the XlBordersIndex enum.
        /// </summary>
        const int xlDiagonalDown = 5;
        const int xlDiagonalUp = 6;
        const int xlEdgeLeft = 7;
        const int xlContinuous = 1;
        const int xlThin = 2;
        const int xlEdgeTop = 8;
        const int xlEdgeBottom = 9;
        const int xlEdgeRight = 10;
        const int xlInsideVertical = 11;
        const int xlInsideHorizontal = 12;

        /// <summary>
        /// Converter instances are kept as fields so Init can attach them to the column bindings;
        /// AddressConverter is given Main.db only in Init.
        /// </summary>
        public MyAddressConverter AddressConverter = new MyAddressConverter();
        public MyEmptyMeasureConverter MeasureConverter = new MyEmptyMeasureConverter();
        public MyDateConverter DateConverter = new MyDateConverter();

        /// <summary>
        /// Owner window, assigned by the creator before Init; most handlers dereference it, and
        /// only ShowType_SelectionChanged checks it for null.
        /// </summary>
        public MainWindow Main;
        /// <summary>
        /// Header of the current sort column and the arrow adorner drawn on it; both are null until
        /// the first sort and are replaced together in GridViewColumnHeader_Click.
        /// </summary>
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;

        /// <summary>
        /// Typed-search state: SearchString holds characters typed into the list, LastKey the tick
        /// count of the last keystroke for the 2-second reset, and SearchTarget the row last found,
        /// after which F3 continues.
        /// </summary>
        string SearchString = "";
        long LastKey = DateTime.Now.Ticks;
        DataRowView SearchTarget = null;


        public CountersWnd()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run after Main is assigned. Columns 4 to 9 get MeasureConverter and column 10
        /// DateConverter, so those positions must hold Binding display bindings or the as-cast
        /// yields null and the assignment throws; the method then sorts by column 1 and returns
        /// true.
        /// </summary>
        public bool Init()
        {
            GridView gridView1 = (GridView)CountersList.View;

            AddressConverter.db = Main.db;

            (gridView1.Columns[4].DisplayMemberBinding as Binding).Converter = MeasureConverter;
            (gridView1.Columns[5].DisplayMemberBinding as Binding).Converter = MeasureConverter;
            (gridView1.Columns[6].DisplayMemberBinding as Binding).Converter = MeasureConverter;
            (gridView1.Columns[7].DisplayMemberBinding as Binding).Converter = MeasureConverter;
            (gridView1.Columns[8].DisplayMemberBinding as Binding).Converter = MeasureConverter;
            (gridView1.Columns[9].DisplayMemberBinding as Binding).Converter = MeasureConverter;

            (gridView1.Columns[10].DisplayMemberBinding as Binding).Converter = DateConverter;

            
            // Reuses the header click handler to set the initial ascending sort; the header object
            // is passed as sender and must be a GridViewColumnHeader whose Tag names a row column,
            // and the null event args are never read.
            GridViewColumnHeader_Click(gridView1.Columns[1].Header, null);
            return (true);
        }

        public override void Activate()
        {
            base.Activate();

        }

        private void DocumentContent_Loaded(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Reloads the list for the chosen mode: 0 by the last group, 1 by the last consumer, 2 by
        /// the last controller, 3 all counters, with the ids taken from Main's Last fields. No
        /// selection or an unassigned Main returns without loading; ResultsDate_SelectedDateChanged
        /// calls this with null arguments.
        /// </summary>
        public void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ShowType.SelectedIndex == -1)
                return;
            if (Main == null)
                return;
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    Main.ShowGroupCounters(Main.LastGroup);
                    break;
                case 1:
                    Main.ShowConsumerCounters(Main.LastConsumer);
                    break;
                case 2:
                    Main.ShowControllerCounters(Main.LastController);
                    break;
                case 3:
                    Main.ShowAllCounters();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sorts the list by the clicked header's Tag, which must be a column name of the bound
        /// rows. Direction toggles only when the same header is clicked again while ascending:
        /// clicking Serial gives ascending, again descending, a third time ascending; a different
        /// header always starts ascending.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = sender as GridViewColumnHeader;
            var tag = headerClicked.Tag as string;

            if (_CurSortCol != null)
            {
                // The previous arrow is removed and the old sort cleared first, which keeps the
                // view to a single sort key and one arrow.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                CountersList.Items.SortDescriptions.Clear();
            }

            var newDir = ListSortDirection.Ascending;
            // _CurAdorner is read only when the same header is clicked again, and it was set
            // together with _CurSortCol, so it is not null here.
            if (_CurSortCol == headerClicked &&
                _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = headerClicked;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(_CurSortCol);
            // When no adorner layer is found the sort is still applied, only without an arrow.
            if (layer != null)
                layer.Add(_CurAdorner);

            CountersList.Items.SortDescriptions.Add(new SortDescription(tag, newDir));
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DataRowView dr = ((DataRowView)CountersList.SelectedItem);
            dr.Row["Sum"] = "2222";

        }

        /// <summary>
        /// Shows the selected counter in Main, passing the row's id column, which is the metering
        /// point id that DelBtn_Click also looks up in AccountPoint. Nothing happens without a
        /// selection or without a bound table.
        /// </summary>
        private void CountersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CountersList.SelectedItem == null)
                return;
            if (CountersList.DataContext == null)
                return;
            DataRow dr = ((DataRowView)CountersList.SelectedItem).Row;

            Main.CounterChoosen(int.Parse(dr["id"].ToString()));

        }

        /// <summary>
        /// A double click on a counter in a category tree shows it the same way as choosing it in the list.
        /// The node's Tag is the counter id; CounterChoosen expects the id of its metering point.
        /// </summary>
        public void CounterHeader_DoubleClicked(object sender, MouseButtonEventArgs e)
        {
            // Parameterized lookup from counter id to its AccountPoint; when the query returns
            // null or no row, the double click does nothing.
            DataTable dt = Main.db.Query("select \"AccountPoint\" from \"Counter\" where \"id\"=@id", new NpgsqlParameter("id", ((TreeViewItem)sender).Tag));
            if (dt != null && dt.Rows.Count > 0)
                Main.CounterChoosen(int.Parse(dt.Rows[0]["AccountPoint"].ToString()));
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // In demo mode every AccountPoint row is fetched only to count them; with three or
            // more the add is refused before the pane is touched.
            if (MainWindow.DemoMode)
            {
                DataTable dt = Main.db.Query("select * from \"AccountPoint\"");
                if (dt.Rows.Count >= 3)
                {

                    MessageBox.Show("Демо версия позволяет создать не более 3-х счетчиков", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            // Puts the properties pane into new-counter mode: LastCounter 0 and New true, then
            // every grid column collapsed to zero width and column 2 alone given the remaining
            // star width, so only that part of the pane is visible.
            Main.LastCounter = 0;
            Main.PropertiesPane.New = true;
            for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; ++i)
                Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            Main.PropertiesPane.MainGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            Main.PropertiesPane.CEShowName.Content = "Новый счётчик";
            Main.PropertiesPane.CEShowName1.Content = "Новый счётчик";
            Main.PropertiesPane.CEAddressEdt.Text = "";
            Main.PropertiesPane.CEAddressCommentEdt.Text = "";
            // The Tag values of the address, consumer and controller editors are reset to 0
            // together with their text.
            Main.PropertiesPane.CEAddressEdt.Tag = 0;

            Main.PropertiesPane.CEConsumerEdt.Text = "";
            Main.PropertiesPane.CEConsumerEdt.Tag = 0;

            Main.PropertiesPane.CEControllerEdt.Text = "";
            Main.PropertiesPane.CEControllerEdt.Tag = 0;

            Main.PropertiesPane.CECommentsEdt.Text = "";
            Main.PropertiesPane.CESerialEdt.Text = "";
            Main.PropertiesPane.CEModelCombo.Text = "";
            Main.PropertiesPane.CEIDEdt.Text = "";
            Main.PropertiesPane.CEPasswordEdt.Text = "";
            // These four combo boxes return to fixed item positions, which depend on the item
            // order defined for them.
            Main.PropertiesPane.CESpeedEdt.SelectedIndex = 2;
            Main.PropertiesPane.CEDataBitsEdt.SelectedIndex = 2;
            Main.PropertiesPane.CEStopBitsEdt.SelectedIndex = 0;
            Main.PropertiesPane.CEParityEdt.SelectedIndex = 0;
            // MinusGroups is emptied and PlusGroups receives the Tag of every item in CEGroupList,
            // so a new counter starts with all listed groups in PlusGroups; each item's Tag must
            // be a boxed int or the cast throws.
            Main.PropertiesPane.PlusGroups.Clear();
            Main.PropertiesPane.MinusGroups.Clear();
            for (int i = 0; i < Main.PropertiesPane.CEGroupList.Items.Count; ++i)
            {
                ListBoxItem li = (ListBoxItem)(Main.PropertiesPane.CEGroupList.Items[i]);
                int group_id = (int)li.Tag;
                Main.PropertiesPane.PlusGroups.Add(group_id);
            }
            // Editing parameters are reset: both check times to now, every In and Out total and
            // tariff value, Current and Precision to 0, and the text fields to empty.
            Main.PropertiesPane.CEParams.LastCheck = DateTime.Now;
            Main.PropertiesPane.CEParams.NextCheck = DateTime.Now;
            Main.PropertiesPane.CEParams.InSum = 0;
            Main.PropertiesPane.CEParams.InT1 = 0;
            Main.PropertiesPane.CEParams.InT2 = 0;
            Main.PropertiesPane.CEParams.InT3 = 0;
            Main.PropertiesPane.CEParams.InT4 = 0;
            Main.PropertiesPane.CEParams.InT5 = 0;
            Main.PropertiesPane.CEParams.OutSum = 0;
            Main.PropertiesPane.CEParams.OutT1 = 0;
            Main.PropertiesPane.CEParams.OutT2 = 0;
            Main.PropertiesPane.CEParams.OutT3 = 0;
            Main.PropertiesPane.CEParams.OutT4 = 0;
            Main.PropertiesPane.CEParams.OutT5 = 0;
            Main.PropertiesPane.CEParams.Current = 0;
            Main.PropertiesPane.CEParams.Precision = 0;
            Main.PropertiesPane.CEParams.Plomb = "";
            Main.PropertiesPane.CEParams.OtherPlomb = "";
            Main.PropertiesPane.CEParams.IKtr = "";
            Main.PropertiesPane.CEParams.UKtr = "";
            Main.PropertiesPane.CEParams.EKtr = "";
        }

        /// <summary>
        /// Deletes the selected counter after three rights checks and a confirmation, then removes
        /// its rows from the database and from the bound table.
        /// </summary>
        private void DelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CountersList.SelectedItem == null)
            {
                MessageBox.Show("Не выбран удаляемый элемент", "Внимание");
                return;
            }
            DataRow dr = ((DataRowView)CountersList.SelectedItem).Row;
            // The rights checks use the counter selected in the list, and an AccountPoint
            // row with that id must exist, or Rows[0] throws.
            int counter_id = int.Parse(dr["id"].ToString());
            DataTable dt_ap = Main.db.Query("select * from \"AccountPoint\" where \"id\"=" + counter_id);
            int address_id = int.Parse(dt_ap.Rows[0]["Address_id"].ToString());
            int consumer_id = int.Parse(dt_ap.Rows[0]["Consumer_id"].ToString());
            // Rights are checked on the metering point (object type 1), on its address group and
            // on its consumer (object type 0), in that order; the first refusal ends the method
            // with nothing deleted.
            if (!Main.HaveARightOnObject("rDelete", Main.MyUserId, Main.MyUserRoleId, 1, counter_id, true))
                return;
            if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, address_id, true))
                return;
            if (!Main.HaveARightOnObject("rDelete", Main.MyUserId, Main.MyUserRoleId, 0, consumer_id, true))
                return;
            if (MessageBox.Show("Вы действительно хотите удалить счетчик " + dr["Serial"] + " и все его показания?", "Удаление", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The Element entry with the same type code 1 and this AccountPoint id is unlinked
                // from groups and access entries before being deleted itself; when there is none
                // this step is skipped.
                DataTable dt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=1 AND \"Object_id\"=" + dr["id"]);
                if ((dt != null) && (dt.Rows.Count > 0))
                {
                    Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Element_id\"=" + dt.Rows[0]["id"]);
                    Main.db.Query("DELETE FROM \"ACE\" WHERE \"Element_id\"=" + dt.Rows[0]["id"]);
                    Main.db.Query("DELETE FROM \"Element\" WHERE \"id\"=" + dt.Rows[0]["id"]);
                }
                // A Counter row for this AccountPoint is required: with none, Rows[0] throws after
                // the Element rows are already gone. Readings and messages of the counter go
                // before the Counter row, and tasks before the AccountPoint, so no remaining row
                // refers to a deleted one.
                DataTable dt1 = Main.db.Query("SELECT * FROM \"Counter\" WHERE \"AccountPoint\"=" + dr["id"]);

                Main.db.Query("DELETE FROM \"CounterMessage\" WHERE \"Counter_id\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"Current\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"EnergyAC\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"EnergyAT\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"EnergyRC\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"EnergyRT\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"Frequency\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"PowerA\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"PowerAT\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"PowerR\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"PowerRT\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"ProfileAC\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"ProfileRC\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"Voltage\" WHERE \"Counter\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"TaskEvent\" WHERE \"AccountPoint_id\"=" + dr["id"]);
                Main.db.Query("DELETE FROM \"Task\" WHERE \"AccountPoint\"=" + dr["id"]);
                Main.db.Query("DELETE FROM \"Counter\" WHERE \"id\"=" + dt1.Rows[0]["id"]);
                Main.db.Query("DELETE FROM \"AccountPoint\" WHERE \"id\"=" + dr["id"]);

                // The event text reads Serial while dr is still in its table.
                Main.UserEvent(Main.MyUserId, "Удаление счетчика " + dr["Serial"]);

                // Removing the DataRow from the bound table updates the list without a reload;
                // every properties pane column is then collapsed to zero width.
                DataTable dtable = (DataTable)CountersList.DataContext;
                dtable.Rows.Remove(dr);
                for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; ++i)
                    Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Shows or hides the column whose header text equals the clicked item's header; the first
        /// match wins. The checkable item has already toggled IsChecked when Click fires, so
        /// checked shows the column at a fixed width of 100 and unchecked sets width 0 with a
        /// hidden header, which print and export then skip through IsVisible.
        /// </summary>
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            GridView gridView1 = (GridView)CountersList.View;
            for (int i = 0; i < gridView1.Columns.Count; ++i)
            {
                if (((GridViewColumnHeader)(gridView1.Columns[i].Header)).Content.ToString() == mi.Header.ToString())
                {
                    var column = gridView1.Columns[i];
                    if (mi.IsChecked == true)
                    {
                        column.Width = 100;
                        ((GridViewColumnHeader)(gridView1.Columns[i].Header)).Visibility = System.Windows.Visibility.Visible ;
                    }
                    else
                    {
                        column.Width = 0;
                        ((GridViewColumnHeader)(gridView1.Columns[i].Header)).Visibility = System.Windows.Visibility.Hidden ;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each right click; the items reuse AddBtn_Click and
        /// DelBtn_Click, and Delete is disabled while nothing is selected.
        /// </summary>
        protected void ItemRightClick(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            MenuItem mi;
            mi = new MenuItem();
            mi.Header = "Добавить счетчик";
            mi.Click += AddBtn_Click;
            cm.Items.Add(mi);
            mi = new MenuItem();
            mi.Header = "Удалить счетчик";
            mi.Click += DelBtn_Click;
            if (CountersList.SelectedItem == null)
                mi.IsEnabled = false;
            cm.Items.Add(mi);
            cm.PlacementTarget = this;
            cm.IsOpen = true;
        }


        /// <summary>
        /// Column chooser: one checkable item per column, captioned with the header content and
        /// checked when that header is currently visible; Header_Click matches items back to
        /// columns by this caption text.
        /// </summary>
        private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            MenuItem mi;
            GridView gridView1 = (GridView)CountersList.View;
            for (int i = 0; i < gridView1.Columns.Count; ++i)
            {
                mi = new MenuItem();
                mi.Header = ((GridViewColumnHeader)(gridView1.Columns[i].Header)).Content;
                mi.IsCheckable = true;
                mi.Click += Header_Click;
                if (((GridViewColumnHeader)(gridView1.Columns[i].Header)).IsVisible )
                    mi.IsChecked = true;
                cm.Items.Add(mi);
            }
            cm.PlacementTarget = this;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Appends a cell with one paragraph of text to row Row of the first row group and returns
        /// it for styling. The row must already exist; consecutive calls on one row fill its
        /// columns left to right, as with a label and then its value.
        /// </summary>
        public TableCell AddCell(Table table, int Row, String Text)
        {
            TableCell tc = new System.Windows.Documents.TableCell();
            Paragraph paragraph;
            paragraph = new Paragraph();
            Run run = new Run(Text);
            paragraph.Inlines.Add(run);
            tc.Blocks.Add(paragraph);
            table.RowGroups[0].Rows[Row].Cells.Add(tc);

            return tc;
        }

        /// <summary>
        /// Builds a printable FlowDocument of the list: a two-column header table with title, the
        /// mode's context, readings date, creation time and user, then a bordered table of the
        /// visible columns except the state column, shown in TablePrintWnd. If the mode needs a
        /// group, consumer or controller and none is chosen, a message is shown and nothing opens.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            TablePrintWnd tp = new TablePrintWnd();


            FlowDocument doc = new FlowDocument();
            tp.DocReader.Document = doc;
            tp.DocReader.IsPrintEnabled = true;


            Table tbl = new Table();
            tbl.FontSize = 12;
            tbl.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            tbl.CellSpacing = 5;
            tbl.BorderThickness = new System.Windows.Thickness(0);
            tbl.TextAlignment = System.Windows.TextAlignment.Left;

            TableColumn tcl = new TableColumn();
            tcl.Width = new GridLength(200);
            tbl.Columns.Add(tcl);
            tcl = new TableColumn();
            tcl.Width = new GridLength(500);
            tbl.Columns.Add(tcl);


            tbl.RowGroups.Add(new TableRowGroup());
            tbl.RowGroups[0].Rows.Add(new TableRow());
            TableCell tc = new TableCell();
            Paragraph paragraph1 = new Paragraph();
            Run run1 = new Run("Отчет по показаниям");
            run1.FontSize = 14;
            run1.FontWeight = FontWeights.Bold;
            paragraph1.Inlines.Add(run1);
            tc.Blocks.Add(paragraph1);
            tbl.RowGroups[0].Rows[0].Cells.Add(tc);
            // Rows 0 (title) and 1 (blank) exist, and row 2 was added empty; LastRow starts at 2
            // and each filled row is followed by adding the row the next AddCell needs. In group
            // mode row 2 gets the label and group name, LastRow becomes 3 and row 3 is added for
            // the date.
            int LastRow = 2;
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

            switch (ShowType.SelectedIndex)
            {
                case 0:
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    AddCell(tbl, LastRow, "Группа:");
                    AddCell(tbl, LastRow, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
                    break;
                case 1:
                    if (Main.LastConsumer == 0)
                    {
                        MessageBox.Show("Потребитель не выбран");
                        return;
                    }
                    AddCell(tbl, LastRow, "Потребитель:");

                    // The consumer row must exist or Rows[0] throws; its Address_id is passed as a
                    // string to Main.g_gnc.Convert for the address text.
                    DataTable dt = Main.db.Query("select * from \"Consumer\" where \"id\"=" + Main.LastConsumer);
                    AddCell(tbl, LastRow, dt.Rows[0]["Name"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "Адрес:");
                    AddCell(tbl, LastRow, Main.g_gnc.Convert(dt.Rows[0]["Address_id"].ToString(), null, null, null).ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "Контакт:");
                    AddCell(tbl, LastRow, dt.Rows[0]["Contact"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "Счет:");
                    AddCell(tbl, LastRow, dt.Rows[0]["Account"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "Телефон:");
                    AddCell(tbl, LastRow, dt.Rows[0]["Phone"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "e-mail:");
                    AddCell(tbl, LastRow, dt.Rows[0]["mail"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    AddCell(tbl, LastRow, "Факс:");
                    AddCell(tbl, LastRow, dt.Rows[0]["fax"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

                    break;
                case 2:
                    if (Main.LastController == 0)
                    {
                        MessageBox.Show("Контроллер не выбран");
                        return;
                    }
                    AddCell(tbl, LastRow, "Контроллер:");
                    // Only the controller's Serial is printed; a missing row makes Rows[0] throw.
                    DataTable dt1 = Main.db.Query("select \"Serial\" from \"Controller\" where \"id\"=" + Main.LastController);
                    AddCell(tbl, LastRow, dt1.Rows[0]["Serial"].ToString());
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
                    break;
                case 3:
                    AddCell(tbl, LastRow, "Все счетчики");
                    LastRow++;
                    tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
                    break;
            }

            //Дата
            DateTime dt2 = DateTime.Now;
            // The readings date is the picked date, or the calendar's DisplayDate when nothing is
            // picked.
            dt2 = ResultsDate.SelectedDate ?? ResultsDate.DisplayDate  ;
            StringBuilder sb = new StringBuilder();
            // Day, month and year, day and month with two digits.
            sb.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dt2);
            AddCell(tbl, LastRow, "Дата:");
            AddCell(tbl, LastRow, sb.ToString());
            LastRow++;
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

            //Время формирования
            dt2 = DateTime.Now;
            sb = new StringBuilder();
            sb.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", dt2);
            AddCell(tbl, LastRow, "Время формирования:");
            AddCell(tbl, LastRow, sb.ToString());
            LastRow++;
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка

            //Пользователь
            AddCell(tbl, LastRow, "Пользователь:");
            AddCell(tbl, LastRow, Properties.Settings.Default.ServerUserName);
            LastRow++;
            // LastRow is advanced twice and two rows added, leaving two blank rows after the user
            // line.
            LastRow++;
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
            tbl.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
            doc.Blocks.Add(tbl);


            Table tblItems = new Table();
            tblItems.FontSize = 12;
            tblItems.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            tblItems.CellSpacing = 0;
            tblItems.BorderThickness = new System.Windows.Thickness(1);
            tblItems.BorderBrush = System.Windows.Media.Brushes.Black;
            tblItems.RowGroups.Add(new TableRowGroup());


            GridView gridView1 = null;
            double Total = 0;
            int ColumnCount = 0;
            int Column = 0;
            gridView1 = (GridView)CountersList.View;
            ColumnCount = gridView1.Columns.Count;
            // Each visible column except the state column becomes one TableColumn, its ActualWidth
            // plus 2 wide. The first such column creates header row 0 and row j+1 for each item j;
            // later columns only append cells, so every row gets one cell per printed column.
            for (int i = 0; i < ColumnCount; ++i)
            {
                String ColumnName = "";
                Boolean isvisible = false;
                int ItemsCount = 0;
                String FieldName = "";
                double ColumnWidth = 100;
                ColumnName = ((GridViewColumnHeader)(gridView1.Columns[i].Header)).Content.ToString();
                isvisible = ((GridViewColumnHeader)(gridView1.Columns[i].Header)).IsVisible;
                ColumnWidth = ((GridViewColumnHeader)(gridView1.Columns[i].Header)).ActualWidth;
                ItemsCount = CountersList.Items.Count;
                if (gridView1.Columns[i].DisplayMemberBinding != null)
                {
                    // The cell value is read from the bound row by the column's binding path.
                    FieldName = ((gridView1.Columns[i].DisplayMemberBinding) as Binding).Path.Path;
                }
                if (ColumnName != "Состояние")
                    if (isvisible == true)
                    {
                        TableColumn tcl1 = new TableColumn();
                        tcl1.Width = new GridLength(ColumnWidth + 2);
                        tblItems.Columns.Add(tcl1);
                        if (tblItems.RowGroups[0].Rows.Count == 0)
                            tblItems.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
                        TableCell tc1 = AddCell(tblItems, 0, ColumnName);
                        tc1.BorderThickness = new System.Windows.Thickness(1);
                        tc1.BorderBrush = System.Windows.Media.Brushes.Black;
                        tc1.Background = System.Windows.Media.Brushes.LightGray;
                        tc1.TextAlignment = System.Windows.TextAlignment.Center;
                        (tc1.Blocks.FirstBlock as Paragraph).Padding = new System.Windows.Thickness(1);

                        //Строки
                        for (int j = 0; j < ItemsCount; ++j)
                        {
                            if (tblItems.RowGroups[0].Rows.Count <= j + 1)
                                tblItems.RowGroups[0].Rows.Add(new TableRow()); //пустая строка
                            String Value = "";
                            // CountersList.Items is the sorted view, so printed rows follow the
                            // on-screen order.
                            Value = ((DataRowView)CountersList.Items[j])[FieldName].ToString();

                            switch (FieldName)
                            {
                                case "Consumer":
                                case "Address":
                                case "Serial":
                                case "Date":
                                case "Model":
                                case "Controller":
                                    break;
                                // For Sum and T1 to T5, -1 is printed as an empty cell; other
                                // fields print as their text.
                                case "Sum":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                case "T1":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                case "T2":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                case "T3":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                case "T4":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                case "T5":
                                    if (Value == "-1")
                                        Value = "";
                                    break;
                                default:
                                    break;
                            }
                            tc1 = AddCell(tblItems, j + 1, Value);
                            tc1.TextAlignment = System.Windows.TextAlignment.Right;
                            tc1.BorderBrush = System.Windows.Media.Brushes.Black;
                            tc1.BorderThickness = new System.Windows.Thickness(1);
                            (tc1.Blocks.FirstBlock as Paragraph).Padding = new System.Windows.Thickness(1);
                            Total++;
                        }
                        Column++;
                    }
            }


            doc.Blocks.Add(tblItems);

            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            // Page size comes from the print dialog's printable area, and a fixed ColumnWidth
            // equal to the page width keeps FlowDocument from splitting each page into several
            // text columns.
            doc.PageHeight = printDialog.PrintableAreaHeight;
            doc.PageWidth = printDialog.PrintableAreaWidth;
            doc.ColumnWidth = printDialog.PrintableAreaWidth;
            doc.IsColumnWidthFlexible = false;

            // Modal: returns when the print window is closed.
            tp.ShowDialog();

        }

        /// <summary>
        /// Exports the counter list to Excel (as printing does: a title by the list view, the readings date,
        /// the time and the user, then the visible columns except the state). The workbook is saved in the
        /// reports folder. Runs on a worker thread; the window's controls are read through Dispatcher.
        /// </summary>
        private void ExcelExport(object obj)
        {
            // The progress window passed from ExcelBtn_Click; it receives progress, errors and
            // completion, and its IsCanceled is polled during the export.
            ExportProgressWnd epw = (ExportProgressWnd)obj;

            Microsoft.Office.Interop.Excel.Application excelApp = null;
            try
            {
                // Creating the Excel COM object throws when Excel cannot be started; that is
                // reported and the export ends with no workbook.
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
                // A new workbook with three sheets; only the first is written.
                excelApp.SheetsInNewWorkbook = 3;
                excelWorkbook = excelApp.Workbooks.Add(Type.Missing);
                Microsoft.Office.Interop.Excel.Worksheet excelWorksheet = excelWorkbook.Worksheets[1];

                // write the title
                Microsoft.Office.Interop.Excel.Range aRange = excelWorksheet.Range["B2", "B2"];
                aRange.Value2 = "Список счетчиков";
                aRange.Font.Size = 14;
                aRange.Font.Bold = true;
                // Layout: title in B2, context in row 4, date 5, creation time 6, user 7, row 8
                // blank, column headers in row 9 and list rows from row 10.
                int TableRow = 4;

                int ShowType_SelectedIndex = 0;
                DateTime Date = DateTime.Now;
                // WPF controls belong to the UI thread, so their values are read inside
                // Dispatcher.Invoke, which runs the delegate there and waits for it; MethodInvoker
                // only supplies a parameterless delegate type.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate () { ShowType_SelectedIndex = ShowType.SelectedIndex; Date = ResultsDate.SelectedDate ?? ResultsDate.DisplayDate; }));
                string Name = "";
                string Value = "";
                // Same contexts as printing, and mode 3 writes only the label. The consumer or
                // controller row must exist or Rows[0] throws, which the outer catch reports.
                switch (ShowType_SelectedIndex)
                {
                    case 0:
                        Name = "Группа:";
                        Value = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
                        break;
                    case 1:
                        Name = "Потребитель:";
                        Value = Main.db.Query("select \"Name\" from \"Consumer\" where \"id\"=@id", new NpgsqlParameter("id", Main.LastConsumer)).Rows[0]["Name"].ToString();
                        break;
                    case 2:
                        Name = "Контроллер:";
                        Value = Main.db.Query("select \"Serial\" from \"Controller\" where \"id\"=@id", new NpgsqlParameter("id", Main.LastController)).Rows[0]["Serial"].ToString();
                        break;
                    case 3:
                        Name = "Все счетчики";
                        break;
                }
                excelWorksheet.Range["B" + TableRow, "B" + TableRow].Value2 = Name;
                excelWorksheet.Range["C" + TableRow, "C" + TableRow].Value2 = Value;
                TableRow++;

                StringBuilder MyStr = new StringBuilder();
                MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", Date);
                excelWorksheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Дата:";
                excelWorksheet.Range["C" + TableRow, "C" + TableRow].Value2 = MyStr.ToString();
                TableRow++;
                MyStr.Clear();
                MyStr.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                excelWorksheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Время формирования:";
                excelWorksheet.Range["C" + TableRow, "C" + TableRow].Value2 = MyStr.ToString();
                TableRow++;
                excelWorksheet.Range["B" + TableRow, "B" + TableRow].Value2 = "Пользователь:";
                excelWorksheet.Range["C" + TableRow, "C" + TableRow].Value2 = RenvaTec.Properties.Settings.Default.ServerUserName;
                TableRow++;
                TableRow++;

                StringBuilder strb = new StringBuilder();
                GridView gv = null;
                double Total = 0.0;
                int ColumnCount = 0;
                double j1 = 0;
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate () {
                    gv = (GridView)CountersList.View;
                    // The progress total counts every column, shown or not, times the rows: 12
                    // columns and 50 rows give 600, so 300 written cells report 50 percent.
                    Total = gv.Columns.Count * CountersList.Items.Count;
                    ColumnCount = gv.Columns.Count;
                }));
                int i = 0;
                int j2 = 0;
                int ItemsCount = 0;
                // Cancel is checked before each column and each cell, so it takes effect within
                // one cell.
                while (i < ColumnCount && !epw.IsCanceled)
                {
                    string ColumnName = "";
                    bool isvisible = false;
                    string FieldName = "";
                    Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate () {
                        // The delegate captures i; because Invoke waits for it, it reads the
                        // current column before i is incremented.
                        ColumnName = ((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString();
                        isvisible = ((GridViewColumnHeader)gv.Columns[i].Header).IsVisible;
                        ItemsCount = CountersList.Items.Count;
                        if (gv.Columns[i].DisplayMemberBinding != null)
                            FieldName = ((Binding)gv.Columns[i].DisplayMemberBinding).Path.Path;
                    });
                    // The state column is not written, as in printing.
                    if (isvisible && ColumnName != "Состояние")
                    {
                        strb.Clear();
                        // The sheet column letter is B plus the count of columns already written:
                        // the first written column goes to B, the third (j2 = 2) to D, with its
                        // header in row TableRow.
                        strb.AppendFormat("{0}{1:D}", (char)(66 + j2), TableRow);
                        aRange = excelWorksheet.Range[strb.ToString(), strb.ToString()];
                        aRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        aRange.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                        aRange.Value2 = ColumnName;

                        int j = 0;
                        while (j < ItemsCount && !epw.IsCanceled)
                        {
                            string CellValue = "";
                            Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate () {
                                CellValue = ((DataRowView)CountersList.Items[j])[FieldName].ToString();
                            });
                            // -1 means no reading: an empty cell, as on screen and in printing.
                            if (CellValue == "-1") CellValue = "";
                            strb.Clear();
                            strb.AppendFormat("{0}{1:D}", (char)(66 + j2), TableRow + j + 1);
                            aRange = excelWorksheet.Range[strb.ToString(), strb.ToString()];
                            // Text format stores each value as written, so Excel does not
                            // reinterpret serials or dates as numbers or dates.
                            aRange.NumberFormat = "@";
                            aRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.Constants.xlRight;
                            aRange.VerticalAlignment = Microsoft.Office.Interop.Excel.Constants.xlCenter;
                            aRange.Value2 = CellValue;
                            // j1 counts the cells written over the whole export for the
                            // percentage.
                            j1++;
                            epw.SetValue((int)(j1 / Total * 100.0));
                            j++;
                        }
                        // aRange is the column's last written cell here; EntireColumn fits the
                        // whole sheet column to its content.
                        aRange.EntireColumn.AutoFit();
                        j2++;
                    }
                    i++;
                }

                // On cancel the partly filled workbook is shown without borders and without
                // saving.
                if (epw.IsCanceled)
                {
                    epw.SetOK();
                    excelApp.Visible = true;
                    return;
                }

                // draw the borders
                strb.Clear();
                // The border range runs from the header row in column B to the last written column
                // at the last data row: with 4 written columns (j2 = 4) and 20 rows under header
                // row 9, that is B9:E29.
                strb.AppendFormat("{0}{1:D}", (char)(66 + j2 - 1), TableRow + ItemsCount);
                aRange = excelWorksheet.Range["B" + TableRow, strb.ToString()];
                Microsoft.Office.Interop.Excel.XlBordersIndex[] Edges = { Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft, Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop,
                    Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom, Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight,
                    Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical, Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal };
                foreach (Microsoft.Office.Interop.Excel.XlBordersIndex Edge in Edges)
                {
                    // Each listed edge, outer and inner, gets a continuous thin line, so every
                    // cell of the table is boxed.
                    aRange.Borders[Edge].LineStyle = xlContinuous;
                    aRange.Borders[Edge].Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                }
            }
            catch (Exception error)
            {
                // Any failure while filling the sheet is shown in the progress window, and Excel
                // is left open with what was written, unsaved.
                epw.SetError(error.Message);
                excelApp.Visible = true;
                return;
            }
            epw.SetOK();
            // The workbook is saved in the reports folder as dd_MM_yyyy_report_N.
            StringBuilder timestr = new StringBuilder();
            // The separator is added only when ReportsDir does not already end in a backslash;
            // ReportsDir must be non-empty or the index -1 throws. ReportsCount is raised after
            // use so the next export gets another number.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
                timestr.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            else
                timestr.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            Main.ReportsCount++;
            try
            {
                // A failed save is ignored; either way Excel is made visible with the workbook
                // open.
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
        /// Checks the same mode selections as printing before starting; mode 3 and other indices
        /// pass.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (ShowType.SelectedIndex)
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

            ExportProgressWnd epw = new ExportProgressWnd();
            epw.Owner = Main;
            // The export runs on a new thread with the progress window as its argument; ShowDialog
            // then blocks this handler but keeps the UI message loop running, so the worker's
            // Dispatcher.Invoke calls are served.
            Thread LoaderThread = new Thread(new ParameterizedThreadStart(ExcelExport));
            LoaderThread.Start(epw);
            epw.ShowDialog();

        }

        /// <summary>
        /// A date change reloads the list for the current mode.
        /// </summary>
        private void ResultsDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowType_SelectionChanged(null, null);
        }

        /// <summary>
        /// Runs the selection handler on every left click, so clicking the row that is already
        /// selected shows it in Main again.
        /// </summary>
        private void CountersList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CountersList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Type-to-find on Serial: a key within 2 seconds of the previous one (20,000,000 ticks of
        /// 100 ns) extends SearchString, and a later key starts it anew. Typing 1 then 2 quickly
        /// searches 12; pausing 3 seconds and typing 5 searches 5.
        /// </summary>
        private void CountersList_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime dt = DateTime.Now;
            if ((dt.Ticks - LastKey) >= 20000000)
            {
                SearchString = e.Text;
            }
            else
            {
                SearchString += e.Text;
            }

            // The first row in view order whose Serial contains the string is selected, scrolled
            // to and kept as SearchTarget; the test is a case-sensitive substring match. With no
            // match the selection and SearchTarget stay as they were.
            for (int i = 0; i < CountersList.Items.Count; ++i)
            {
                DataRowView dt1 = (DataRowView)(CountersList.Items[i]);
                if (dt1["Serial"].ToString().Contains(SearchString))
                {
                    CountersList.SelectedItem = CountersList.Items[i];
                    CountersList.ScrollIntoView(CountersList.Items[i]);
                    SearchTarget = dt1;
                    break;
                }
            }

            // Stamped after the search, so the next key's gap is measured from this one.
            LastKey = DateTime.Now.Ticks;
        }

        /// <summary>
        /// F3 selects the next row after SearchTarget whose Serial contains SearchString, or the
        /// first match when there is no target; the search stops at the end without wrapping.
        /// Handled is set so F3 goes no further.
        /// </summary>
        private void CountersList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                Boolean nexttarget = false;
                if (SearchTarget == null)
                    nexttarget = true;
                for (int i = 0; i < CountersList.Items.Count; ++i)
                {
                    DataRowView dt1 = (DataRowView)(CountersList.Items[i]);
                    if ((nexttarget) && (dt1["Serial"].ToString().Contains(SearchString)))
                    {
                        CountersList.SelectedItem = CountersList.Items[i];
                        CountersList.ScrollIntoView(CountersList.Items[i]);
                        SearchTarget = dt1;
                        return;
                    }
                    // Rows count only once SearchTarget has been passed, so if it is no longer
                    // among the items nothing is selected. An empty SearchString matches every
                    // Serial, so F3 then moves to the next row.
                    if (dt1 == SearchTarget)
                        nexttarget = true;
                }
            }
        }
    }
}
