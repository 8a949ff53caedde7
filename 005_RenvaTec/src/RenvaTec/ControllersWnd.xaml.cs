/*
 * Shows controllers from a bound DataTable as a dockable list, and handles adding, deleting,
 * sorting, printing and exporting them to Excel. The filter selector and list selection pass their
 * choice to the owning MainWindow (Main), which fills the list and the properties pane. Deletion
 * removes the controller's database rows in a fixed order, then drops the row from the bound
 * table. Printing builds a FlowDocument on the UI thread, while the Excel export runs on a worker
 * thread and reads every control value back through the dispatcher. Type-ahead search and F3 share
 * SearchString and SearchTarget to step through matching serials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Data;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для ControllersWnd.xaml
    /// </summary>
    public partial class ControllersWnd : AvalonDock.DocumentContent
    {
        public ControllersWnd()
        {
            InitializeComponent();
         }

        private void DocumentContent_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Must be assigned by the owner before the handlers run. Only ShowType_SelectionChanged
        /// checks it for null; the other handlers use it directly.
        /// </summary>
        public MainWindow Main;

        /// <summary>
        /// Maps the selector index to one of three MainWindow listing calls: 0 lists the
        /// controllers of Main.LastGroup, 1 those in no group, and 2 all of them. Any other index
        /// makes no call and only re-lays out the list.
        /// </summary>
        public void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (ShowType.SelectedIndex == -1) return;

            if (Main == null) return;

            switch (ShowType.SelectedIndex)
            {
                case 0:
                    Main.ShowGroupControllers(Main.LastGroup);
                    break;
                case 1:
                    Main.ShowNoGroupControllers();
                    break;
                case 2:
                    Main.ShowAllControllers();
                    break;

            }
            // Forces a layout pass on the list straight after the listing call, rather than
            // waiting for the next scheduled one.
            ControllersList.UpdateLayout();
        }

        /// <summary>
        /// Expects ControllersList.View to be a GridView with at least six columns. Column 5 must
        /// use a Binding as its DisplayMemberBinding, and column 1's Header must be a
        /// GridViewColumnHeader whose Tag names a property. It always returns true.
        /// </summary>
        public bool Init()
        {
            GridView g = ControllersList.View as GridView;

            // Attaching the shared DateConverter to the sixth column's binding here means its
            // cells are rendered through MyDateConverter.
            var b = g.Columns[5].DisplayMemberBinding as Binding;
            b.Converter = DateConverter;

            // Passes the header itself as the sender, because GridViewColumnHeader_Click reads
            // only its sender. On the first call _CurSortCol is null, so this sets an ascending
            // sort on column 1. Calling Init again would flip that sort to descending.
            GridViewColumnHeader_Click(g.Columns[1].Header, null);
            return true;
        }

        public MyDateConverter DateConverter = new MyDateConverter();

        /// <summary>
        /// Also called with null arguments from the left-button-up handler, so it reads only
        /// ControllersList and ignores its parameters. It returns early when nothing is selected or
        /// no DataContext is set.
        /// </summary>
        public void ControllersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ControllersList.SelectedItem == null) return;
            if (ControllersList.DataContext == null) return;

            // The "id" value is turned into text and then parsed, so it must hold an integer. The
            // result is passed to Main.ControllerChoosen.
            DataRow data = (ControllersList.SelectedItem as DataRowView).Row;
            Main.ControllerChoosen(int.Parse(data["id"].ToString()));
        }

        /// <summary>
        /// The header that is currently sorted and its arrow adorner. Both are null until the first
        /// sort, and are then always assigned together.
        /// </summary>
        GridViewColumnHeader _CurSortCol;
        SortAdorner _CurAdorner;

        /// <summary>
        /// Keeps a single SortDescription, on the property named by the clicked header's Tag.
        /// Clicking the same header while it is ascending switches it to descending. Any other
        /// click, including one on a descending header, sorts ascending. Example: clicking Serial
        /// three times gives ascending, descending, then ascending again.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            string sortBy = column.Tag as string;

            if (_CurSortCol != null)
            {
                // The old arrow is removed and the sort list cleared first; otherwise arrows would
                // pile up on the headers and sort keys would stack.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                ControllersList.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // _CurAdorner cannot be null when this comparison is reached, because _CurSortCol
            // equals a non-null column only after both fields were set.
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            ControllersList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        /// <summary>
        /// In demo mode the total number of Controller rows is checked first. After that, the
        /// properties pane is switched into new-entry mode: LastController is set to 0, New to
        /// true, all input fields are emptied, and the group lists are reset.
        /// </summary>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {

            if (MainWindow.DemoMode)
            {
                DataTable t = Main.db.Query("select * from \"Controller\"");
                // Example: with 3 rows already stored, 3 >= 3 and the fourth is refused; with 2
                // rows the creation goes ahead.
                if (t.Rows.Count >= 3)
                {

                    MessageBox.Show("Демо версия позволяет создать не более 3-х контроллеров", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;

                }
            }

            Main.LastController = 0;
            Main.PropertiesPane.New = true;

            // Every pane column is collapsed to zero width, then column 0 alone is given star
            // width, so only the first panel stays visible.
            for (int i=0; i<Main.PropertiesPane.MainGrid.ColumnDefinitions.Count;i++)
            Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            Main.PropertiesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);


            Main.PropertiesPane.ShowName.Content = "Новый контроллер";
            Main.PropertiesPane.CtrModelCombo.SelectedIndex = 0;
            Main.PropertiesPane.CtrSerialEdt.Text = "";
            Main.PropertiesPane.CtrAddressEdt.Text = "";
            Main.PropertiesPane.CtrPasswordEdt.Text = "";
            Main.PropertiesPane.CtrCommentEdt.Text = "";
            Main.PropertiesPane.PlusGroups.Clear();
            Main.PropertiesPane.MinusGroups.Clear();
            // Each entry must be a ListBoxItem whose Tag is a boxed int, otherwise the casts
            // throw. Every listed group ID ends up in PlusGroups.
            for (int i = 0; i < Main.PropertiesPane.CtrGroupList.Items.Count; i++)
            {
                ListBoxItem item = (ListBoxItem)Main.PropertiesPane.CtrGroupList.Items[i];
                int gID = (int)item.Tag;
                Main.PropertiesPane.PlusGroups.Add(gID);
            }


        }
        /// <summary>
        /// Steps in order: require a selection, check the rDelete right on object type 3 with this
        /// id, ask for confirmation, delete the Controller row, then remove its element links,
        /// messages and sessions. Finally the event is logged, the row is dropped from the bound
        /// table, and the pane is collapsed.
        /// </summary>
        private void DelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ControllersList.SelectedItem == null)
            {
                MessageBox.Show("Не выбран удаляемый элемент", "Внимание");
                return;
            }

            DataRow data = (ControllersList.SelectedItem as DataRowView).Row;

            // When the rights check returns false the handler stops here without showing any
            // message of its own.
            if (!Main.HaveARightOnObject("rDelete", Main.MyUserId, Main.MyUserRoleId, 3, int.Parse(data["id"].ToString()), true))
            {

                return;
            }


            if (MessageBox.Show("Вы действительно хотите удалить контроллер " + data["Serial"] + "?", "Удаление", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
              // Удалять привязки к группам
              // Удалять сессии контроллера

                Main.db.Silent = true;
                // The controller row is removed first. If other rows still reference it, this is
                // the step that fails, and the links, messages and sessions below are kept.
                Main.db.Query(@"DELETE FROM ""Controller"" WHERE ""id""=" + data["id"]);
                // Silent is raised only around the Controller delete, and is lowered again on both
                // the failure and success paths. The later queries therefore run with it off, and
                // only this first query's Errors count is inspected.
                if (Main.db.Errors.Count != 0)
                {
                    Main.db.Silent = false;
                    MessageBox.Show("Не удалось удалить выбранный контроллер, возможно с ним связаны счетчики", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);

                    return;
                }
                Main.db.Silent = false;

                // Only the first Element row with Type 3 for this id is handled. Its Group_Element
                // and ACE rows are deleted before the Element row itself.
                DataTable el = Main.db.Query(@"SELECT * FROM ""Element"" WHERE ""Type""=3 AND ""Object_id""=" + data["id"]);

                if (el != null && el.Rows.Count > 0)
                {
                    Main.db.Query(@"DELETE FROM ""Group_Element"" WHERE ""Element_id""=" + el.Rows[0]["id"]);
                    Main.db.Query(@"DELETE FROM ""ACE"" WHERE ""Element_id""=" + el.Rows[0]["id"]);
                    Main.db.Query(@"DELETE FROM ""Element"" WHERE ""id""=" + el.Rows[0]["id"]);

                }

                // The literal is built once and reused by the three queries that match on serial.
                string serialLiteral = SerialSqlLiteral(data["Serial"]);

                Main.db.Query(@"DELETE FROM ""Messages"" WHERE ""Serial""=" + serialLiteral);
                
                // Session events must go before their sessions, because the subquery finds them
                // through Session rows. If the sessions were deleted first, the subquery would
                // match nothing and the events would remain.
                Main.db.Query(@"DELETE FROM ""SessionEvent"" WHERE ""Session_id"" IN (SELECT ""id"" FROM ""Session"" WHERE ""SerialNumber""=" + serialLiteral +")");
                Main.db.Query(@"DELETE FROM ""Session"" WHERE ""SerialNumber""=" + serialLiteral);


                Main.UserEvent(Main.MyUserId, "Удаление контроллера " + data["Serial"]);

                // The row is removed from the DataTable used as DataContext, so the list updates
                // without querying the database again.
                DataTable d = (DataTable)ControllersList.DataContext;
                d.Rows.Remove(data);

                // Unlike AddBtn_Click, this collapses column 0 as well, so the whole properties
                // pane is hidden.
                for (int i = 0; i < Main.PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
                    Main.PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }

        }

        /// <summary>
        /// Produces the serial as an SQL literal. A value that parses as a long is emitted bare in
        /// invariant form; anything else becomes a PostgreSQL E'' escape string.
        /// </summary>
        private static string SerialSqlLiteral(object serial)
        {
            // A null or DBNull serial becomes "", which does not parse as a number and so yields
            // E''.
            string s = Convert.ToString(serial, CultureInfo.InvariantCulture) ?? "";
            long n;
            // NumberStyles.Integer accepts a sign and surrounding spaces. Example: " -0042" gives
            // -42, so leading zeros and spaces are dropped.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return n.ToString(CultureInfo.InvariantCulture);
            // Backslashes are doubled because E'' strings treat them as escape characters, and
            // single quotes are doubled to stay inside the literal. Example: ab'c\d gives
            // E'ab''c\\d'.
            return "E'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        /// <summary>
        /// A checkable MenuItem has already toggled IsChecked by the time Click fires, so IsChecked
        /// holds the new state here. The column is matched by comparing header text, and only the
        /// first match is changed.
        /// </summary>
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            GridView g = ControllersList.View as GridView;
            for (int i = 0; i < g.Columns.Count; i++)
            {
                if ((g.Columns[i].Header as GridViewColumnHeader).Content.ToString() == item.Header.ToString())
                {


                    GridViewColumn gc = g.Columns[i] as GridViewColumn;

                    // Showing a column always restores a fixed width of 100, not the width it had
                    // before it was hidden.
                    if (item.IsChecked)
                    {
                        gc.Width = 100;
                        (g.Columns[i].Header as GridViewColumnHeader).Visibility = Visibility.Visible;
                    }
                    else
                    {
                        gc.Width = 0;
                        (g.Columns[i].Header as GridViewColumnHeader).Visibility = Visibility.Hidden;
                    }

                    break;
                }
            }

        }

        /// <summary>
        /// Builds a fresh context menu on every right-click, wired to the same handlers as the Add
        /// and Delete buttons.
        /// </summary>
        protected void ItemRightClick(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            MenuItem addGroup = new MenuItem();
            MenuItem deleteGroup = new MenuItem();

            addGroup.Header = "Добавить контроллер";
            addGroup.Click += new RoutedEventHandler(AddBtn_Click);
            menu.Items.Add(addGroup);

            deleteGroup.Header = "Удалить контроллер";
            deleteGroup.Click += new RoutedEventHandler(DelBtn_Click);

            // Delete is disabled when there is no selection; DelBtn_Click would otherwise only
            // report that nothing is chosen.
            if (ControllersList.SelectedItem == null)
            {
                deleteGroup.IsEnabled = false;
            }

            menu.Items.Add(deleteGroup);

            menu.PlacementTarget = this;
            menu.IsOpen = true;

        }

        /// <summary>
        /// Lists every column as a checkable entry in a new menu each time. Header_Click later
        /// matches entries back to columns by their header text.
        /// </summary>
        private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu menu = new ContextMenu();

            GridView g = ControllersList.View as GridView;
            for (int i = 0; i < g.Columns.Count; i++)
            {

                MenuItem item = new MenuItem();
                item.Header = (g.Columns[i].Header as GridViewColumnHeader).Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(Header_Click);
                // The tick reflects the header's current IsVisible, which Header_Click sets
                // through Visibility.
                if ((g.Columns[i].Header as GridViewColumnHeader).IsVisible)
                    item.IsChecked = true;
                menu.Items.Add(item);

            }



            menu.PlacementTarget = this;
            menu.IsOpen = true;


        }

        /// <summary>
        /// Type-ahead text, built up by PreviewTextInput and reused by the F3 search.
        /// </summary>
        private string SearchString = "";
        ///------------------------------------------------------------
        /// Добавляет ячейку в таблицу для печати
        private TableCell AddCell(Table table, int Row, string Text)
        {
            // Appends one cell to an existing row of the table's first row group, and returns it
            // so the caller can style it. The row must already exist, which is why callers add
            // TableRows ahead of use.
            TableCell cell = new TableCell();
            Paragraph p = new Paragraph();
            Run r = new Run(Text);
            p.Inlines.Add(r);
            cell.Blocks.Add(p);
            table.RowGroups[0].Rows[Row].Cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Integer constants named after Excel border and line settings. ExcelExport passes
        /// xlContinuous as each border's LineStyle and xlThin as its Weight.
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


        ///------------------------------------------------------------
        /// Печать
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            //------------------
            //`Создаем окно для печати
            TablePrintWnd wnd = new TablePrintWnd();
            // The document is attached to the preview window before any content is added, so
            // blocks added later appear in it.
            FlowDocument mcFlowDoc = new FlowDocument();
            wnd.DocReader.Document = mcFlowDoc;

            wnd.DocReader.IsPrintEnabled = true;
            //--------------------
            //Заполняем заголовок
            int ShowType = this.ShowType.SelectedIndex;

            // Filter 0 lists a group, so a group must be chosen; a LastGroup of 0 ends the print
            // before anything is shown.
            if (ShowType == 0 && Main.LastGroup == 0)
            {
                MessageBox.Show("Группа не выбрана");
                return;
            }

            // The header table has a 200-pixel label column and a 500-pixel value column. Row 0
            // holds the title and row 1 stays empty.
            Table header = new Table();
            header.FontSize = 12;
            header.FontFamily = new FontFamily("Seqoe UI");
            header.CellSpacing = 5;
            header.BorderThickness = new Thickness(0);
            header.TextAlignment = TextAlignment.Left;

            TableColumn hc = new TableColumn();
            hc.Width = new GridLength(200, GridUnitType.Pixel);
            header.Columns.Add(hc);

            hc = new TableColumn();
            hc.Width = new GridLength(500, GridUnitType.Pixel);
            header.Columns.Add(hc);

            header.RowGroups.Add(new TableRowGroup());
            header.RowGroups[0].Rows.Add(new TableRow());

            TableCell cell = new TableCell();
            Paragraph p = new Paragraph();
            Run r = new Run("Список контроллеров");
            r.FontSize = 14;
            r.FontWeight = FontWeights.Bold;
            p.Inlines.Add(r);
            cell.Blocks.Add(p);
            header.RowGroups[0].Rows[0].Cells.Add(cell);

            // Row tracking, traced for filters 0 to 2: the filter line is written to row 2, the
            // time to row 3, the user to row 4, and rows 5 and 6 stay empty. Each step adds the
            // next TableRow before AddCell needs it. With no filter index matched, the time lands
            // in row 2 instead.
            int row = 2;
            header.RowGroups[0].Rows.Add(new TableRow());
            header.RowGroups[0].Rows.Add(new TableRow());
           switch (ShowType)
            {
                case 0:
                    AddCell(header, row, "Группа:");
                    // The group's text is whatever Main.g_gnc.Convert returns for Main.LastGroup,
                    // turned into a string.
                    AddCell(header, row, Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString());
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 1:
                    AddCell(header, row, "Контроллеры, не входящие ни в одну группу");
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
                case 2:
                    AddCell(header, row, "Все контроллеры");
                    row++;
                    header.RowGroups[0].Rows.Add(new TableRow());
                    break;
            }

            DateTime t = DateTime.Now;
            StringBuilder tt = new StringBuilder();

            DateTime Now = DateTime.Now;
            tt = new StringBuilder();
            // Gives day.month.year hour:minute:second, with two-digit fields, a four-digit year
            // and a 24-hour clock.
            tt.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", Now);
          
            AddCell(header, row, "Время формирования:");
            AddCell(header, row, tt.ToString());
            row++;
            header.RowGroups[0].Rows.Add(new TableRow());

            AddCell(header, row, "Пользователь:");
            AddCell(header, row, Properties.Settings.Default.ServerUserName);
            row++;
            row++;
            header.RowGroups[0].Rows.Add(new TableRow());
            header.RowGroups[0].Rows.Add(new TableRow());

            mcFlowDoc.Blocks.Add(header);
            //--------------------
            //Создаем таблицу отчета
            Table tab = new Table();
            // CellSpacing 0 with one-pixel borders on the table and on every cell draws a single
            // grid.
            tab.FontSize = 12;
            tab.FontFamily = new FontFamily("Seqoe UI");
            tab.CellSpacing = 0;
            tab.BorderThickness = new Thickness(1);
            tab.BorderBrush = Brushes.Black;

            tab.RowGroups.Add(new TableRowGroup());

            StringBuilder str = new StringBuilder();
            GridView gv = null;

            double Total = 0;
            int dd = 0;
            int ColumnCount = 0;
            gv = ControllersList.View as GridView;
            ColumnCount = gv.Columns.Count;

            DeviceTypeConverter TypeConv = new DeviceTypeConverter();

            // The table is built one column at a time: each visible column adds its header cell to
            // row 0 and one value cell to every data row. Cells in a row therefore line up in
            // column order. The column headed "Состояние" and hidden columns are skipped.
            for (int i = 0; i < ColumnCount; i++)
            {
                string ColumnName = "";
                bool isvisible = false;
                int RowsCount = 0;
                string FieldName = "";
                double w = 100;

                ColumnName = (gv.Columns[i].Header as GridViewColumnHeader).Content.ToString();
                isvisible = (gv.Columns[i].Header as GridViewColumnHeader).IsVisible;
                w = (gv.Columns[i].Header as GridViewColumnHeader).ActualWidth;

                RowsCount = ControllersList.Items.Count;
                // Columns without a plain DisplayMemberBinding leave FieldName empty.
                if (gv.Columns[i].DisplayMemberBinding as Binding != null)
                    FieldName = (gv.Columns[i].DisplayMemberBinding as Binding).Path.Path;

                if (ColumnName != "Состояние")
                {

                    if (isvisible)
                    {

                        TableColumn col = new TableColumn();
                        col.Width = new GridLength(w + 2, GridUnitType.Pixel);
                        tab.Columns.Add(col);

                        // Row 0 is created only when the first visible column is reached.
                        if (tab.RowGroups[0].Rows.Count == 0)
                            tab.RowGroups[0].Rows.Add(new TableRow());

                        TableCell c = AddCell(tab, 0, ColumnName);

                        c.BorderThickness = new Thickness(1);
                        c.BorderBrush = Brushes.Black;
                        c.Background = Brushes.LightGray;
                        c.TextAlignment = TextAlignment.Center;
                        ((Paragraph)c.Blocks.FirstBlock).Padding = new Thickness(1);

                        for (int ii = 0; ii < RowsCount; ii++)
                        {
                            // Makes sure data row ii+1 exists. Example: with only the header row
                            // present, Count is 1, and ii=0 gives 1 <= 1, so row 1 is added.
                            if (tab.RowGroups[0].Rows.Count <= ii + 1) tab.RowGroups[0].Rows.Add(new TableRow());
                            str.Clear();
                            // Items is the sorted view, so the printed rows follow the on-screen
                            // sort order.
                            str.Append(((this.ControllersList.Items[ii] as DataRowView))[FieldName].ToString());
                            // Type values are turned into display text through
                            // DeviceTypeConverter, as they are in the export.
                            if (FieldName == "Type")
                                str = new StringBuilder((string)TypeConv.Convert(str.ToString(), null, null, null));
                            c = AddCell(tab, ii + 1, str.ToString());
                            c.TextAlignment = TextAlignment.Right;
                            c.BorderBrush = Brushes.Black;
                            c.BorderThickness = new Thickness(1);
                            ((Paragraph)c.Blocks.FirstBlock).Padding = new Thickness(1);


                            Total += 1;
                        }

                        dd++;

                    }
                }
            }

            mcFlowDoc.Blocks.Add(tab);

            // Подгоняем ширину документа под принтер

            PrintDialog pd = new PrintDialog();
            // The page size comes from the default PrintDialog's printable area. Making
            // ColumnWidth equal to the page width, with a fixed column width, lays the document
            // out as one column.
            mcFlowDoc.PageHeight = (Double)pd.PrintableAreaHeight;
            mcFlowDoc.PageWidth = (Double)pd.PrintableAreaWidth;
            mcFlowDoc.ColumnWidth = (Double)pd.PrintableAreaWidth;
            mcFlowDoc.IsColumnWidthFlexible = false;

            // ShowDialog blocks until the preview window is closed.
            wnd.ShowDialog();
        }
        //------------------------------
        /// Экспорт в Excel
        private void ExcelExport(object obj)
        {
            // Runs on the worker thread started by ExcelBtn_Click; its argument is the progress
            // window. Every read of a WPF control goes through Dispatcher.Invoke, which runs on
            // the UI thread and waits for the result.
            ExportProgressWnd p = (ExportProgressWnd)(obj);

            Microsoft.Office.Interop.Excel.Application x;
            try
            {
                // Creates Excel. Any failure, including Excel not being installed, leaves x null.
                x = new Microsoft.Office.Interop.Excel.Application();
            }
            catch (Exception e)
            {
                x = null;
            }

            // Progress errors are reported through p.SetError, and the method then returns.
            if (x == null)
            {
                p.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено.");
                return;

            }
            ///-----------------------------
            Microsoft.Office.Interop.Excel.Workbook wb;
            try
            {

                int ShowType = 0;
                // The filter index is copied from the UI thread into a local before it is used.
                Application.Current.Dispatcher.Invoke(
                        new System.Windows.Forms.MethodInvoker(delegate ()
                        {
                            ShowType = this.ShowType.SelectedIndex;
                        }
                        ));




                Microsoft.Office.Interop.Excel.Worksheet ws;

                // A new workbook gets three sheets, and the report is written to the first one.
                x.SheetsInNewWorkbook = 3;
                wb = x.Workbooks.Add(Type.Missing);
                ws = wb.Worksheets[1] as Microsoft.Office.Interop.Excel.Worksheet;


                ////------------------------------------
                // Заполняем шапку
                Microsoft.Office.Interop.Excel.Range myRange;

                myRange = ws.get_Range("B2", "B2");
                myRange.Value2 = "Список контроллеров";
                myRange.Font.Size = 14;
                myRange.Font.Bold = true;

                // Sheet layout for filters 0 to 2: the title is in B2, the filter line in row 4,
                // the time in row 5, the user in row 6, and the table header in row 8. When no
                // case matches, each of these shifts up by one row.
                int row = 4;

                switch (ShowType)
                {
                    case 0:
                        myRange = ws.get_Range("B" + row, "B" + row);
                        myRange.Value2 = "Группа:";
                        myRange = ws.get_Range("C" + row, "C" + row);
                        myRange.Value2 = Main.g_gnc.Convert(Main.LastGroup, null, null, null).ToString();
                        row++;
                        break;
                    case 1:
                        myRange = ws.get_Range("B" + row, "B" + row);
                        myRange.Value2 = "Счетчики, не входящие ни в одну группу";
                        row++;
                        break;
                    case 2:
                        myRange = ws.get_Range("B" + row, "B" + row);
                        myRange.Value2 = "Все счетчики";
                        row++;
                        break;
                }


                DateTime Now = DateTime.Now;
                StringBuilder str = new StringBuilder();

                Now = DateTime.Now;
                str = new StringBuilder();

                str.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", Now);

                myRange = ws.get_Range("B" + row, "B" + row);
                myRange.Value2 = "Время формирования:";
                myRange = ws.get_Range("C" + row, "C" + row);

                myRange.Value2 = str.ToString();
                row++;

                myRange = ws.get_Range("B" + row, "B" + row);
                myRange.Value2 = "Пользователь:";
                myRange = ws.get_Range("C" + row, "C" + row);
                myRange.Value2 = Properties.Settings.Default.ServerUserName;

                row++;
                row++;

                //--------------------
                //Создаем таблицу отчета


                str.Clear();
                GridView gv = null;

                double Total = 0;
                double TotalRow = 0;
                int ColumnCount = 0;
                int ItemsCount = 0;

                // Counts are snapshotted on the UI thread. Total is the progress denominator,
                // columns times items. Example: 6 columns and 10 items give 60, and after 15
                // written cells the bar shows 15/60*100 = 25.
                Application.Current.Dispatcher.Invoke(
                        new System.Windows.Forms.MethodInvoker(delegate ()
                        {
                            gv = ControllersList.View as GridView;
                            Total = gv.Columns.Count * ControllersList.Items.Count;
                            ItemsCount = ControllersList.Items.Count;
                            ColumnCount = gv.Columns.Count;
                        }
                        ));


                DeviceTypeConverter TypeConv = new DeviceTypeConverter();

                int i = 0;
                int colnum = 0;
                // The loop stops early once the progress window reports cancel. i is captured by
                // the delegate, but Invoke runs it before i changes.
                while ((i < ColumnCount) && (!p.IsCanceled))
                {
                    string ColumnName = "";
                    bool isvisible = false;
                    int RowsCount = 0;
                    string FieldName = "";
                    Application.Current.Dispatcher.Invoke(
                            new System.Windows.Forms.MethodInvoker(delegate ()
                            {
                                ColumnName = (gv.Columns[i].Header as GridViewColumnHeader).Content.ToString();
                                isvisible = (gv.Columns[i].Header as GridViewColumnHeader).IsVisible;
                                RowsCount = ControllersList.Items.Count; ;
                                if (gv.Columns[i].DisplayMemberBinding as Binding != null)
                                    FieldName = (gv.Columns[i].DisplayMemberBinding as Binding).Path.Path;
                            }
                            ));

                    if (ColumnName != "Состояние")
                    {

                        if (isvisible)
                        {
                            int j = 0;
                            str.Clear();
                            // colnum counts written columns only, and (char)(66 + colnum) turns it
                            // into a letter from B. Example: colnum 0 on row 8 gives B8, and
                            // colnum 2 gives D8.
                            str.AppendFormat("{0}{1:D}", (char)(66 + colnum), row);
                            myRange = ws.get_Range(str.ToString(), str.ToString());
                            myRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                            myRange.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                            myRange.Value2 = ColumnName;

                            // Each cell value is read through its own synchronous dispatcher call,
                            // so the worker never touches the list directly.
                            while ((j < RowsCount) && (!p.IsCanceled))
                            {
                                str.Clear();
                                str.AppendFormat("{0}{1:D}", (char)(66 + colnum), row + j + 1);
                                myRange = ws.get_Range(str.ToString(), str.ToString());

                                string Value = "";

                                Application.Current.Dispatcher.Invoke(
                                        new System.Windows.Forms.MethodInvoker(delegate ()
                                        {
                                            Value = ((this.ControllersList.Items[j] as DataRowView))[FieldName].ToString();
                                        }
                                        ));
                                // "@" makes Excel store the cell as text, so values are kept as
                                // written rather than reinterpreted. SyncDate cells get their own
                                // date number format instead.
                                myRange.NumberFormat = "@";
                                if (FieldName == "SyncDate")
                                {
                                    myRange.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy";
                                }

                                if (FieldName == "Type")
                                {
                                    Value = (string)TypeConv.Convert(Value, null, null, null);
                                }

                                myRange.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                                myRange.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                                myRange.Value2 = Value;


                                TotalRow++;
                                p.SetValue((int)((TotalRow / Total) * 100));
                                j++;

                            }
                            // Autofit uses the last cell written, which resizes that cell's whole
                            // column.
                            myRange.EntireColumn.AutoFit();
                            colnum++;
                        }
                    }
                    i++;
                }

                // On cancel the partial sheet is shown without header fill, borders or saving.
                if (p.IsCanceled)
                {
                    p.SetOK();
                    x.Visible = true;
                    return;
                }

                //--------------
                str.Clear();
                // colnum has already moved one past the last written column, so the last letter is
                // 66 + colnum - 1. Example: colnum 4 gives E, so B8:E8 is filled.
                str.AppendFormat("{0}{1:D}", (char)(66 + colnum - 1), row);
                myRange = ws.Range["B" + row, str.ToString()];
                myRange.Interior.Pattern = Microsoft.Office.Interop.Excel.XlPattern.xlPatternSolid;
                myRange.Interior.PatternColorIndex = Microsoft.Office.Interop.Excel.XlPattern.xlPatternAutomatic;
                myRange.Interior.Color = 14211288;

                str.Clear();
                // The border range covers the header row and ItemsCount data rows. Example: 10
                // items with the header in row 8 give B8:E18.
                str.AppendFormat("{0}{1:D}", (char)(66 + colnum - 1), row + ItemsCount);
                myRange = ws.Range["B" + row, str.ToString()];

                // Diagonals are cleared. Outer edges and inner lines get continuous thin borders
                // using colour index 0.
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalDown].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlDiagonalUp].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft].Weight = xlThin;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop].Weight = xlThin;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom].Weight = xlThin;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight].Weight = xlThin;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical].Weight = xlThin;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = xlContinuous;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].ColorIndex = 0;
                myRange.Borders[Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal].Weight = xlThin;


                // Marks the progress as finished before saving, so the save below runs after the
                // window has been told the export succeeded.
                p.SetOK();
            }
            catch (Exception ex)
            {

                // Any failure while filling the sheet is reported and Excel is shown, but the
                // workbook is not saved.
                p.SetError(ex.Message);
                x.Visible = true;
                return;
            }

            StringBuilder fn = new StringBuilder();
            // The name is ReportsDir plus day_month_year_report_ followed by the counter. A
            // backslash is inserted only when the directory does not already end with one.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
                fn.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);
            else
                fn.AppendFormat(@"{0:S}\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, DateTime.Now, Main.ReportsCount);

            // The counter advances even if the save below fails.
            Main.ReportsCount++;



            try
            {
                // SaveAs uses default arguments except for the access mode. Any exception it
                // raises is caught, and the method goes on to show Excel.
                wb.SaveAs(fn.ToString(), System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value
                    , System.Reflection.Missing.Value, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

            }

            catch (Exception e)
            {
            }


            // Excel is made visible at the end, so the workbook stays open in front of the user.
            x.Visible = true;

        }
        /// <summary>
        /// Applies the same group check as printing, then runs ExcelExport on a new thread with the
        /// progress window as its argument.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            int ShowType = this.ShowType.SelectedIndex;
            //-----------
            if (ShowType == 0 && Main.LastGroup == 0)
            {
                MessageBox.Show("Группа не выбрана");
                return;
            }
            //------------------------
            // Окошко прогресса

            ExportProgressWnd v = new ExportProgressWnd();
            // ShowDialog blocks this handler while the worker runs. The worker talks to the user
            // only through the window it was given.
            v.Owner = Main;
            Thread th = new Thread(ExcelExport);
            th.Start(v);
            v.ShowDialog();
            //-------------------------------
        }
        ///----------------------------------------
        /// Выбор контроллера строки ( в плиточном режиме)
        private void ControllersList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking a tile re-runs the selection handler, so clicking an item that is already
            // selected still notifies Main.
            ControllersList_SelectionChanged(null, null);
        }
        /// <summary>
        /// The row last matched by typing or by F3; F3 resumes the search from the row after it.
        /// </summary>
        private DataRowView SearchTarget = null;
        /// ----------------------------------------------------
        /// Контроллер одной строкой - поиск введенной клавиатуры строки на лету
        private void ControllersList_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A tick is 100 ns, so 20000000 ticks is 2 seconds. Keys typed within 2 seconds of the
            // last one add to the search text; a longer pause starts it again. Example: "1" then
            // "2" quickly give "12", and "5" after a 3-second pause gives "5". LastKey starts at
            // the time the control was created.
            DateTime now = DateTime.Now;
            if (now.Ticks - LastKey >= 20000000)
                SearchString = e.Text;
            else
                SearchString += e.Text;


            // Selects the first row whose Serial contains the text, compared as a case-sensitive
            // substring. That selection also reaches Main through SelectionChanged. With no match,
            // the selection and SearchTarget stay as they were.
            for (int i = 0; i < ControllersList.Items.Count; i++)
            {
                DataRowView row = (DataRowView)ControllersList.Items[i];
                    if (row["Serial"].ToString().Contains(SearchString))
                    {
                        ControllersList.SelectedItem = ControllersList.Items[i];
                        ControllersList.ScrollIntoView(ControllersList.Items[i]);
                        SearchTarget = row;
                        break;
                    }
            }
            // The time is recorded after the search, so the 2-second window is measured from the
            // end of this keystroke.
            LastKey = DateTime.Now.Ticks;
        }

        /// ----------------------------------------------------
        /// Контроллер одной строкой - поиск следующего по нажатию F3
        private long LastKey = DateTime.Now.Ticks; 
        /// <summary>
        /// F3 is always marked handled. It selects the next row after SearchTarget whose Serial
        /// contains SearchString, and does not wrap around. Example: with matches at rows 2 and 5
        /// and the target at row 2, F3 selects row 5, and pressing it again changes nothing.
        /// </summary>
        private void ControllersList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                bool follow = false;

                // With no previous target the search starts at row 0. While SearchString is still
                // "", Contains matches every serial, so the first row is selected.
                if (SearchTarget == null) follow = true;

                for (int i = 0; i < ControllersList.Items.Count; i++)
                {
                    DataRowView row = (DataRowView)ControllersList.Items[i];

                    if (follow && row["Serial"].ToString().Contains(SearchString))
                    {
                        ControllersList.SelectedItem = ControllersList.Items[i];
                        ControllersList.ScrollIntoView(ControllersList.Items[i]);
                        SearchTarget = row;
                        return;
                    }
                    // follow turns on only after the previous target has been passed, which is why
                    // the search starts with the row after it. If that row is no longer in Items,
                    // nothing is selected.
                    if (row == SearchTarget) follow = true;
                }
            }
        }
    }
}
