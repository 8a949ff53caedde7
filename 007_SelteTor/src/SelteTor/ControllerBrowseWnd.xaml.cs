/*
 * Modal picker that lists every row of the Controller table. The caller sets Main and shows the
 * window; on a true DialogResult it reads SelectedController (the serial) and SelectedId. Clicking
 * a column header sorts the list and shows a SortAdorner arrow. Typing searches serial numbers and
 * F3 steps to the next match. Window position and size are restored from, and written back to,
 * application settings.
 */
using System.Windows;
using ReportGenerator;
using System.Data;
using System.Windows.Controls;
using System;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows.Input;

namespace SelteTor
{
    public partial class ControllerBrowseWnd : Window
    {
        public MainWindow Main;
        public int SelectedId;
        public string  SelectedController = "";
        private GridViewColumnHeader _CurSortCol;
        private SortAdorner _CurAdorner;
        private string SearchString = "";
        private long LastKey = DateTime.Now.Ticks;
        private System.Data.DataRowView SearchTarget;

        public ControllerBrowseWnd()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Each header carries its DataRowView column name in Tag. Clicking the column already
        /// sorted ascending switches it to descending, and any other click sorts ascending. The
        /// previous adorner and sort are removed first, so only one column sorts at a time.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = sender as GridViewColumnHeader;
            string header = headerClicked.Tag as string;
            if (_CurSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                ControllerList.Items.SortDescriptions.Clear();
            }
            ListSortDirection direction = ListSortDirection.Ascending;
            if (_CurSortCol == headerClicked && _CurAdorner.Direction == direction)
                direction = ListSortDirection.Descending;
            _CurSortCol = headerClicked;
            _CurAdorner = new SortAdorner(_CurSortCol, direction);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            ControllerList.Items.SortDescriptions.Add(new SortDescription(header, direction));            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // In PostgreSQL, a NULL Firmware or Base makes the combined Firmware column NULL.
            ControllerList.DataContext = Main.db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"");
            GridView grid = (GridView)(ControllerList.View);
            // Called with the first column's header as sender, so the list starts sorted ascending
            // by that column; the handler does not use its event arguments.
            this.GridViewColumnHeader_Click(grid.Columns[0].Header, null);
            Left = Properties.Settings.Default.CBWindowX;
            Top = Properties.Settings.Default.CBWindowY;
            Height = Properties.Settings.Default.CBWindowH;
            Width = Properties.Settings.Default.CBWindowW;
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ControllerList.SelectedItem == null) { MessageBox.Show("Контроллер не выбран"); return; }
            DataRow dr = ((DataRowView)ControllerList.SelectedItem).Row;            
            SelectedController = dr["Serial"].ToString();
            SelectedId = int.Parse(dr["id"].ToString());
            // Setting DialogResult closes the dialog with a true result.
            this.DialogResult = true;
        }

        private void ControllerList_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DateTime dt = DateTime.Now;
            // A pause of 2 seconds (20,000,000 ticks) starts a new search string, and faster
            // typing extends it. The first row in the current sorted order whose Serial contains
            // it is selected.
            if (dt.Ticks - LastKey >= 20000000){
                SearchString = e.Text;
            }else{
                SearchString = SearchString + e.Text;
            }
            for (int i = 0; i < ControllerList.Items.Count; i++){
                System.Data.DataRowView dr=((System.Data.DataRowView)ControllerList.Items[i]);
                if (dr["Serial"].ToString().Contains(SearchString)){
                    ControllerList.SelectedItem = ControllerList.Items[i];
                    ControllerList.ScrollIntoView(ControllerList.Items[i]);
                    SearchTarget = dr;
                    break;
                }  
            }
            LastKey = DateTime.Now.Ticks;
        }

        private void ControllerList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {            
            if(e.Key == Key.F3){                
                e.Handled = true;
                bool GoNext = false;
                // F3 selects the first matching row after SearchTarget in the current order, or
                // the first match when there was none. After the last match nothing happens.
                if(SearchTarget == null){GoNext = true;}
                for (int i = 0; i < ControllerList.Items.Count; i++)
                {
                    System.Data.DataRowView dr = ((System.Data.DataRowView)ControllerList.Items[i]);
                    if (GoNext){
                        if (dr["Serial"].ToString().Contains(SearchString)){                           
                            ControllerList.SelectedItem = ControllerList.Items[i];
                            ControllerList.ScrollIntoView(ControllerList.Items[i]);
                            SearchTarget = dr;
                            return;
                        }                        
                    }                 
                    if (dr == SearchTarget) GoNext = true;
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Current position and size go back into settings so that Window_Loaded can restore
            // them.
            Properties.Settings.Default.CBWindowX = Left;
            Properties.Settings.Default.CBWindowY = Top;
            Properties.Settings.Default.CBWindowH = Height;
            Properties.Settings.Default.CBWindowW = Width;
        }
	}
}
