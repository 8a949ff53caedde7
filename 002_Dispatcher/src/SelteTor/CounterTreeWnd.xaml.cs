/*
 * Tree of groups and counters whose selection and right clicks are forwarded to `Main`. A node
 * whose Tag is an object array is a group, with its id in the first element; any other node's Tag
 * is an int counter id. Typing into the tree runs a case-sensitive substring search over headers,
 * and F3 jumps to the next match. `SearchString`, `SearchTarget` and `LastKey` carry the search
 * state between these handlers.
 */
#region

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dispatcher;

#endregion

namespace SelteTor
{
     public partial class CategoryTreeWnd
    {
        public MainWindow Main;
        /// <summary>
        /// Used only to build this panel's Name when it loads.
        /// </summary>
        public int Category_id;
        /// <summary>
        /// Last search hit; F3 uses it to decide where the next search starts.
        /// </summary>
        private TreeViewItem SearchTarget = null;
        private string SearchString = "";
        /// <summary>
        /// Tick count of the last typed key, in 100 ns units, used to decide whether new text
        /// extends the search.
        /// </summary>
        private long LastKey = DateTime.Now.Ticks;

        public CategoryTreeWnd()
        {
            InitializeComponent();
            // Top-level items are kept sorted by header text.
            this.GroupTree.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

 
        }


        private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var T = (TreeViewItem)GroupTree.SelectedItem;
            if (T == null) return;
            if (T.Tag is object[])
            {
                // `Main` returns false to reject the choice, and the node is then deselected.
                if(!Main.GroupChoosen((int)((object[])T.Tag)[0]))
                {
                    T.IsSelected = false;
                    return;
                }
                
            }
            else
            {
                if (!Main.CounterChoosen((int)T.Tag)) T.IsSelected = false;
                return;
            }
        }

        private void GroupTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Acts on the currently selected node, which is not necessarily the node under the
            // mouse.
            var T = (TreeViewItem)GroupTree.SelectedItem;
            if (T == null) return;
        
            if (T.Tag is object[])
            {
                Main.GroupRightClick((int)((object[])T.Tag)[0]);
                
            }
            else
            {
                Main.CounterRightClick((int)T.Tag);
                return;
            }
        }
        private void GroupTree_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Re-runs the selection logic on mouse-up so clicking an already selected node
            // notifies `Main` again; the handler ignores its arguments, so nulls are fine.
            GroupTree_SelectedItemChanged(null, null);
        }
        /// <summary>
        /// Depth-first pre-order search: returns StartItem itself if its header contains the text,
        /// otherwise the first match among its descendants. Each child on the path to a match is
        /// expanded so the hit is visible.
        /// </summary>
        private TreeViewItem SearchItemName(TreeView GroupTree, TreeViewItem StartItem, string SearchString)
        {
            if (StartItem.Header.ToString().Contains(SearchString)) return StartItem;
            for (var i = 0; i < StartItem.Items.Count; i++)
            {
                TreeViewItem R = SearchItemName(GroupTree, (TreeViewItem)StartItem.Items[i], SearchString);
                if (R != null)
                {
                    ((TreeViewItem) StartItem.Items[i]).IsExpanded = true;
                    return R;
                }
            }
            return null;
        }

        private void GroupTree_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var dt = DateTime.Now;
            // 20,000,000 ticks is 2 seconds: a key after a longer pause starts a new search
            // string, while quicker keys append to it.
            if (dt.Ticks - LastKey >= 20000000)
            {
                SearchString = e.Text;
            }
            else
            {
                SearchString = SearchString + e.Text;
            }
            if (GroupTree.Items.Count == 0) return;
            for (var i = 0; i < GroupTree.Items.Count; i++)
            {

                // Only the first matching top-level subtree is used, and the hit is selected and
                // scrolled into view.
                TreeViewItem R = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString);
                if (R != null)
                {
                    R.IsSelected = true;
                    R.IsExpanded = true;
                    ((TreeViewItem) GroupTree.Items[i]).IsExpanded = true;
                    R.BringIntoView();
                    SearchTarget = R;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void GroupTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                // `start` turns true once the previous hit has been passed, so the next top-level
                // subtree with a match is selected. With no earlier target, the first match is
                // taken.
                bool start = false;
                if (SearchTarget == null) start = true;
                for (var i = 0; i < GroupTree.Items.Count; i++)
                {

                    // Each subtree yields only its first match, so F3 moves from one top-level
                    // subtree to the next; if no later subtree matches, the selection stays.
                    TreeViewItem R = SearchItemName(GroupTree, (TreeViewItem)GroupTree.Items[i], SearchString);
                    if (R != null)
                    {
                        if (start)
                        {
                            R.IsSelected = true;
                            R.IsExpanded = true;
                            ((TreeViewItem) GroupTree.Items[i]).IsExpanded = true;
                            R.BringIntoView();
                            SearchTarget = R;
                            break;
                        }
                    }
                    if (R == SearchTarget) start = true;
                }
            }
        }

        private void DockableContent_Loaded(object sender, RoutedEventArgs e)
        {
            // For example, `Category_id` 5 gives the name "Category5".
            Name = "Category"+Category_id;
          
        }







    }
}
