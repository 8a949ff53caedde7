/*
 * Fills the main window's messages pane and tasks pane from database queries, and manages the
 * category menu together with its dockable category tree windows. Each message or task method
 * builds SQL text, runs it through db.Query and binds the returned DataTable as a list's
 * DataContext, then sets the pane's ShowName header to match. Category menu items that follow the
 * Separator in CategoriesMenu carry a category id in Tag. Checking one opens a CategoryTreeWnd
 * titled with the item's header, unchecking it closes that window, and hiding the window unchecks
 * the item. This pairing works only while the menu header and the window title stay equal.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;
using System.ComponentModel;
using ReportGenerator;
using System.Data;
using SLibDLLLib;
using System.Runtime.CompilerServices;
using NpgsqlTypes;
using AvalonDock;


namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window,ISLIBEventLogger
    {

        /// <summary>
        /// Shows the messages of the counter that belongs to a metering point. It returns false
        /// when the lookup query fails (after a message box) or when no counter matches (after
        /// clearing the list), and true once the list is bound.
        /// </summary>
        public bool ShowCounterMessages(int CounterId)
        {
            // Set before any lookup, so LastChoosen is already 1 even on the paths that return
            // false.
            MessagesPane.LastChoosen = 1;
            // Collapses column 0 and gives column 1 all the width, the same layout
            // ShowAllCountersMessages uses when it binds MessagesList2; ShowAllControllersMessages
            // uses the opposite split.
            MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(0);
            MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

            // CounterId is the metering point (AccountPoint) id that the meters list and
            // LastCounter hold. This lookup finds its counter, supplies the Serial for the header,
            // and gives the counter id the messages are stored under.
            string query = "select * from \"Counter\" where \"AccountPoint\"=" + CounterId;

            DataTable dt = db.Query(query);

            // db.Query returning null is treated as a failed query, unlike an empty table, which
            // means the metering point has no counter.
            if (dt == null)
            {
                MessageBox.Show("Ошибка обращения к базе данных");
                return false;
            }

            if (dt.Rows.Count == 0)
            {
                // Clearing the DataContext empties the list, so messages of a previously shown
                // counter do not remain under the new header.
                MessagesPane.MessagesList2.DataContext = null;
                MessagesPane.ShowName.Content = "Ни чего не выбрано";
                return false;
            }
            // From here the parameter holds the Counter row id rather than the metering point id.
            // For example, metering point 17 whose counter has id 4 gives messages filtered by
            // Counter_id=4. Only the first row is used if several counters share the metering
            // point.
            CounterId = int.Parse(dt.Rows[0]["id"].ToString());

            // The Address column climbs from the metering point's address group through up to four
            // parents linked in Group_Group with Relation=0, and joins the names top-most first
            // with ', '. PostgreSQL's ARRAY_TO_STRING skips NULL elements, so a shorter chain
            // yields fewer parts: a House group under Street under City with no further parent
            // gives "City, Street, House". Serial repeats the same value on every row because the
            // id is fixed.
            query = "SELECT " +
               "\"id\", " +
               "\"State\", " +
               "\"Read\", " +
               "\"Time\", " +
               "\"Counter_id\", " +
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
               "\t\t\t\t\t\"id\" IN (SELECT \"Address_id\" FROM \"AccountPoint\" WHERE \"AccountPoint\".\"id\" IN (SELECT \"AccountPoint\" FROM \"Counter\" WHERE \"id\"=" + CounterId.ToString() + "))\r\n" +
               "\t\t\t\t) as \"LQ0\"\r\n" +
               "\t\t\t) as \"LQ2\"\r\n" +
               "\t\t) as \"LQ3\"\r\n" +
               "\t) as \"LQ4\"\r\n" +
               ") as \"LQ5\"\r\n" +
               ") as \"Address\", " +
               " (SELECT \"Serial\" FROM \"Counter\" WHERE \"id\"=" + CounterId.ToString() + ") as \"Serial\", " +
               " \"Message\""+
               " FROM \"CounterMessage\" WHERE \"Counter_id\"=" + CounterId;

            // The result is bound even when it is null, which leaves the list empty while the
            // header below still names the counter.
            MessagesPane.MessagesList2.DataContext = db.Query(query);

             // The header takes Serial from the counter lookup row, not from the messages query,
             // so it is shown even when the counter has no messages.
             MessagesPane.ShowName.Content="Счетчик: "+dt.Rows[0]["Serial"];
             return true;
        }

        /// <summary>
        /// Shows every row of the Messages table in MessagesList by widening column 0 and
        /// collapsing column 1. It always returns true, whatever the query returns.
        /// </summary>
        public bool ShowAllControllersMessages()
        {
            MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(0);

            MessagesPane.MessagesList.DataContext = db.Query("SELECT * FROM \"Messages\"");

            MessagesPane.ShowName.Content = "Все контроллеры";

            return true;
        }

        /// <summary>
        /// Shows the messages of all counters in MessagesList2. It uses the same columns as
        /// ShowCounterMessages, but without a filter.
        /// </summary>
        public bool ShowAllCountersMessages()
        {
            MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(0);
            MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);


            // Here the Address and Serial subqueries are correlated on
            // "CounterMessage"."Counter_id" for each row, instead of a fixed id. Each message
            // therefore gets the address chain and serial of its own counter.
            string query = "SELECT " +
               "\"id\", " +
               "\"State\", " +
               "\"Read\", " +
               "\"Time\", " +
               "\"Counter_id\", " +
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
               "\t\t\t\t\t\"id\" IN (SELECT \"Address_id\" FROM \"AccountPoint\" WHERE \"AccountPoint\".\"id\" IN (SELECT \"AccountPoint\" FROM \"Counter\" WHERE \"id\"=\"CounterMessage\".\"Counter_id\"))\r\n" +
               "\t\t\t\t) as \"LQ0\"\r\n" +
               "\t\t\t) as \"LQ2\"\r\n" +
               "\t\t) as \"LQ3\"\r\n" +
               "\t) as \"LQ4\"\r\n" +
               ") as \"LQ5\"\r\n" +
               ") as \"Address\", " +
               " (SELECT \"Serial\" FROM \"Counter\" WHERE \"id\"=\"CounterMessage\".\"Counter_id\") as \"Serial\", " +
               " \"Message\"" +
               " FROM \"CounterMessage\"";

            MessagesPane.MessagesList2.DataContext = db.Query(query);

            MessagesPane.ShowName.Content = "Все счетчики";

            return true;
        }

        /// <summary>
        /// Opens a tree window for the checked category, unless one with the same title is already
        /// present in the docking layout.
        /// </summary>
        public void CategoryMenuitem_Checked(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            object obj = dockingManager.Content;

            // The duplicate check runs only when the docking manager's root content is a
            // ResizingPanel; otherwise a new window is always created.
            if (obj is ResizingPanel)
            {
                ResizingPanel rp = (ResizingPanel)obj;

                CategoryTreeWnd CatWnd = FindCategoryWnd(item.Header.ToString(), rp);
                if (CatWnd != null)
                {
                    // Returning here keeps one window per category title when the item is checked
                    // again while its window is still open.
                    return;
                }
            }

            CategoryTreeWnd CategoryWnd = new CategoryTreeWnd();
            CategoryWnd.Title = item.Header.ToString();
            CategoryWnd.DockableStyle = AvalonDock.DockableStyle.Bottom | AvalonDock.DockableStyle.Left | AvalonDock.DockableStyle.Right | AvalonDock.DockableStyle.Top;
            CategoryWnd.Main = this;
            // Subscribing here lets a window hidden by the user uncheck its menu item through
            // CategoryWnd_StateChanged.
            CategoryWnd.StateChanged += new RoutedEventHandler(CategoryWnd_StateChanged);

            // The category row is found by name, with single quotes doubled so a title such as
            // O'Neil stays one SQL string literal. When no row matches, or the query fails, the
            // window is still added but RefreshGroupTree is not called for it.
            DataTable dt = db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='"+(CategoryWnd.Title ?? "").Replace("'", "''")+"'");
            
            if (dt != null && dt.Rows.Count > 0)
            {
                RefreshGroupTree(dt.Rows[0],CategoryWnd);
            }

            // The window is added to CategoryDockPane and activated only after the tree is filled,
            // so it appears with its content already loaded.
            CategoryDockPane.Items.Add(CategoryWnd);

            CategoryWnd.Activate();
        }

   

        public void CategoryMenuitem_Unchecked(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;

            object obj = dockingManager.Content;

            if (obj is ResizingPanel)
            {
                ResizingPanel rp = (ResizingPanel)obj;

                // The window is looked up again by title, so the menu header must still equal the
                // window title when the item is unchecked. A pane the user already closed is not
                // found, and then there is nothing to close.
                CategoryTreeWnd CatWnd = FindCategoryWnd(item.Header.ToString(), rp);
                if (CatWnd != null) CatWnd.Close();
            }
        }

        /// <summary>
        /// When a category window becomes Hidden, finds the menu item after the separator whose
        /// header equals the window title and unchecks it. The first match ends the search.
        /// </summary>
        public void CategoryWnd_StateChanged(object sender, RoutedEventArgs e)
        {
            CategoryTreeWnd catWnd = (CategoryTreeWnd)sender;
            if (catWnd.State == AvalonDock.DockableContentState.Hidden)
            {
                int i = 0;

                // Locates the Separator; the category items are the ones after it. If no separator
                // exists, i ends at Count and the increment below moves it past the end, so
                // nothing is unchecked.
                for (; i < CategoriesMenu.Items.Count; i++)
                {
                    if (CategoriesMenu.Items[i] is Separator) break;
                }

                i++;
                for (; i < CategoriesMenu.Items.Count; i++)
                {
                    // Every item after the separator is cast to MenuItem, so only MenuItems may
                    // follow it in CategoriesMenu.
                    MenuItem item = (MenuItem)CategoriesMenu.Items[i];

                    if (item.Header.ToString() == catWnd.Title)
                    {
                        // Setting IsChecked to false raises Unchecked, which runs
                        // CategoryMenuitem_Unchecked for a window that is already hidden.
                        item.IsChecked = false;
                        return;
                    }
                }
            }
        }


        /// <summary>
        /// Asks for a name, inserts the category and adds a checkable menu item for it. Checking
        /// that item then opens its tree window.
        /// </summary>
        private void Categories_Add_Click(object sender, RoutedEventArgs e)
        {
            CategoryNameWnd catNameWnd = new CategoryNameWnd();
            catNameWnd.WindowTitle = "Добавить категорию";
            catNameWnd.db = db;

            if (catNameWnd.ShowDialog() == true)
            {
                // Silent is set only for this single query and reset right after it. A failure is
                // reported by the null check below with its own message.
                db.Silent = true;
                // The INSERT and currval run in one query text, so the returned table holds the id
                // the sequence just gave the new row, read below as Rows[0][0].
                DataTable newCatId = db.Query("INSERT INTO \"Category\"(\"Name\")VALUES ('" + (catNameWnd.NewName ?? "").Replace("'", "''") + "');SELECT currval('\"Category_id_seq\"');");
                db.Silent = false;

                if (newCatId == null)
                {
                    MessageBox.Show("Не удалось добавить новую категорию", "Ошибка");
                    return;
                }

                MenuItem newMenueItem = new MenuItem();
                newMenueItem.Header = catNameWnd.NewName;
                // Tag holds the new category id, which Categories_Delete_Click later matches by
                // string to find the item.
                newMenueItem.Tag = newCatId.Rows[0][0];
                newMenueItem.IsCheckable = true;
                newMenueItem.Checked += new RoutedEventHandler(CategoryMenuitem_Checked);
                newMenueItem.Unchecked += new RoutedEventHandler(CategoryMenuitem_Unchecked);

                CategoriesMenu.Items.Add(newMenueItem);

                // Checking is done after the item is in the menu, and it raises Checked, which
                // opens the new category's tree window at once.
                newMenueItem.IsChecked = true;
            }
        }

        /// <summary>
        /// Shows the categories dialog, then rebuilds every menu item after the separator from the
        /// dialog's list. Finally it lightly refreshes the category trees in the docking layout.
        /// </summary>
        private void Categories_Edit_Click(object sender, RoutedEventArgs e)
        {
            CategoriesListWnd categoriesWnd = new CategoriesListWnd();
            categoriesWnd.db = db;

            categoriesWnd.ShowDialog();

            int i = 0;

            for (; i < CategoriesMenu.Items.Count; i++)
            {
                if (CategoriesMenu.Items[i] is Separator) break;
            }

            // Removing always at beginPos shifts the next item into that slot. Counting i up to
            // Count-1 removes exactly the items after the separator: with 5 items and the
            // separator at index 1, three removals happen at index 2.
            int beginPos = i + 1;
            int count = CategoriesMenu.Items.Count-1 ;

            for (; i < count ; i++)
            {
                CategoriesMenu.Items.RemoveAt(beginPos);
            }

            // Rebuilt items start unchecked even if their windows are open, because nothing here
            // sets IsChecked.
            for (i = 0; i < categoriesWnd.Categiries.Items.Count; i++)
            {
                MenuItem newMenueItem = new MenuItem();
                ListBoxItem item = (ListBoxItem)categoriesWnd.Categiries.Items[i];
                newMenueItem.Header = item.Content.ToString();
                newMenueItem.Tag = item.Tag;
                newMenueItem.IsCheckable = true;
                newMenueItem.Checked += new RoutedEventHandler(CategoryMenuitem_Checked);
                newMenueItem.Unchecked += new RoutedEventHandler(CategoryMenuitem_Unchecked);

                CategoriesMenu.Items.Add(newMenueItem);
            }


            object obj = dockingManager.Content;

            if (obj is ResizingPanel)
            {
                ResizingPanel rp = (ResizingPanel)obj;

                LightRefreshTreesPanel(rp);
            }
        }

        /// <summary>
        /// Deletes the category whose tree is the current tab of the category pane, as the
        /// categories dialog does (CategoriesListWnd.DeleteCategory), then its tree tab and its
        /// menu item.
        /// </summary>
        private void Categories_Delete_Click(object sender, RoutedEventArgs e)
        {
            // Only the selected tab of CategoryDockPane is a candidate, and a hidden window is
            // refused the same way as no selection.
            CategoryTreeWnd CatWnd = CategoryDockPane.SelectedItem as CategoryTreeWnd;
            if (CatWnd == null || CatWnd.State == AvalonDock.DockableContentState.Hidden)
            {
                MessageBox.Show("Не выбрана удаляемая категория", "Внимание");
                return;
            }
            int CurCategory = CatWnd.Category_id;
            // Category ids 0 and 1 are refused here before anything is deleted.
            if (CurCategory == 0 || CurCategory == 1)
            {
                MessageBox.Show("Нельзя изменить или удалить эту категорию", "Внимание");
                return;
            }
            if (MessageBox.Show("Вы дейтвительно хотите удалить категорию " + CatWnd.Title + "?", "Внимание", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            // The window is closed and the menu items removed only after DeleteCategory returns;
            // nothing here checks whether the deletion succeeded.
            CategoriesListWnd.DeleteCategory(db, CurCategory);
            CatWnd.Close();
            // Walking backward lets RemoveAt run without skipping the item that would shift into
            // the removed index. Items are compared by Tag text, and every item whose Tag matches
            // is removed.
            for (int i = CategoriesMenu.Items.Count - 1; i >= 0; i--)
            {
                MenuItem mi = CategoriesMenu.Items[i] as MenuItem;
                if (mi != null && mi.Tag != null && mi.Tag.ToString() == CurCategory.ToString())
                    CategoriesMenu.Items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Shows tasks with TargetType 2, their finished events from the chosen date onward, and
        /// their running events. It always returns true.
        /// </summary>
        public bool ShowGlobalTasks()
        {
            TasksPane.ShowName.Content = "Глобальные";
            string sDate;

            {
                // Uses the picked date, or the date the calendar is showing when none is picked.
                // The string is built without zero padding, so month 3 and day 7 end in "-3-7",
                // which DATE() below parses.
                DateTime Date = TasksPane.ResultsDate.SelectedDate ?? TasksPane.ResultsDate.DisplayDate;

                sDate = Date.Year.ToString() + "-" + Date.Month.ToString() + "-" + Date.Day.ToString();
            }
             // The AccountPoint column holds the Serial of the counter at the task's metering
             // point, not the metering point id.
             TasksPane.TaskList.DataContext =
                 db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"Task\".\"AccountPoint\") AS \"AccountPoint\",\"AccountPointGroup\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"TargetType\"=2");
            // Finished events are those with Status above 0 whose Time falls on or after the
            // chosen date, oldest first.
            TasksPane.ResultsList.DataContext =
                 db.Query("SELECT\r\n" +
                          "\t\"id\",\r\n" +
                          "\t\"Time\",\r\n" +
                          "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                          "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                          "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                          "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                          "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                          "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                          "\t\"Text\"\r\n" +
                          "FROM \"TaskEvent\" " +
                          " WHERE (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\")=2 AND \"Status\">0 AND DATE(\"Time\")>=DATE('" + sDate + "') ORDER BY \"Time\"");

            // Running events are those with Status equal to 0; they carry no date filter, so the
            // date picker does not affect this list.
            TasksPane.RunningList.DataContext =
                 db.Query("SELECT\r\n" +
                          "\t\"id\",\r\n" +
                          "\t\"Time\",\r\n" +
                          "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                          "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                          "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                          "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                          "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                          "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                          "\t\"Text\"\r\n" +
                          "FROM \"TaskEvent\" " +
                          " WHERE (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\")=2 AND \"Status\"=0 ORDER BY \"Time\"");

            return true;
       
        }


        /// <summary>
        /// Shows tasks assigned to a group and the events of metering points that are direct
        /// elements of that group. GroupId 0 clears the pane and returns true.
        /// </summary>
        public bool ShowGroupTasks(int GroupId)
        {
            if (GroupId == 0)
            {
                TasksPane.TaskList.DataContext = null;
                // The event tables are cleared in place rather than replaced, which assumes a
                // DataContext that is set is a DataTable.
                if (TasksPane.ResultsList.DataContext != null) ((DataTable)(TasksPane.ResultsList.DataContext)).Clear();
                if (TasksPane.RunningList.DataContext != null) ((DataTable)(TasksPane.RunningList.DataContext)).Clear();
                TasksPane.ShowName.Content = "Ни чего не выбрано";
                return true;
            }

           // The header text comes from g_gnc.Convert with the group id and three null arguments.
           TasksPane.ShowName.Content = "Задания группы: " + g_gnc.Convert(GroupId,null,null,null);
            string sDate;

            {
                DateTime Date = TasksPane.ResultsDate.SelectedDate ?? TasksPane.ResultsDate.DisplayDate;

                sDate = Date.Year.ToString() + "-" + Date.Month.ToString() + "-" + Date.Day.ToString();
            }

            // Tasks are chosen by their AccountPointGroup, while events below are chosen by their
            // metering point. An event of a metering point in the group therefore appears even if
            // its task was not assigned to the group.
            TasksPane.TaskList.DataContext = 
                db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"Task\".\"AccountPoint\") AS \"AccountPoint\",\"AccountPointGroup\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"AccountPointGroup\"=" + GroupId);
            // Members are Element rows with Type 1 linked to the group through Group_Element, and
            // their Object_id is matched against AccountPoint_id. Only direct members count;
            // elements of subgroups are not followed.
            TasksPane.ResultsList.DataContext = 
                db.Query("SELECT\r\n"+
                         "\t\"id\",\r\n"+
                         "\t\"Time\",\r\n"+
                         "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n"+
                         "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n"+
                         "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n"+
                         "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n"+
                         "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n"+
                         "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n"+
                         "\t\"Text\"\r\n" +
                         "FROM \"TaskEvent\" " +
                         " WHERE \"AccountPoint_id\" IN (select \"Object_id\" from \"Element\" where \"id\" in (select \"Element_id\" from \"Group_Element\" where \"Group_id\"=" + GroupId + ") and \"Type\"=1) AND \"Status\">0 AND DATE(\"Time\")>=DATE('" + sDate + "') ORDER BY \"Time\"");

            TasksPane.RunningList.DataContext =
                db.Query("SELECT\r\n"+
                         "\t\"id\",\r\n"+
                         "\t\"Time\",\r\n"+
                         "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n"+
                         "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n"+
                         "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n"+
                         "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n"+
                         "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n"+
                         "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n"+
                         "\t\"Text\"\r\n" +
                         "FROM \"TaskEvent\" " +
                         " WHERE \"AccountPoint_id\" IN (select \"Object_id\" from \"Element\" where \"id\" in (select \"Element_id\" from \"Group_Element\" where \"Group_id\"=" + GroupId + ") and \"Type\"=1) AND \"Status\"=0 ORDER BY \"Time\"");

            return true;
        }

        /// <summary>
        /// Shows tasks and events of one metering point. A failed lookup and an unknown id both
        /// clear the pane and return true, unlike ShowCounterMessages, which returns false.
        /// </summary>
        public bool ShowCountersTasks(int APId)
        {
            DataTable dt = db.Query("SELECT * FROM \"AccountPoint\" WHERE \"id\"=" + APId);

            if (dt == null)
            {
                TasksPane.TaskList.DataContext = null;
                if (TasksPane.ResultsList.DataContext != null) ((DataTable)(TasksPane.ResultsList.DataContext)).Clear();
                if (TasksPane.RunningList.DataContext != null) ((DataTable)(TasksPane.RunningList.DataContext)).Clear();
                TasksPane.ShowName.Content = "Ни чего не выбрано";
                return true;
            }

            if (dt.Rows.Count == 0)
            {
                TasksPane.TaskList.DataContext = null;
                if (TasksPane.ResultsList.DataContext != null) ((DataTable)(TasksPane.ResultsList.DataContext)).Clear();
                if (TasksPane.RunningList.DataContext != null) ((DataTable)(TasksPane.RunningList.DataContext)).Clear();
                TasksPane.ShowName.Content = "Ни чего не выбрано";
                return true;
            }


            // The counter lookup only supplies the header serial; a missing counter leaves the
            // serial empty but still loads the tasks.
            DataTable dt2 = db.Query("SELECT * FROM \"Counter\" WHERE \"AccountPoint\"=" + APId);

            TasksPane.ShowName.Content = "Задания счетчика: " + ((dt2 != null && dt2.Rows.Count > 0) ? dt2.Rows[0]["Serial"] : "");
            string sDate;

            {
                DateTime Date = TasksPane.ResultsDate.SelectedDate??TasksPane.ResultsDate.DisplayDate;

                sDate = Date.Year.ToString() + "-" + Date.Month.ToString() + "-" + Date.Day.ToString();
            }

            // Tasks and events here are filtered directly by the metering point id, with the same
            // date rule as the other task views.
            TasksPane.TaskList.DataContext =
                db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"Task\".\"AccountPoint\") AS \"AccountPoint\",\"AccountPointGroup\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"AccountPoint\"=" + APId);
            TasksPane.ResultsList.DataContext =
                db.Query("SELECT\r\n" +
                         "\t\"id\",\r\n" +
                         "\t\"Time\",\r\n" +
                         "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                         "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                         "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                         "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                         "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                         "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                         "\t\"Text\"\r\n" +
                         "FROM \"TaskEvent\" " +
                         " WHERE \"AccountPoint_id\"=" + APId + " AND \"Status\">0 AND DATE(\"Time\")>=DATE('" + sDate + "') ORDER BY \"Time\"");

            TasksPane.RunningList.DataContext =
                db.Query("SELECT\r\n" +
                         "\t\"id\",\r\n" +
                         "\t\"Time\",\r\n" +
                         "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                         "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                         "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                         "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                         "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                         "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                         "\t\"Text\"\r\n" +
                         "FROM \"TaskEvent\" " +
                         " WHERE \"AccountPoint_id\"=" + APId + " AND \"Status\"=0 ORDER BY \"Time\"");

            return true;
            
        }


        /// <summary>
        /// Shows every task with TargetType below 10 and the matching finished and running events.
        /// The date filter applies only to the finished list.
        /// </summary>
        public bool ShowAllTasks()
        {
            TasksPane.ShowName.Content = "Все задания";
            TasksPane.TaskList.DataContext = 
                db.Query("SELECT id,\"Activation\",\"TargetType\",(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"Task\".\"AccountPoint\") AS \"AccountPoint\",\"AccountPointGroup\",\"Comment\",\"MeasureName\", \"Active\" FROM \"Task\" WHERE \"TargetType\"<10;");
            string sDate;

            {
                DateTime Date = TasksPane.ResultsDate.SelectedDate ?? TasksPane.ResultsDate.DisplayDate;

                sDate = Date.Year.ToString() + "-" + Date.Month.ToString() + "-" + Date.Day.ToString();
            }


            // The TargetType limit is applied to the events through a subquery on Task for each
            // row, alongside the Status and date conditions.
            TasksPane.ResultsList.DataContext =
                db.Query("SELECT\r\n" +
                          "\t\"id\",\r\n" +
                          "\t\"Time\",\r\n" +
                          "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                          "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                          "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                          "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                          "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                          "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                          "\t\"Text\"\r\n" +
                          "FROM \"TaskEvent\" " +
                          " WHERE \"Status\">0 AND DATE(\"Time\")>=DATE('" + sDate + "') AND (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"Task\")<10 ORDER BY \"Time\""
                          );

            TasksPane.RunningList.DataContext =
                db.Query("SELECT\r\n" +
                          "\t\"id\",\r\n" +
                          "\t\"Time\",\r\n" +
                          "\t(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
                          "\t(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
                          "\t(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
                          "\t(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
                          "\t(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
                          "\t(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
                          "\t\"Text\"\r\n" +
                          "FROM \"TaskEvent\" " +
                          " WHERE \"Status\"=0 AND (SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"Task\")<10 ORDER BY \"Time\""
                          );

            return true;
        }
    }
}
