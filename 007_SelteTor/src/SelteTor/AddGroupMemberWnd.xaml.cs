/*
 * A modal dialog that lets the user pick a group to which the element Element_id will be added.
 * When the window loads, a category list is filled, and choosing a category rebuilds a tree of
 * that category's groups. Confirming checks existing membership and the insert right, then returns
 * the choice in Group_Name and Group_id. Typing in the tree runs an incremental name search, and
 * F3 moves to the next match. The caller must set Main and Element_id, and optionally Forbidden,
 * before the window loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace SelteTor
{
    /// <summary>
    /// Interaction logic for AddGroupMemberWnd.xaml
    /// </summary>
    public partial class AddGroupMemberWnd : Window
    {
        /// <summary>
        /// Category ids to leave out of the combo box.
        /// </summary>
        public List<int> Forbidden = new List<int>();
        public MainWindow Main;
        public int Element_id;
        public string Group_Name;
        public int Group_id;

        /// <summary>
        /// The last search hit, used by F3 as the point after which to continue.
        /// </summary>
        TreeViewItem SearchTarget;
        string SearchString = "";
        long LastKey = DateTime.Now.Ticks;

        public AddGroupMemberWnd()
        {
            InitializeComponent();
            // Top-level tree items are kept sorted by their header text.
            treeView1.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataTable D = Main.db.Query("SELECT * FROM \"Category\"");
            if (D == null) { return; }
            comboBox1.Items.Clear();
            for(int i = 0; i < D.Rows.Count; i++)
            {
                int j;
                for(j = 0; j < Forbidden.Count; j++)
                {
                    // Both sides are compared as strings, so the int list matches whatever type
                    // the id column holds.
                    if (Forbidden[j].ToString() == D.Rows[i]["id"].ToString()) { break; }
                }
                // j only reaches Forbidden.Count when no forbidden id matched.
                if(j >= Forbidden.Count)
                {
                    ComboBoxItem CI = new ComboBoxItem();
                    CI.Content = D.Rows[i]["Name"].ToString();
                    CI.Tag = int.Parse(D.Rows[i]["id"].ToString());
                    int NewIdx = comboBox1.Items.Add(CI);
                    if ((int)CI.Tag == 2) { comboBox1.SelectedIndex = NewIdx; }
                }
            }
            if (comboBox1.SelectedIndex == -1 & comboBox1.Items.Count > 0) { comboBox1.SelectedIndex = 0; }
            comboBox1.Items.Refresh();
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items or having no selection gives -1, and then there is nothing to
            // load.
            if(comboBox1.SelectedIndex == -1) { return; }
            treeView1.Items.Clear();
            DataTable D = Main.db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=" + ((ComboBoxItem)comboBox1.SelectedItem).Tag +
                                    " ORDER BY \"Name\"");
            if (D == null) { return; }
            for (int i = 0; i < D.Rows.Count; i++)
            {
                // A group with no Relation-0 parent gets a DBNull Parent, which turns into "".
                // Such a group is a root.
                if (D.Rows[i]["Parent"].ToString() == "")
                {
                    TreeViewItem NewItem = new TreeViewItem();
                    NewItem.Header = D.Rows[i]["Name"];
                    Int32 GroupId = Int32.Parse(D.Rows[i]["id"].ToString());
                    // Other code reads element 0 of this array as the group id.
                    Object[] Obj = { GroupId, null };
                    NewItem.Tag = Obj;
                    // Removing the row shifts the indices, so the scan restarts at 0. D then holds
                    // only the rows that are still unplaced when it is passed to RefreshGroup. For
                    // example, with rows [A root, B child, C root], A is removed and the scan
                    // resumes from B.
                    D.Rows.RemoveAt(i);
                    i = -1;
                    Main.RefreshGroup(NewItem, GroupId, D);
                    treeView1.Items.Add(NewItem);
                }
            }
            treeView1.Items.Refresh();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if(treeView1.SelectedItem == null)
            {
                MessageBox.Show("Группа не выбрана", "Внимание");
                return;
            }
            DataTable D = Main.db.Query("SELECT * FROM \"Group_Element\" WHERE \"Element_id\"=" + Element_id + " AND \"Group_id\"=" + ((Object[])((TreeViewItem)treeView1.SelectedItem).Tag)[0]);
            if(D != null && D.Rows.Count > 0)
            {
                // Relation 0 is reported as direct membership. Any other value is reported as
                // membership through a subgroup.
                if (D.Rows[0]["Relation"].ToString() == "0")
                {
                    MessageBox.Show("Выбранный объект уже входит в выбранную группу", "Внимание"); return;
                }
                else
                {
                    MessageBox.Show("Выбранный объект входит в выбранную группу как член одной из подгрупп", "Внимание"); return;
                }
            }
            // When the right is missing, the dialog stays open and no result is set.
            if (!Main.HaveARightOnGroup("rInsert", Main.MyUserId, Main.MyUserRoleId, (int)((Object[])((TreeViewItem)treeView1.SelectedItem).Tag)[0], true)) { return; }
            Group_Name = (string)((TreeViewItem)treeView1.SelectedItem).Header;
            Group_id = (int)((Object[])((TreeViewItem)treeView1.SelectedItem).Tag)[0];
            // In a modal dialog, setting DialogResult closes the window. The output fields are
            // filled before that happens.
            DialogResult = true;
        }

        /// <summary>
        /// A depth-first, pre-order search with a case-sensitive substring match that returns the
        /// first hit. Each child on the path to the hit is expanded so the hit becomes visible.
        /// </summary>
        TreeViewItem SearchItemName(TreeView GroupTree, TreeViewItem StartItem, string SearchString)
        {
            if (StartItem.Header.ToString().Contains(SearchString)) { return StartItem; }

            for (int i = 0; i < StartItem.Items.Count; i++)
            {
                TreeViewItem R = SearchItemName(GroupTree, (TreeViewItem)StartItem.Items[i], SearchString);
                if (R != null)
                {
                    ((TreeViewItem)StartItem.Items[i]).IsExpanded = true;
                    return R;
                }
            }
            return null;
        }

        private void treeView1_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime Now = DateTime.Now;
            long Diff = Now.Ticks - LastKey;
            // 20,000,000 ticks of 100 ns each make 2 seconds. Typing "a" and then "b" 1 s later
            // searches "ab". After a 3 s gap, it searches "b" alone.
            if (Diff < 20000000) { SearchString += e.Text; } else { SearchString = e.Text; }

            if (treeView1.Items.Count == 0) { return; }
            for (int i = 0; i < treeView1.Items.Count; i++)
            {
                TreeViewItem Target = SearchItemName(treeView1, (TreeViewItem)treeView1.Items[i], SearchString);
                if (Target != null)
                {
                    Target.IsSelected = true;
                    Target.IsExpanded = true;
                    ((TreeViewItem)treeView1.Items[i]).IsExpanded = true;
                    Target.BringIntoView();
                    SearchTarget = Target;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        /// <summary>
        /// F3 takes the first match inside each root item and selects the match in the root after
        /// the one that held SearchTarget. So it steps from root to root, and a later match inside
        /// the same root is not reached. If no earlier target exists, the first match is selected.
        /// Setting Handled stops F3 from routing further.
        /// </summary>
        private void treeView1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                bool First = false;
                if (SearchTarget == null) { First = true; }
                for (int i = 0; i < treeView1.Items.Count; i++)
                {
                    TreeViewItem Target = SearchItemName(treeView1, (TreeViewItem)treeView1.Items[i], SearchString);
                    if (Target != null)
                    {
                        if (First)
                        {
                            Target.IsSelected = true;
                            Target.IsExpanded = true;
                            ((TreeViewItem)treeView1.Items[i]).IsExpanded = true;
                            Target.BringIntoView();
                            SearchTarget = Target;
                            return;
                        }
                    }
                    if (Target == SearchTarget) { First = true; }
                }
            }
        }
    }
}
