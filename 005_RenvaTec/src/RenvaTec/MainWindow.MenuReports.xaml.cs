/*
 * Reopens the client's server session and database connection from the main menu, loads a stored
 * task into the properties pane, and handles the window's view, search, settings and report
 * commands. The connection handler tears down the old RMI objects and then repeats a dialog,
 * connect, authorize and parameter-request sequence until all three stages succeed. It then opens
 * a local port router, connects to PostgreSQL and turns server notifications back on. The task
 * loader and the user-event logger read and write the shared db object that the connection handler
 * rebuilds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Data;
using System.Net.Sockets;
using System.Diagnostics;

using Npgsql;

using SLibDLLLib;
using ActivityMonitor01;
using ReportGenerator;




using System.Windows.Markup;
using System.ComponentModel;
using AvalonDock;


namespace RenvaTec
{
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Row model with a name and one boolean flag per system-log category (notify, error,
        /// warning, stage, IO, cycle).
        /// </summary>
        private class SysLogListItem
        {
            public string Name { get; set; }
            public bool Notify { get; set; }
            public bool Error { get; set; }
            public bool Warning { get; set; }
            public bool Stage { get; set; }
            public bool IO { get; set; }
            public bool Cycle { get; set; }
        }

        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal by doubling each apostrophe, so
        /// O'Neil becomes O''Neil; Convert.ToString turns null into an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Fills the properties pane from the "Task" row with the given id and remembers it in
        /// LastTask; expects that row to exist, since Rows[0] is read without a check, and returns
        /// true whenever it finishes.
        /// </summary>
        public bool TaskChoosen(int TaskId)
        {
            LastTask = TaskId;
            PropertiesPane.New = false;
            // Collapses every column of the pane and then widens only column 3, so the task editor
            // is the only column visible.
            int i;
            for (i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
            {
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            PropertiesPane.MainGrid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);

            DataTable DT = db.Query("SELECT * FROM \"Task\" WHERE \"id\"=" + TaskId);


            PropertiesPane.TaskShowName.Content = "Задача: "+DT.Rows[0]["Comment"];
            PropertiesPane.TaskActivationCombo.SelectedIndex = int.Parse(DT.Rows[0]["Activation"].ToString());
            PropertiesPane.TaskTargetTypeCombo.SelectedIndex = int.Parse(DT.Rows[0]["TargetType"].ToString());
            // Target type 0 is a single counter: Tag holds the account point id and the text shows
            // the serial of the first counter found at that point.
            if (PropertiesPane.TaskTargetTypeCombo.SelectedIndex == 0)
            {
                DataTable DT2 = db.Query("SELECT \"id\", \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=" + DT.Rows[0]["AccountPoint"]);
                PropertiesPane.TaskCounterEdt.Tag = int.Parse(DT.Rows[0]["AccountPoint"].ToString());
                PropertiesPane.TaskCounterEdt.Text = DT2.Rows[0][1].ToString();
            }
            else
            {
                PropertiesPane.TaskCounterEdt.Tag = 0;
                PropertiesPane.TaskCounterEdt.Text = "";
            }
            // Target type 1 is a group: the full path is built by climbing Relation 0 links in
            // "Group_Group" and prepending each parent's name, so group C under B under A shows
            // "A, B, C"; the climb stops when a group has no parent row.
            if (PropertiesPane.TaskTargetTypeCombo.SelectedIndex == 1)
            {
                DataTable DT2 = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=" + DT.Rows[0]["AccountPointGroup"]);
                String NewName = DT2.Rows[0]["Name"].ToString();
                int x = int.Parse(DT.Rows[0]["AccountPointGroup"].ToString());
                PropertiesPane.TaskGroupEdt.Tag = x;
                DataTable DT3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + x + " and \"Relation\"=0");
                while (DT3.Rows.Count != 0)
                {
                    NewName = DT3.Rows[0]["Name"] + ", " + NewName;
                    x = int.Parse(DT3.Rows[0]["SuperGroup_id"].ToString());
                    DT3 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + x + " and \"Relation\"=0");
                }
                PropertiesPane.TaskGroupEdt.Text = NewName;
            }
            else
            {
                PropertiesPane.TaskGroupEdt.Tag = 0;
                PropertiesPane.TaskGroupEdt.Text = "";
            }
            PropertiesPane.TaskCommentEdt.Text = DT.Rows[0]["Comment"].ToString();
            TaskMeasureConverter TMC = new TaskMeasureConverter();
            PropertiesPane.TaskMeasureEdt.Text = (String)TMC.Convert(DT.Rows[0]["MeasureName"], null, null, null);
            PropertiesPane.TaskMeasureEdt.Tag = DT.Rows[0]["MeasureName"].ToString();


            // Each of these columns stores -1 for "not set"; week day and month are 1-based in the
            // table and 0-based in the combos, so week day 3 selects index 2.
            int weekday = int.Parse(DT.Rows[0]["WeekDay"].ToString());
            int day = int.Parse(DT.Rows[0]["MonthDay"].ToString());
            int month = int.Parse(DT.Rows[0]["Month"].ToString());
            if (weekday != -1 || day != -1 || month != -1)
            {
                PropertiesPane.TaskDateControl.IsChecked = true;
                if (weekday != -1) { PropertiesPane.TaskWeekDayCombo.SelectedIndex = weekday - 1; }
                if (day != -1) { PropertiesPane.TaskDayEdt.Text = day.ToString(); }
                if (month != -1) { PropertiesPane.TaskMonthCombo.SelectedIndex = month - 1; }

                if (weekday == -1 && day == -1 && month == -1) { PropertiesPane.TaskDateControlCombo.SelectedIndex = 0; }
                // The date mode combo follows which fields are set: week day only gives 1, day
                // only gives 2, day plus month gives 3; other mixes leave the previous selection
                // in place.
                if (weekday != -1 && day == -1 && month == -1) { PropertiesPane.TaskDateControlCombo.SelectedIndex = 1; }
                if (weekday == -1 && day != -1 && month == -1) { PropertiesPane.TaskDateControlCombo.SelectedIndex = 2; }
                if (weekday == -1 && day != -1 && month != -1) { PropertiesPane.TaskDateControlCombo.SelectedIndex = 3; }
            }
            else
            {
                PropertiesPane.TaskDateControl.IsChecked = false;
            }


            int hour = int.Parse(DT.Rows[0]["Hour"].ToString());
            int min = int.Parse(DT.Rows[0]["Min"].ToString());
            int dur = int.Parse(DT.Rows[0]["Duration"].ToString());
            // Time control turns on if either hour or minute is set, and then both are written as
            // stored, so an unset part shows as -1.
            if (hour != -1 || min != -1)
            {
                PropertiesPane.TaskTimeControl.IsChecked = true;
                PropertiesPane.TaskHourEdt.Text = hour.ToString();
                PropertiesPane.TaskMinEdt.Text = min.ToString();
                PropertiesPane.TaskDurationEdt.Text = dur.ToString();
            }
            else
            {
                PropertiesPane.TaskTimeControl.IsChecked = false;
            }
            // With activation index 2 the task is given at least one schedule condition: if
            // neither date nor time is enabled, date control is enabled in mode 0.
            if (PropertiesPane.TaskActivationCombo.SelectedIndex == 2)
            {
                if (PropertiesPane.TaskTimeControl.IsChecked == false && PropertiesPane.TaskDateControl.IsChecked == false)
                {
                    PropertiesPane.TaskDateControl.IsChecked = true;
                    PropertiesPane.TaskDateControlCombo.SelectedIndex = 0;
                }
            }
            

            // Only the ProfileAC and ProfileRC measures show the extra parameter controls; a
            // non-empty "Params" value turns the checkbox on and fills the text.
            if ((string)PropertiesPane.TaskMeasureEdt.Tag == "ProfileAC" || (string)PropertiesPane.TaskMeasureEdt.Tag == "ProfileRC")
            {
                PropertiesPane.TaskProfileParamOnCheck.Visibility = Visibility.Visible;
                PropertiesPane.TaskProfileParam.Visibility = Visibility.Visible;
                PropertiesPane.TaskProfileParamDL.Visibility = Visibility.Visible;
                string param = DT.Rows[0]["Params"].ToString();
                if (param != "")
                {
                    PropertiesPane.TaskProfileParamOnCheck.IsChecked = true;
                    PropertiesPane.TaskProfileParam.Text = param;
                }
                else
                {
                    PropertiesPane.TaskProfileParamOnCheck.IsChecked = false;
                }
            }
            else
            {
                PropertiesPane.TaskProfileParamOnCheck.Visibility = Visibility.Hidden;
                PropertiesPane.TaskProfileParam.Visibility = Visibility.Hidden;
                PropertiesPane.TaskProfileParamDL.Visibility = Visibility.Hidden;
            }

            // The task counts as active only when "Active" reads exactly "1".
            if (DT.Rows[0]["Active"].ToString() == "1")
                PropertiesPane.TaskActiveCheck.IsChecked = true;
            else
                PropertiesPane.TaskActiveCheck.IsChecked = false;

            return true;
        }

        /// <summary>
        /// Rebuilds the whole server session; it is public and also decrements InServerLost at the
        /// end, so it also serves as the reconnect path when the server was lost.
        /// </summary>
        public void MainMenu_Connection_Click(object sender, RoutedEventArgs e)
        {
            // Notifications are switched off first so nothing arrives while the RMI objects are
            // being torn down.
            RMIServer.AcceptNotification = false;
            RMIServer.SetNotifications(false);
            RMIServer.SetEventNotifications(false);

            // The file version of this assembly is sent to the server during authorization and
            // shown in the window title.
            Assembly curAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo ver_info = FileVersionInfo.GetVersionInfo(curAssembly.Location);
            Version v = new Version(ver_info.FileMajorPart, ver_info.FileMinorPart, ver_info.FileBuildPart);

            String DBSource = "";
            String DBUser = "";
            String DBPassword = "";
            // The old database connection is closed only if the server was not lost and
            // LocalServer is non-zero.
            if (!ServerLost && RenvaTec.Properties.Settings.Default.LocalServer != 0)
            {
                db.Disconnect();
            }
            ServerLost = false;
            // Each device handle is destroyed through SLib only when non-zero, then the reference
            // is cleared before the RMI object is disposed and recreated.
            if (RMIServer.PGClient != null)
            {
                UInt32 H1 = 0;
                RMIServer.PGClient._GetHandle(out H1);
                if (H1 != 0)
                {
                    RMIServer.SLib._DestroyDevice(H1, 0);
                }
                RMIServer.PGClient = null;
            }
            if (RMIServer.Server != null)
            {
                UInt32 H1 = 0;
                RMIServer.Server._GetHandle(out H1);
                if (H1 != 0)
                {
                    RMIServer.SLib._DestroyDevice(H1, 0);
                }
                RMIServer.Server = null;
            }
            RMIServer.Dispose();
            RMIServer = null;
            Thread.Sleep(1000);
            RMIServer = new ServerRMIDefs();
            // Each pass shows the server settings dialog and runs three stages; a failed stage
            // goes back to the dialog, and only full success leaves the loop.
            while (true)
            {
                ServerPropsWnd spw = new ServerPropsWnd();
                try
                {
                    // Cancelling the settings dialog ends the process; an exception from the
                    // dialog is swallowed and the pass continues with the saved settings.
                    if (spw.ShowDialog() == false)
                    {
                        Process current = Process.GetCurrentProcess();
                        current.Kill();
                        InServerLost--;
                        return;
                    }
                }
                catch (Exception)
                {
                }
                RenvaTec.Properties.Settings.Default.Save();
                RMIServer.Main = this;
                JaldeZa.ProcessNotifyWnd NotWnd = new JaldeZa.ProcessNotifyWnd();
                NotWnd.Message.Text = "Подключение к серверу ...";
                bool cnt = false;
                // Each stage uses the same pattern: a worker thread marshals the work onto the UI
                // thread with Dispatcher.Invoke while a modal notify window is shown; the work
                // closes the window, which lets ShowDialog return, and sets the captured flag on
                // failure.
                Thread ConnectThread = new Thread(delegate()
                {
                    Thread.Sleep(100);
                    Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        if (!RMIServer.Init(this))
                        {
                            NotWnd.Close();
                            cnt = true;
                            return;
                        }
                        // The "11111" argument is passed to ConnectServer unchanged.
                        if (!RMIServer.ConnectServer(RenvaTec.Properties.Settings.Default.ServerAddress, RenvaTec.Properties.Settings.Default.ServerPort, "11111"))
                        {
                            NotWnd.Close();
                            cnt = true;
                            return;
                        }
                        NotWnd.Close();
                    }, null);
                });
                ConnectThread.Start();
                NotWnd.ShowDialog();
                if (!cnt)
                {
                    JaldeZa.ProcessNotifyWnd NotWnd1 = new JaldeZa.ProcessNotifyWnd();
                    NotWnd1.Message.Text = "Авторизация пользователя ...";
                    bool cnt1 = false;
                    Thread AuthorizeThread = new Thread(delegate()
                    {
                        Thread.Sleep(100);
                        Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate
                        {
                            RMIServer.GetVersion();
                            int res = RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build, RenvaTec.Properties.Settings.Default.ServerUserName, RenvaTec.Properties.Settings.Default.ServerUserPsw);
                            // Result -2 gets its own access-denied message; any other non-zero
                            // result gets a generic authorization error.
                            if (res != 0)
                            {
                                if (res == -2)
                                {
                                    MessageBox.Show("Отказано в доступе");
                                }
                                else
                                {
                                    MessageBox.Show("Ошибка авторизации");
                                }
                                NotWnd1.Close();
                                cnt1 = true;
                                return;
                            }
                            if (DemoMode)
                            {
                                Title = "Монитор АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor + " (" + RenvaTec.Properties.Settings.Default.ServerUserName + ")";
                            }
                            else
                            {
                                Title = "Монитор АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor + " (" + RenvaTec.Properties.Settings.Default.ServerUserName + ")";
                            }
                            NotWnd1.Close();
                        }, null);
                    });
                    AuthorizeThread.Start();
                    NotWnd1.ShowDialog();
                    if (!cnt1)
                    {
                        JaldeZa.ProcessNotifyWnd NotWnd2 = new JaldeZa.ProcessNotifyWnd();
                        NotWnd2.Message.Text = "Запрос параметров сервера ...";
                        bool cnt2 = false;
                        Thread ServerParametersRequestThread = new Thread(delegate()
                        {
                            Thread.Sleep(100);
                            Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate
                            {
                                // GetPostgre fills the captured DBSource, DBUser and DBPassword
                                // locals through ref, and the database thread reads them later.
                                int res1 = RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);
                                if (res1 != 0)
                                {
                                    if (res1 == -2)
                                    {
                                        MessageBox.Show("Отказано в доступе");
                                    }
                                    else
                                    {
                                        MessageBox.Show("Ошибка запроса параметров сервера");
                                    }
                                    NotWnd2.Close();
                                    cnt2 = true;
                                    return;
                                }
                                NotWnd2.Close();
                            }, null);
                        });
                        ServerParametersRequestThread.Start();
                        NotWnd2.ShowDialog();
                        if (!cnt2) break;
                    }
                }
            }
            bool Result = false;
            int CurrentPort = 10000;
            // Tries router ports from 10000 upward until one initializes or 20000 is reached; if
            // none works the process ends.
            while (CurrentPort < 20000 && Result == false)
            {
                Result = RMIServer.InitPGRouter(CurrentPort);
                CurrentPort++;
            }
            if (!Result)
            {
                MessageBox.Show("Не удается создать транзитное соединение с сервером", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                Process current = Process.GetCurrentProcess();
                current.Kill();
                return;
            }
            // The loop increments once more after the successful attempt, so this steps back:
            // 10000 fails and 10001 works, leaving 10002, and this restores 10001.
            CurrentPort--;

            // Join below makes this thread's work synchronous for the caller: the UI waits for the
            // 1.5 s delay, the connection and the user lookup.
            Thread ConnectDatabaseThread = new Thread(delegate()
            {
                Thread.Sleep(1500);
                // With LocalServer 1 the database is reached through the local router port;
                // otherwise it is reached directly at the server address on PostgreSQL's default
                // port 5432.
                if (RenvaTec.Properties.Settings.Default.LocalServer == 1)
                {
                    if (!db.Connect("127.0.0.1", CurrentPort.ToString(), DBSource, DBUser, DBPassword))
                    {
                        MessageBox.Show("Не удалось подключиться к базе данных");
                        Process current = Process.GetCurrentProcess();
                        current.Kill();
                        return;
                    }
                }
                else
                {
                    if (!db.Connect(RenvaTec.Properties.Settings.Default.ServerAddress, "5432", DBSource, DBUser, DBPassword))
                    {
                        MessageBox.Show("Не удалось подключиться к базе данных");
                        Process current = Process.GetCurrentProcess();
                        current.Kill();
                        return;
                    }
                }
                // The session encoding is set to WIN1251 before other queries run.
                DataTable User = db.Query("SET client_encoding = 'WIN1251';");
                // The configured login must exist in "User", since Rows[0] is read directly; its
                // id and role are stored for later use.
                User = db.Query("select * from \"User\" where \"Login\"='" + SqlText(RenvaTec.Properties.Settings.Default.ServerUserName) + "'");
                MyUserId = int.Parse(User.Rows[0]["id"].ToString());
                MyUserRoleId = int.Parse(User.Rows[0]["Role_id"].ToString());
            });
            ConnectDatabaseThread.Start();
            ConnectDatabaseThread.Join();

            // Trees and panes are refreshed only after the database is ready, and notifications
            // are turned back on last with the new handler attached.
            RefreshTrees();
            RefreshMeasureTree();

            RMIServer.OnNotification = new ServerRMIDefs._OnNotification(OnNotification);
            RMIServer.SetNotifications(true);
            RMIServer.SetEventNotifications(true);
            TasksPane.ShowType_SelectionChanged(null, null);
            g_gnc.db = db;
            InServerLost--;
        }
        private void MainMenu_Exit_Click(object sender, RoutedEventArgs e) { Close(); }
        /// <summary>
        /// These three panes toggle on their own visibility, while the next three toggle on their
        /// menu item's checked state and keep that check mark in step.
        /// </summary>
        private void MainMenu_View_Controllers(object sender, RoutedEventArgs e) { if (ControllersList.IsVisible) { ControllersList.Hide(); } else { ControllersList.Show(); } }
        private void MainMenu_View_Counters(object sender, RoutedEventArgs e) { if (CountersList.IsVisible) { CountersList.Hide(); } else { CountersList.Show(); } }
        private void MainMenu_View_Consumers(object sender, RoutedEventArgs e) { if (ConsumersList.IsVisible) { ConsumersList.Hide(); } else { ConsumersList.Show(); } }
        private void MainMenu_View_Properties(object sender, RoutedEventArgs e) { if (View_Properties.IsChecked == true) { View_Properties.IsChecked = false;  PropertiesPane.Hide(); } else { View_Properties.IsChecked = true; PropertiesPane.Show(); } }
        private void MainMenu_View_Tasks(object sender, RoutedEventArgs e) { if (View_Tasks.IsChecked == true) { View_Tasks.IsChecked = false; TasksPane.Hide(); } else { View_Tasks.IsChecked = true; TasksPane.Show(); } }
        private void MainMenu_View_Messages(object sender, RoutedEventArgs e) { if (View_Messages.IsChecked == true) { View_Messages.IsChecked = false; MessagesPane.Hide(); } else { View_Messages.IsChecked = true; MessagesPane.Show(); } }
        /// <summary>
        /// Creates the search window once and reuses it, bringing it to the front if it is already
        /// open.
        /// </summary>
        private void MainMenu_Tools_Search(object sender, RoutedEventArgs e)
        {
            if (SearchWin == null) 
            {   SearchWin = new SearchWnd();
                SearchWin.Main = this; 
            }
            if (SearchWin.IsVisible)
            {
                SearchWin.Activate();
            }
            else
            {
                SearchWin.Show();
            }
        }
        private void MainMenu_About(object sender, RoutedEventArgs e)
        {
            AboutWnd wnd = new AboutWnd();
            wnd.ShowDialog();
        }

        /// <summary>
        /// Logs an event for a user, saving "Login (Name)" as the user name and the server's
        /// current_timestamp as the date; returns false without inserting when the query returns
        /// null or no row.
        /// </summary>
        public bool UserEvent(int User_id, String Event)
        {
            DataTable User = db.Query("select * from \"User\" where \"id\"=" + User_id);
            if (User == null)
            {
                return false;
            }
            if (User.Rows.Count == 0)
            {
                return false;
            }
            db.Query("INSERT INTO \"UserEvent\"(\"User_id\", \"UserName\", \"Event\", \"Date\") VALUES (" + User_id + ", '" + SqlText(User.Rows[0]["Login"]) + " (" + SqlText(User.Rows[0]["Name"]) + ")', '" + SqlText(Event) + "',current_timestamp)");
            return true;
        }

        /// <summary>
        /// Opens the folder picker at the current reports folder and saves the choice to settings
        /// only when the user confirms.
        /// </summary>
        private void Settings_ReportPath_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = ReportsDir;
            dlg.Description = "Выберите папку для хранения отчетов";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ReportsDir = dlg.SelectedPath;
                RenvaTec.Properties.Settings.Default.ReportsDir = ReportsDir;
                RenvaTec.Properties.Settings.Default.Save();
            }
        }
        
        /// <summary>
        /// Each report command opens its dialog modally with a link back to this window; any
        /// exception while creating or showing it becomes a generic warning message.
        /// </summary>
        private void ExtReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExtReport rw = new ExtReport();
                rw.Main = this;
                rw.ShowDialog();
                return;
            }
            catch (Exception)
            {
                MessageBox.Show("Не известная ошибка, проверте правильность условий построения отчета", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SummaryReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SummaryReport rw = new SummaryReport();
                rw.Main = this;
                rw.ShowDialog();
                return;
            }
            catch (Exception)
            {
                MessageBox.Show("Не известная ошибка, проверте правильность условий построения отчета", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ExtReport2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExtReport2 rw = new ExtReport2();
                rw.Main = this;
                // Passes the ids of the rows selected in the counters list; each "id" must be a
                // boxed int for the cast to succeed.
                for (int i = 0; i < CountersList.CountersList.SelectedItems.Count; i++) rw.Counters.Add((int)((DataRowView)CountersList.CountersList.SelectedItems[i]).Row["id"]);
                rw.ShowDialog();
                return;
            }
            catch (Exception)
            {
                MessageBox.Show("Не известная ошибка, проверте правильность условий построения отчета", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ExtReport3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExtReport3 rw = new ExtReport3();
                rw.Main = this;
                rw.ShowDialog();
                return;
            }
            catch (Exception)
            {
                MessageBox.Show("Не известная ошибка, проверте правильность условий построения отчета", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
