/*
 * Drives a dockable task panel that lists tasks, running tasks and task results, loads them
 * through the owning MainWindow in one of four display modes, and exports the results list. Most
 * handlers reach the database, the selected group or counter, rights checks and the properties
 * pane through the public Main field, so it must be set before Loaded or any click. Column headers
 * sort their list with a SortDescription and a SortAdorner, and header right-clicks build menus
 * that hide or show columns. Results are exported either as a FlowDocument built on the UI thread
 * for printing, or as an Excel workbook filled on a worker thread that reads controls through the
 * Dispatcher and reports to a progress window.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AvalonDock;
using Excel = Microsoft.Office.Interop.Excel;

namespace RenvaTec
{
    public partial class TasksWnd : DockableContent
    {
        /// <summary>
        /// Integer border settings kept as constants; of these, xlContinuous and xlThin are
        /// assigned to each border's LineStyle and Weight when ExcelExport draws the results grid.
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
        /// Owning main window, assigned from outside after construction; MyStateChanged and
        /// ShowType_SelectionChanged return early while it is null, but the other handlers use it
        /// directly.
        /// </summary>
        public MainWindow Main;
        /// <summary>
        /// Header that currently sorts TaskList, paired with the adorner drawn on it; both stay
        /// null until the first header click and are then always replaced together, so the
        /// adorner's Direction is the current sort direction.
        /// </summary>
        private GridViewColumnHeader _CurSortCol;
        private SortAdorner _CurAdorner;
        /// <summary>
        /// Sort header and adorner for ResultsList, kept apart from the TaskList pair so each list
        /// sorts on its own; RunningList has no sort state here.
        /// </summary>
        private GridViewColumnHeader _ResSortCol;
        private SortAdorner _ResAdorner;
        /// <summary>
        /// One converter instance shared by the group columns of all three lists; its db is filled
        /// in DockableContent_Loaded, so it has no database before the panel first loads.
        /// </summary>
        public GroupNameConverter GroupConverter = new GroupNameConverter();

        public TasksWnd()
        {
            InitializeComponent();
            // Subscribed in the constructor, before Main is assigned, which is why the handler
            // tolerates a null Main.
            StateChanged += new RoutedEventHandler(MyStateChanged);
        }

        /// <summary>
        /// Keeps the main window's View_Tasks menu check in step with the panel: hiding the pane
        /// unchecks it, and any other state (docked, floating and so on) checks it.
        /// </summary>
        public void MyStateChanged(object sender, RoutedEventArgs e)
        {
            if (Main == null)
                return;
            if (State == DockableContentState.Hidden)
            {
                Main.View_Tasks.IsChecked = false;
                return;
            }
            Main.View_Tasks.IsChecked = true;
        }

        /// <summary>
        /// Maps the display mode combo box index to a MainWindow loader: 0 global tasks, 1 tasks of
        /// LastGroup, 2 tasks of LastCounter, 3 all tasks; any other index does nothing.
        /// </summary>
        public void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 means the selection was cleared, and Main is null while the XAML is
            // still initialising, so both cases skip reloading.
            if (ShowType.SelectedIndex == -1)
                return;
            if (Main == null)
                return;
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    Main.ShowGlobalTasks();
                    break;
                case 1:
                    Main.ShowGroupTasks(Main.LastGroup);
                    break;
                case 2:
                    Main.ShowCountersTasks(Main.LastCounter);
                    break;
                case 3:
                    Main.ShowAllTasks();
                    break;
            }
        }

        /// <summary>
        /// Sorts TaskList by the field name stored in the clicked header's Tag. Clicking the same
        /// column alternates direction: first click Ascending, second finds the adorner Ascending
        /// and switches to Descending, third finds Descending and goes back to Ascending; clicking
        /// a different column always starts Ascending.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            string field = column.Tag as string;
            // The old adorner and sort description are removed first so only one column is sorted
            // and marked at a time.
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                TaskList.Items.SortDescriptions.Clear();
            }
            ListSortDirection direction = ListSortDirection.Ascending;
            // The direction is read from the old adorner before it is replaced, which is what lets
            // a repeated click on the same column flip it.
            if (_CurSortCol == column && _CurAdorner.Direction == direction)
                direction = ListSortDirection.Descending;
            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, direction);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            // The view re-sorts as soon as the description is added; sorting reads the DataRowView
            // column named by Tag, so the Tag must match a column of the bound table.
            TaskList.Items.SortDescriptions.Add(new SortDescription(field, direction));
        }

        /// <summary>
        /// Same toggle logic as GridViewColumnHeader_Click, applied to ResultsList with its own
        /// header and adorner fields.
        /// </summary>
        private void ResGridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            string field = column.Tag as string;
            if (_ResSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_ResSortCol).Remove(_ResAdorner);
                ResultsList.Items.SortDescriptions.Clear();
            }
            ListSortDirection direction = ListSortDirection.Ascending;
            if (_ResSortCol == column && _ResAdorner.Direction == direction)
                direction = ListSortDirection.Descending;
            _ResSortCol = column;
            _ResAdorner = new SortAdorner(_ResSortCol, direction);
            AdornerLayer.GetAdornerLayer(_ResSortCol).Add(_ResAdorner);
            ResultsList.Items.SortDescriptions.Add(new SortDescription(field, direction));
        }

        /// <summary>
        /// Tells the main window which task was picked by passing the selected row's "id" column
        /// parsed as an integer.
        /// </summary>
        private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TaskList.SelectedItem == null)
                return;
            // DataContext is null while no table is bound; the selected item is then not a
            // DataRowView, so the cast below would fail.
            if (TaskList.DataContext == null)
                return;
            DataRow row = ((DataRowView)TaskList.SelectedItem).Row;
            Main.TaskChoosen(int.Parse(row["id"].ToString()));
        }

        /// <summary>
        /// Runs once the panel is loaded and Main is set, giving the shared GroupConverter the
        /// database and attaching it to the group column of each list: column 2 in TaskList and
        /// column 3 in RunningList and ResultsList.
        /// </summary>
        private void DockableContent_Loaded(object sender, RoutedEventArgs e)
        {
            GroupConverter.db = Main.db;
            GridView view = (GridView)TaskList.View;
            // A converter is only attached when the binding has none, so repeated Loaded events
            // (for example after re-docking) never overwrite a converter set in XAML or earlier.
            if (((Binding)view.Columns[2].DisplayMemberBinding).Converter == null)
                ((Binding)view.Columns[2].DisplayMemberBinding).Converter = GroupConverter;
            view = (GridView)RunningList.View;
            if (((Binding)view.Columns[3].DisplayMemberBinding).Converter == null)
                ((Binding)view.Columns[3].DisplayMemberBinding).Converter = GroupConverter;
            view = (GridView)ResultsList.View;
            if (((Binding)view.Columns[3].DisplayMemberBinding).Converter == null)
                ((Binding)view.Columns[3].DisplayMemberBinding).Converter = GroupConverter;
        }

        /// <summary>
        /// Prepares the properties pane for a new task: LastTask is reset to 0 and New is set so
        /// the pane treats the next save as a creation.
        /// </summary>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            Main.LastTask = 0;
            Main.PropertiesPane.New = true;
            // Every pane column is collapsed to zero width and then only column 3, the task
            // editor, is opened to take all remaining space.
            for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
                Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            Main.PropertiesPane.MainGrid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
            Main.PropertiesPane.TaskShowName.Content = "Новая задача";
            // In counter mode the new task is pre-filled with the selected counter.
            if (ShowType.SelectedIndex == 2 && Main.LastCounter != 0)
            {
                // In counter mode the task's counter field is pre-filled: Tag holds the
                // LastCounter value, which the query matches against the Counter table's
                // AccountPoint column, and Text shows the Serial of the first matching counter, or
                // stays empty when none is found.
                DataTable counter = Main.db.Query("SELECT \"id\", \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=" + Main.LastCounter);
                Main.PropertiesPane.TaskCounterEdt.Tag = Main.LastCounter;
                Main.PropertiesPane.TaskCounterEdt.Text = (counter != null && counter.Rows.Count > 0) ? counter.Rows[0][1].ToString() : "";
            }
        }

        /// <summary>
        /// Deletes the selected task after rights checks, then updates the database, the user log
        /// and the bound table in that order.
        /// </summary>
        private void DelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (TaskList.SelectedItem == null)
            {
                MessageBox.Show("Задание не выбрано");
                return;
            }
            DataRow row = ((DataRowView)TaskList.SelectedItem).Row;
            // A task tied to an account point (AccountPoint not "0") is checked against that
            // point: alter rights on the point itself, on its address group and on its consumer
            // must all pass, and the first failure ends the delete.
            if (row["AccountPoint"].ToString() != "0")
            {
                DataTable point = Main.db.Query("select * from \"AccountPoint\" where \"AccountPoint\".\"id\" in (select \"AccountPoint\" from \"Task\" where \"id\"=" + row["id"] + ")");
                if (point != null && point.Rows.Count != 0)
                {
                    // The point's id, Address_id and Consumer_id are parsed with int.Parse, so
                    // these columns must hold integer text.
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 1, int.Parse(point.Rows[0]["id"].ToString()), true))
                        return;
                    if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, int.Parse(point.Rows[0]["Address_id"].ToString()), true))
                        return;
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, int.Parse(point.Rows[0]["Consumer_id"].ToString()), true))
                        return;
                }
            }
            // A task with a group set also needs alter rights on that group; an empty
            // AccountPointGroup skips the check.
            if (row["AccountPointGroup"].ToString() != "" && !Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, int.Parse(row["AccountPointGroup"].ToString()), true))
                return;
            // Task events are removed before the task row itself, so no TaskEvent row is left
            // pointing at a deleted task.
            Main.db.Query("DELETE FROM \"TaskEvent\" WHERE \"Task\"=" + row["id"]);
            Main.db.Query("DELETE FROM \"Task\" WHERE \"id\"=" + row["id"]);
            // The delete is recorded as a user event with the task's Comment text in the message.
            Main.UserEvent(Main.MyUserId, "Удаление задания " + row["Comment"].ToString());
            DataTable tasks = (DataTable)TaskList.DataContext;
            // The row is also dropped from the bound DataTable, so the list updates without a
            // reload; DataContext is assumed to be the same table the row came from.
            tasks.Rows.Remove(row);
            // The properties pane is fully collapsed because the task it may be showing no longer
            // exists.
            for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
                Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
        }

        /// <summary>
        /// Changing the results date reloads the current mode by calling the mode handler directly;
        /// null arguments are fine since that handler reads only ShowType.
        /// </summary>
        private void ResultsDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowType_SelectionChanged(null, null);
        }

        /// <summary>
        /// Clears stored results: only rows with Status above 0 are deleted, so TaskEvent rows with
        /// Status 0 remain.
        /// </summary>
        private void ResultClean_Click(object sender, RoutedEventArgs e)
        {
            // Only counter mode (2), limited to LastCounter, and all-tasks mode (3) clear
            // anything; global and group modes do nothing.
            switch (ShowType.SelectedIndex)
            {
                case 2:
                    if (Main.LastCounter == 0)
                        return;
                    // The bound results table is emptied in memory as well, so the list matches
                    // the database without a reload.
                    Main.db.Query("DELETE FROM \"TaskEvent\" WHERE \"AccountPoint_id\"=" + Main.LastCounter + " AND \"Status\">0");
                    if (ResultsList.DataContext != null)
                        ((DataTable)ResultsList.DataContext).Clear();
                    break;
                case 3:
                    Main.db.Query("DELETE FROM \"TaskEvent\" WHERE \"Status\">0");
                    if (ResultsList.DataContext != null)
                        ((DataTable)ResultsList.DataContext).Clear();
                    break;
            }
        }

        /// <summary>
        /// Applies a column visibility menu item to TaskList by matching the item's caption against
        /// each header's text; the first header with equal text is changed, so columns need
        /// distinct captions.
        /// </summary>
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            GridView view = (GridView)TaskList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                if (header.Content.ToString() == item.Header.ToString())
                {
                    GridViewColumn column = view.Columns[i];
                    // A checked item shows the column at a fixed width of 100, not its earlier
                    // width; unchecking sets width 0 and hides the header, which the menu builder
                    // reads back through IsVisible.
                    if (item.IsChecked)
                    {
                        column.Width = 100;
                        header.Visibility = Visibility.Visible;
                        return;
                    }
                    column.Width = 0;
                    header.Visibility = Visibility.Hidden;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each right-click with add and delete commands that reuse
        /// the toolbar handlers.
        /// </summary>
        protected void ItemRightClick(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = "Добавить задание";
            item.Click += new RoutedEventHandler(AddBtn_Click);
            menu.Items.Add(item);
            item = new MenuItem();
            item.Header = "Удалить задание";
            item.Click += new RoutedEventHandler(DelBtn_Click);
            // Delete is disabled without a selection, though DelBtn_Click also checks this itself.
            if (TaskList.SelectedItem == null)
                item.IsEnabled = false;
            menu.Items.Add(item);
            // The menu is placed against the whole panel and opened in code, since it is not
            // attached to any control.
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds a menu with one checkable item per TaskList column, captioned with the header
        /// text and checked when the header is currently visible; Header_Click then applies the
        /// toggle.
        /// </summary>
        private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            GridView view = (GridView)TaskList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                MenuItem item = new MenuItem();
                item.Header = header.Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(Header_Click);
                // IsVisible reflects the Hidden visibility set by Header_Click, so items start
                // unchecked for columns hidden earlier.
                if (header.IsVisible)
                    item.IsChecked = true;
                menu.Items.Add(item);
            }
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Column visibility toggle for RunningList, working like Header_Click.
        /// </summary>
        private void RunningsHeader_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            GridView view = (GridView)RunningList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                if (header.Content.ToString() == item.Header.ToString())
                {
                    GridViewColumn column = view.Columns[i];
                    if (item.IsChecked)
                    {
                        column.Width = 100;
                        header.Visibility = Visibility.Visible;
                        return;
                    }
                    column.Width = 0;
                    header.Visibility = Visibility.Hidden;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the column visibility menu for RunningList, wired to RunningsHeader_Click.
        /// </summary>
        private void RunningsHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            GridView view = (GridView)RunningList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                MenuItem item = new MenuItem();
                item.Header = header.Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(RunningsHeader_Click);
                if (header.IsVisible)
                    item.IsChecked = true;
                menu.Items.Add(item);
            }
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Column visibility toggle for ResultsList, working like Header_Click; hidden columns are
        /// also left out of the print and Excel exports, which test the same header visibility.
        /// </summary>
        private void ResultsHeader_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            GridView view = (GridView)ResultsList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                if (header.Content.ToString() == item.Header.ToString())
                {
                    GridViewColumn column = view.Columns[i];
                    if (item.IsChecked)
                    {
                        column.Width = 100;
                        header.Visibility = Visibility.Visible;
                        return;
                    }
                    column.Width = 0;
                    header.Visibility = Visibility.Hidden;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the column visibility menu for ResultsList, wired to ResultsHeader_Click.
        /// </summary>
        private void ResultsHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            GridView view = (GridView)ResultsList.View;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[i].Header;
                MenuItem item = new MenuItem();
                item.Header = header.Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(ResultsHeader_Click);
                if (header.IsVisible)
                    item.IsChecked = true;
                menu.Items.Add(item);
            }
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Print and Excel export only act on ResultsList, so both buttons are enabled only on tab
        /// 2 and dimmed to 0.2 opacity on tabs 0 and 1.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent before named fields are
            // assigned, so a null TaskTab means loading is still in progress.
            if (TaskTab == null)
                return;
            switch (TaskTab.SelectedIndex)
            {
                case 0:
                case 1:
                    PrintBtn.IsEnabled = false;
                    PrintBtnIco.Opacity = 0.2;
                    ExcelBtn.IsEnabled = false;
                    ExcelBtnIco.Opacity = 0.2;
                    break;
                case 2:
                    PrintBtn.IsEnabled = true;
                    PrintBtnIco.Opacity = 1;
                    ExcelBtn.IsEnabled = true;
                    ExcelBtnIco.Opacity = 1;
                    break;
            }
        }

        /// <summary>
        /// Appends a one-paragraph text cell to row Row of the table's first row group; the row
        /// must already exist, and cells go left to right in call order. The cell is returned so
        /// callers can style it.
        /// </summary>
        private TableCell AddCell(Table table, int Row, string Text)
        {
            TableCell cell = new TableCell();
            Paragraph paragraph = new Paragraph();
            paragraph.Inlines.Add(new Run(Text));
            cell.Blocks.Add(paragraph);
            table.RowGroups[0].Rows[Row].Cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Builds a printable report of ResultsList: a borderless header table with mode details
        /// and the period, then a bordered grid of visible columns, shown in a document reader with
        /// printing enabled.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            TablePrintWnd printWnd = new TablePrintWnd();
            FlowDocument doc = new FlowDocument();
            printWnd.DocReader.Document = doc;
            printWnd.DocReader.IsPrintEnabled = true;

            // Group and counter modes need a current selection; without one the method returns
            // after a message, before anything is shown.
            switch (ShowType.SelectedIndex)
            {
                case 1:
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    break;
                case 2:
                    if (Main.LastCounter == 0)
                    {
                        MessageBox.Show("Счетчик не выбран");
                        return;
                    }
                    break;
            }

            // Header table with a 200-pixel label column and a 500-pixel value column.
            Table header = new Table();
            header.FontSize = 12;
            header.FontFamily = new FontFamily("Segoe UI");
            header.CellSpacing = 5;
            header.BorderThickness = new Thickness(0);
            header.TextAlignment = TextAlignment.Left;
            TableColumn column = new TableColumn();
            column.Width = new GridLength(200, GridUnitType.Pixel);
            header.Columns.Add(column);
            column = new TableColumn();
            column.Width = new GridLength(500, GridUnitType.Pixel);
            header.Columns.Add(column);
            // Row 0 holds the bold title; row 1 stays empty as a spacer, so mode details start at
            // row 2.
            header.RowGroups.Add(new TableRowGroup());
            header.RowGroups[0].Rows.Add(new TableRow());

            TableCell titleCell = new TableCell();
            Paragraph title = new Paragraph();
            Run titleRun = new Run("Отчет по заданиям");
            titleRun.FontSize = 14;
            titleRun.FontWeight = FontWeights.Bold;
            title.Inlines.Add(titleRun);
            titleCell.Blocks.Add(title);
            header.RowGroups[0].Rows[0].Cells.Add(titleCell);

            // Each label/value pair fills the current row, then row is advanced and a new empty
            // row is added ahead of the next call, keeping AddCell's row always present.
            int row = 2;
            header.RowGroups[0].Rows.Add(new TableRow());
            header.RowGroups[0].Rows.Add(new TableRow());
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    AddCell(header, row, "Глобальные задания");
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 1:
                    AddCell(header, row, "Группа:");
                    // The group id is turned into display text by the main window's g_gnc
                    // converter.
                    AddCell(header, row, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString());
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 2:
                    AddCell(header, row, "Счетчик:");
                    // Counter mode runs two queries keyed by LastCounter: the counter whose
                    // AccountPoint equals it, and the consumer of the account point with that id;
                    // Rows[0] is read, so both must return a row.
                    DataTable counter = Main.db.Query("select * from \"Counter\" where \"AccountPoint\"=" + Main.LastCounter);
                    AddCell(header, row, counter.Rows[0]["Serial"].ToString());
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    AddCell(header, row, "Потребитель:");
                    DataTable consumer = Main.db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + Main.LastCounter + ")");
                    AddCell(header, row, consumer.Rows[0]["Name"].ToString());
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    AddCell(header, row, "Адрес:");
                    // The consumer's Address_id is converted to display text with the same
                    // converter used for groups.
                    AddCell(header, row, Main.g_gnc.Convert(consumer.Rows[0]["Address_id"].ToString(), null, null, null).ToString());
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 3:
                    AddCell(header, row, "Все задания");
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
            }

            // The period start is the picked results date or, when none is picked, the calendar's
            // display date, printed as day.month.year.
            DateTime date = ResultsDate.SelectedDate ?? ResultsDate.DisplayDate;
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", date);
            AddCell(header, row, "Начало периода:");
            AddCell(header, row, text.ToString());
            row++;
            header.RowGroups[0].Rows.Add(new TableRow());

            // Period end and generation time are both the current moment, so the same text is used
            // for both rows.
            date = DateTime.Now;
            text = new StringBuilder();
            text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", date);
            AddCell(header, row, "Конец периода:");
            AddCell(header, row, text.ToString());
            row++;
            header.RowGroups[0].Rows.Add(new TableRow());
            AddCell(header, row, "Время формирования:");
            AddCell(header, row, text.ToString());
            row++;
            header.RowGroups[0].Rows.Add(new TableRow());
            AddCell(header, row, "Пользователь:");
            AddCell(header, row, Properties.Settings.Default.ServerUserName);
            // Two trailing empty rows add space between the header and the results grid.
            header.RowGroups[0].Rows.Add(new TableRow());
            header.RowGroups[0].Rows.Add(new TableRow());
            doc.Blocks.Add(header);

            // Results grid with zero cell spacing and black borders on the table and each cell.
            Table table = new Table();
            table.FontSize = 12;
            table.FontFamily = new FontFamily("Segoe UI");
            table.CellSpacing = 0;
            table.BorderThickness = new Thickness(1);
            table.BorderBrush = Brushes.Black;
            table.RowGroups.Add(new TableRowGroup());

            GridView view = (GridView)ResultsList.View;
            TaskActivationConverter activationConverter = new TaskActivationConverter();
            TaskTargetConverter targetConverter = new TaskTargetConverter();
            TaskMeasureConverter measureConverter = new TaskMeasureConverter();
            // Walks ResultsList columns in display order; hidden columns are skipped, so a grid
            // with 3 visible columns and 10 items gets 3 table columns and 11 rows (one header row
            // plus one per item), 33 cells in all.
            for (int col = 0; col < view.Columns.Count; col++)
            {
                GridViewColumnHeader columnHeader = (GridViewColumnHeader)view.Columns[col].Header;
                string columnName = columnHeader.Content.ToString();
                // A column hidden through the header menu reports IsVisible false and is skipped;
                // columns with no DisplayMemberBinding keep an empty field name.
                bool isVisible = columnHeader.IsVisible;
                double width = columnHeader.ActualWidth;
                int itemsCount = ResultsList.Items.Count;
                string fieldName = "";
                Binding binding = (Binding)view.Columns[col].DisplayMemberBinding;
                if (binding != null)
                    fieldName = binding.Path.Path;
                if (isVisible)
                {
                    column = new TableColumn();
                    // Each table column takes the on-screen header width plus 2 pixels.
                    column.Width = new GridLength(width + 2, GridUnitType.Pixel);
                    table.Columns.Add(column);
                    // Row 0 is created by the first visible column only; later columns append
                    // their header cells to it.
                    if (table.RowGroups[0].Rows.Count == 0)
                        table.RowGroups[0].Rows.Add(new TableRow());
                    TableCell cell = AddCell(table, 0, columnName);
                    cell.BorderThickness = new Thickness(1);
                    cell.BorderBrush = Brushes.Black;
                    cell.Background = Brushes.LightGray;
                    cell.TextAlignment = TextAlignment.Center;
                    ((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);
                    for (int item = 0; item < itemsCount; item++)
                    {
                        // Item rows are created lazily by the first visible column; later columns
                        // find them already present and just add cells.
                        if (table.RowGroups[0].Rows.Count <= item + 1)
                            table.RowGroups[0].Rows.Add(new TableRow());
                        // Values are read from the DataRowView by the binding path, so the text is
                        // the raw column value before any display converter.
                        string value = ((DataRowView)ResultsList.Items[item])[fieldName].ToString();
                        // Fields that are shown through converters on screen are converted here
                        // too, so the print matches the list; other fields print their raw text.
                        switch (fieldName)
                        {
                            case "Activation":
                                value = (string)activationConverter.Convert(value, null, null, null);
                                break;
                            case "TargetType":
                                value = (string)targetConverter.Convert(value, null, null, null);
                                break;
                            case "AccountPointGroup":
                                value = (string)Main.g_gnc.Convert(value, null, null, null);
                                break;
                            case "MeasureName":
                                value = (string)measureConverter.Convert(value, null, null, null);
                                break;
                        }
                        cell = AddCell(table, item + 1, value);
                        cell.TextAlignment = TextAlignment.Right;
                        cell.BorderBrush = Brushes.Black;
                        cell.BorderThickness = new Thickness(1);
                        ((Paragraph)cell.Blocks.FirstBlock).Padding = new Thickness(1);
                    }
                }
            }
            // Page height and width come from the default printer's printable area.
            doc.Blocks.Add(table);

            PrintDialog printDialog = new PrintDialog();
            // Creating the PrintDialog only queries the printer; no dialog is opened here.
            doc.PageHeight = printDialog.PrintableAreaHeight;
            doc.PageWidth = printDialog.PrintableAreaWidth;
            // A fixed column width equal to the page width makes the FlowDocument lay out as one
            // column per page instead of splitting text into narrow columns.
            doc.ColumnWidth = printDialog.PrintableAreaWidth;
            doc.IsColumnWidthFlexible = false;
            printWnd.ShowDialog();
        }

        /// <summary>
        /// Fills a new Excel workbook with the same report as PrintBtn_Click; it runs on the worker
        /// thread started by ExcelBtn_Click and receives the progress window as its argument.
        /// </summary>
        private void ExcelExport(object obj)
        {
            ExportProgressWnd progress = (ExportProgressWnd)obj;
            Excel.Application excel = null;
            // A failure to create Excel through COM leaves excel null, which is reported to the
            // progress window instead of throwing.
            try
            {
                excel = new Excel.Application();
            }
            catch (Exception)
            {
                excel = null;
            }
            if (excel == null)
            {
                progress.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
                return;
            }

            Excel.Workbook workbook;
            try
            {
                // Set before Workbooks.Add so the new workbook has three sheets; only the first is
                // filled.
                excel.SheetsInNewWorkbook = 3;
                workbook = excel.Workbooks.Add(Type.Missing);
                Excel.Worksheet sheet = (Excel.Worksheet)workbook.Worksheets[1];
                Excel.Range range = sheet.Range["B2", "B2"];
                range.Value2 = "Отчет по заданиям";
                range.Font.Size = 14;
                range.Font.Bold = true;

                string address = "";
                // The title sits in B2 and mode details start at row 4, leaving row 3 empty.
                int row = 4;
                int showIndex = 0;
                // WPF controls may only be read on their own thread, so each read of ShowType,
                // ResultsDate or ResultsList goes through a synchronous Dispatcher.Invoke and
                // copies the value into a local.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    showIndex = ShowType.SelectedIndex;
                }));
                // Same mode labels as the printed report, written as label in column B and value
                // in column C.
                switch (showIndex)
                {
                    case 0:
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Глобальные задания";
                        row++;
                        break;
                    case 1:
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Группа:";
                        range = sheet.Range["C" + row, "C" + row];
                        range.Value2 = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
                        row++;
                        break;
                    case 2:
                        DataTable counter = Main.db.Query("select * from \"Counter\" where \"AccountPoint\"=" + Main.LastCounter);
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Счетчик:";
                        range = sheet.Range["C" + row, "C" + row];
                        // The serial cell is formatted as text before the value is written, so
                        // Excel keeps it as entered rather than turning digit strings into
                        // numbers.
                        range.NumberFormat = "@";
                        range.Value2 = counter.Rows[0]["Serial"].ToString();
                        row++;
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Потребитель:";
                        DataTable consumer = Main.db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + Main.LastCounter + ")");
                        range = sheet.Range["C" + row, "C" + row];
                        range.Value2 = consumer.Rows[0]["Name"].ToString();
                        row++;
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Адрес:";
                        range = sheet.Range["C" + row, "C" + row];
                        address = Main.g_gnc.Convert(consumer.Rows[0]["Address_id"].ToString(), null, null, null).ToString();
                        // Unlike the print, the Excel address gets the consumer's Address_Comment
                        // appended in parentheses when it is not empty.
                        if (consumer.Rows[0]["Address_Comment"].ToString() != "")
                            address = address + " (" + consumer.Rows[0]["Address_Comment"].ToString() + ")";
                        range.Value2 = address;
                        row++;
                        break;
                    case 3:
                        range = sheet.Range["B" + row, "B" + row];
                        range.Value2 = "Все задания";
                        row++;
                        break;
                }

                // The default of now is replaced on the UI thread by the picked date or the
                // calendar's display date.
                DateTime date = DateTime.Now;
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    date = ResultsDate.SelectedDate ?? ResultsDate.DisplayDate;
                }));
                StringBuilder text = new StringBuilder();
                text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", date);
                range = sheet.Range["B" + row, "B" + row];
                range.Value2 = "Начало периода:";
                range = sheet.Range["C" + row, "C" + row];
                range.Value2 = text.ToString();
                row++;

                // Period end and generation time share the same current-time text.
                date = DateTime.Now;
                text = new StringBuilder();
                text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", date);
                range = sheet.Range["B" + row, "B" + row];
                range.Value2 = "Конец периода:";
                range = sheet.Range["C" + row, "C" + row];
                range.Value2 = text.ToString();
                row++;
                range = sheet.Range["B" + row, "B" + row];
                range.Value2 = "Время формирования:";
                range = sheet.Range["C" + row, "C" + row];
                range.Value2 = text.ToString();
                row++;
                range = sheet.Range["B" + row, "B" + row];
                range.Value2 = "Пользователь:";
                range = sheet.Range["C" + row, "C" + row];
                range.Value2 = Properties.Settings.Default.ServerUserName;
                row++;
                // One blank row is skipped, so the results grid header lands two rows below the
                // user name row.
                row++;

                StringBuilder cellName = new StringBuilder();
                GridView view = null;
                double total = 0;
                double done = 0;
                int columnCount = 0;
                int rowsCount = 0;
                // Progress counts every column, hidden ones included, times the item count: 5
                // columns and 20 items give total 100, so each written cell adds one percent.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                {
                    view = (GridView)ResultsList.View;
                    total = view.Columns.Count * ResultsList.Items.Count;
                    columnCount = view.Columns.Count;
                    rowsCount = ResultsList.Items.Count;
                }));
                TaskActivationConverter activationConverter = new TaskActivationConverter();
                TaskTargetConverter targetConverter = new TaskTargetConverter();
                TaskMeasureConverter measureConverter = new TaskMeasureConverter();
                int column = 0;
                // Both loops stop early once the progress window reports cancellation.
                for (int col = 0; col < columnCount && !progress.IsCanceled; col++)
                {
                    string columnName = "";
                    bool isVisible = false;
                    int itemsCount = 0;
                    string fieldName = "";
                    // Header text, visibility, item count and binding path are read on the UI
                    // thread for each column, since the user could change the list between
                    // columns.
                    Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                    {
                        GridViewColumnHeader header = (GridViewColumnHeader)view.Columns[col].Header;
                        columnName = header.Content.ToString();
                        isVisible = header.IsVisible;
                        itemsCount = ResultsList.Items.Count;
                        Binding binding = (Binding)view.Columns[col].DisplayMemberBinding;
                        if (binding != null)
                            fieldName = binding.Path.Path;
                    }));
                    // Hidden columns are skipped without advancing column, so visible columns are
                    // packed from B onwards with no gaps.
                    if (!isVisible)
                        continue;

                    cellName.Clear();
                    // Sheet column letters come from character code 66 plus the visible column
                    // index, so index 0 gives B, 1 gives C and so on; the header goes in the
                    // current row and items in the rows below it.
                    cellName.AppendFormat("{0}{1:D}", (char)(66 + column), row);
                    range = sheet.Range[cellName.ToString(), cellName.ToString()];
                    range.HorizontalAlignment = Excel.Constants.xlCenter;
                    range.VerticalAlignment = Excel.Constants.xlCenter;
                    range.Value2 = columnName;
                    // Item i of this column goes to row + i + 1, directly under the header.
                    for (int item = 0; item < itemsCount && !progress.IsCanceled; item++)
                    {
                        cellName.Clear();
                        cellName.AppendFormat("{0}{1:D}", (char)(66 + column), row + item + 1);
                        range = sheet.Range[cellName.ToString(), cellName.ToString()];
                        string value = "";
                        Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
                        {
                            value = ((DataRowView)ResultsList.Items[item])[fieldName].ToString();
                        }));
                        // Time cells get a date number format; text-like and converted fields are
                        // forced to text format so Excel does not reinterpret them; converters
                        // match the printed report.
                        switch (fieldName)
                        {
                            case "Time":
                                range.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy";
                                break;
                            case "Activation":
                                range.NumberFormat = "@";
                                value = (string)activationConverter.Convert(value, null, null, null);
                                break;
                            case "TargetType":
                                range.NumberFormat = "@";
                                value = (string)targetConverter.Convert(value, null, null, null);
                                break;
                            case "AccountPointGroup":
                                range.NumberFormat = "@";
                                value = (string)Main.g_gnc.Convert(value, null, null, null);
                                break;
                            // These fields get text format only and keep their raw value.
                            case "AccountPoint":
                            case "Comment":
                            case "Text":
                                range.NumberFormat = "@";
                                break;
                            case "MeasureName":
                                range.NumberFormat = "@";
                                value = (string)measureConverter.Convert(value, null, null, null);
                                break;
                        }
                        range.HorizontalAlignment = Excel.Constants.xlRight;
                        range.VerticalAlignment = Excel.Constants.xlCenter;
                        range.Value2 = value;
                        done++;
                        // Progress is sent as a whole percentage after each cell.
                        progress.SetValue((int)(done / total * 100));
                    }
                    // Each column is auto-fitted once all of its cells are written.
                    range.EntireColumn.AutoFit();
                    column++;
                }

                // On cancellation the partly filled workbook is shown unsaved and the progress
                // window is closed through SetOK.
                if (progress.IsCanceled)
                {
                    progress.SetOK();
                    excel.Visible = true;
                    return;
                }

                cellName.Clear();
                // After the loop column equals the number of visible columns, so the last letter
                // is 66 + column - 1: with 3 visible columns the header fill spans B to D on the
                // header row.
                cellName.AppendFormat("{0}{1:D}", (char)(66 + column - 1), row);
                range = sheet.Range["B" + row, cellName.ToString()];
                range.Interior.Pattern = Excel.Constants.xlBoth;
                range.Interior.PatternColorIndex = Excel.Constants.xlAutomatic;
                // The header row is given a solid interior colour.
                range.Interior.Color = 14211288;

                cellName.Clear();
                // The border range runs from the header row through row + rowsCount: with the
                // header at row 12 and 10 items it covers B12:D22.
                cellName.AppendFormat("{0}{1:D}", (char)(66 + column - 1), row + rowsCount);
                range = sheet.Range["B" + row, cellName.ToString()];
                range.Borders[Excel.XlBordersIndex.xlDiagonalDown].LineStyle = Excel.Constants.xlNone;
                range.Borders[Excel.XlBordersIndex.xlDiagonalUp].LineStyle = Excel.Constants.xlNone;
                // Diagonals are cleared, then outer edges and inside lines are each set to a thin
                // continuous line with ColorIndex 0.
                Excel.XlBordersIndex[] edges =
                {
                    Excel.XlBordersIndex.xlEdgeLeft,
                    Excel.XlBordersIndex.xlEdgeTop,
                    Excel.XlBordersIndex.xlEdgeBottom,
                    Excel.XlBordersIndex.xlEdgeRight,
                    Excel.XlBordersIndex.xlInsideVertical,
                    Excel.XlBordersIndex.xlInsideHorizontal
                };
                foreach (Excel.XlBordersIndex edge in edges)
                {
                    Excel.Border border = range.Borders[edge];
                    border.LineStyle = xlContinuous;
                    border.ColorIndex = 0;
                    border.Weight = xlThin;
                }
            }
            catch (Exception ex)
            {
                // Any COM failure while filling is reported through the progress window, and Excel
                // is made visible so the partial workbook is not left hidden.
                progress.SetError(ex.Message);
                excel.Visible = true;
                return;
            }

            // The progress window is closed as successful before saving is attempted.
            progress.SetOK();
            StringBuilder fileName = new StringBuilder();
            // The file name is the reports directory, a backslash only when the directory does not
            // already end with one, then day_month_year_report_ and the running ReportsCount.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
                fileName.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            else
                fileName.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            // The counter is advanced before saving, so a failed save still uses up that number.
            Main.ReportsCount++;
            // A save error is ignored; the workbook still opens in Excel, where the user can save
            // it by hand.
            try
            {
                workbook.SaveAs(fileName.ToString(), Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception)
            {
            }
            // Showing Excel hands the workbook to the user; the Excel process is not closed here.
            excel.Visible = true;
        }

        /// <summary>
        /// Checks the mode's selection like PrintBtn_Click, then starts ExcelExport on a new thread
        /// and shows the progress window modally owned by Main.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (ShowType.SelectedIndex)
            {
                case 1:
                    if (Main.LastGroup == 0)
                    {
                        MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    break;
                case 2:
                    if (Main.LastCounter == 0)
                    {
                        MessageBox.Show("Счетчик не выбран");
                        return;
                    }
                    break;
            }
            ExportProgressWnd progress = new ExportProgressWnd();
            progress.Owner = Main;
            // The thread is started before ShowDialog, because ShowDialog blocks this handler
            // until the progress window closes.
            Thread thread = new Thread(new ParameterizedThreadStart(ExcelExport));
            thread.Start(progress);
            progress.ShowDialog();
        }

        /// <summary>
        /// Clicking a row that is already selected raises no SelectionChanged, so the left button
        /// release calls the handler directly to notify the main window again.
        /// </summary>
        private void TasksList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TaskList_SelectionChanged(null, null);
        }
    }
}
