/*
 * Shows the controllers stored in the database in a sortable list and lets the user pick one,
 * returning its id through SelectedId with a true dialog result. The caller must set db before the
 * window loads, because Window_Loaded queries the Controller table through it. Clicking a column
 * header re-sorts the bound view and moves the sort arrow to that header.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using ReportGenerator;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Data;
using System.ComponentModel;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для AddDebugWnd.xaml
    /// </summary>
    public partial class AddDebugWnd : System.Windows.Window
    {
        /// <summary>
        /// Must be assigned by the caller before the window is shown; Window_Loaded uses it without
        /// a null check.
        /// </summary>
        public ReportGenerator.PGDB db;
        /// <summary>
        /// Stays 0 unless a row is confirmed with the button or by a double click.
        /// </summary>
        public int SelectedId;
        /// <summary>
        /// The header sorted last and the arrow drawn on it; both stay null until the first header
        /// click and are then always replaced together.
        /// </summary>
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;

        public AddDebugWnd()
        {
            SelectedId = 0;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Firmware and Base are joined into one display column, e.g. Firmware "2.1" and Base
            // "5" give "2.1(5)"; in PostgreSQL a null in either part makes the whole value null.
            // Query returns null if the connection is not open or the query fails, and the list
            // then gets no data.
            DataTable Ctrldt = db.Query("SELECT id, \"Serial\", \"Type\", \"Firmware\"||'('||\"Base\"||')' as \"Firmware\", \"SyncDate\" FROM \"Controller\"");

            this.Dispatcher.Invoke(new MethodInvoker(delegate()
            {
                CtrlList.DataContext = Ctrldt;
                CtrlList.Items.Refresh();
            }));
        }

        //Событие клика по заголовку GridView
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag as string;

            if (_CurSortCol != null)
            {
                // Only one sort level is kept: the old arrow and the old sort description are
                // removed before the new ones are added.
                AdornerLayer.GetAdornerLayer(_CurSortCol).Remove(_CurAdorner);
                CtrlList.Items.SortDescriptions.Clear();
            }


            ListSortDirection newDir = ListSortDirection.Ascending;
            // A second click on the same header flips ascending to descending, and a third click
            // goes back to ascending; a different header always starts ascending.
            if (_CurSortCol == column && _CurAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;


            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, newDir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            CtrlList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            int index = CtrlList.SelectedIndex;
            if (index == -1)
            {
                System.Windows.MessageBox.Show("Необходимо выбрать контроллер");
                return;
            }
            // The id is read through its string form, so any integer column type parses.
            SelectedId = int.Parse(((DataRowView)CtrlList.SelectedItem).Row["id"].ToString());
            DialogResult = true;
        }

        private void CtrlList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int index = CtrlList.SelectedIndex;
            if (index == -1)
            {
                System.Windows.MessageBox.Show("Необходимо выбрать контроллер");
                return;
            }
            // Same selection logic as the OK button, so a double click also accepts the row.
            SelectedId = int.Parse(((DataRowView)CtrlList.SelectedItem).Row["id"].ToString());
            DialogResult = true;
        }
    }
}
