/*
 * WPF main window of a monitoring client, which logs in to a server, opens a database connection
 * and then shows category trees and device lists that server notifications keep up to date.
 * Window_Loaded does the startup in order: a settings dialog, RMI connect, authorization and a
 * request for database credentials, repeated until all succeed. It then opens a PostgreSQL router
 * on a free local port, connects db, looks up the logged-in user, builds the category menu and the
 * category tree windows, and turns on notifications. OnNotification routes each notification
 * string by keyword to handlers that parse one XML element and change controller rows on the UI
 * thread through the Dispatcher. CategoriesMenu holds fixed items, a Separator, then one checkable
 * item per category; the tree-refresh methods depend on that layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using AvalonDock;
using JaldeZa;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, SLibDLLLib.ISLIBEventLogger
    {
        /// <summary>
        /// Sent as the first argument of RMIServer.Authorize, together with the file version of the
        /// executable.
        /// </summary>
        public const int Client_Type = 3;
        /// <summary>
        /// In the code here it only changes the window title.
        /// </summary>
        public static bool DemoMode = false;
        /// <summary>
        /// One RMI session serves the whole window: login, database credentials, the PG router and
        /// notifications. Window_Closing disposes it.
        /// </summary>
        public ActivityMonitor01.ServerRMIDefs RMIServer = new ActivityMonitor01.ServerRMIDefs();
        /// <summary>
        /// Not connected until the router thread in Window_Loaded runs db.Connect. Every query in
        /// this class runs after that thread has been joined.
        /// </summary>
        public ReportGenerator.PGDB db = new ReportGenerator.PGDB();
        /// <summary>
        /// MyUserId and MyUserRoleId stay 0 until the "User" row for the login name is read during
        /// startup.
        /// </summary>
        public int MyUserId = 0;
        public int MyUserRoleId = 0;
        /// <summary>
        /// Its db is assigned only after notifications are enabled in Window_Loaded.
        /// </summary>
        public GroupNameConverter g_gnc = new GroupNameConverter();
        public List<CategoryTreeWnd> CategoryWnds = new List<CategoryTreeWnd>();
        /// <summary>
        /// "." means "not configured yet". Window_Loaded then replaces it from the registry, and
        /// from that point the value always ends with a backslash.
        /// </summary>
        public string ReportsDir = @".";
        public int ReportsCount = 1;
        /// <summary>
        /// LogEvents is ordered to match the level numbers that the _Log* wrappers pass: _LogNotify
        /// passes 0 (NOTIFY), _LogCycle passes 5 (DEBUG).
        /// </summary>
        string[] LogLevels;
        string[] LogEvents;
        public int LastGroup = 0;
        public int LastConsumer = 0;
        public int LastController = 0;
        public int LastCounter = 0;
        public int LastTask = 0;
        public bool ServerLost = false;
        public int InServerLost = 0;
        /// <summary>
        /// Closed by Window_Closing if it is set.
        /// </summary>
        public SearchWnd SearchWin = null;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup sequence. If the registry key for the reports directory is missing, it returns
        /// early, before any server connection. Cancelling the server dialog or any router or
        /// database failure kills the process. Other exceptions from the router step onward only
        /// show a message box and leave the rest of the setup undone.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Assembly execAssembly = Assembly.GetExecutingAssembly();
            // Uses the file version resource of the executing assembly, not its assembly version.
            // Major and minor go into the title, and major, minor and build are sent to Authorize.
            FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(execAssembly.Location);
            Version v = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart);
            if (DemoMode)
                Title = "Монитор АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor;
            else
                Title = "Монитор АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor;

            this.WindowState = WindowState.Maximized;

            LogLevels = new string[7];
            LogLevels[0] = "SLIB";
            LogLevels[1] = "DEVICE";
            LogLevels[2] = "STREAM";
            LogLevels[3] = "MSRV_PROTO";
            LogLevels[4] = "RMI_PROTO";
            LogLevels[5] = "MSRVPG_ROUTER";
            LogLevels[6] = "PGMSRV_ROUTER";
            LogEvents = new string[6];
            LogEvents[0] = "NOTIFY";
            LogEvents[1] = "ERROR";
            LogEvents[2] = "WARNING";
            LogEvents[3] = "STAGE";
            LogEvents[4] = "IO";
            LogEvents[5] = "DEBUG";


            // Each pane gets its back-reference to this window before its Init runs, because Init
            // is called a few lines below.
            db.Main = this;

            ConsumersList.Main = this;
            CountersList.Main = this;
            ControllersList.Main = this;
            MessagesPane.Main = this;

            GridView MessagesView = ((GridView)MessagesPane.MessagesList.View);

            // Calls the column-header click handlers directly, passing the first column's header
            // as sender and null event args, so both message lists start sorted by their first
            // column.
            MessagesPane.GridViewColumnHeader_Click(MessagesView.Columns[0].Header, null);
            MessagesView = ((GridView)MessagesPane.MessagesList2.View);
            MessagesPane.GridViewColumnHeader_Click2(MessagesView.Columns[0].Header, null);

            TasksPane.Main = this;

            ConsumersList.Init();
            CountersList.Init();
            ControllersList.Init();
            PropertiesPane.Main = this;
            // Collapses every column of the properties grid to zero width at startup.
            for (int i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; ++i)
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            ReportsDir = Properties.Settings.Default.ReportsDir;
            // Only the "." default triggers the registry lookup. The result is saved to settings,
            // so later starts skip it. For example, a Directory of "C:\App" becomes
            // "C:\App\Reports", and the check below turns it into "C:\App\Reports\".
            if (ReportsDir == @".")
            {
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software\Mirevel\Energo\2.1");
                if (Key == null)
                {
                    MessageBox.Show("Необходимо переустановить сервер", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
                ReportsDir = (string)Key.GetValue("Directory");
                // Reading the last character requires the registry value to be a non-empty string.
                if (ReportsDir[ReportsDir.Length - 1] != '\\') ReportsDir += '\\';
                ReportsDir += "Reports";
                Properties.Settings.Default.ReportsDir = ReportsDir;
                Properties.Settings.Default.Save();
            }
            if (ReportsDir[ReportsDir.Length - 1] != '\\') ReportsDir += '\\';
            // These three are filled by GetPostgre through ref parameters on a worker thread and
            // are later read by the router thread's lambda.
            string DBSource = "";
            string DBUser = "";
            string DBPassword = "";

            // Each pass shows the settings dialog and then runs three blocking steps: connect,
            // authorize, fetch database parameters. A failed step continues back to the dialog, so
            // the user can correct the settings. The loop leaves only after all three succeed.
            while (true)
            {
                ServerPropsWnd ServerProps = new ServerPropsWnd();
                // A false dialog result kills the process outright, so Window_Closing and its
                // confirmation never run.
                if ((ServerProps.ShowDialog() == false))
                {
                    Process Self = System.Diagnostics.Process.GetCurrentProcess();
                    Self.Kill();
                    return;
                }
                // Settings are saved before the connection attempt, so the values the user entered
                // persist even if the connection fails.
                Properties.Settings.Default.Save();
                RMIServer.Main = this;

                // Pattern used for each step: a worker thread makes the blocking call and sets a
                // captured flag, then queues Not.Close on the dispatcher. ShowDialog pumps
                // messages while it waits, so the close runs and ShowDialog returns after the flag
                // has been written.
                ProcessNotifyWnd Not = new ProcessNotifyWnd();
                Not.Message.Text = "Подключение к серверу ...";
                bool Connected = false;

                Thread ConnectThread = new Thread(() =>
                {
                    if (RMIServer.Init(this) && RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress,
                        Properties.Settings.Default.ServerPort, "11111"))
                        Connected = true;
                    // The Windows Forms MethodInvoker serves only as a parameterless delegate type
                    // for BeginInvoke.
                    Not.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { Not.Close(); });
                });
                ConnectThread.Start();
                Not.ShowDialog();

                // A new ProcessNotifyWnd is created for every step because a closed window cannot
                // be shown again.
                if (!Connected) continue;

                Not = new ProcessNotifyWnd();
                Not.Message.Text = "Авторизация пользователя ...";
                bool Authorized = false;

                Thread AuthorizeThread = new Thread(() =>
                {
                    // Client_Type and the program's file version are sent with the login
                    // credentials; 0 means the login is accepted.
                    RMIServer.GetVersion();
                    if (RMIServer.Authorize(Client_Type, v.Major, v.Minor, v.Build,
                        Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw) == 0)
                        Authorized = true;
                    Not.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { Not.Close(); });
                });
                AuthorizeThread.Start();
                Not.ShowDialog();

                if (!Authorized) continue;

                Not = new ProcessNotifyWnd();
                Not.Message.Text = "Запрос параметров сервера ...";
                bool ServerParametersRequested = false;
                // GetPostgre returns 0 on success and writes the database source, user and
                // password into the captured locals.
                Thread ServerParametersRequestThread = new Thread(() =>
                {
                    if(RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword) == 0)
                        ServerParametersRequested = true;
                    Not.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { Not.Close(); });
                });
                ServerParametersRequestThread.Start();
                Not.ShowDialog();

                if (!ServerParametersRequested) continue;

                break;
            }

            

            try
            {
                // Tries InitPGRouter on ports 10000 through 19999 until one succeeds. The
                // increment also runs after the successful attempt, so the decrement below
                // restores the port that worked. Example: success at 10000 leaves CurrentPort at
                // 10001, and the decrement sets it back to 10000.
                int CurrentPort = 10000; bool Inited = false;
                while (CurrentPort < 20000 && !Inited)
                {
                    Inited = RMIServer.InitPGRouter(CurrentPort);
                    CurrentPort++;
                }
                // No port in the range could be opened, so the client cannot continue and kills
                // itself.
                if (!Inited)
                {
                    MessageBox.Show("Не удается создать транзитное соединение с сервером",
                        "Ошибка", MessageBoxButton.OK, MessageBoxImage.Stop);
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                CurrentPort--;

                Thread InitRouterThread = new Thread(() =>
                {
                    // With LocalServer 1 the database is reached through the local routed port,
                    // otherwise directly on the server address, using the credentials returned by
                    // GetPostgre. This thread is joined before the trees are built, so every later
                    // query runs only after the connection and the user lookup.
                    bool Local = Properties.Settings.Default.LocalServer == 1;
                    // Port 5432 is fixed for a direct connection; the router port is used only for
                    // the local case.
                    if (!db.Connect(Local ? "127.0.0.1" : Properties.Settings.Default.ServerAddress, Local ? CurrentPort.ToString() : "5432", DBSource, DBUser, DBPassword))
                    {
                        MessageBox.Show("Не удалось подключиться к базе данных");
                        Process.GetCurrentProcess().Kill();
                        return;
                    }
                    // Sets the session encoding before any other query on this connection.
                    db.Query("SET client_encoding = 'WIN1251';");
                    // The login goes in as an Npgsql parameter, and a null setting becomes an
                    // empty string. Only the first matching row is read, and id and Role_id are
                    // converted through ToString, so any numeric column type parses.
                    DataTable User = db.Query("select * from \"User\" where \"Login\"=@login", new Npgsql.NpgsqlParameter("login", Properties.Settings.Default.ServerUserName ?? ""));
                    MyUserId = int.Parse(User.Rows[0]["id"].ToString());
                    MyUserRoleId = int.Parse(User.Rows[0]["Role_id"].ToString());
                });

                InitRouterThread.Start();
                // Join blocks the UI thread until the database is connected and the user is known,
                // because RefreshTrees queries db straight away.
                InitRouterThread.Join();
                RefreshTrees();
                RefreshMeasureTree();

                {
                    // The handler is assigned before SetNotifications switches delivery on, so it
                    // is in place when the first notifications can arrive.
                    RMIServer.OnNotification = new ActivityMonitor01.ServerRMIDefs._OnNotification(OnNotification);
                    RMIServer.SetNotifications(true);
                    RMIServer.SetEventNotifications(true);
                    // Calls the pane's selection handler directly with nulls to load the initial
                    // task view.
                    TasksPane.ShowType_SelectionChanged(null, null);
                    g_gnc.db = db;
                }

                // Checking these View items shows the properties, tasks and messages panes.
                View_Properties.IsChecked = true;
                View_Tasks.IsChecked = true;
                View_Messages.IsChecked = true;
                // All date pickers start at the current date.
                CountersList.ResultsDate.SelectedDate = DateTime.Now;

                PropertiesPane.mrdatePicker1.SelectedDate = DateTime.Now;
                PropertiesPane.mrdatePicker2.SelectedDate = DateTime.Now;

                TasksPane.ResultsDate.SelectedDate = DateTime.Now;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }
        /// <summary>
        /// Rebuilds the fixed measurement tree. Only leaves carry a Tag string key such as
        /// "EnergyAC"; the grouping nodes have no Tag. The list is cleared first, so calling this
        /// again does not duplicate items. Layout: current; energy, split into active and reactive,
        /// each with consumed and delivered; frequency; power, split into active and reactive; load
        /// profile, split into active and reactive; voltage.
        /// </summary>
        public void RefreshMeasureTree()
        {
            PropertiesPane.MeasureList.Items.Clear();
            TreeViewItem CurrentW = new TreeViewItem();
            CurrentW.Header = "Ток";
            CurrentW.Tag = "Current";
            PropertiesPane.MeasureList.Items.Add(CurrentW);

            TreeViewItem EnergyTV = new TreeViewItem();
            EnergyTV.Header = "Энергия...";
            TreeViewItem EnergyW_TV = new TreeViewItem();
            EnergyW_TV.Header = "Активная ...";
            TreeViewItem Pot_EnergyW_TV = new TreeViewItem();
            Pot_EnergyW_TV.Header = "Потребленная";
            Pot_EnergyW_TV.Tag = "EnergyAC";
            TreeViewItem Out_EnergyW_TV = new TreeViewItem();
            Out_EnergyW_TV.Header = "Отданная";
            Out_EnergyW_TV.Tag = "EnergyAT";

            TreeViewItem EnergyVA_TV = new TreeViewItem();
            EnergyVA_TV.Header = "Реактивная ...";
            TreeViewItem Pot_EnergyVA_TV = new TreeViewItem();
            Pot_EnergyVA_TV.Header = "Потребленная";
            Pot_EnergyVA_TV.Tag = "EnergyRC";
            TreeViewItem Out_EnergyVA_TV = new TreeViewItem();
            Out_EnergyVA_TV.Header = "Отданная";
            Out_EnergyVA_TV.Tag = "EnergyRT";

            // The parent node is added to the list before its children are attached; the tree
            // shows children added later as well.
            PropertiesPane.MeasureList.Items.Add(EnergyTV);
            EnergyTV.Items.Add(EnergyW_TV);
            EnergyW_TV.Items.Add(Pot_EnergyW_TV);
            EnergyW_TV.Items.Add(Out_EnergyW_TV);

            EnergyTV.Items.Add(EnergyVA_TV);
            EnergyVA_TV.Items.Add(Pot_EnergyVA_TV);
            EnergyVA_TV.Items.Add(Out_EnergyVA_TV);
            TreeViewItem FrequencyW = new TreeViewItem();
            FrequencyW.Header = "Частота";
            FrequencyW.Tag = "Frequency";
            PropertiesPane.MeasureList.Items.Add(FrequencyW);

            TreeViewItem PowerTV = new TreeViewItem();
            PowerTV.Header = "Мощность...";
            TreeViewItem PowerW_TV = new TreeViewItem();
            PowerW_TV.Header = "Активная";
            PowerW_TV.Tag = "PowerAC";
            TreeViewItem PowerVA_TV = new TreeViewItem();
            PowerVA_TV.Header = "Реактивная";
            PowerVA_TV.Tag = "PowerRC";
            PropertiesPane.MeasureList.Items.Add(PowerTV);
            PowerTV.Items.Add(PowerW_TV);
            PowerTV.Items.Add(PowerVA_TV);

            TreeViewItem ProfileTV = new TreeViewItem();
            ProfileTV.Header = "Профиль нагрузки...";
            TreeViewItem ProfileW_TV = new TreeViewItem();
            ProfileW_TV.Header = "Активной";
            ProfileW_TV.Tag = "ProfileAC";
            TreeViewItem ProfileVA_TV = new TreeViewItem();
            ProfileVA_TV.Header = "Реактивной";
            ProfileVA_TV.Tag = "ProfileRC";
            PropertiesPane.MeasureList.Items.Add(ProfileTV);
            ProfileTV.Items.Add(ProfileW_TV);
            ProfileTV.Items.Add(ProfileVA_TV);
            TreeViewItem VoltageW = new TreeViewItem();
            VoltageW.Header = "Напряжение";
            VoltageW.Tag = "Voltage";
            PropertiesPane.MeasureList.Items.Add(VoltageW);
        }
        /// <summary>
        /// Rebuilds the category entries of CategoriesMenu from the Category table, then walks the
        /// docking layout to reload every open category tree window. It always returns true.
        /// </summary>
        public bool RefreshTrees()
        {
            DataTable ds = db.Query("SELECT * FROM \"Category\"");
            // Finds the Separator. If there is none, i ends at Items.Count.
            int i = 0;
            for (; i < CategoriesMenu.Items.Count; i++)
                if (CategoriesMenu.Items[i] is Separator)
                    break;
            // Removes every item after the Separator by deleting index j repeatedly. Example: 6
            // items with the Separator at 2 gives c=5, so i runs 2, 3, 4, and three RemoveAt(3)
            // calls clear indices 3 to 5. Without a Separator, i equals Count, and nothing is
            // removed.
            int j = i + 1;
            for (int c = CategoriesMenu.Items.Count - 1; i < c; i++)
                CategoriesMenu.Items.RemoveAt(j);
            // One checkable item per category, tagged with the category id. They are appended
            // after the Separator, which is now the last item.
            for (i = 0; i < ds.Rows.Count; i++)
            {
                MenuItem mi = new MenuItem();
                mi.Header = ds.Rows[i]["Name"];
                mi.Tag = ds.Rows[i]["id"];
                mi.IsCheckable = true;
                mi.Checked += new RoutedEventHandler(CategoryMenuitem_Checked);
                mi.Unchecked += new RoutedEventHandler(CategoryMenuitem_Unchecked);
                CategoriesMenu.Items.Add(mi);
            }
            // The layout walk runs only when the docking root is a ResizingPanel.
            object RootPanel = dockingManager.Content;
            if (RootPanel is ResizingPanel)
            {
                ResizingPanel root = (ResizingPanel)RootPanel;
                RefreshTreesPanel(root);
            }

            return true;
        }
        /// <summary>
        /// Depth-first walk over nested ResizingPanels. For each CategoryTreeWnd in a DockablePane
        /// it attaches the StateChanged handler and sets Main. It then finds the category whose
        /// Name equals the window title, reloads that window's group tree and checks the matching
        /// menu item. A window whose title matches no category gets the handler but no reload.
        /// Always returns true.
        /// </summary>
        public bool RefreshTreesPanel(ResizingPanel root)
        {
            for (int i = 0; i < root.Children.Count; i++)
            {
                if (root.Children[i] is ResizingPanel)
                    RefreshTreesPanel((ResizingPanel)root.Children[i]);
                if (root.Children[i] is DockablePane)
                {
                    DockablePane TabsPane = (DockablePane)root.Children[i];
                    for (int ii = 0; ii < TabsPane.Items.Count; ii++)
                    {
                        if (TabsPane.Items[ii] is CategoryTreeWnd)
                        {
                            CategoryTreeWnd Tree = (CategoryTreeWnd)TabsPane.Items[ii];
                            Tree.StateChanged += new RoutedEventHandler(CategoryWnd_StateChanged);
                            Tree.Main = this;
                            // The title is matched by name, with single quotes doubled for the SQL
                            // literal. If several categories share the name, only the first row is
                            // used.
                            DataTable CategoryDs = db.Query("SELECT * FROM \"Category\" WHERE \"Name\"='" + (((CategoryTreeWnd)TabsPane.Items[ii]).Title ?? "").Replace("'", "''") + "'");
                            if (CategoryDs != null && CategoryDs.Rows.Count > 0)
                            {
                                RefreshGroupTree(CategoryDs.Rows[0], (CategoryTreeWnd)TabsPane.Items[ii]);

                                // Scans the items after the Separator and casts each to MenuItem,
                                // so only MenuItems may follow it. The first item whose Tag equals
                                // the category id is checked, which raises its Checked event.
                                int CategoriesMenuIndex = 0;
                                for (; CategoriesMenuIndex < CategoriesMenu.Items.Count; CategoriesMenuIndex++)
                                    if (CategoriesMenu.Items[CategoriesMenuIndex] is Separator)
                                        break;
                                CategoriesMenuIndex++;
                                for (; CategoriesMenuIndex < CategoriesMenu.Items.Count; CategoriesMenuIndex++)
                                {
                                    MenuItem mi = (MenuItem)CategoriesMenu.Items[CategoriesMenuIndex];
                                    if (mi.Tag.ToString() == CategoryDs.Rows[0]["id"].ToString())
                                    {
                                        mi.IsChecked = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same walk as RefreshTreesPanel, but windows are matched by their stored Category_id
        /// instead of their title, and group trees are not reloaded. A window whose category still
        /// exists takes the current name as its title and has its menu item checked. A window whose
        /// category row is gone is closed. A null query result leaves the window untouched.
        /// </summary>
        public bool LightRefreshTreesPanel(ResizingPanel root)
        {
            for (int i = 0; i < root.Children.Count; i++)
            {
                if (root.Children[i] is ResizingPanel)
                    LightRefreshTreesPanel((ResizingPanel)root.Children[i]);
                if (root.Children[i] is DockablePane)
                {
                    DockablePane TabsPane = (DockablePane)root.Children[i];
                    for (int ii = 0; ii < TabsPane.Items.Count; ii++)
                    {
                        if (TabsPane.Items[ii] is CategoryTreeWnd)
                        {
                            // Category_id is set by RefreshGroupTree, so this works only for
                            // windows that have been loaded at least once.
                            DataTable CategoryDs = db.Query("SELECT * FROM \"Category\" WHERE \"id\"=" + ((CategoryTreeWnd)TabsPane.Items[ii]).Category_id);
                            if (CategoryDs != null)
                            {
                                if (CategoryDs.Rows.Count > 0)
                                {
                                    ((CategoryTreeWnd)TabsPane.Items[ii]).Title = CategoryDs.Rows[0]["Name"].ToString();

                                    int CategoriesMenuIndex = 0;
                                    for (; CategoriesMenuIndex < CategoriesMenu.Items.Count; CategoriesMenuIndex++)
                                        if (CategoriesMenu.Items[CategoriesMenuIndex] is Separator)
                                            break;
                                    CategoriesMenuIndex++;
                                    for (; CategoriesMenuIndex < CategoriesMenu.Items.Count; CategoriesMenuIndex++)
                                    {
                                        MenuItem mi = (MenuItem)CategoriesMenu.Items[CategoriesMenuIndex];
                                        if (mi.Tag.ToString() == CategoryDs.Rows[0]["id"].ToString())
                                        {
                                            mi.IsChecked = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                    ((CategoryTreeWnd)TabsPane.Items[ii]).Close();
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Depth-first search. A nested panel is searched before a DockablePane at a later index.
        /// Returns the first CategoryTreeWnd whose Title equals Name exactly, or null if none
        /// matches.
        /// </summary>
        public CategoryTreeWnd FindCategoryWnd(string Name, ResizingPanel root)
        {
            for (int i = 0; i < root.Children.Count; i++)
            {
                if (root.Children[i] is ResizingPanel)
                {
                    CategoryTreeWnd Tree_ = FindCategoryWnd(Name, (ResizingPanel)root.Children[i]);
                    if (Tree_ != null)
                        return Tree_;
                }
                if (root.Children[i] is DockablePane)
                {
                    DockablePane TabsPane = (DockablePane)root.Children[i];
                    for (int ii = 0; ii < TabsPane.Items.Count; ii++)
                    {
                        if (TabsPane.Items[ii] is CategoryTreeWnd)
                        {
                            CategoryTreeWnd Tree = (CategoryTreeWnd)TabsPane.Items[ii];
                            if (Tree.Title == Name)
                                return Tree;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Fills Wnd with two kinds of nodes. Top-level nodes are the non-deleted groups, each with
        /// its member devices. Under a "ROOT" node are the group hierarchy and one node per
        /// Category/Group link. Loading runs on a worker thread; building runs on the UI thread
        /// while the modal notice waits. The method returns true, and only after the notice is
        /// closed at the end of the build.
        /// </summary>
        public bool RefreshGroupTree(DataRow Category, CategoryTreeWnd Wnd)
        {
            ProcessNotifyWnd Not = new ProcessNotifyWnd();
            Not.Message.Text = "Обновление дерева групп категории " + Category["Name"].ToString() + "...";
            // Set synchronously, before the worker starts, so LightRefreshTreesPanel can rely on
            // it as soon as this method returns.
            Wnd.Category_id = int.Parse(Category["id"].ToString());

            Thread InitThread = new Thread(() =>
            {
                // ShowDialog in the caller pumps messages, so this queued Clear runs before the
                // build block queued later by the same thread.
                Wnd.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate { Wnd.TreeList.Items.Clear(); });

                // GroupDs holds every non-deleted group, while Wnd.GroupDs holds only the groups
                // linked to this category. CatGroupDs is the same table object as Wnd.CatGroupDs
                // and holds the links of all categories.
                DataTable GroupDs = db.Query("SELECT * FROM \"Group\" WHERE \"Del\"=0 ORDER BY \"Name\"");
                DataTable CatGroupDs = Wnd.CatGroupDs = db.Query("SELECT * FROM \"Category/Group\"");
                Wnd.GroupDs = db.Query("SELECT * FROM \"Group\" WHERE \"id\" IN(SELECT \"Group_id\" " +
                                            "FROM \"Category/Group\" WHERE \"Category_id\"=" +
                                            Category["id"].ToString() + ")");

                // Consumers are loaded without a Del filter; controllers and counters exclude
                // deleted rows.
                DataTable ds = db.Query("SELECT * FROM \"Consumer\" ORDER BY \"Name\"");
                DataTable ds2 = db.Query("SELECT * FROM \"Controller\" WHERE \"Del\"=0 ORDER BY \"Name\"");
                DataTable ds3 = db.Query("SELECT * FROM \"Counter\" WHERE \"Del\"=0 ORDER BY \"Name\"");

                // The tree items are created and added on the UI thread, which owns them. Not.Close
                // comes last, so the modal notice stays up until the tree is filled.
                Wnd.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                {
                // Group nodes sort their children by Header. Group nodes are tagged object[]{group
                // id, parent item}, and device leaves carry their int id.
                TreeViewItem Root = new TreeViewItem();
                Root.Header = "ROOT";
                Root.Tag = "ROOT";
                Root.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

                // RefreshGroup always returns true, so the pruning is always queued. Because it is
                // queued from inside this dispatcher callback, it runs only after this whole block
                // has finished. The loop below therefore still sees every link row.
                if (RefreshGroup(Root, -1, GroupDs))
                    Wnd.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        for (int j = 0; j < Wnd.GroupDs.Rows.Count; j++)
                        {
                            int GroupId = int.Parse(Wnd.GroupDs.Rows[j]["id"].ToString());
                            for (int k = 0; k < Wnd.CatGroupDs.Rows.Count; k++)
                                if (Wnd.CatGroupDs.Rows[k]["Group_id"].ToString() == GroupId.ToString())
                                {
                                    // Removes every link row for a group of this category from
                                    // Wnd.CatGroupDs. The k-- re-examines the row that shifted
                                    // into position k; without it, two adjacent matches would
                                    // leave the second row in place.
                                    Wnd.CatGroupDs.Rows.Remove(Wnd.CatGroupDs.Rows[k]);
                                    k--;
                                }
                        }

                    });

                // One node per link row, for every category, labelled as unknown with the group
                // id. It is tagged {id, Root} and filled with the consumers, controllers and
                // counters of that group. A group linked to two categories appears twice.
                for (int i = 0; i < CatGroupDs.Rows.Count; i++)
                {
                    int GroupId = int.Parse(CatGroupDs.Rows[i]["Group_id"].ToString());

                    TreeViewItem TVI1 = new TreeViewItem();
                    TVI1.Header = "<неизвестна : " + GroupId + " >";
                    object[] ob = new object[2];
                    ob[0] = GroupId;
                    ob[1] = Root;
                    TVI1.Tag = ob;
                    TVI1.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

                    for (int j = 0; j < ds.Rows.Count; j++)
                    {
                        if (ds.Rows[j]["Group_id"].ToString() != GroupId.ToString())
                            continue;
                        int Con_id = int.Parse(ds.Rows[j]["id"].ToString());
                        TreeViewItem TVI2 = new TreeViewItem();
                        TVI2.Header = ds.Rows[j]["Name"];
                        TVI2.Tag = Con_id;
                        TVI1.Items.Add(TVI2);
                    }

                    for (int j = 0; j < ds2.Rows.Count; j++)
                    {
                        if (ds2.Rows[j]["Group_id"].ToString() != GroupId.ToString())
                            continue;
                        int Con_id = int.Parse(ds2.Rows[j]["id"].ToString());
                        TreeViewItem TVI2 = new TreeViewItem();
                        TVI2.Header = ds2.Rows[j]["Name"];
                        TVI2.Tag = Con_id;
                        TVI1.Items.Add(TVI2);
                    }

                    for (int j = 0; j < ds3.Rows.Count; j++)
                    {
                        if (ds3.Rows[j]["Group_id"].ToString() != GroupId.ToString())
                            continue;
                        int Cou_id = int.Parse(ds3.Rows[j]["id"].ToString());
                        TreeViewItem TVI2 = new TreeViewItem();
                        TVI2.Header = ds3.Rows[j]["Name"];
                        TVI2.Tag = Cou_id;
                        // Only counter leaves get the double-click handler that opens the counter
                        // in CountersList.
                        TVI2.MouseDoubleClick += new MouseButtonEventHandler(CountersList.CounterHeader_DoubleClicked);
                        TVI1.Items.Add(TVI2);
                    }
                    Root.Items.Add(TVI1);
                }
                    // Top-level group nodes carry a null parent in their Tag, unlike the nodes
                    // under Root, which point at their parent item.
                    for (int i = 0; i < GroupDs.Rows.Count; i++)
                    {
                        int Group_id = int.Parse(GroupDs.Rows[i]["id"].ToString());
                        TreeViewItem TVI2 = new TreeViewItem();
                        TVI2.Header = GroupDs.Rows[i]["Name"];
                        TVI2.Tag = new object[] { Group_id, null };
                        TVI2.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

                        for (int j = 0; j < ds.Rows.Count; j++)
                        {
                            if (ds.Rows[j]["Group_id"].ToString() != Group_id.ToString())
                                continue;
                            int Con_id = int.Parse(ds.Rows[j]["id"].ToString());
                            TreeViewItem TVI3 = new TreeViewItem();
                            TVI3.Header = ds.Rows[j]["Name"];
                            TVI3.Tag = Con_id;
                            TVI2.Items.Add(TVI3);
                        }

                        for (int j = 0; j < ds2.Rows.Count; j++)
                        {
                            if (ds2.Rows[j]["Group_id"].ToString() != Group_id.ToString())
                                continue;
                            int Con_id = int.Parse(ds2.Rows[j]["id"].ToString());
                            TreeViewItem TVI3 = new TreeViewItem();
                            TVI3.Header = ds2.Rows[j]["Name"];
                            TVI3.Tag = Con_id;
                            TVI2.Items.Add(TVI3);
                        }

                        for (int j = 0; j < ds3.Rows.Count; j++)
                        {
                            if (ds3.Rows[j]["Group_id"].ToString() != Group_id.ToString())
                                continue;
                            int Cou_id = int.Parse(ds3.Rows[j]["id"].ToString());
                            TreeViewItem TVI3 = new TreeViewItem();
                            TVI3.Header = ds3.Rows[j]["Name"];
                            TVI3.Tag = Cou_id;
                            TVI3.MouseDoubleClick += new MouseButtonEventHandler(CountersList.CounterHeader_DoubleClicked);
                            TVI2.Items.Add(TVI3);
                        }

                        Wnd.TreeList.Items.Add(TVI2);

                    }
                    // Root is added after all group nodes, and the list's own order decides where
                    // it shows.
                    Wnd.TreeList.Items.Add(Root);

                    // Closing the notice ends the caller's ShowDialog, which lets RefreshGroupTree
                    // return.
                    Not.Close();

                }
                );
            });
            InitThread.Start();
            Not.ShowDialog();
            return true;
        }
        /// <summary>
        /// Recursively adds under root every row whose Parent, as a string, equals id, then does
        /// the same for each added row. Each level scans the whole table. Example: A (id 1, Parent
        /// -1) and B (id 2, Parent 1), called with -1, give A with B beneath it. Rows whose Parent
        /// chain never reaches the starting id are left out, as are rows in a Parent cycle.
        /// </summary>
        public bool RefreshGroup(TreeViewItem root, int id, DataTable Rootds)
        {
            string sid = id.ToString();

            for (int i = 0; i < Rootds.Rows.Count; i++)
            {
                if (Rootds.Rows[i]["Parent"].ToString() == sid)
                {
                    TreeViewItem ti = new TreeViewItem();
                    ti.Header = Rootds.Rows[i]["Name"];


                    object[] ob = new object[2];
                    ob[0] = int.Parse(Rootds.Rows[i]["id"].ToString());
                    ob[1] = root;
                    ti.Tag = ob;
                    ti.Items.SortDescriptions.Add(new SortDescription("Header", ListSortDirection.Ascending));

                    RefreshGroup(ti, (int)ob[0], Rootds);

                    root.Items.Add(ti);
                }
            }

            return true;
        }
        /// <summary>
        /// Returns true only if the column named Prev, in the first UserPrevs row of the user with
        /// this login, holds "1". A null table or no rows gives false. A Prev that names no column
        /// makes the DataRow indexer throw to the caller.
        /// </summary>
        public bool GetPrev(string UserName, string Prev)
        {
            DataTable UserPrevs = db.Query("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=(SELECT \"id\" FROM \"User\" WHERE \"Login\"='" + (UserName ?? "").Replace("'", "''") + "')");
            if (UserPrevs == null) return false;
            if (UserPrevs.Rows.Count == 0) return false;
            if (UserPrevs.Rows[0][Prev].ToString() == "1")
                return true;
            else
                return false;
        }
        /// <summary>
        /// The logger interface callbacks all end here, and the body does nothing with them.
        /// </summary>
        public void _Log(uint Level, uint ObjectType, string ObjectName, string Event)
        {
        }
        public void _LogNotify(uint ObjectType, string ObjectName, string Event)
        {
            _Log(0, ObjectType, ObjectName, Event);
        }
        public void _LogError(uint ObjectType, string ObjectName, string Event)
        {
            _Log(1, ObjectType, ObjectName, Event);
        }
        public void _LogWarning(uint ObjectType, string ObjectName, string Event)
        {
            _Log(2, ObjectType, ObjectName, Event);
        }
        public void _LogStage(uint ObjectType, string ObjectName, string Event)
        {
            _Log(3, ObjectType, ObjectName, Event);
        }
        public void _LogIO(uint ObjectType, string ObjectName, string Event)
        {
            _Log(4, ObjectType, ObjectName, Event);
        }
        public void _LogCycle(uint ObjectType, string ObjectName, string Event)
        {
            _Log(5, ObjectType, ObjectName, Event);
        }
        /// <summary>
        /// Answering No cancels the close. Otherwise settings are saved, the search window is
        /// closed and the RMI session is disposed before the process is killed, so nothing after
        /// Kill runs.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (MessageBox.Show("Вы действительно хотите выйти?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            Properties.Settings.Default.Save();
            if (SearchWin != null)
                SearchWin.Close();
            RMIServer.Dispose();
            Process Self = System.Diagnostics.Process.GetCurrentProcess();
            Self.Kill();
        }

        /// <summary>
        /// The first keyword found anywhere in the string decides the handler, so a string
        /// containing several keywords goes to the earliest one in this chain. Strings that match
        /// no keyword are ignored. Exceptions thrown by the handlers are swallowed here.
        /// </summary>
        public void OnNotification(string Notification)
        {
            try
            {
                if (Notification.Contains("deviceauthorized"))
                {
                    OnDeviceAuthorizedNotification(Notification);
                    return;
                }
                else
                    if (Notification.Contains("deviceconfigured"))
                    {
                        OnDeviceConfiguredNotification(Notification);
                        return;
                    }
                    else
                        if (Notification.Contains("deviceinfochanged"))
                        {
                            OnDeviceInfoNotification(Notification);
                            return;
                        }
                        else
                            if (Notification.Contains("connectionlost"))
                            {
                                OnConnectionLost(Notification);
                                return;
                            }
                            else
                                if (Notification.Contains("activitychanged"))
                                {
                                    OnActivityChangedNotification(Notification);
                                    return;
                                }
                                else
                                    if (Notification.Contains("controllerlinestate"))
                                    {
                                        OnControllerLineStateNotification(Notification);
                                        return;
                                    }
                                    else
                                        if (Notification.Contains("controllertaskstate"))
                                        {
                                            OnControllerTaskStateNotification(Notification);
                                            return;
                                        }
                                        else
                                            if (Notification.Contains("controllermessage"))
                                            {
                                                OnControllerMessageNotification(Notification);
                                                return;
                                            }
                                            else
                                                if (Notification.Contains("counterlinestate"))
                                                {
                                                    OnCounterLineStateNotification(Notification);
                                                    return;
                                                }
                                                else
                                                    if (Notification.Contains("countertaskstate"))
                                                    {
                                                        OnCounterTaskStateNotification(Notification);
                                                        return;
                                                    }
                                                    else
                                                        if (Notification.Contains("countermessage"))
                                                        {
                                                            OnCounterMessageNotification(Notification);
                                                            return;
                                                        }
                                                        else
                                                            if (Notification.Contains("newtaskevent"))
                                                            {
                                                                OnNewTaskNotification(Notification);
                                                                return;
                                                            }
                                                            else
                                                                if (Notification.Contains("updatetaskevent"))
                                                                {
                                                                    OnUpdateTaskNotification(Notification);
                                                                    return;
                                                                }
                                                                else
                                                                    if (Notification.Contains("newenergy"))
                                                                    {
                                                                        OnNewEnergyNotification(Notification);
                                                                        return;
                                                                    }

            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Drops the string's last character before parsing it as XML, then reads the id and serial
        /// attributes. An empty string makes Remove throw, and like any parse failure this ends in
        /// the error message box.
        /// </summary>
        public void OnDeviceAuthorizedNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                int id = int.Parse(RootE.Attributes["id"].Value);
                int Serial = int.Parse(RootE.Attributes["serial"].Value);
            }
            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// Same parsing steps as OnDeviceAuthorizedNotification, reading id, clienttype, network
        /// and channel as integers.
        /// </summary>
        public void OnDeviceConfiguredNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                int Id = int.Parse(RootE.Attributes["id"].Value);
                int Type = int.Parse(RootE.Attributes["clienttype"].Value);
                int Network = int.Parse(RootE.Attributes["network"].Value);
                int Channel = int.Parse(RootE.Attributes["channel"].Value);
            }
            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// Finds the first controller row whose Serial equals the notification's serial and sets
        /// Type, Firmware and SyncDate. Firmware combines the "frimware" attribute with base, so
        /// "1.2" and 3 give "1.2 (3)". Unlike the other handlers, failures here are silently
        /// ignored.
        /// </summary>
        public void OnDeviceInfoNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                int Id = int.Parse(RootE.Attributes["id"].Value);
                string sId = Id.ToString();
                string Serial = RootE.Attributes["serial"].Value;
                int DeviceType = int.Parse(RootE.Attributes["devicetype"].Value);
                string Firmware = RootE.Attributes["frimware"].Value;
                int Base = int.Parse(RootE.Attributes["base"].Value);


                // The row update is queued on the window's dispatcher. The list items must be
                // DataRowViews, because the loop casts them.
                this.Dispatcher.BeginInvoke(
                    (System.Windows.Forms.MethodInvoker)delegate
                    {
                        for (int i = 0; i < ControllersList.ControllersList.Items.Count; i++)
                        {
                            DataRow Con = ((DataRowView)ControllersList.ControllersList.Items[i]).Row;
                            if (Con["Serial"].ToString() == Serial)
                            {
                                Con["Type"] = DeviceType;
                                Con["Firmware"] = Firmware + " (" + Base.ToString() + ")";
                                Con["SyncDate"] = DateTime.Now;
                                break;
                            }
                        }
                    });
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Reads the id attribute after dropping the last character; parse errors show the message
        /// box.
        /// </summary>
        public void OnConnectionLost(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                int id = int.Parse(RootE.Attributes["id"].Value);
            }
            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// Reads id, activity and stage after the same trimming; parse errors show the message box.
        /// </summary>
        public void OnActivityChangedNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                int id = int.Parse(RootE.Attributes["id"].Value);
                string State = RootE.Attributes["activity"].Value;
                string LineState = RootE.Attributes["stage"].Value;
            }
            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// The controller State column holds two parts: the low 4 bits are kept by this handler,
        /// and every higher bit is replaced by the incoming value. Example: a stored 0x13 with an
        /// incoming 0x00 becomes 0x03, and with 0x10 stays 0x13.
        /// </summary>
        public void OnControllerLineStateNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                string Serial = RootE.Attributes["serial"].Value.ToString();
                int State = int.Parse(RootE.Attributes["state"].Value);



                this.Dispatcher.BeginInvoke(
                    (System.Windows.Forms.MethodInvoker)delegate
                    {
                        // Works on the DataTable bound as DataContext; if none is bound, nothing
                        // changes.
                        DataTable cs = (DataTable)ControllersList.ControllersList.DataContext;
                        if (cs != null)
                            for (int i = 0; i < cs.Rows.Count; i++)
                            {
                                if (cs.Rows[i]["Serial"].ToString() == Serial)
                                {
                                    int st0 = int.Parse(cs.Rows[i]["State"].ToString());
                                    cs.Rows[i]["State"] = (st0 & 0xF) | State;
                                    break;
                                }
                            }
                    });
            }
            catch (System.Exception e)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// Only raises the task state held in the low 4 bits. An incoming State that is not greater
        /// than the stored one changes nothing; otherwise bit 0x10 is kept and the low bits are
        /// replaced. Example: 0x12 with State 3 becomes 0x13; with State 1 it stays 0x12.
        /// </summary>
        public void OnControllerTaskStateNotification(string Notification)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                Doc.LoadXml(Notification);
                XmlElement RootE = Doc.DocumentElement;
                string Serial = RootE.Attributes["serial"].Value.ToString();
                int State = int.Parse(RootE.Attributes["state"].Value);


                this.Dispatcher.BeginInvoke(
                    (System.Windows.Forms.MethodInvoker)delegate
                    {
                        DataTable cs = (DataTable)ControllersList.ControllersList.DataContext;
                        if (cs != null)
                            for (int j = 0; j < cs.Rows.Count; j++)
                            {
                                if (cs.Rows[j]["Serial"].ToString() == Serial)
                                {
                                    int st0 = int.Parse(cs.Rows[j]["State"].ToString());
                                    if ((st0 & 0xF) >= State)
                                        break;
                                    // Masking with 0x10 keeps only that one bit, so any stored
                                    // bits above it are cleared.
                                    cs.Rows[j]["State"] = (st0 & 0x10) | State;
                                    break;
                                }
                            }
                    });
            }
            catch (System.Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

    }
}
