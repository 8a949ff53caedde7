/*
 * Shows consumer groups (Category_id 2) as a tree and returns the chosen group's id and its
 * comma-separated path. Window_Loaded turns rows without a parent into root items and hands each,
 * with the remaining rows, to Main.RefreshGroup. Every item's Tag holds its id and its parent
 * item, which OKBtn_Click walks upward. Typing selects the first header containing the typed text,
 * and F3 moves on to a match in a later root.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.ComponentModel;

namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для ConsumerGroupBrowseWnd.xaml
    /// </summary>
    public partial class ConsumerGroupBrowseWnd : Window
    {
        /// <summary>
        /// Must be set before the window loads; Window_Loaded reads Main.db and calls
        /// Main.RefreshGroup.
        /// </summary>
        public MainWindow Main;
        public int SelectedId;
        public string SelectedConsumerGroup = "";
        public ConsumerGroupBrowseWnd()
        {
            InitializeComponent();
            this.ConsumerTree.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Parent is the SuperGroup_id of the Relation 0 link whose SubGroup_id is this group,
            // or NULL when there is none; NULL reads as "" below and marks a root.
            DataTable dt = Main.db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=2 ORDER BY \"Name\"");
            for (int i = 0; i < dt.Rows.Count; i++)
                if (dt.Rows[i]["Parent"].ToString() == "")//корневой
                {
                    TreeViewItem tmp = new TreeViewItem();
                    tmp.Header = dt.Rows[i]["Name"];
                    // Tag[0] is the group id and Tag[1] the parent TreeViewItem, null for a root;
                    // OKBtn_Click relies on this shape.
                    object[] tag = new object[2];
                    tag[0] = int.Parse(dt.Rows[i]["id"].ToString());
                    tag[1] = null;
                    tmp.Tag = tag;
                    tmp.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
                    // Removing the row shifts later rows down, so i becomes -1 and the loop
                    // restarts at row 0; the scan ends after a pass finds no root row.
                    dt.Rows.RemoveAt(i);
                    i = -1;
                    Main.RefreshGroup(tmp, (int)tag[0], dt);
                    ConsumerTree.Items.Add(tmp);
                }
            ConsumerTree.Items.Refresh();
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ConsumerTree.SelectedItem == null)
            {
                MessageBox.Show("Группа не выбрана");
                return;
            }
            TreeViewItem tmp = (TreeViewItem)ConsumerTree.SelectedItem;
            // Builds the path by prefixing each ancestor's header: leaf "C" under "B" under root
            // "A" gives "A, B, C".
            SelectedConsumerGroup = tmp.Header.ToString();
            SelectedId = (int)((object[])tmp.Tag)[0];
            while ((TreeViewItem)((object[])tmp.Tag)[1] != null)
            {
                tmp = (TreeViewItem)((object[])tmp.Tag)[1];
                SelectedConsumerGroup = tmp.Header.ToString() + ", " + SelectedConsumerGroup;
            }
            DialogResult = true;
        }

        TreeViewItem SearchItemName(TreeView GroupTree, TreeViewItem StartItem, string SearchString)
        {
            // Searches depth-first, a parent before its children, with case-sensitive Contains;
            // each child on the path to the match is expanded so the match becomes visible.
            if (StartItem.Header.ToString().Contains(SearchString))
                return StartItem;
            else
            {
                for (int i = 0; i < StartItem.Items.Count; i++)
                {
                    TreeViewItem t = SearchItemName(GroupTree, (TreeViewItem)StartItem.Items[i], SearchString);
                    if (t != null)
                    {
                        ((TreeViewItem)StartItem.Items[i]).IsExpanded = true;
                        return t;
                    }
                }
                return null;
            }
        }
        TreeViewItem SearchTarget = null;


        String SearchString = "";
        long LastKey = DateTime.Now.Ticks;

        private void ConsumerTree_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime dt = DateTime.Now;
            // 20,000,000 ticks is 2 seconds: keys typed within that time extend the search text,
            // while a later key starts a new one.
            if (dt.Ticks - LastKey < 20000000)
                SearchString = SearchString + e.Text;
            else
                SearchString = e.Text;
            if (ConsumerTree.Items.Count == 0)
                return;
            for (int i = 0; i < ConsumerTree.Items.Count; i++)
            {
                TreeViewItem o = this.SearchItemName(ConsumerTree, (TreeViewItem)ConsumerTree.Items[i], SearchString);
                if (o != null)
                {
                    o.IsSelected = true;
                    o.IsExpanded = true;
                    ((TreeViewItem)ConsumerTree.Items[i]).IsExpanded = true;
                    o.BringIntoView();
                    SearchTarget = o;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void ConsumerTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Each root yields only its first match, and F3 selects the match of the first later
            // root after the one holding SearchTarget; with no previous target the first match is
            // taken, and past the last matching root nothing changes.
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                bool flag = false;
                if (this.SearchTarget == null)
                    flag = true;
                for (int i = 0; i < ConsumerTree.Items.Count; i++)
                {
                    TreeViewItem o = this.SearchItemName(ConsumerTree, (TreeViewItem)ConsumerTree.Items[i], this.SearchString);
                    if (o != null)
                    {
                        if (flag)
                        {
                            o.IsSelected = true;
                            o.IsExpanded = true;
                            ((TreeViewItem)ConsumerTree.Items[i]).IsExpanded = true;
                            o.BringIntoView();
                            this.SearchTarget = o;
                            break;
                        }
                    }
                    else
                        continue;
                    if (o == this.SearchTarget)
                        flag = true;
                }
            }
        }
    }
}
