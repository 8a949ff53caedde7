/*
 * Lists controllers in a sortable grid and passes the chosen row's id to the owning MainWindow.
 * The ShowType selector picks which controllers Main loads: the last group, those without a group,
 * or all of them. Clicking a header sorts by that column, and right-clicking a header opens a menu
 * to show or hide columns. Typing while the list has focus selects the first row whose serial
 * contains the typed text, and F3 moves to the next match. Main must be set and Init called before
 * the list is used.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using ActivityMonitor01;
using DraneNex;
using System.ComponentModel;

namespace SelteTor
{
    using System;
    
    
    /// <summary>
    /// ControllersWnd
    /// </summary>
    public partial class ControllersWnd : AvalonDock.DocumentContent, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        
        /// <summary>
        /// Owner that loads rows into ControllersList and receives selections; set by the caller
        /// after construction.
        /// </summary>
        public MainWindow Main;
        public MyDateConverter DateConverter = new MyDateConverter();
        private string SearchString = "";
        /// <summary>
        /// Tick count of the last typed character, used to decide whether the next keystroke
        /// extends SearchString.
        /// </summary>
        private long LastKey=DateTime.Now.Ticks;
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;
        /// <summary>
        /// Row last found by typed search or F3; F3 resumes after it.
        /// </summary>
        private System.Data.DataRowView SearchTarget;

        public ControllersWnd()
        {
            this.InitializeComponent();
        }

        public void ShowType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Returns early while nothing is selected or Main is not yet assigned, since the
            // handler can fire during XAML loading.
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
            // The switch cases pass Main.LastGroup, call for ungrouped controllers, or call for
            // all of them, depending on the selector index.
            ControllersList.UpdateLayout();            
        }

        public bool Init()
        {
            GridView gridView = (GridView)ControllersList.View;

            // Assumes column 5's DisplayMemberBinding is a Binding; it gets DateConverter so its
            // dates go through MyDateConverter.
            Binding b = (Binding)gridView.Columns[5].DisplayMemberBinding;
            b.Converter = DateConverter;

            // Simulates a header click on column 1 with no event args, so the list starts sorted
            // ascending by that column's Tag.
            GridViewColumnHeader_Click(((GridView)ControllersList.View).Columns[1].Header, null);
            return true;
        }

        private void DocumentContent_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void ControllersList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ControllersList.SelectedItem == null) return;
            if (ControllersList.DataContext == null) return;
            // Unlike ShowType_SelectionChanged, this path does not test Main for null, so Main
            // must be assigned before rows can be selected.
            DataRow r = ((DataRowView)ControllersList.SelectedItem).Row;            
            Main.ControllerChoosen(Int32.Parse(r["id"].ToString()));
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {            
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            // The header's Tag holds the property name to sort by; the header must be a
            // GridViewColumnHeader.
            string SortBy = column.Tag as string;
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);                
                ControllersList.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // Clicking the column already sorted ascending flips it to descending; any other
            // click, including a third click on a descending column, sorts ascending.
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            ControllersList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(SortBy, newDir));
        }

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            MenuItem r = (MenuItem)sender;
            GridView gridView = (GridView)ControllersList.View;
            for (int i = 0; i < gridView.Columns.Count; i++)
            {
                // Columns are matched to the menu item by header text, so two columns with the
                // same caption resolve to the first.
                if (((GridViewColumnHeader)((GridView)ControllersList.View).Columns[i].Header).Content.ToString() == (r).Header.ToString())
                {
                    GridViewColumn col = gridView.Columns[i];
                    if (r.IsChecked)
                    {
                        // Checked items restore a fixed width of 100, not the column's earlier
                        // width; width 0 plus a hidden header hides the column.
                        col.Width = 100;
                        ((GridViewColumnHeader)((GridView)ControllersList.View).Columns[i].Header).Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        col.Width = 0;
                        ((GridViewColumnHeader)((GridView)ControllersList.View).Columns[i].Header).Visibility = System.Windows.Visibility.Hidden;
                    }
                    break;
                }
            }
        }

        protected void ItemRightClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void GridViewColumnHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ContextMenu cm = new System.Windows.Controls.ContextMenu();
            GridView gridView = (GridView)ControllersList.View;
            for (int i = 0; i < gridView.Columns.Count; i++)
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = ((GridViewColumnHeader)((GridView)ControllersList.View).Columns[i].Header).Content;
                menuItem.IsCheckable = true;
                menuItem.Click += new System.Windows.RoutedEventHandler(Header_Click); ;
                // A menu item starts checked when its column header is currently visible, matching
                // what Header_Click toggles.
                if (((GridViewColumnHeader)((GridView)ControllersList.View).Columns[i].Header).IsVisible)
                {
                    menuItem.IsChecked = true;
                }
                cm.Items.Add(menuItem);
            }
            cm.PlacementTarget = this;
            cm.IsOpen = true;        
        }        

        /// <summary>
        /// Appends a cell with one paragraph of Text to row Row of the table's first row group,
        /// which must already exist.
        /// </summary>
        private System.Windows.Documents.TableCell AddCell(System.Windows.Documents.Table table, int Row, string Text)
        {
            System.Windows.Documents.TableCell tableCell = new System.Windows.Documents.TableCell();
           
            System.Windows.Documents.Paragraph cellParagraph = new System.Windows.Documents.Paragraph();
            System.Windows.Documents.Run cellRun = new System.Windows.Documents.Run(Text); 
            cellParagraph.Inlines.Add(cellRun);
            tableCell.Blocks.Add(cellParagraph);            
            table.RowGroups[0].Rows[Row].Cells.Add(tableCell);
            return tableCell;
        }

        private void ControllersList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Reports the current selection again on each mouse-up, so clicking an already
            // selected row still notifies Main.
            ControllersList_SelectionChanged(null,null);
        }

        private void ControllersList_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            DateTime curTime = DateTime.Now;
            // Ticks are 100 ns, so 20,000,000 is two seconds: typing "1" then "2" within two
            // seconds searches for "12", while a later "3" starts a new search for "3".
            if (curTime.Ticks - LastKey < 20000000)
            {
                SearchString = SearchString + e.Text;
            }
            else SearchString = e.Text;

            for (int i = 0; i < ControllersList.Items.Count; i++)
            {
                DataRowView r = (DataRowView)ControllersList.Items[i];
                if (r["Serial"].ToString().Contains(SearchString))
                {
                    ControllersList.SelectedItem = ControllersList.Items[i];
                    ControllersList.ScrollIntoView(ControllersList.Items[i]);
                    SearchTarget=r;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void ControllersList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                bool IsSearchTarget = false;
                // With no earlier target, the search starts at the first row; otherwise it matches
                // only rows after SearchTarget, and there is no wrap to the top, so F3 does
                // nothing past the last match.
                if (SearchTarget == null) IsSearchTarget=true;

                for (int i = 0; i < ControllersList.Items.Count; i++)
                {
                    DataRowView r = (DataRowView)ControllersList.Items[i];
                    if ((IsSearchTarget) && (r["Serial"].ToString().Contains(SearchString)))
                    {                        
                        ControllersList.SelectedItem = ControllersList.Items[i];
                        ControllersList.ScrollIntoView(ControllersList.Items[i]);
                        SearchTarget = r;
                        break;
                    }
                    // This check runs after the match test, so the current target itself is
                    // skipped and the next matching row is chosen.
                    if (r == SearchTarget) IsSearchTarget = true;

                }
            }
        }        
    }
}
