/*
 * Lets the user pick one controller from a sortable list loaded from the "Controller" table and
 * hands back its serial and id. The owner sets Main before showing the window, because loading
 * queries Main.db. After a true DialogResult the owner reads SelectedController and SelectedId.
 * Header clicks drive sorting with an arrow adorner. Typed characters build a timed search buffer
 * that selects the first serial containing it, and F3 moves to the next match after the last one
 * found. Window geometry is restored from application settings and written back to them.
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

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for ControllerBrowseWnd.xaml
    /// </summary>
    public partial class ControllerBrowseWnd : Window
    {
        public MainWindow Main;
        public string SelectedController = "";
        public int SelectedId;
        /// <summary>
        /// Column currently sorted and the arrow adorner drawn on it. Both are null until the first
        /// header click, which Window_Loaded triggers.
        /// </summary>
        private GridViewColumnHeader _CurSortCol;
        private SortAdorner _CurAdorner;
        /// <summary>
        /// Type-ahead buffer. LastKey holds the tick count of the previous keystroke; 20000000
        /// ticks of 100 ns each is 2 seconds.
        /// </summary>
        private string SearchString = "";
        private long LastKey = DateTime.Now.Ticks;
        /// <summary>
        /// Row matched by the last search, the point after which F3 continues.
        /// </summary>
        private DataRowView SearchTarget = null;

        public ControllerBrowseWnd()
        {
            InitializeComponent();
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag as string;
            // Drop the previous column's arrow and sort so only one sort description is active at
            // a time.
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                ControllerList.Items.SortDescriptions.Clear();
            }

            // Clicking the same column while it is ascending flips it to descending. Any other
            // case sorts ascending, including a descending column clicked again. Example: three
            // clicks on one header give ascending, descending, ascending.
            ListSortDirection newDir = ListSortDirection.Ascending;
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            // The header's Tag holds the column name passed to SortDescription.
            ControllerList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Left = RenvaTec.Properties.Settings.Default.CtrlBWindowX;
            Top = RenvaTec.Properties.Settings.Default.CtrlBWindowY;
            Height = RenvaTec.Properties.Settings.Default.CtrlBWindowH;
            Width = RenvaTec.Properties.Settings.Default.CtrlBWindowW;

            // In PostgreSQL, || with a NULL operand yields NULL, so a controller without Base
            // shows an empty Firmware.
            ControllerList.DataContext = Main.db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"");
            GridView gv = (GridView)ControllerList.View;
            // Sorts by the first column on open. The handler ignores its event args, so null is
            // passed.
            GridViewColumnHeader_Click(gv.Columns[0].Header, null);
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ControllerList.SelectedItem == null)
            {
                MessageBox.Show("Контроллер не выбран");
                return;
            }
            DataRow drow = ((DataRowView)ControllerList.SelectedItem).Row;
            SelectedController = drow["Serial"].ToString();
            SelectedId = int.Parse(drow["id"].ToString());

            // Setting DialogResult closes the window and returns true to the caller of ShowDialog.
            DialogResult = true;
        }

        private void ControllerList_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime now = DateTime.Now;
            // A pause of 2 seconds or more starts a new buffer, and quicker keys extend it. For
            // example, '1' then '2' within 2 s searches for '12'.
            if (now.Ticks - LastKey >= 20000000)
            {
                SearchString = e.Text;
            }
            else
            {
                SearchString += e.Text;
            }

            // Items follows the current sort order, so the first match in display order is
            // selected.
            for (int i = 0; i < ControllerList.Items.Count; i++)
            {
                DataRowView drow = (DataRowView)ControllerList.Items[i];
                if (drow["Serial"].ToString().Contains(SearchString))
                {
                    ControllerList.SelectedItem = ControllerList.Items[i];
                    ControllerList.ScrollIntoView(ControllerList.Items[i]);
                    SearchTarget = drow;
                    break;
                }
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void ControllerList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.F3))
            {
                e.Handled = true;
                bool enable = false;
                // With no earlier match the scan accepts rows from the first one; otherwise it
                // starts accepting only after passing SearchTarget. It does not wrap, so after the
                // last match F3 does nothing. An empty buffer matches every serial, so F3 then
                // steps to the next row.
                if (SearchTarget == null)
                {
                    enable = true;
                }

                for (int i = 0; i < ControllerList.Items.Count; i++)
                {
                    DataRowView drow = (DataRowView)ControllerList.Items[i];

                    if (enable && drow["Serial"].ToString().Contains(SearchString))
                    {
                        ControllerList.SelectedItem = ControllerList.Items[i];
                        ControllerList.ScrollIntoView(ControllerList.Items[i]);
                        SearchTarget = drow;
                        return;
                    }
                    if (drow == SearchTarget)
                    {
                        enable = true;
                    }
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Geometry is stored here and read back in Window_Loaded.
            RenvaTec.Properties.Settings.Default.CtrlBWindowX = Left;
            RenvaTec.Properties.Settings.Default.CtrlBWindowY = Top;
            RenvaTec.Properties.Settings.Default.CtrlBWindowH = this.Height;
            RenvaTec.Properties.Settings.Default.CtrlBWindowW = this.Width;
        }


    }
}
