/*
 * Manages consumption plans stored in PostgreSQL. Type picks what the list shows: all EnergyACPlan
 * rows, or the plans linked to one counter or one group through AP_EnergyACPlan or
 * Group_EnergyACPlan. Selecting a plan loads its PlaneRecord rows into a grid with 24 hour rows
 * and one column per day. In All mode the add button imports a plan from an Excel workbook on a
 * background thread. In the other modes it opens a second instance of this window in select mode
 * and links the chosen plan with a comment. Main must be set before the window loads, since every
 * query goes through Main.db.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dispatcher;
using Npgsql;
using System.Data;
using Microsoft.Win32;
using System.Threading;
using SelteTor;
using SelteTor.Dialogs;

namespace Dispatcher.Dialogs
{
    /// <summary>
    /// Interaction logic for PlanImportDlg.xaml
    /// </summary>
    public partial class PlanImportDlg : Window
    {
        /// <summary>
        /// Picks which plans the list shows and which tables the add and delete buttons change;
        /// only All keeps the edit button visible.
        /// </summary>
        public enum ShowType
        {
            All,
            Counter,
            Group
        }
        /// <summary>
        /// Set only on the nested instance opened by AddBtn_Click; it changes the layout on load
        /// and makes OKBtn_Click hand back the chosen plan id through SelectedPlanId.
        /// </summary>
        private bool SelectMode = false;
        private int SelectedPlanId ;
        /// <summary>
        /// Owner of the database connection used by every query; it stays null until the caller
        /// assigns it, and the nested selection window is given the same value.
        /// </summary>
        public MainWindow Main = null;
        public ShowType Type = ShowType.All;
        public int Counter_id;
        public int Group_id;

        public PlanImportDlg()
        {
            InitializeComponent();
        }

       

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Select mode collapses the first grid row to zero height and lets the third row size
            // to its content.
            if (SelectMode)
            {
                MainGrid.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Pixel);
                this.Title = "Выбора плана потребления";
                MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
            }
            if (Type != ShowType.All)
            {
                EditBtn.Visibility = System.Windows.Visibility.Hidden;
            }

            RefreshPlanList();
        }

     

        /// <summary>
        /// Rebuilds the plan list for the current Type and clears the hour grid first, because no
        /// plan is selected after the reload.
        /// </summary>
        private void RefreshPlanList()
        {
            CleanPlan();
            System.Data.DataTable plansTable = null;

            switch (Type)
            {
                case ShowType.All:
                    plansTable = Main.db.Query("select * from \"EnergyACPlan\"");
                    break;
                // Linked views alias the link row id as myid and the plan id as id, so selection
                // and OK code read row["id"] as the plan id in every mode, while DelBtn_Click
                // removes only the link through myid.
                case ShowType.Counter:
                    plansTable = Main.db.Query(@"select ""id"" as ""myid"", ""Plan_id"" as ""id"", (select ""Name"" from ""EnergyACPlan"" where ""EnergyACPlan"".""id"" = ""AP_EnergyACPlan"".""Plan_id"") as ""Name"", ""Comment"" from ""AP_EnergyACPlan"" where ""AP_id""=" +
                        Counter_id);
                    break;
                case ShowType.Group:
                    plansTable = Main.db.Query(@"select ""id"" as ""myid"", ""Plan_id"" as ""id"", (select ""Name"" from ""EnergyACPlan"" where ""EnergyACPlan"".""id"" = ""Group_EnergyACPlan"".""Plan_id"") as ""Name"", ""Comment"" from ""Group_EnergyACPlan"" where ""Group_id""=" +
                        Group_id);
                    break;

            }
            PlansList.DataContext = plansTable;
        }

        /// <summary>
        /// Columns are appended per day on every selection, so both the items and the columns must
        /// go before a rebuild, or the old days would remain.
        /// </summary>
        private void CleanPlan()
        {
            Plan.Items.Clear();
            // очищаем
            GridView gridView = (GridView)Plan.View;
            gridView.Columns.Clear();
        }

        /// <summary>
        /// Shows the selected plan as a table: each item is a double array for one hour, and each
        /// GridView column binds to one index of that array.
        /// </summary>
        private void PlansList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlansList.SelectedItem == null)
                return;

            DataRow row = ((DataRowView)PlansList.SelectedItem).Row;
            int id = (int)row["id"];

            CleanPlan();

            // Ordering by Date keeps each day's records together, which the column logic below
            // depends on: a new column starts whenever a record's day differs from the previous
            // record's.
            DataTable dt = Main.db.Query(@"select * from ""PlaneRecord"" where ""Plan_id"" = " + id + " ORDER BY \"Date\"");
            // Tick zero is DateTime.MinValue, so the first record opens the first day column.
            DateTime currdate = new DateTime(0);
            int plancounter = 1;

            GridView gridView = (GridView)Plan.View;
            GridViewColumn col = new GridViewColumn();
            col.Header = "Дата/час";
            col.DisplayMemberBinding = new Binding("[0]");
            gridView.Columns.Add(col);

            // Slot 0 of each row holds the hour label 1-24, and slots 1-34 hold the values for up
            // to 34 days.
            double[][] array = new double[24][];
            for (int i = 0; i < 24; i++)
            {
                array[i] = new double[35];

                array[i][0] = i + 1;
                Plan.Items.Add(array[i]);
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DateTime dtFr = (DateTime)dt.Rows[i]["Date"];
                double dValue = (double)dt.Rows[i]["Value"];
                // Worked example: the first day gets a column bound to [1] and plancounter becomes
                // 2 (two columns), so its values go to slot 1; the second day binds [2],
                // plancounter becomes 3, and its values go to slot 2.
                if (dtFr.Date != currdate)
                {
                    currdate = dtFr.Date;
                    col = new GridViewColumn();
                    StringBuilder header = new StringBuilder();
                    // Day and month are zero-padded to two digits and joined by a dot, and the
                    // year follows after a colon.
                    header.AppendFormat("{0:D2}.{1:D2}:{2:D2}", currdate.Day, currdate.Month, currdate.Year);
                    col.Header = header.ToString();
                    col.DisplayMemberBinding = new Binding("[" + plancounter + "]");
                    gridView.Columns.Add(col);
                    plancounter = gridView.Columns.Count;
                }

                // The record's hour (0-23) picks the row, so hour 0 lands in the row labelled 1; a
                // second record for the same hour overwrites the first.
                array[dtFr.Hour][plancounter - 1] = dValue;
            }

            // The arrays were filled after being added as items, so the view must re-read them.
            Plan.Items.Refresh();
        }
     
        

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Type == ShowType.All)
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                PlanPropsDlg propsDlg = new PlanPropsDlg ();
                dlg.Title = "Импорт плана потребления";
                dlg.Filter = "Файлы Excel (*.xls; *.xlsx)|*.xls;*.xlsx|Все файлы (*.*)|*.*";
                dlg.DefaultExt = "*.xls";
                
                // Cancelling either the file dialog or the properties dialog returns without
                // touching the database.
                if (dlg.ShowDialog() ?? false)
                {
                    propsDlg.PlanName = "Новый план";
                    if (propsDlg.ShowDialog() ?? false)
                    {
                        ProcessNotifyWnd not = new ProcessNotifyWnd();
                        not.Message.Text = "Импорт плана потребления ...";
                        // The import runs off the UI thread while the modal notice window blocks
                        // this handler. The thread closes the notice through the window's
                        // Dispatcher, which ends ShowDialog, so the list refresh runs only after
                        // the import.
                        Thread importThread = new Thread(new ThreadStart(delegate()
                        {
                            // импортируем план
                            ImportPlan(dlg.FileName, propsDlg.PlanName, propsDlg.PlanComment);
                            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                not.Close();
                                System.Windows.MessageBox.Show("Импорт завершен", "Импорт", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                            }));
                        }));
                        importThread.Start();
                        not.ShowDialog();
                        RefreshPlanList();
                    }
                }
            }
            else
            {
                // открываем диалог выбора плана
                PlanImportDlg dlg = new PlanImportDlg();
                // The nested window lists all plans, because its Type stays All. It reports the
                // chosen id through SelectedPlanId once OK closes it with DialogResult true.
                dlg.SelectMode = true;
                dlg.Main = Main;
                if (dlg.ShowDialog() ?? false)
                {
                    // всплывает диалог ввода коментария
                    SimpleInputWnd simpleInput = new SimpleInputWnd();
                    simpleInput.WindowName = "Добавление плана потребления";
                    simpleInput.ParamName = "Коментрарий:";
                    simpleInput.Text = "";

                    // The result of the comment window is not checked, so the link is inserted
                    // with whatever Text holds when it closes, which is empty by default.
                    simpleInput.ShowDialog();

                    if (Type == ShowType.Counter)
                    {
                        // The comment is embedded as a quoted literal through SqlText; the ids are
                        // ints and are concatenated directly.
                        Main.db.Query(@"INSERT INTO ""AP_EnergyACPlan""(""AP_id"", ""Plan_id"", ""Comment"") VALUES (" +
                            Counter_id + ", " + dlg.SelectedPlanId + ", '" + SqlText(simpleInput.Text) + "');");
                    }
                    else
                    {
                        Main.db.Query(@"INSERT INTO ""Group_EnergyACPlan""(""Group_id"", ""Plan_id"", ""Comment"") VALUES (" +
                            Group_id + ", " + dlg.SelectedPlanId + ", '" + SqlText(simpleInput.Text) + "');");
                    }
                    RefreshPlanList();
                }
            }
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' SQL literal; for example,
        /// it's becomes it''s. A null value gives an empty literal.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
                return "";
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Converts the zero-based column x and row y to an A1 address. An x below 26 gives one
        /// letter, and an x from 26 to 51 gives A plus a letter; for example, x 1, y 0 gives B1,
        /// and x 27, y 24 gives AB25.
        /// </summary>
        public string GetCellAddress(int x, int y)
        {
            StringBuilder result = new StringBuilder();
            if (x < 26)
            {
                result.AppendFormat("{0}{1:D}", (char)('A' + x), y + 1);
            }
            else
            {
                result.AppendFormat("A{0}{1:D}", (char)('A' + x - 26), y + 1);
            }

            return result.ToString();
        }

        /// <summary>
        /// Imports a plan from an Excel workbook laid out as this window shows a plan: on the first sheet, row 1
        /// from column B holds the dates, and under each date rows 2-25 hold the values for hours 1-24 (column A
        /// holds the hour numbers). Creates an EnergyACPlan record and a PlaneRecord record for each filled hour.
        /// </summary>
        public void ImportPlan(string FileName, string Name, string Comment)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.Application();
                Microsoft.Office.Interop.Excel.Workbook wBook = excelApp.Workbooks.Open(FileName);
                Microsoft.Office.Interop.Excel.Worksheet wSheet = (Microsoft.Office.Interop.Excel.Worksheet)wBook.Worksheets[1];
                // The plan row is inserted first and its generated id is read back through
                // RETURNING, so every PlaneRecord row can reference it.
                DataTable dt = Main.db.Query(@"INSERT INTO ""EnergyACPlan""(""Name"", ""Comment"") VALUES (@name, @comment) RETURNING ""id""",
                    new NpgsqlParameter("@name", Name), new NpgsqlParameter("@comment", Comment));
                if (dt != null)
                {
                    int planId = (int)dt.Rows[0][0];
                    // columns up to AZ (GetCellAddress covers them), up to the first empty date
                    for (int x = 1; x < 52; x++)
                    {
                        // Row index 0 is sheet row 1, the date header; the first empty header ends
                        // the import, so days after a gap are not read.
                        object date = wSheet.get_Range(GetCellAddress(x, 0)).Value2;
                        if (date == null || date.ToString() == "")
                            break;
                        // Excel holds a real date cell as a double serial number, which FromOADate
                        // converts; a text cell is parsed as a date string instead.
                        DateTime day = date is double ? DateTime.FromOADate((double)date) : DateTime.Parse(date.ToString());
                        // Sheet rows 2-25 map to hours 0-23 of the day, the same hour-to-row
                        // layout the grid shows; empty cells are skipped and create no record.
                        for (int y = 1; y <= 24; y++)
                        {
                            object value = wSheet.get_Range(GetCellAddress(x, y)).Value2;
                            if (value == null || value.ToString() == "")
                                continue;
                            Main.db.Query(@"INSERT INTO ""PlaneRecord""(""Plan_id"", ""Date"", ""Value"") VALUES (@plan, @date, @value)",
                                new NpgsqlParameter("@plan", planId), new NpgsqlParameter("@date", day.Date.AddHours(y - 1)),
                                new NpgsqlParameter("@value", Convert.ToDouble(value)));
                        }
                    }
                }
                wBook.Close(false);
            }
            catch (Exception ex)
            {
                // Any failure, from opening the workbook to a single insert, ends the import with
                // a message; records inserted before the failure remain.
                System.Windows.MessageBox.Show("Ошибка импорта плана: " + ex.Message, "Импорт");
            }
        }

        /// <summary>
        /// In All mode deletes the plan itself; in the linked modes deletes only the link row found
        /// by myid and leaves the plan in EnergyACPlan.
        /// </summary>
        private void DelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PlansList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Удаляемый план не выбран");
                return;
            }

            DataRow row = ((DataRowView)PlansList.SelectedItem).Row;

            if (Type == ShowType.All)
            {
                int id = (int)row["id"];
                Main.db.Query(@"delete from ""EnergyACPlan"" where ""id""=" + id);
            }
            else
            {
                int myid = (int)row["myid"];
                if (Type == ShowType.Counter)
                {
                    Main.db.Query(@"delete from ""AP_EnergyACPlan"" where ""id""=" + myid);
                }
                else 
                {
                    Main.db.Query(@"delete from ""Group_EnergyACPlan"" where ""id""=" + myid);
                }
            }
            RefreshPlanList();
        }

        /// <summary>
        /// Reachable only in All mode, where the button is visible; the edited name and comment are
        /// written back with SqlText quoting.
        /// </summary>
        private void EditBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PlansList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("План не выбран");
                return;
            }
            DataRow row = ((DataRowView)PlansList.SelectedItem).Row;
            int id = (int)row["id"];
            string name = (string)row["Name"];
            string comment = (string)row["Comment"];
            PlanPropsDlg planPropsDlg = new PlanPropsDlg();
            planPropsDlg.PlanName = name;
            planPropsDlg.PlanComment = comment;

            if (planPropsDlg.ShowDialog() ?? false)
            {
                Main.db.Query(@"UPDATE ""EnergyACPlan"" SET ""Name""='" + SqlText(planPropsDlg.PlanName) + 
                    @"', ""Comment""='" + SqlText(planPropsDlg.PlanComment) + @"' WHERE ""id""=" + id);
                RefreshPlanList();
            }


        }

        /// <summary>
        /// Used by the nested selection window: it stores the plan id and closes with DialogResult
        /// true, which AddBtn_Click checks.
        /// </summary>
        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            if (PlansList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("План не выбран");
                return;
            }
            DataRow row = ((DataRowView)PlansList.SelectedItem).Row;
            SelectedPlanId = (int)row["id"];
            this.DialogResult = true;
        }

       
    }
}
