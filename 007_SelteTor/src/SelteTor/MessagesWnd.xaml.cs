/*
 * A dockable panel that shows controller messages in two list views, MessagesList and
 * MessagesList2, and lets the user sort them, hide columns, set messages' Read flag to 0 and
 * delete messages. The ShowType combo box picks the scope: index 0 for the controller whose id is
 * in Main.LastController, index 1 for all controllers. The reset and clean handlers branch on that
 * index. Each change is written to the database through Main.db.Query and then copied into the
 * DataTables already bound to MessagesList and to Main.ControllersList, so both views show it
 * without a reload. Controller state is always rewritten as (State & 16) | 1, which keeps bit 16,
 * sets bit 1 and clears every other bit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using AvalonDock;
using Npgsql;
using System.Data;
using System.ComponentModel;


namespace SelteTor
{
    /// <summary>
    /// Interaction logic for MessagesWnd.xaml
    /// </summary>
    public partial class MessagesWnd : DockableContent
    {
        /// <summary>
        /// Assigned by the owner after construction; the state and selection handlers do nothing
        /// while it is null.
        /// </summary>
        public MainWindow Main;
        /// <summary>
        /// The header currently sorting MessagesList and the arrow adorner drawn on it; the two are
        /// always replaced together.
        /// </summary>
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;
        /// <summary>
        /// Same pair as above, but for MessagesList2.
        /// </summary>
        private GridViewColumnHeader _CurSortCol2 = null;
        private SortAdorner _CurAdorner2 = null;

        public MessagesWnd()
        {
            InitializeComponent();
            this.StateChanged += new RoutedEventHandler(MyStateChanged);
        }

        /// <summary>
        /// Keeps the View_Messages menu check mark in step with whether this pane is hidden.
        /// </summary>
        public void MyStateChanged(object sender, RoutedEventArgs e)
        {
            if (Main == null) return;
            if (State == DockableContentState.Hidden)
                Main.View_Messages.IsChecked = false;
            else
                Main.View_Messages.IsChecked = true;
        }

        private void ShowType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ShowType.SelectedIndex == -1) return;
            if (Main == null) return;
            // Rebuilds the list through Main: index 0 loads only the last selected controller,
            // index 1 loads every controller.
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    Main.ShowControllerMessages(Main.LastController);
                    break;
                case 1:
                    Main.ShowAllControllersMessages();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sorts MessagesList by the property named in the clicked header's Tag, with at most one
        /// sort active. Example: the first click on a column sorts ascending. A second click on the
        /// same column finds an ascending adorner and switches to descending, and a third click
        /// goes back to ascending. Clicking a different column always starts ascending.
        /// </summary>
        public void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag as string;
            if (_CurSortCol != null)
            {
                // The old arrow and the old sort are removed first, so the new description is the
                // only one applied.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                MessagesList.Items.SortDescriptions.Clear();
            }
            ListSortDirection newDir = ListSortDirection.Ascending;
            // When the column matches, _CurAdorner is never null, because it was set together with
            // _CurSortCol.
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;
            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            MessagesList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        /// <summary>
        /// The same toggle logic as GridViewColumnHeader_Click, applied to MessagesList2 with its
        /// own header and adorner.
        /// </summary>
        public void GridViewColumnHeader_Click2(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag as string;
            if (_CurSortCol2 != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol2).Remove(_CurAdorner2);
                MessagesList2.Items.SortDescriptions.Clear();
            }
            ListSortDirection newDir = ListSortDirection.Ascending;
            if (_CurSortCol2 == column && _CurAdorner2.Direction == newDir)
                newDir = ListSortDirection.Descending;
            _CurSortCol2 = column;
            _CurAdorner2 = new SortAdorner(_CurSortCol2, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol2).Add(_CurAdorner2);
            MessagesList2.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        /// <summary>
        /// Sets Read to 0 for the message selected in MessagesList. Both ShowType branches do the
        /// same work.
        /// </summary>
        private void ResetOne_Click(object sender, RoutedEventArgs e)
        {
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    {
                        // This break leaves the switch, so nothing is written when there is no
                        // selection.
                        if (MessagesList.SelectedItem == null)
                        {
                            MessageBox.Show("Не выбрано событие");
                            break;
                        }
                        // Items are DataRowViews of the bound DataTable, so editing the row also
                        // updates the displayed list.
                        DataRow dr = ((DataRowView)MessagesList.SelectedItem).Row;
                        dr["Read"] = 0;
                        Main.db.Query("UPDATE \"Messages\" SET \"Read\"=0 WHERE \"id\"=" + dr["id"].ToString());

                        // The controller state is reset only when no message with Read=1 is left
                        // for this Serial.
                        DataTable dt = Main.db.Query("SELECT * FROM \"Messages\" WHERE \"Serial\"=" + dr["Serial"].ToString() + " AND \"Read\"=1");
                        if (dt.Rows.Count == 0)
                        {
                            // Example: State 22 (binary 10110) becomes (22 & 16) | 1 = 17.
                            Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1 WHERE \"Serial\"=" + dr["Serial"].ToString());
                            // The in-memory controller table is patched to match. Serials are
                            // compared as text, and only the first matching row is changed.
                            DataTable ds = (DataTable)Main.ControllersList.ControllersList.DataContext;
                            if (ds != null)
                            {
                                for (int i = 0; i < ds.Rows.Count; i++)
                                {
                                    if (ds.Rows[i]["Serial"].ToString() == dr["Serial"].ToString())
                                    {
                                        // Parsing throws FormatException if State is DBNull or not
                                        // numeric.
                                        int state = int.Parse(ds.Rows[i]["State"].ToString());
                                        ds.Rows[i]["State"] = (state & 16) | 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                case 1:
                    {
                        if (MessagesList.SelectedItem == null)
                        {
                            MessageBox.Show("Не выбрано событие");
                            break;
                        }
                        DataRow dr = ((DataRowView)MessagesList.SelectedItem).Row;
                        dr["Read"] = 0;
                        Main.db.Query("UPDATE \"Messages\" SET \"Read\"=0 WHERE \"id\"=" + dr["id"].ToString());
                        DataTable dt = Main.db.Query("SELECT * FROM \"Messages\" WHERE \"Serial\"=" + dr["Serial"].ToString() + " AND \"Read\"=1");
                        if (dt.Rows.Count == 0)
                        {
                            Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1 WHERE \"Serial\"=" + dr["Serial"].ToString());
                            DataTable ds = (DataTable)Main.ControllersList.ControllersList.DataContext;
                            if (ds != null)
                            {
                                for (int i = 0; i < ds.Rows.Count; i++)
                                {
                                    if (ds.Rows[i]["Serial"].ToString() == dr["Serial"].ToString())
                                    {
                                        int state = int.Parse(ds.Rows[i]["State"].ToString());
                                        ds.Rows[i]["State"] = (state & 16) | 1;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    {
                        // Finds the Serial of the last selected controller; with no matching row
                        // the handler returns and nothing changes.
                        DataTable dt = Main.db.Query("SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=" + Main.LastController);
                        if (dt.Rows.Count == 0)
                            return;
                        string serial = dt.Rows[0][0].ToString();
                        // Parsing to int throws FormatException if the stored Serial is not
                        // numeric, and this happens before anything is written.
                        int _serial = int.Parse(dt.Rows[0][0].ToString());
                        Main.db.Query("UPDATE \"Messages\" SET \"Read\"=0 WHERE \"Serial\"=" + _serial);
                        // Every row bound to MessagesList is set to 0, whatever its Serial.
                        DataTable dt3 = (DataTable)MessagesList.DataContext;
                        if (dt3 != null)
                        {
                            for (int i = 0; i < dt3.Rows.Count; i++)
                            {
                                dt3.Rows[i]["Read"] = 0;
                            }
                        }
                        // Unlike ResetOne_Click, the controller state is reset unconditionally
                        // here.
                        Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1 WHERE \"Serial\"=" + _serial);
                        DataTable dt2 = (DataTable)Main.ControllersList.ControllersList.DataContext;
                        if (dt2 != null)
                        {
                            for (int i = 0; i < dt2.Rows.Count; i++)
                            {
                                if (dt2.Rows[i]["Serial"].ToString() == serial)
                                {
                                    int state = int.Parse(dt2.Rows[i]["State"].ToString());
                                    dt2.Rows[i]["State"] = (state & 16) | 1;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                case 1:
                    {
                        // Scope 1 has no WHERE clause, so every message and every controller is
                        // affected.
                        Main.db.Query("UPDATE \"Messages\" SET \"Read\"=0");
                        DataTable dt3 = (DataTable)MessagesList.DataContext;
                        if (dt3 != null)
                        {
                            for (int i = 0; i < dt3.Rows.Count; i++)
                            {
                                dt3.Rows[i]["Read"] = 0;
                            }
                        }
                        Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1");
                        DataTable dt2 = (DataTable)Main.ControllersList.ControllersList.DataContext;
                        if (dt2 != null)
                        {
                            for (int i = 0; i < dt2.Rows.Count; i++)
                            {
                                // Each controller row is rewritten here, not just the first match.
                                int state = int.Parse(dt2.Rows[i]["State"].ToString());
                                dt2.Rows[i]["State"] = (state & 16) | 1;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Deletes messages for the chosen scope and resets the matching controller states, in the
        /// same pattern as ResetAll_Click.
        /// </summary>
        private void Clean_Click(object sender, RoutedEventArgs e)
        {
            switch (ShowType.SelectedIndex)
            {
                case 0:
                    {
                        DataTable dt = Main.db.Query("SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=" + Main.LastController);
                        if (dt.Rows.Count == 0)
                            return;
                        string serial = dt.Rows[0][0].ToString();
                        int _serial = int.Parse(dt.Rows[0][0].ToString());
                        Main.db.Query("DELETE FROM \"Messages\" WHERE \"Serial\"=" + _serial);
                        DataTable dt3 = (DataTable)MessagesList.DataContext;
                        if (dt3 != null)
                        {
                            // The bound table is emptied and then detached, so the list shows
                            // nothing until it is loaded again.
                            dt3.Clear();
                            MessagesList.DataContext = null;
                        }
                        // After the delete, no Read=1 messages can be left for this Serial, so the
                        // state is reset without checking.
                        Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1 WHERE \"Serial\"=" + _serial);
                        DataTable dt2 = (DataTable)Main.ControllersList.ControllersList.DataContext;
                        if (dt2 != null)
                        {
                            for (int i = 0; i < dt2.Rows.Count; i++)
                            {
                                if (dt2.Rows[i]["Serial"].ToString() == serial)
                                {
                                    int state = int.Parse(dt2.Rows[i]["State"].ToString());
                                    dt2.Rows[i]["State"] = (state & 16) | 1;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                case 1:
                    {
                        // With scope 1, every message is deleted.
                        Main.db.Query("DELETE FROM \"Messages\"");
                        DataTable dt3 = (DataTable)MessagesList.DataContext;
                        if (dt3 != null)
                        {
                            dt3.Clear();
                            MessagesList.DataContext = null;
                        }
                        Main.db.Query("UPDATE \"Controller\" SET \"State\"=(\"State\"&16)|1");
                        DataTable dt2 = (DataTable)Main.ControllersList.ControllersList.DataContext;
                        if (dt2 != null)
                        {
                            for (int i = 0; i < dt2.Rows.Count; i++)
                            {
                                int state = int.Parse(dt2.Rows[i]["State"].ToString());
                                dt2.Rows[i]["State"] = (state & 16) | 1;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows or hides the MessagesList2 column whose header text equals the clicked menu item's
        /// text. Only the first match is changed.
        /// </summary>
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            GridView gv = (GridView)MessagesList2.View;
            for (int i = 0; i < gv.Columns.Count; i++)
            {
                if (((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString() == mi.Header.ToString())
                {
                    GridViewColumn gvc = gv.Columns[i];
                    if (mi.IsChecked)
                    {
                        // A column shown again always gets a width of 100, not the width it had
                        // before it was hidden.
                        gvc.Width = 100;
                        ((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A width of 0 together with a hidden header removes the column from view
                        // without taking it out of the GridView.
                        gvc.Width = 0;
                        ((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Hidden;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a fresh context menu on every right click, using the same reset and clean
        /// handlers as elsewhere. Those handlers act on MessagesList and ShowType.
        /// </summary>
        protected void ItemRightClick(Object sender, MouseButtonEventArgs e)
        {
            ContextMenu MyPopupMenu = new ContextMenu();

            MenuItem miDelAction = new MenuItem();
            miDelAction.Header = "Сбросить состояние";
            miDelAction.Click += new RoutedEventHandler(ResetOne_Click);
            MyPopupMenu.Items.Add(miDelAction);
            // Only the single-item reset depends on a selection; the other two actions stay
            // enabled.
            if (MessagesList2.SelectedItem == null)
            {
                miDelAction.IsEnabled = false;
            }

            miDelAction = new MenuItem();
            miDelAction.Header = "Сбросить состояния всех сообщений";
            miDelAction.Click += new RoutedEventHandler(ResetAll_Click);
            MyPopupMenu.Items.Add(miDelAction);

            miDelAction = new MenuItem();
            miDelAction.Header = "Очистить";
            miDelAction.Click += new RoutedEventHandler(Clean_Click);
            MyPopupMenu.Items.Add(miDelAction);

            // The menu is placed relative to the whole pane, not to the item that was clicked.
            MyPopupMenu.PlacementTarget = this;
            MyPopupMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds one checkable menu item per MessagesList2 column. Header_Click later matches the
        /// column by the item's header text.
        /// </summary>
        private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            GridView gv = (GridView)MessagesList2.View;
            for (int i = 0; i < gv.Columns.Count; i++)
            {
                MenuItem item = new MenuItem();
                item.Header = ((GridViewColumnHeader)gv.Columns[i].Header).Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(Header_Click);
                // A header's IsVisible is false when it is hidden or not yet rendered; in either
                // case the item starts unchecked.
                if (((GridViewColumnHeader)gv.Columns[i].Header).IsVisible) item.IsChecked = true;
                cm.Items.Add(item);
            }
            cm.PlacementTarget = this;
            cm.IsOpen = true;
        }

        /// <summary>
        /// The column show/hide logic of Header_Click, applied to MessagesList.
        /// </summary>
        private void Header_Click1(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            GridView gv = (GridView)MessagesList.View;
            for (int i = 0; i < gv.Columns.Count; i++)
            {
                if (((GridViewColumnHeader)gv.Columns[i].Header).Content.ToString() == mi.Header.ToString())
                {
                    GridViewColumn gvc = gv.Columns[i];
                    if (mi.IsChecked)
                    {
                        gvc.Width = 100;
                        ((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Visible;
                    }
                    else
                    {
                        gvc.Width = 0;
                        ((GridViewColumnHeader)gv.Columns[i].Header).Visibility = Visibility.Hidden;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// The same menu as ItemRightClick. Here the single-item reset is disabled when
        /// MessagesList has no selection.
        /// </summary>
        protected void ItemRightClick1(Object sender, MouseButtonEventArgs e)
        {
            ContextMenu MyPopupMenu = new ContextMenu();

            MenuItem miDelAction = new MenuItem();
            miDelAction.Header = "Сбросить состояние";
            miDelAction.Click += new RoutedEventHandler(ResetOne_Click);
            MyPopupMenu.Items.Add(miDelAction);
            if (MessagesList.SelectedItem == null)
            {
                miDelAction.IsEnabled = false;
            }

            miDelAction = new MenuItem();
            miDelAction.Header = "Сбросить состояния всех сообщений";
            miDelAction.Click += new RoutedEventHandler(ResetAll_Click);
            MyPopupMenu.Items.Add(miDelAction);

            miDelAction = new MenuItem();
            miDelAction.Header = "Очистить";
            miDelAction.Click += new RoutedEventHandler(Clean_Click);
            MyPopupMenu.Items.Add(miDelAction);

            MyPopupMenu.PlacementTarget = this;
            MyPopupMenu.IsOpen = true;
        }

        /// <summary>
        /// The column-picker menu for MessagesList, wired to Header_Click1.
        /// </summary>
        private void GridViewColumnHeader_PreviewMouseRightButtonDown1(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            GridView gv = (GridView)MessagesList.View;
            for (int i = 0; i < gv.Columns.Count; i++)
            {
                MenuItem item = new MenuItem();
                item.Header = ((GridViewColumnHeader)gv.Columns[i].Header).Content;
                item.IsCheckable = true;
                item.Click += new RoutedEventHandler(Header_Click1);
                if (((GridViewColumnHeader)gv.Columns[i].Header).IsVisible) item.IsChecked = true;
                cm.Items.Add(item);
            }
            cm.PlacementTarget = this;
            cm.IsOpen = true;
        }


        /// <summary>
        /// Appends a cell holding Text as a single paragraph to row Row of the table's first row
        /// group. The row group and row must already exist; otherwise the indexers throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private TableCell AddCell(Table table, int Row, string Text)
        {
            TableCell tc = new TableCell();

            Paragraph paragraph = new Paragraph();
            Run summaryRun = new Run(Text);

            paragraph.Inlines.Add(summaryRun);
            tc.Blocks.Add(paragraph);

            table.RowGroups[0].Rows[Row].Cells.Add(tc);

            // The cell is returned so the caller can style it or set its spans.
            return tc;
        }
    }
}
