/*
 * Main administration window of a WPF client that talks to a communication server through an RMI
 * wrapper object, and reaches the server's PostgreSQL database through a local transit port that
 * the same wrapper opens. Window_Loaded and MainMenu_Connection_Click run the same staged login: a
 * settings dialog, then connect, authorize, fetch database and dialing parameters, and fetch log
 * settings. After that they open the router port and connect the database on a worker thread.
 * Server notifications then keep the shared DevicesList current, and a background loop repaints
 * its list view every second. Device and user actions check a per-user flag in the UserPrevs table
 * through GetPrev and record an audit entry through UserEvent; role id 0 is treated as
 * administrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Data;
using System.Xml;

using SLibDLLLib;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Client kind reported to the server in Authorize, both at first login and on
        /// reconnection.
        /// </summary>
        public const int Client_Type = 2;
        /// <summary>
        /// Only changes the window title, adding a demo marker both before and after authorization;
        /// it starts as false.
        /// </summary>
        public static bool DemoMode = false;
        /// <summary>
        /// Server connection wrapper. It is disposed and replaced by a new instance on
        /// reconnection, so code that needs it reads this field at the moment of use rather than
        /// keeping its own copy; the lambdas below capture this, not the object.
        /// </summary>
        ActivityMonitor01.ServerRMIDefs RMIServer = new ActivityMonitor01.ServerRMIDefs();
        ReportGenerator.PGDB db = new ReportGenerator.PGDB();
        /// <summary>
        /// Backing list for _DevicesList. It is a plain List, which raises no change events, so
        /// additions and removals made by the notification handlers only become visible when
        /// RefreshThread calls Items.Refresh. Reconnection clears this same instance rather than
        /// replacing it, so the DataContext set once in Window_Loaded stays valid.
        /// </summary>
        List<ActivityMonitor01.ServerRMIDefs.ServerDevice> DevicesList = new List<ActivityMonitor01.ServerRMIDefs.ServerDevice>();


        /// <summary>
        /// Builds the XAML content only; all server, database and control setup waits for
        /// Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

        }

        // Экранирование строкового значения для SQL
        private static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a single-quoted SQL literal,
            // e.g. it's becomes it''s. Null is returned unchanged, and concatenating null into the
            // query text gives an empty literal.
            return value == null ? value : value.Replace("'", "''");
        }

        // Декодирование строки параметров журнала
        private void TranslateLogString(string str, SysLogListItem el)
        {
            // Reads each letter of a server log mask and switches the matching flag on: n Notify,
            // e Error, w Warning, s Stage, i IO, c Cycle; other characters are ignored. Flags are
            // only ever set, never cleared, so feeding two masks into one item gives their union:
            // "n" followed by "ew" leaves Notify, Error and Warning on. ApplyDeviceBtn_Click
            // writes the same letters back for the log tab.
            for (int i = 0; i < str.Length; i++)
            {
                switch (str[i])
                {
                    case 'n':
                        {
                            el.Notify = true;
                            break;
                        }
                    case 'e':
                        {
                            el.Error = true;
                            break;
                        }
                    case 'w':
                        {
                            el.Warning = true;
                            break;
                        }
                    case 's':
                        {
                            el.Stage = true;
                            break;
                        }
                    case 'i':
                        {
                            el.IO = true;
                            break;
                        }
                    case 'c':
                        {
                            el.Cycle = true;
                            break;
                        }
                }
            }
        }

        // Загрузка окна
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Инициализация элементов и кодов
            DebugFrom.SelectedDate = DateTime.Now;
            // Both the debug range and the user-log range start at today; the session and
            // user-event queries compare them by day only.
            DebugTill.SelectedDate = DateTime.Now;
            UserLogFrom.SelectedDate = DateTime.Now;
            UserLogTill.SelectedDate = DateTime.Now;

            // По-умолчанию недоступные вкладки - искусственно трегеррим
            Log.Visibility = Visibility.Hidden;
            // These tabs stay hidden unless the Role_id read from the database is 0; the database
            // worker thread started at the end of this method is what shows them.
            DebugTab.Visibility = Visibility.Hidden;
            NSDTab.Visibility = Visibility.Hidden;
            UserLogTab.Visibility = Visibility.Hidden;

            //Получение версии
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Only major and minor appear in the title, while Authorize also receives the build
            // part. All three come from the file version resource of this assembly.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            Version version = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart);


            if (DemoMode)
            {
                Title = "Администрирование АСКУЭ \"Мираж\" (Демо) " + version.Major + "." + version.Minor;
            }
            else
            {
                Title = "Администрирование АСКУЭ \"Мираж\" " + version.Major + "." + version.Minor;
            }

            // Seven subsystem names and six event names. LogEvents positions 0 to 5 line up with
            // the level numbers passed to _Log by _LogNotify through _LogCycle, with position 5
            // named DEBUG.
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
            // Gives the database helper a back-reference to this window before any query runs.
            db.Main = this;

            // Инициализация параметров связи
            DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
            // All three device panels (TCP, modem, other) start collapsed;
            // DevicesList_SelectionChanged later gives exactly one of them the full star height.
            DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);
            for (int i = 1; i < 20; i++)
            {
                // Produces the Win32 device paths \\.\COM1 through \\.\COM19, because the loop
                // stops before 20. DevicesList_SelectionChanged picks a port by comparing this
                // exact text with the device's Port.
                string portName = "\\\\.\\COM" + i;
                ModemPortCombo.Items.Add(portName);
            }
            ModemSpeedCombo.Items.Add(2400);
            ModemSpeedCombo.Items.Add(4800);
            ModemSpeedCombo.Items.Add(9600);
            ModemSpeedCombo.Items.Add(19200);
            ModemSpeedCombo.Items.Add(38400);
            ModemSpeedCombo.Items.Add(57600);
            ModemSpeedCombo.Items.Add(115200);
            // Data bits 5 to 8 sit at indexes 0 to 3, which is why the modem panel converts with
            // DataBits - 5 when showing and SelectedIndex + 5 when saving. Stop bits and parity
            // are stored on the device as their combo index.
            ModemDataBitsCombo.Items.Add(5);
            ModemDataBitsCombo.Items.Add(6);
            ModemDataBitsCombo.Items.Add(7);
            ModemDataBitsCombo.Items.Add(8);
            ModemStopBitsCombo.Items.Add(1);
            ModemStopBitsCombo.Items.Add(1.5);
            ModemStopBitsCombo.Items.Add(2);
            // Parity choices are none, even and odd, at indexes 0, 1 and 2.
            ModemParityCombo.Items.Add("нет");
            ModemParityCombo.Items.Add("чет");
            ModemParityCombo.Items.Add("нечет");

            // Three editable rows of log flags in the order server, connections, databases.
            // ApplyDeviceBtn_Click relies on this order when it reads SysLogParams.Items by index
            // 0, 1 and 2.
            serveri = new SysLogListItem();
            serveri.Name = "Серверные";
            SysLogParams.Items.Add(serveri);
            connectioni = new SysLogListItem();
            connectioni.Name = "Соедининий";
            SysLogParams.Items.Add(connectioni);
            dbi = new SysLogListItem();
            dbi.Name = "Базы днных";
            SysLogParams.Items.Add(dbi);

            // Filled on the UI thread by the GetPostgre call below, through ref parameters
            // captured by the lambda, and used later by the database connect thread.
            string DBSource = "";
            string DBUser = "";
            string DBPassword = "";

            // Log statistics from the last GetSysLogStats call; both are reset before each call
            // inside the loop.
            String date = "";
            UInt32 size = 0;

            // Подключение к серверу коммуникатора
            while (true)
            {
                // Параметры соединения
                ServerPropsWnd wnd = new ServerPropsWnd();
                // Cancelling the connection dialog kills the current process, so the window never
                // keeps running without a server connection.
                if (wnd.ShowDialog() == false)
                {
                    Process pr = Process.GetCurrentProcess();
                    pr.Kill();
                    return;
                }

                // Сохранение свойств в настройках приложения
                JaldeZa.Properties.Settings.Default.Save();

                // Инициализация COM объекта
                RMIServer.Main = this;
                // Notifications from the server are routed to OnNotification on this window.
                RMIServer.OnNotification = new ActivityMonitor01.ServerRMIDefs._OnNotification(OnNotification);

                // Связь начинаем не здесь
                ProcessNotifyWnd notify = new ProcessNotifyWnd();
                notify.Message.Text = "Подключение к серверу ...";
                // Set to true by the dispatched lambda when a stage fails. After the notice
                // closes, the loop tests it and starts over from the connection dialog.
                bool scnt = false;
                // The helper thread only waits and then queues the work onto the UI thread. Init
                // and ConnectServer therefore run on the UI thread, inside the nested message loop
                // of notify.ShowDialog below. The pause gives the notice window time to open, and
                // closing it from the queued work is what makes ShowDialog return.
                Thread cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    // Queued without waiting, unlike the later stages, which use Invoke. In both
                    // cases the helper thread does nothing after queuing.
                    this.Dispatcher.BeginInvoke((MethodInvoker)(() =>
                    {
                        if (!RMIServer.Init(this))
                        {
                            notify.Close();
                            scnt = true;
                            return;
                        }

                        // Address and port come from the settings that the dialog has just saved.
                        if (!RMIServer.ConnectServer(JaldeZa.Properties.Settings.Default.ServerAddress, JaldeZa.Properties.Settings.Default.ServerPort, "11111"))
                        {
                            notify.Close();
                            scnt = true;
                            return;
                        }

                        notify.Close();
                    }));
                });
                cth.Start();
                // Blocks until the queued work closes the notice, whether the stage succeeded or
                // failed.
                notify.ShowDialog();
                if (scnt == true)
                    continue;


                // Авторизация
                notify = new ProcessNotifyWnd();
                notify.Message.Text = "Авторизация пользователя ...";
                scnt = false;
                cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        // The result of GetVersion is not used. Authorize returns 0 on success; -2
                        // is shown as access denied and any other non-zero value as an
                        // authorization error.
                        RMIServer.GetVersion();
                        int res = RMIServer.Authorize(Client_Type, version.Major, version.Minor, version.Build, JaldeZa.Properties.Settings.Default.ServerUserName, JaldeZa.Properties.Settings.Default.ServerUserPsw);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка авторизации");
                            }
                            notify.Close();
                            scnt = true;
                        }
                        else
                        {
                            // After a successful authorization the title also carries the login
                            // name.
                            if (DemoMode)
                            {
                                this.Title = "Администрирование АСКУЭ \"Мираж\" (Демо) " + version.Major + "." + version.Minor + " (" + JaldeZa.Properties.Settings.Default.ServerUserName + ")";
                            }
                            else
                            {
                                this.Title = "Администрирование АСКУЭ \"Мираж\" " + version.Major + "." + version.Minor + " (" + JaldeZa.Properties.Settings.Default.ServerUserName + ")";
                            }
                            notify.Close();
                        }
                    }));
                });
                cth.Start();
                notify.ShowDialog();
                if (scnt == true)
                    continue;

                // Запрос параметров PostgreSQL с сервера
                notify = new ProcessNotifyWnd();
                notify.Message.Text = "Запрос параметров сервера ...";
                scnt = false;
                cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        // Запрос параметров PostgreSQL с сервера
                        int res = RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);
                        // Same return convention as Authorize: 0 for success, -2 for denied,
                        // anything else for an error. DBSource, DBUser and DBPassword are only
                        // needed later by the database connect thread.
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }

                            notify.Close();
                            scnt = true;
                            return;
                        }

                        // Запрос параметров интервалов тестирования

                        UInt32 type = 0;
                        UInt32 hour = 0;
                        UInt32 min = 0;
                        UInt32 duration = 0;
                        UInt32 interval = 0;
                        // The dialing schedule feeds the NSD tab controls. type becomes the combo
                        // index, so setting it also raises NSDTypeCombo_SelectionChanged, which
                        // enables the matching edit boxes.
                        res = RMIServer.GetRedial(ref type, ref hour, ref min, ref duration, ref interval);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }

                            notify.Close();
                            scnt = true;
                            return;
                        }
                        NSDTypeCombo.SelectedIndex = (int)type;
                        NSDHourEdt.Text = hour.ToString();
                        NSDMinEdt.Text = min.ToString();
                        NSDDurationEdt.Text = duration.ToString();
                        NSDIntervalEdt.Text = interval.ToString();

                        // Запрос параметров выполнения тестирования проверки серийного номера и даты/времени
                        UInt32 dt_serial_check = 0;
                        UInt32 dt_datetime_check = 0;
                        // Each check box is ticked only when the server returns exactly 1.
                        res = RMIServer.GetTaskSteps(ref dt_serial_check, ref dt_datetime_check);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }

                            notify.Close();
                            scnt = true;
                            return;
                        }
                        CheckSerialCheck.IsChecked = (dt_serial_check == 1);
                        CheckDateTimeCheck.IsChecked = (dt_datetime_check == 1);

                        notify.Close();
                    }));
                });
                cth.Start();
                notify.ShowDialog();
                if (scnt == true)
                    continue;

                // Запрос параметров журнала протоколирования и заполнение полей
                string slibLog = "";
                string deviceLog = "";
                string streamLog = "";
                string msrvLog = "";
                string rmiLog = "";
                string pgmsrvLog = "";
                string msrvpgLog = "";

                // Seven per-subsystem masks come back. Unlike the earlier stages, this call runs
                // directly on the UI thread with no notice window, and a failure also restarts the
                // loop.
                int ret = RMIServer.GetSysLog(ref slibLog, ref deviceLog, ref streamLog, ref msrvLog, ref rmiLog, ref pgmsrvLog, ref msrvpgLog);
                if (ret != 0)
                {
                    if (ret == -2)
                    {
                        System.Windows.MessageBox.Show("Отказано в доступе");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Ошибка запроса параметров журнала");
                    }

                    continue;
                }


                // The masks are folded into the three display rows: SLIB and DEVICE into the
                // server row, STREAM, MSRV and RMI into the connection row, and both router masks
                // into the database row. Because TranslateLogString only sets flags, any flag
                // switched on during an earlier pass of this loop stays on.
                TranslateLogString(slibLog, serveri);
                TranslateLogString(deviceLog, serveri);
                TranslateLogString(streamLog, connectioni);
                TranslateLogString(msrvLog, connectioni);
                TranslateLogString(rmiLog, connectioni);
                TranslateLogString(pgmsrvLog, dbi);
                TranslateLogString(msrvpgLog, dbi);

                // Reset so that a failed call cannot leave values from an earlier pass.
                date = "";
                size = 0;

                ret = RMIServer.GetSysLogStats(ref date, ref size);
                // A successful log statistics query is the only normal way out of the loop.
                if (ret == 0)
                    break;

                if (ret == -2)
                {
                    System.Windows.MessageBox.Show("Отказано в доступе");
                }
                else
                {
                    System.Windows.MessageBox.Show("Ошибка запроса размера журнала");
                }
            }

            // Remove drops the last two characters of the date text, so the server must return at
            // least two characters here or Remove throws.
            String str = "Дата создания журнала:" + date.Remove(date.Length - 2) + ", Размер файла журнала: " + size + ".";
            LogStats.Content = str;


            // Disabled until the database worker below has read the user's id and role. Until then
            // MyUserRoleId is still 0, which the administrator checks would accept.
            this.IsEnabled = false;

            // Инициализация табличек

            // Получение списка устройств с сервера
            _DevicesList.DataContext = DevicesList;
            // _DevicesList is bound to the shared list once. RefreshDevices then fills it, and
            // server notifications are switched on only after that initial fill.
            RefreshDevices();
            RMIServer.SetNotifications(true);

            // Установка соединения с транзитом
            bool RouterInit = false;
            // Tries local ports 10000 to 19999 in turn until InitPGRouter accepts one. N is
            // incremented after every attempt, including the successful one, so the N-- below
            // restores the port that worked: success on the first try leaves N at 10001, and N--
            // gives 10000. If every port fails, N ends at 20000 and the process is killed.
            int N = 10000;
            while (N < 20000 && RouterInit == false)
            {
                RouterInit = RMIServer.InitPGRouter(N);
                N++;
            }
            if (RouterInit == false)
            {
                System.Windows.MessageBox.Show("Не удается создать транзитное соединение с сервером", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Process pr = Process.GetCurrentProcess();

                pr.Kill();
                return;

            }
            N--;

            // Ждем немного и собственно подключаемся параллельно
            Thread cth2 = new Thread(() =>
            {
                // The pause gives the transit connection time to come up. This thread queries the
                // database directly rather than through the dispatcher, and hops to the UI thread
                // only for control changes; the MessageBox calls here run on this worker thread.
                Thread.Sleep(1500);

                // The database is reached through the local router port, using the source name,
                // user and password supplied by the server.
                if (!db.Connect("127.0.0.1", N.ToString(), DBSource, DBUser, DBPassword))
                {
                    System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
                    Process pr = Process.GetCurrentProcess();
                    pr.Kill();
                    return;
                }

                // Sets the session's text encoding before any text is read or written.
                db.Query("SET client_encoding = 'WIN1251';");

                // Takes the first row for the configured login with no row-count check, so the
                // login must exist in the User table. Its id is used in every UserEvent entry, and
                // its Role_id decides which administrator features are available.
                DataTable dt = db.Query("select * from \"User\" where \"Login\"='" + SqlText(JaldeZa.Properties.Settings.Default.ServerUserName) + "'");
                MyUserId = int.Parse(dt.Rows[0]["id"].ToString());
                MyUserRoleId = int.Parse(dt.Rows[0]["Role_id"].ToString());
                // Role 0 is the administrator role: only then are the log, debug, NSD and user-log
                // tabs shown.
                if (MyUserRoleId == 0)
                {
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        DebugTab.Visibility = Visibility.Visible;
                        Log.Visibility = Visibility.Visible;
                        NSDTab.Visibility = Visibility.Visible;
                        UserLogTab.Visibility = Visibility.Visible;
                    }));
                }

                // RefreshUsers and RefreshDebug are safe to call off the UI thread in the sense
                // that each touches controls only inside Dispatcher.Invoke.
                RefreshUsers();
                RefreshDebug();

                // The window becomes usable only once the user data and both lists are loaded.
                this.Dispatcher.Invoke((MethodInvoker)(() => { this.IsEnabled = true; }));
            });
            cth2.Start();

            // RefreshThread runs until Window_Closing clears InWork. As a background thread it
            // does not by itself keep the process alive.
            InWork = true;
            RefreshTh = new Thread(RefreshThread);
            RefreshTh.SetApartmentState(ApartmentState.MTA);
            RefreshTh.IsBackground = true;

            RefreshTh.Start();
        }

        /// <summary>
        /// Started once in Window_Loaded; reconnection does not start another one.
        /// </summary>
        Thread RefreshTh;
        /// <summary>
        /// Loop flag for RefreshThread. It is read without locking, and Window_Closing sleeps one
        /// second after clearing it so the loop has time to notice.
        /// </summary>
        public bool InWork = false;

        /// <summary>
        /// Once per second, posts a repaint of _DevicesList to the UI thread so that changes made
        /// to DevicesList by the notification handlers become visible. The delegate is built once
        /// and reused. Exceptions from posting are swallowed, so the loop keeps running until
        /// InWork is false.
        /// </summary>
        [MTAThread]
        public void RefreshThread()
        {

            MethodInvoker mi = null;

            while (InWork)
            {
                try
                {
                    if (mi == null)
                    {
                        mi = new MethodInvoker(delegate ()
                        {
                            this._DevicesList.Items.Refresh();
                        });
                    }

                    // BeginInvoke does not wait, so if the UI thread is busy, one repaint request
                    // per second can pile up in its queue.
                    this.Dispatcher.BeginInvoke(mi);
                }
                catch (Exception)
                {

                }
                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Tears down the current server and database sessions and repeats the whole login sequence
        /// of Window_Loaded with a fresh RMIServer instance. Each failure path inside the loop
        /// clears RMIServer.ServerLost, as does the end of the method. The device list is cleared
        /// but kept as the same object, so the existing binding shows the refilled list. The
        /// refresh thread started by Window_Loaded keeps running throughout.
        /// </summary>
        public void MainMenu_Connection_Click(object sender, RoutedEventArgs e)
        {

            // ПЕРЕПРИСОЕДИНЕНИЕ
            RMIServer.AcceptNotification = false;

            // Notifications are switched off and ignored on the old connection before DevicesList
            // is cleared and the wrapper disposed.
            RMIServer.SetNotifications(false);
            RMIServer.SetEventNotifications(false);

            // По-умолчанию недоступные вкладки - искусственно трегеррим
            Log.Visibility = Visibility.Hidden;
            DebugTab.Visibility = Visibility.Hidden;
            NSDTab.Visibility = Visibility.Hidden;
            UserLogTab.Visibility = Visibility.Hidden;

            DevicesList.Clear();

            //Получение версии
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            Version version = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart);



            // Разрыв подключения если значения не верны           
            if (!RMIServer.ServerLost)
            {
                // The database is disconnected only while the server is still reachable; when
                // ServerLost is set, this call is skipped.
                db.Disconnect();
            }

            // The old wrapper is disposed and replaced. Main and OnNotification are attached to
            // the new instance inside the loop.
            RMIServer.Dispose();
            RMIServer = new ActivityMonitor01.ServerRMIDefs();

            // One-second pause between dropping the old session and starting the new one.
            Thread.Sleep(1000);

            string DBSource = "";
            string DBUser = "";
            string DBPassword = "";

            String date = "";
            UInt32 size = 0;

            // Подключение к серверу коммуникатора
            while (true)
            {
                // Параметры соединения
                ServerPropsWnd wnd = new ServerPropsWnd();
                // Cancelling the dialog here also ends the process.
                if (wnd.ShowDialog() == false)
                {
                    RMIServer.ServerLost = false;
                    Process pr = Process.GetCurrentProcess();
                    pr.Kill();
                    return;
                }

                // Сохранение свойств в настройках приложения
                JaldeZa.Properties.Settings.Default.Save();

                // Инициализация COM объекта
                RMIServer.Main = this;
                RMIServer.OnNotification = new ActivityMonitor01.ServerRMIDefs._OnNotification(OnNotification);

                // Связь начинаем не здесь
                ProcessNotifyWnd notify = new ProcessNotifyWnd();
                notify.Message.Text = "Подключение к серверу ...";
                bool scnt = false;
                Thread cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    // Unlike Window_Loaded, this first stage waits with Invoke; otherwise the
                    // stage sequence and the meaning of scnt are the same.
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        if (!RMIServer.Init(this))
                        {
                            notify.Close();
                            scnt = true;
                            // ServerLost is cleared on every failed stage, so the next pass starts
                            // with it false.
                            RMIServer.ServerLost = false;
                            return;
                        }

                        if (!RMIServer.ConnectServer(JaldeZa.Properties.Settings.Default.ServerAddress, JaldeZa.Properties.Settings.Default.ServerPort, "11111"))
                        {
                            notify.Close();
                            scnt = true;
                            RMIServer.ServerLost = false;
                            return;
                        }

                        notify.Close();
                    }));
                });
                cth.Start();
                notify.ShowDialog();
                if (scnt == true)
                    continue;


                // Авторизация
                notify = new ProcessNotifyWnd();
                notify.Message.Text = "Авторизация пользователя ...";
                scnt = false;
                cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        RMIServer.GetVersion();
                        int res = RMIServer.Authorize(Client_Type, version.Major, version.Minor, version.Build, JaldeZa.Properties.Settings.Default.ServerUserName, JaldeZa.Properties.Settings.Default.ServerUserPsw);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка авторизации");
                            }
                            notify.Close();
                            scnt = true;
                            RMIServer.ServerLost = false;
                        }
                        else
                        {
                            if (DemoMode)
                            {
                                this.Title = "Администрирование АСКУЭ \"Мираж\" (Демо) " + version.Major + "." + version.Minor + " (" + JaldeZa.Properties.Settings.Default.ServerUserName + ")";
                            }
                            else
                            {
                                this.Title = "Администрирование АСКУЭ \"Мираж\" " + version.Major + "." + version.Minor + " (" + JaldeZa.Properties.Settings.Default.ServerUserName + ")";
                            }
                            notify.Close();
                        }
                    }));
                });
                cth.Start();
                notify.ShowDialog();
                if (scnt == true)
                    continue;

                // Запрос параметров PostgreSQL с сервера
                notify = new ProcessNotifyWnd();
                notify.Message.Text = "Запрос параметров сервера ...";
                scnt = false;
                cth = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                    // Запрос параметров PostgreSQL с сервера
                    int res = RMIServer.GetPostgre(ref DBSource, ref DBUser, ref DBPassword);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }
                            notify.Close();
                            scnt = true;
                            RMIServer.ServerLost = false;
                            return;
                        }

                    // Запрос параметров интервалов тестирования

                    UInt32 type = 0;
                        UInt32 hour = 0;
                        UInt32 min = 0;
                        UInt32 duration = 0;
                        UInt32 interval = 0;
                        res = RMIServer.GetRedial(ref type, ref hour, ref min, ref duration, ref interval);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }
                            notify.Close();
                            scnt = true;
                            RMIServer.ServerLost = false;
                            return;
                        }
                        NSDTypeCombo.SelectedIndex = (int)type;
                        NSDHourEdt.Text = hour.ToString();
                        NSDMinEdt.Text = min.ToString();
                        NSDDurationEdt.Text = duration.ToString();
                        NSDIntervalEdt.Text = interval.ToString();

                    // Запрос параметров выполнения тестирования проверки серийного номера и даты/времени
                    UInt32 dt_serial_check = 0;
                        UInt32 dt_datetime_check = 0;
                        res = RMIServer.GetTaskSteps(ref dt_serial_check, ref dt_datetime_check);
                        if (res != 0)
                        {
                            if (res == -2)
                            {
                                System.Windows.MessageBox.Show("Отказано в доступе");
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Ошибка запроса параметров сервера");
                            }
                            notify.Close();
                            scnt = true;
                            RMIServer.ServerLost = false;
                            return;
                        }
                        CheckSerialCheck.IsChecked = (dt_serial_check == 1);
                        CheckDateTimeCheck.IsChecked = (dt_datetime_check == 1);

                        notify.Close();
                    }));
                });
                cth.Start();
                notify.ShowDialog();
                if (scnt == true)
                    continue;

                // Запрос параметров журнала протоколирования и заполнение полей
                string slibLog = "";
                string deviceLog = "";
                string streamLog = "";
                string msrvLog = "";
                string rmiLog = "";
                string pgmsrvLog = "";
                string msrvpgLog = "";

                // As in Window_Loaded, a failed log query restarts the loop without a notice
                // window; this path does not touch ServerLost.
                int ret = RMIServer.GetSysLog(ref slibLog, ref deviceLog, ref streamLog, ref msrvLog, ref rmiLog, ref pgmsrvLog, ref msrvpgLog);
                if (ret != 0)
                {
                    if (ret == -2)
                    {
                        System.Windows.MessageBox.Show("Отказано в доступе");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Ошибка запроса параметров журнала");
                    }

                    continue;
                }


                // Folded into the same three rows as at startup. Flags already on from the earlier
                // session stay on, because TranslateLogString never clears one.
                TranslateLogString(slibLog, serveri);
                TranslateLogString(deviceLog, serveri);
                TranslateLogString(streamLog, connectioni);
                TranslateLogString(msrvLog, connectioni);
                TranslateLogString(rmiLog, connectioni);
                TranslateLogString(pgmsrvLog, dbi);
                TranslateLogString(msrvpgLog, dbi);

                date = "";
                size = 0;

                ret = RMIServer.GetSysLogStats(ref date, ref size);
                if (ret == 0)
                    break;

                if (ret == -2)
                {
                    System.Windows.MessageBox.Show("Отказано в доступе");
                }
                else
                {
                    System.Windows.MessageBox.Show("Ошибка запроса размера журнала");
                }
            }

            // Same rule as at startup: the date text must be at least two characters long.
            String str = "Дата создания журнала:" + date.Remove(date.Length - 2) + ", Размер файла журнала: " + size + ".";
            LogStats.Content = str;


            this.IsEnabled = false;

            // DevicesList was cleared at the start, so RefreshDevices rebuilds it from scratch,
            // and _DevicesList.DataContext still points at the same list.
            RefreshDevices();
            RMIServer.SetNotifications(true);

            // Установка соединения с транзитом
            bool RouterInit = false;
            // Same port search as at startup, from 10000 up to 19999, with the same N-- adjustment
            // after the loop.
            int N = 10000;
            while (N < 20000 && RouterInit == false)
            {
                RouterInit = RMIServer.InitPGRouter(N);
                N++;
            }
            if (RouterInit == false)
            {
                System.Windows.MessageBox.Show("Не удается создать транзитное соединение с сервером", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Process pr = Process.GetCurrentProcess();

                pr.Kill();
                return;
            }

            N--;

            // Ждем немного и собственно подключаемся параллельно
            Thread cth2 = new Thread(() =>
            {
                Thread.Sleep(1500);

                // Connects the database again on the newly found port.
                if (!db.Connect("127.0.0.1", N.ToString(), DBSource, DBUser, DBPassword))
                {
                    System.Windows.MessageBox.Show("Не удалось подключиться к базе данных");
                    Process pr = Process.GetCurrentProcess();
                    pr.Kill();
                    RMIServer.ServerLost = false;
                    return;
                }

                db.Query("SET client_encoding = 'WIN1251';");

                DataTable dt = db.Query("select * from \"User\" where \"Login\"='" + SqlText(JaldeZa.Properties.Settings.Default.ServerUserName) + "'");
                MyUserId = int.Parse(dt.Rows[0]["id"].ToString());
                MyUserRoleId = int.Parse(dt.Rows[0]["Role_id"].ToString());
                if (MyUserRoleId == 0)
                {
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        DebugTab.Visibility = Visibility.Visible;
                        Log.Visibility = Visibility.Visible;
                        NSDTab.Visibility = Visibility.Visible;
                        UserLogTab.Visibility = Visibility.Visible;
                    }));
                }

                RefreshUsers();
                RefreshDebug();

                this.Dispatcher.Invoke((MethodInvoker)(() => { this.IsEnabled = true; }));
            });
            cth2.Start();

            // Cleared once the login sequence has finished and the database thread has been
            // started.
            RMIServer.ServerLost = false;
        }

        /// <summary>
        /// Checks one permission column of the UserPrevs row that belongs to the given login. A
        /// failed query, or a login with no row, returns false with no message; a value other than
        /// "1" shows an access-denied box and returns false. Prev must be a UserPrevs column name
        /// such as adddevice or listusers, because the DataRow indexer throws for an unknown
        /// column. It is also called from worker threads, where the message box is shown on that
        /// thread.
        /// </summary>
        public bool GetPrev(string UserName, string Prev)
        {
            DataTable dt = db.Query("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=(SELECT \"id\" FROM \"User\" WHERE \"Login\"='" + SqlText(UserName) + "')");
            if (dt == null)
                return false;
            if (dt.Rows.Count == 0)
                return false;

            // Only the first row is looked at if several exist.
            if (dt.Rows[0][Prev].ToString() != "1")
            {
                System.Windows.MessageBox.Show("Отказано в доступе", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Loads every user with their role name, gated on the listusers permission of the current
        /// login, and gives UsersList and UserLogUsersList each their own DataTable from two
        /// identical queries. With separate tables, clearing or editing the rows behind one list
        /// leaves the other unchanged; ApplyDeviceBtn_Click writes into the UsersList table
        /// directly. Control updates go through Dispatcher.Invoke so the method can run on the
        /// database worker thread.
        /// </summary>
        public bool RefreshUsers()
        {
            if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "listusers"))
                return false;

            // The role name comes from a correlated subquery on Role for each user row.
            DataTable Usersdt = db.Query("SELECT \"id\", \"Login\", \"Name\", \"Role_id\", (SELECT \"Name\" FROM \"Role\" WHERE \"id\"=\"User\".\"Role_id\") as \"Role\" FROM \"User\"");
            this.Dispatcher.Invoke((MethodInvoker)(() =>
            {
                UsersList.DataContext = Usersdt;
                UsersList.Items.Refresh();
            }));

            DataTable Usersdt2 = db.Query("SELECT \"id\", \"Login\", \"Name\", \"Role_id\", (SELECT \"Name\" FROM \"Role\" WHERE \"id\"=\"User\".\"Role_id\") as \"Role\" FROM \"User\"");
            this.Dispatcher.Invoke((MethodInvoker)(() =>
            {
                UserLogUsersList.DataContext = Usersdt2;
                UserLogUsersList.Items.Refresh();
            }));

            return true;
        }

        /// <summary>
        /// Rebuilds DebugList from controllers whose Debug column is non-zero, also gated on
        /// listusers. Firmware is shown as Firmware(Base) through SQL concatenation. Each DebugMask
        /// letter turns on one column: n Notify, e Error, w Warning, s Stage, i IO, and c the Debug
        /// flag; a mask of "ec" gives Error and Debug. CheckBox_Click writes the mask back with the
        /// same letters in the same order.
        /// </summary>
        public bool RefreshDebug()
        {
            if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "listusers"))
                return false;

            DataTable Debugdt = db.Query("SELECT id, \"Serial\", \"Type\", \"Firmware\"||'('||\"Base\"||')' as \"Firmware\", \"SyncDate\", \"DebugMask\" FROM \"Controller\" WHERE \"Debug\"!=0;");
            this.Dispatcher.Invoke((MethodInvoker)(() =>
            {
                DebugList.Items.Clear();
                for (int i = 0; i < Debugdt.Rows.Count; i++)
                {
                    DebugItem it = new DebugItem();
                    it.Id = int.Parse(Debugdt.Rows[i]["id"].ToString());
                    it.Serial = Debugdt.Rows[i]["Serial"].ToString();
                    it.Type = Debugdt.Rows[i]["Type"].ToString();
                    it.Firmware = Debugdt.Rows[i]["Firmware"].ToString();
                    it.SyncDate = Debugdt.Rows[i]["SyncDate"].ToString();
                    string mask = Debugdt.Rows[i]["DebugMask"].ToString();
                    it.Notify = mask.IndexOf('n') == -1 ? false : true;
                    it.Error = mask.IndexOf('e') == -1 ? false : true;
                    it.Warning = mask.IndexOf('w') == -1 ? false : true;
                    it.Stage = mask.IndexOf('s') == -1 ? false : true;
                    it.IO = mask.IndexOf('i') == -1 ? false : true;
                    it.Debug = mask.IndexOf('c') == -1 ? false : true;

                    DebugList.Items.Add(it);
                }
                DebugList.Items.Refresh();
            }));
            return true;

        }

        /// <summary>
        /// Asks the server for its device list and appends every entry except one named "Postgre"
        /// to DevicesList. It never clears the list, so a caller that wants a full reload clears it
        /// first. The call runs on the UI thread inside the modal notice, using the same
        /// wait-then-Invoke pattern as the login stages. A null list from the server adds nothing,
        /// and the method always returns true.
        /// </summary>
        public bool RefreshDevices()
        {
            // Диалоговое окно с обновлением статуса
            ProcessNotifyWnd wnd = new ProcessNotifyWnd();
            wnd.Message.Text = "Обновление списка устройств ...";
            Thread th = new Thread(delegate ()
            {
                // Лучше подождать!
                Thread.Sleep(1000);

                this.Dispatcher.Invoke((MethodInvoker)(() =>
                {
                    List<ActivityMonitor01.ServerRMIDefs.ServerDevice> Devs = RMIServer.GetDeviceList();
                    if (Devs != null)
                    {
                        for (int i = 0; i < Devs.Count; i++)
                        {
                            if (Devs[i].Name == "Postgre")
                                continue;
                            DevicesList.Add(Devs[i]);
                        }
                    }

                    wnd.Close();

                }));
            });
            th.Start();
            wnd.ShowDialog();

            return true;
        }

        /// <summary>
        /// Shows the sessions of one controller serial number whose start day is on or after From
        /// and whose stop day is on or before Till, or which have no stop time yet, ordered by
        /// start time. Gated on listusers like the other list refreshes.
        /// </summary>
        public bool RefreshSessions(string Serial, DateTime From, DateTime Till)
        {

            if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "listusers"))
                return false;

            // The text is built as year-month-day hour:minute:second without zero padding, so a
            // time of 9:05:00 becomes 9:5:0. Only the date part matters once it passes through
            // DATE().
            string dt_from = From.Year + "-" + From.Month + "-" + From.Day + " " + From.Hour + ":" + From.Minute + ":" + From.Second;
            string dt_till = Till.Year + "-" + Till.Month + "-" + Till.Day + " " + Till.Hour + ":" + Till.Minute + ":" + Till.Second;

            // Serial is placed in the query without quotes, so it must be numeric text; it comes
            // from the Serial column shown in DebugList.
            DataTable Sessionsdt = db.Query("SELECT * FROM \"Session\" WHERE DATE(\"StartTime\")>=DATE('" + dt_from + "') AND (DATE(\"StopTime\")<=DATE('" + dt_till + "')  OR \"StopTime\" is null) AND \"SerialNumber\"=" + Serial + " ORDER BY \"StartTime\"");
            this.Dispatcher.Invoke((MethodInvoker)(() =>
            {
                SessionsList.DataContext = Sessionsdt;
            }));

            return true;
        }

        /// <summary>
        /// Logger callbacks required by ISLIBEventLogger. This one and _Log have empty bodies, so
        /// every log call routed through them ends without effect.
        /// </summary>
        public void _LogEvent(UInt32 EventCtx, UInt32 EventLevel, String EventSource, UInt32 EventCode, String EventMessage)
        {

        }

        public void _Log(UInt32 Level, UInt32 ObjectType, String ObjectName, String Event)
        {

        }

        public void _LogNotify(UInt32 ObjectType, String ObjectName, String Event)
        {
            // Levels 0 to 5 are used for Notify, Error, Warning, Stage, IO and Cycle, matching the
            // positions in LogEvents.
            _Log(0, ObjectType, ObjectName, Event);
        }

        public void _LogError(UInt32 ObjectType, String ObjectName, String Event)
        {
            _Log(1, ObjectType, ObjectName, Event);
        }

        public void _LogWarning(UInt32 ObjectType, String ObjectName, String Event)
        {
            _Log(2, ObjectType, ObjectName, Event);
        }

        public void _LogStage(UInt32 ObjectType, String ObjectName, String Event)
        {
            _Log(3, ObjectType, ObjectName, Event);
        }

        public void _LogIO(UInt32 ObjectType, String ObjectName, String Event)
        {
            _Log(4, ObjectType, ObjectName, Event);
        }

        public void _LogCycle(UInt32 ObjectType, String ObjectName, String Event)
        {
            _Log(5, ObjectType, ObjectName, Event);
        }



        /// <summary>
        /// Asks for confirmation, and No cancels the close. Otherwise the database is disconnected,
        /// the refresh loop is told to stop and given one second (its own sleep interval) to do so,
        /// and the server wrapper is disposed. The process is then killed, so no further WPF
        /// shutdown code runs after this handler.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Закрытие формы
            MessageBoxResult res = System.Windows.MessageBox.Show("Вы действительно хотите выйти?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            db.Disconnect();
            InWork = false;
            Thread.Sleep(1000);
            RMIServer.Dispose();

            Process proc = Process.GetCurrentProcess();
            proc.Kill();
        }

        /// <summary>
        /// Shows and fills the property panel that fits the selected device: row 0 for TCP devices,
        /// row 1 for modems, row 2 for any other type. It reads only control state, so
        /// OnDeviceConfigNotification can call it with null arguments to repaint the panel after a
        /// device changes. With nothing selected it returns and leaves the current panel as it was.
        /// </summary>
        private void DevicesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int ind = this._DevicesList.SelectedIndex;
            if (ind == -1)
                return;
  
            // Просмотр параметров

            ActivityMonitor01.ServerRMIDefs.ServerDevice Device = (ActivityMonitor01.ServerRMIDefs.ServerDevice)(_DevicesList.SelectedItem);

            // В зависимости от устройства показываем нужную панель
            if (Device is ActivityMonitor01.ServerRMIDefs.ServerTCPDevice)
            {
                // The TCP check comes first; a device that matches it never reaches the modem
                // branch.
                ActivityMonitor01.ServerRMIDefs.ServerTCPDevice TCPDevice = (ActivityMonitor01.ServerRMIDefs.ServerTCPDevice)Device;

                // Заполнение панели
                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

                TCPNameEdt.Text = TCPDevice.Name;
                TCPPortEdt.Text = TCPDevice.Port.ToString();
                return;
            }

            if (Device is ActivityMonitor01.ServerRMIDefs.ServerModemDevice)
            {
                ActivityMonitor01.ServerRMIDefs.ServerModemDevice MDMDevice = (ActivityMonitor01.ServerRMIDefs.ServerModemDevice)Device;

                // Заполнение панели
                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

                ModemNameEdt.Text = MDMDevice.Name;
           

                for (int i = 0; i < ModemPortCombo.Items.Count; i++)
                {
                    // The port is matched as text, so the device's Port must read exactly like one
                    // of the \\.\COMn entries. With no match, the previous selection stays.
                    if (ModemPortCombo.Items[i].ToString() == MDMDevice.Port.ToString())
                    {
                        ModemPortCombo.SelectedIndex = i;
                        break;
                    }
                }
                for (int i = 0; i < ModemSpeedCombo.Items.Count; i++)
                {
                    // Speed is matched as text in the same way.
                    if (ModemSpeedCombo.Items[i].ToString() == MDMDevice.Speed.ToString())
                    {
                        ModemSpeedCombo.SelectedIndex = i;
                        break;
                    }
                }
                // DataBits 8 gives index 3, the fourth entry; StopBits 1 selects the 1.5 entry,
                // and Parity 2 selects odd.
                ModemDataBitsCombo.SelectedIndex = MDMDevice.DataBits - 5;
                ModemStopBitsCombo.SelectedIndex = MDMDevice.StopBits;
                ModemParityCombo.SelectedIndex = MDMDevice.Parity;

                // Строк инициализации может быть больше, чем строк в списке, и меньше, чем у прежнего устройства
                while (listBox1.Items.Count < MDMDevice.Inits.Count)
                {
                    ListBoxItem it = new ListBoxItem();
                    it.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    it.Content = new TextBox();
                    listBox1.Items.Add(it);
                }
                // Boxes beyond the device's init count are blanked rather than removed, so the
                // list only grows. ApplyDeviceBtn_Click skips empty boxes when it builds the init
                // list.
                for (int i = 0; i < listBox1.Items.Count; i++)
                {
                    TextBox te = (TextBox)((ListBoxItem)listBox1.Items[i]).Content;
                    te.Text = i < MDMDevice.Inits.Count ? MDMDevice.Inits[i] : "";
                }
                return;
            }

            // Any device that is neither TCP nor modem uses the name-only panel.
            DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

            USBNameEdt.Text = Device.Name;
        }

        /// <summary>
        /// Parses an added-device notification and appends a typed device to DevicesList: type 2
        /// becomes ServerTCPDevice, 3 ServerModemDevice, and 4 a plain ServerDevice; other types
        /// are dropped. The XML is read twice, first into a base ServerDevice only to learn its
        /// Type, then into the typed object. Unlike RefreshDevices, it does not filter out a device
        /// named "Postgre".
        /// </summary>
        public void OnDeviceAddedNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // The final character is cut off before parsing. An empty notification makes
                // Remove throw, and the catch below reports that like any parse error.
                Notification = Notification.Remove(Notification.Length - 1);

                xmlDoc.LoadXml(Notification);
                XmlElement root = xmlDoc.DocumentElement;

                ActivityMonitor01.ServerRMIDefs.ServerDevice Dev = new ActivityMonitor01.ServerRMIDefs.ServerDevice();
                Dev.FromXML(root);

                switch (Dev.Type)
                {
                    case 2: // TCP
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerTCPDevice tdev = new ActivityMonitor01.ServerRMIDefs.ServerTCPDevice();
                            tdev.FromXML(root);
                            DevicesList.Add(tdev);
                            break;
                        }
                    case 3: // Модем
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerModemDevice mdev = new ActivityMonitor01.ServerRMIDefs.ServerModemDevice();
                            mdev.FromXML(root);
                            DevicesList.Add(mdev);
                            break;
                        }
                    case 4: // USB
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerDevice udev = new ActivityMonitor01.ServerRMIDefs.ServerDevice();
                            udev.FromXML(root);
                            DevicesList.Add(udev);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Finds the first device whose Name equals the notification's name attribute and stores
        /// its state text; an unknown name changes nothing. A missing name or state attribute
        /// throws inside the try and ends in the error box. The new state shows once RefreshThread
        /// repaints the list.
        /// </summary>
        public void OnDeviceStateChangedNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                xmlDoc.LoadXml(Notification);
                XmlElement root = xmlDoc.DocumentElement;

                String name = root.Attributes["name"].Value;
                String state = root.Attributes["state"].Value;

                for (int i = 0; i < DevicesList.Count; i++)
                {
                    if (DevicesList[i].Name == name)
                    {
                        ActivityMonitor01.ServerRMIDefs.ServerDevice Dev = DevicesList[i];
                        Dev.Name = name;
                        Dev.State = state;

                        break;
                    }
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Removes the first device whose Name matches the notification's name attribute. The loop
        /// stops right after RemoveAt, so the shifted indexes are never read.
        /// </summary>
        public void OnDeviceDeletedNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                xmlDoc.LoadXml(Notification);
                XmlElement root = xmlDoc.DocumentElement;

                String name = root.Attributes["name"].Value;

                for (int i = 0; i < DevicesList.Count; i++)
                {
                    if (DevicesList[i].Name == name)
                    {
                        DevicesList.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Applies a configuration notification to the existing device of the same name. A base
        /// ServerDevice parsed from the XML supplies the current name and the type. The matching
        /// entry is then cast to that type, re-read from the same XML and renamed to its NewName.
        /// If no device has that name, CDev stays null and the call on it throws, which the catch
        /// reports; a cast to the wrong subclass ends the same way.
        /// </summary>
        public void OnDeviceConfigNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                xmlDoc.LoadXml(Notification);
                XmlElement root = xmlDoc.DocumentElement;


                // Извлекаем оригинальное имя и тип
                ActivityMonitor01.ServerRMIDefs.ServerDevice TDev = new ActivityMonitor01.ServerRMIDefs.ServerDevice();
                TDev.FromXML(root);


                // Определяем конфигурируемое устройство
                ActivityMonitor01.ServerRMIDefs.ServerDevice CDev = null;
                for (int i = 0; i < DevicesList.Count; i++)
                {
                    if (DevicesList[i].Name == TDev.Name)
                    {
                        CDev = DevicesList[i];
                        break;
                    }
                }

                switch (TDev.Type)
                {
                    case 2: // TCP
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerTCPDevice tdev = (ActivityMonitor01.ServerRMIDefs.ServerTCPDevice)CDev;
                            tdev.FromXML(root);
                            tdev.Name = tdev.NewName;
                            break;
                        }
                    case 3: // Модем
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerModemDevice mdev = (ActivityMonitor01.ServerRMIDefs.ServerModemDevice)CDev;
                            mdev.FromXML(root);
                            mdev.Name = mdev.NewName;
                            break;
                        }
                    case 4: // USB
                        {
                            ActivityMonitor01.ServerRMIDefs.ServerDevice udev = CDev;
                            udev.FromXML(root);
                            udev.Name = udev.NewName;
                            break;
                        }
                }




                // The panel repaint is queued rather than run in place.
                // DevicesList_SelectionChanged does not read its arguments, so null is passed for
                // both.
                this.Dispatcher.BeginInvoke((MethodInvoker)(() =>
                {
                    DevicesList_SelectionChanged(null, null);
                }));
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }
        /// <summary>
        /// Routes a server notification by substring, testing in the order added, state, deleted,
        /// config; the first match wins and anything else is ignored. Each handler strips the last
        /// character and parses the rest as XML.
        /// </summary>
        public void OnNotification(string Notification)
        {
            // Разбор нотификаций

            // 1. Устройтва
            // 1.1 Device_Added
            if (Notification.Contains("deviceadded"))
            {
                OnDeviceAddedNotification(Notification);
                return;
            }

            // 1.2 Device_StateChanged
            if (Notification.Contains("devicestate"))
            {
                OnDeviceStateChangedNotification(Notification);
                return;
            }

            // 1.3 Device_Deleted
            if (Notification.Contains("devicedeleted"))
            {
                OnDeviceDeletedNotification(Notification);
                return;
            }

            // 1.4 Device_Config
            if (Notification.Contains("devconfig"))
            {
                OnDeviceConfigNotification(Notification);
                return;
            }

        }

        /// <summary>
        /// On the devices tab, asks CreateDeviceWnd for a device XML string and sends it to the
        /// server; the local list is not changed here. On the users tab, inserts a User row and
        /// then its UserPrevs row, and tells the server about it with UserAdded. Both branches
        /// check their own permission first and record a UserEvent on success.
        /// </summary>
        private void AddDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (tabControl1.SelectedIndex == 0) // Устройства
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "adddevice"))
                    return;
                // Окно устройства
                CreateDeviceWnd wnd = new CreateDeviceWnd();
                if (wnd.ShowDialog() == true)
                {
                    // A non-zero error code is turned into text by ErrorToString, and nothing is
                    // logged.
                    int err = RMIServer.CreateDevice(wnd.DeviceString);
                    if (err != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(err));
                        return;
                    }

                    // Запись в лог
                    XmlDocument xmlDoc = new XmlDocument();
                    string name = "";
                    try
                    {
                        xmlDoc.LoadXml(wnd.DeviceString);
                        XmlElement root = xmlDoc.DocumentElement;
                        // The device name for the log entry is read back from the same XML. If
                        // parsing fails, the device already exists on the server but no event is
                        // recorded.
                        name = root.GetAttribute("name").ToString();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    UserEvent(MyUserId, "Создание устройства " + name);
                }
            }
            if (tabControl1.SelectedIndex == 1) // Пользователи
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "addusers"))
                    return;

                AddUserWnd wnd = new AddUserWnd();
                wnd.db = this.db;
                wnd.Login = "Новый пользователь";
                wnd.Name = "";
                // The dialog opens with a placeholder login and role id 1, and it also receives
                // the database helper.
                wnd.Role_id = 1;
                if (wnd.ShowDialog() == true)
                {
                    // The password is stored as the md5 hash that the database computes inside the
                    // INSERT itself.
                    DataTable dt0 = db.Query("INSERT INTO \"User\"(\"Login\", \"Password\", \"Name\", \"Role_id\")VALUES ('" + SqlText(wnd.Login) + "', md5('" + SqlText(wnd.Password) + "'), '" + SqlText(wnd.Name) + "', " + wnd.Role_id + ")");
                    if (dt0 == null)
                    {
                        System.Windows.MessageBox.Show("Ошибка при добавлении пользователя");
                        return;
                    }

                    // Получение id
                    DataTable ds = db.Query("SELECT * FROM \"User\" WHERE \"Login\"='" + SqlText(wnd.Login) + "'");
                    // The new id is found by login, so this relies on logins being distinct; the
                    // first matching row is used.
                    if (ds == null)
                    {
                        System.Windows.MessageBox.Show("Ошибка при добавлении пользователя");
                        return;
                    }

                    if (ds.Rows.Count == 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка при добавлении пользователя");
                        return;
                    }

                    // Определяем параметры роли
                    string str = "";
                    // Sixteen values per role, one for each UserPrevs column in the order listed
                    // in the INSERT below, from adddevice to deldevice. Role 0 gets 1 for all of
                    // them. Role 1 gets every flag except adddevice, changedevice, addusers,
                    // delusers, alterusers and deldevice. Role 2 gets only listdevices, listconns,
                    // usemodule and listusers.
                    switch (wnd.Role_id)
                    {
                        case 0:
                            {
                                str = " 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1";
                                break;
                            }
                        case 1:
                            {
                                str = " 0, 1, 1, 0, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 1, 0";
                                break;
                            }
                        case 2:
                            {
                                str = " 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0";
                                break;
                            }

                    }


                    DataTable dt = db.Query("INSERT INTO \"UserPrevs\"(\"User_id\", adddevice, listdevices, stopdevice, changedevice, \r\n            listconns, addconns, delconns, usemodule, useconn, settask, listusers, \r\n            addusers, delusers, alterusers, startdevice, deldevice)\r\n    VALUES ('" + ds.Rows[0]["id"].ToString() + "'," + str + ");");
                    if (dt == null)
                    {
                        // Необходимо удалить запись в User, так как транзакции не поддерживается
                        dt = db.Query("DELETE FROM \"User\" WHERE \"id\"=" + ds.Rows[0]["id"].ToString());
                        System.Windows.MessageBox.Show("Ошибка при добавлении привелегий пользователя");
                        return;
                    }

                    // Уведомление сервера о создании пользователя
                    RMIServer.UserAdded(wnd.Login);

                    // Reloads both user lists so the new row appears.
                    RefreshUsers();
                    UserEvent(MyUserId, "Создание пользователя " + wnd.Login + "(" + wnd.Name + ")");
                }
            }
        }

        /// <summary>
        /// Starts the selected device on the server from a separate MTA thread so the UI does not
        /// wait for the call; any error box is shown from that thread. The UserEvent entry is
        /// written before the call, so it is recorded whether or not the start succeeds.
        /// </summary>
        private void StartDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (tabControl1.SelectedIndex == 0) // Устройства
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "startdevice"))
                    return;

                int ind = _DevicesList.SelectedIndex;
                if (ind == -1)
                {
                    System.Windows.MessageBox.Show("Устройство не выбрано");
                    return;
                }
                // Device is captured by the thread lambda, so the name sent is the one selected at
                // click time.
                ActivityMonitor01.ServerRMIDefs.ServerDevice Device = (ActivityMonitor01.ServerRMIDefs.ServerDevice)(_DevicesList.Items[ind]);

                UserEvent(MyUserId, "Запуск устройства " + Device.Name);
                Thread th = new Thread(delegate ()
                {
                    int err = RMIServer.StartDevice(Device.Name);
                    if (err != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(err));
                    }
                });
                th.SetApartmentState(ApartmentState.MTA);
                th.Start();
            }
        }

        /// <summary>
        /// Same flow as StartDeviceBtn_Click, gated on stopdevice and calling StopDevice; the event
        /// is likewise written before the call.
        /// </summary>
        private void StopDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (tabControl1.SelectedIndex == 0) // Устройства
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "stopdevice"))
                    return;

                int ind = _DevicesList.SelectedIndex;
                if (ind == -1)
                {
                    System.Windows.MessageBox.Show("Устройство не выбрано");
                    return;
                }

                ActivityMonitor01.ServerRMIDefs.ServerDevice Device = (ActivityMonitor01.ServerRMIDefs.ServerDevice)(_DevicesList.Items[ind]);

                UserEvent(MyUserId, "Останов устройства " + Device.Name);

                Thread th = new Thread(delegate ()
                {
                    int err = RMIServer.StopDevice(Device.Name);
                    if (err != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(err));
                    }
                });
                th.SetApartmentState(ApartmentState.MTA);
                th.Start();
            }
        }

        /// <summary>
        /// On the devices tab, asks the server to delete the selected device on a worker thread and
        /// collapses all property panels. This handler does not touch DevicesList; the entry is
        /// removed by OnDeviceDeletedNotification if a delete notification comes in. On the users
        /// tab, after confirmation, deletes the user's ACE rows, then the UserPrevs row, then the
        /// User row, stopping at the first failed query.
        /// </summary>
        private void DelDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (tabControl1.SelectedIndex == 0) // Устройства
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "deldevice"))
                    return;

                int ind = _DevicesList.SelectedIndex;
                if (ind == -1)
                {
                    System.Windows.MessageBox.Show("Устройство не выбрано");
                    return;
                }

                ActivityMonitor01.ServerRMIDefs.ServerDevice Device = (ActivityMonitor01.ServerRMIDefs.ServerDevice)(_DevicesList.Items[ind]);


                Thread th = new Thread(delegate ()
                {
                    int err = RMIServer.DeleteDevice(Device.Name);
                    if (err != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(err));
                    }
                });
                th.SetApartmentState(ApartmentState.MTA);
                th.Start();

                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

                UserEvent(MyUserId, "Удаление устройства " + Device.Name);

            }
            if (tabControl1.SelectedIndex == 1) // Пользователи
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "delusers"))
                    return;

                int id = UsersList.SelectedIndex;
                if (id == -1)
                {
                    System.Windows.MessageBox.Show("Пользователь не выбран");
                    return;
                }

                // The UsersList index is used directly as a row index into the bound DataTable,
                // which relies on the list showing the table's rows in their stored order.
                DataTable UsersDT = (DataTable)UsersList.DataContext;

                // Проверяем индекс пользовтеля внутри базы
                // Удаляем запись из таблицы User    
                string UserLogin = UsersDT.Rows[id]["Login"].ToString();
                if (System.Windows.MessageBox.Show("Вы действительно хотите удалить пользователя " + UserLogin + " (" + UsersDT.Rows[id]["Name"].ToString() + ")?", "Внимание", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }

                // Rows that refer to the user go first and the User row goes last. A null result
                // stops the sequence, and deletions already made stay done.
                DataTable dt1 = db.Query("DELETE FROM \"ACE\" WHERE \"User_id\"=" + UsersDT.Rows[id]["id"]);
                if (dt1 == null)
                {
                    System.Windows.MessageBox.Show("Ошибка при удалении пользователя");
                    return;
                }

                DataTable dt2 = db.Query("DELETE FROM \"UserPrevs\" WHERE \"User_id\"=" + UsersDT.Rows[id]["id"]);
                if (dt2 == null)
                {
                    System.Windows.MessageBox.Show("Ошибка при удалении пользователя");
                    return;
                }

                DataTable dt = db.Query("DELETE FROM \"User\" WHERE \"id\"=" + UsersDT.Rows[id]["id"]);
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("При удалении пользователя возникла ошибка", "Внимание");
                    return;
                }

                // The log text is read from the old table before RefreshUsers replaces it.
                UserEvent(MyUserId, "Удаление пользователя " + UserLogin + " (" + UsersDT.Rows[id]["Name"].ToString() + ")");
                // UserRemoved and the reload run on a worker thread; RefreshUsers reaches the
                // controls through Dispatcher.Invoke.
                Thread th = new Thread(delegate ()
                {
                    // Уведомление сервера о удалении пользователя
                    RMIServer.UserRemoved(UserLogin);

                    RefreshUsers();
                });
                th.SetApartmentState(ApartmentState.MTA);
                th.Start();

            }
        }

        /// <summary>
        /// Applies the edits of the selected tab, chosen by tab index. Index 0 sends a device
        /// configuration XML to the server; 1 writes the user's name, flags and group rights to the
        /// database; 2 sends the log masks; 4 sends the dialing schedule and task steps. Index 3
        /// and any other index do nothing here. Server calls run on worker threads, and the
        /// branches record UserEvent entries for what they change.
        /// </summary>
        private void ApplyDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            // Изменение параметров устройства

            if (tabControl1.SelectedIndex == 0) // Устройства
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "changedevice"))
                    return;

                int ind = _DevicesList.SelectedIndex;
                if (ind == -1)
                {
                    System.Windows.MessageBox.Show("Устройство не выбрано");
                    return;
                }

                ActivityMonitor01.ServerRMIDefs.ServerDevice CDevice = (ActivityMonitor01.ServerRMIDefs.ServerDevice)(_DevicesList.Items[ind]);

                string DeviceString = "";

                switch (CDevice.Type)
                {
                    case 2: // TCP
                        {
                            if (TCPNameEdt.Text == "")
                            {
                                System.Windows.MessageBox.Show("Не указано имя устройства");
                                return;
                            }

                            // The config XML keeps the current name in the name attribute and the
                            // edited one in newname; OnDeviceConfigNotification later renames the
                            // local entry to NewName. The port element is left out when the port
                            // box is empty.
                            if (TCPPortEdt.Text != "")
                            {
                                DeviceString = string.Format("<config name=\"{0}\" type=\"2\"><port>{1}</port><newname>{2}</newname></config>", CDevice.Name, TCPPortEdt.Text, TCPNameEdt.Text);
                            }
                            else
                            {
                                DeviceString = string.Format("<config name=\"{0}\" type=\"2\"><newname>{1}</newname></config>", CDevice.Name, TCPNameEdt.Text);
                            }

                            break;
                        }
                    case 3: // Модем
                        {
                            if (ModemNameEdt.Text == "")
                            {
                                System.Windows.MessageBox.Show("Не указано имя устройства");
                                return;
                            }

                            string inits = "";

                            for (int i = 0; i < listBox1.Items.Count; i++)
                            {
                                TextBox te = (TextBox)((ListBoxItem)listBox1.Items[i]).Content;

                                if (te.Text != "")
                                {
                                    // Each non-empty init line is wrapped in CDATA, so characters
                                    // such as < or & in modem commands stay literal.
                                    inits += string.Format("<init><![CDATA[{0}]]></init>\n", te.Text);
                                }
                            }

                            // Conversions mirror DevicesList_SelectionChanged: data bits are sent
                            // as index + 5 (index 3 sends 8), stop bits and parity as raw indexes,
                            // and port and speed as the combo text.
                            DeviceString = string.Format("<config name=\"{0}\" type=\"3\"><port>{1}</port><speed>{2}</speed><databits>{3}</databits><stopbits>{4}</stopbits><parity>{5}</parity>{6}<newname>{7}</newname></config>",
                                CDevice.Name, ModemPortCombo.Text, ModemSpeedCombo.Text, ModemDataBitsCombo.SelectedIndex + 5, ModemStopBitsCombo.SelectedIndex, ModemParityCombo.SelectedIndex, inits, ModemNameEdt.Text);

                            break;
                        }

                    case 4: // USB
                        {
                            if (USBNameEdt.Text == "")
                            {
                                System.Windows.MessageBox.Show("Не указано имя устройства");
                                return;
                            }

                            DeviceString = string.Format("<config name=\"{0}\" type=\"4\"><newname>{1}</newname></config>", CDevice.Name, USBNameEdt.Text);

                            break;
                        }
                }

                // Выполнение конфигурации устройства в потоке
                Thread th = new Thread(delegate ()
                {
                    // DeviceString is fully built before the thread starts, so the worker only
                    // reads it.
                    int err = RMIServer.ConfigDevice(DeviceString);
                    if (err != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(err));
                    }
                });
                th.SetApartmentState(ApartmentState.MTA);
                th.Start();
                UserEvent(MyUserId, "Изменение параметров устройсва" + CDevice.Name + "(" + CDevice.NewName + ")");
            }
            if (tabControl1.SelectedIndex == 1) // Пользователи
            {
                if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "alterusers"))
                    return;

                // Изменение параметра пользователя
                int id = UsersList.SelectedIndex;
                if (id == -1)
                {
                    System.Windows.MessageBox.Show("Пользователь не выбран");
                    return;
                }
                DataTable UsersDT = (DataTable)UsersList.DataContext;

                // Проверка различных параметров
                bool cash = false;
                // cash marks a change of login or display name. pcash marks a change of any of the
                // thirteen device, connection and user flags compared with the stored UserPrevs
                // row. Name changes are logged as soon as they are detected, before the update
                // runs.
                bool pcash = false;

                if (LoginEdt.Text != UsersDT.Rows[id]["Login"].ToString())
                {
                    cash = true;
                    UserEvent(MyUserId, "Изменение имени пользователя " + LoginEdt.Text + " (" + UsersDT.Rows[id]["Login"].ToString() + ")");
                }
                if (textBox1.Text != UsersDT.Rows[id]["Name"].ToString())
                {
                    cash = true;
                    UserEvent(MyUserId, "Изменение имени пользователя " + textBox1.Text + " (" + UsersDT.Rows[id]["Name"].ToString() + ")");
                }

                // Read without a null or row-count check, so the user must have a UserPrevs row.
                DataTable old_perm = db.Query("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=" + UsersDT.Rows[id]["id"].ToString());

                if (adddevice.IsChecked != (old_perm.Rows[0]["adddevice"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (deldevice.IsChecked != (old_perm.Rows[0]["deldevice"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (startdevice.IsChecked != (old_perm.Rows[0]["startdevice"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (stopdevice.IsChecked != (old_perm.Rows[0]["stopdevice"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (listdevices.IsChecked != (old_perm.Rows[0]["listdevices"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (configdevices.IsChecked != (old_perm.Rows[0]["changedevice"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (addconns.IsChecked != (old_perm.Rows[0]["addconns"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (listconns.IsChecked != (old_perm.Rows[0]["listconns"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (delconns.IsChecked != (old_perm.Rows[0]["delconns"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (listusers.IsChecked != (old_perm.Rows[0]["listusers"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (addusers.IsChecked != (old_perm.Rows[0]["addusers"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (delusers.IsChecked != (old_perm.Rows[0]["delusers"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }
                if (configusers.IsChecked != (old_perm.Rows[0]["alterusers"].ToString() == "1" ? true : false))
                {
                    pcash = true;
                }

                // Операции
                if (cash)
                {
                    if (LoginEdt.Text == "")
                    {
                        System.Windows.MessageBox.Show("Имя пользователя не может быть пустым");
                        return;
                    }

                    // Изменяемм параметры в User
                    DataTable dt11 = db.Query("UPDATE \"User\" SET \"Login\"='" + SqlText(LoginEdt.Text) + "', \"Name\"='" + SqlText(textBox1.Text) + "' WHERE \"id\"=" + UsersDT.Rows[id]["id"].ToString());
                    if (dt11 == null)
                    {
                        System.Windows.MessageBox.Show("Ошибка при изменении параметров пользователя");
                        return;
                    }
                }
                if (pcash)
                {
                    // Writes all thirteen checkbox flags plus usemodule, which is always set to 1.
                    // useconn and settask are not part of this update and keep their stored
                    // values.
                    DataTable dt22 = db.Query("UPDATE \"UserPrevs\" SET \"adddevice\"=" + (adddevice.IsChecked == true ? 1 : 0) + ", listdevices=" + (listdevices.IsChecked == true ? 1 : 0) + ", stopdevice=" + (stopdevice.IsChecked == true ? 1 : 0) + ", changedevice=" + (configdevices.IsChecked == true ? 1 : 0) + ", listconns=" + (listconns.IsChecked == true ? 1 : 0) + ", addconns=" + (addconns.IsChecked == true ? 1 : 0) + ", delconns=" + (delconns.IsChecked == true ? 1 : 0) + ", usemodule=1, listusers=" + (listusers.IsChecked == true ? 1 : 0) + ", addusers=" + (addusers.IsChecked == true ? 1 : 0) + ", delusers=" + (delusers.IsChecked == true ? 1 : 0) + ", alterusers=" + (configusers.IsChecked == true ? 1 : 0) + ", startdevice=" + (startdevice.IsChecked == true ? 1 : 0) + ", deldevice=" + (deldevice.IsChecked == true ? 1 : 0) + " WHERE \"User_id\"=" + UsersDT.Rows[id]["id"].ToString());
                    if (dt22 == null)
                    {
                        System.Windows.MessageBox.Show("Ошибка при изменении прав пользователя");
                        return;
                    }

                    UserEvent(MyUserId, "Изменение привелегий пользователя " + LoginEdt.Text);
                }
                // Group rights are saved only when a rights combo has changed since the last group
                // or category selection, and only for the group selected now. PermsList rows 0 to
                // 3 hold select, insert, delete and alter, as built by RefreshPermissions.
                if (Dirty_UserGroupRights)
                {
                    // Выбранная в данный момент группа
                    TreeViewItem item = (TreeViewItem)(GroupTree.SelectedItem);
                    if (item == null)
                    {
                        System.Windows.MessageBox.Show("Группа не выбрана");
                        return;
                    }
                    DataTable aceds = db.Query("SELECT * FROM \"ACE\" WHERE \"User_id\"=" + UsersDT.Rows[id]["id"].ToString() + " AND \"Group_id\"=" + item.Tag);
                    if (aceds == null)
                    {
                        System.Windows.MessageBox.Show("Ошибка при обращении к базеданных");
                        return;
                    }
                    // With no ACE row yet for this user and group, a new one is inserted with a
                    // null Role_id and Element_id; otherwise the first existing row is updated.
                    if (aceds.Rows.Count == 0)
                    {
                        // Добавляем ACE для пользователя

                        DataTable nacedt = db.Query("INSERT INTO \"ACE\"(\"User_id\", \"Role_id\", \"rSelect\", \"rInsert\", \"rDelete\", \"rAlter\", \"Group_id\", \"Element_id\")VALUES (" + UsersDT.Rows[id]["id"].ToString() + ", NULL," + ((PermRecord)(PermsList.Items[0])).Permission + "," + ((PermRecord)(PermsList.Items[1])).Permission + "," + ((PermRecord)(PermsList.Items[2])).Permission + "," + ((PermRecord)(PermsList.Items[3])).Permission + ", " + item.Tag + ", NULL)");
                        if (nacedt == null)
                        {
                            System.Windows.MessageBox.Show("Ошибка при добавлении прав доступа к группе");
                            return;
                        }

                    }
                    else
                    {
                        DataTable acedt = db.Query("UPDATE \"ACE\" SET \"User_id\"=" + UsersDT.Rows[id]["id"].ToString() + ", \"rSelect\"=" + ((PermRecord)(PermsList.Items[0])).Permission + ", \"rInsert\"=" + ((PermRecord)(PermsList.Items[1])).Permission + ", \"rDelete\"=" + ((PermRecord)(PermsList.Items[2])).Permission + ", \"rAlter\"=" + ((PermRecord)(PermsList.Items[3])).Permission + " WHERE \"id\"=" + aceds.Rows[0]["id"].ToString());
                        if (acedt == null)
                        {
                            System.Windows.MessageBox.Show("Ошибка при изменении прав доступа к группе");
                            return;
                        }
                    }

                    UserEvent(MyUserId, "Изменение прав пользователя " + LoginEdt.Text);
                }

                // Обновление в таблице
                UsersDT.Rows[id]["Login"] = LoginEdt.Text;
                // The edited login and name are written into the local table so the list shows
                // them without a reload.
                UsersDT.Rows[id]["Name"] = textBox1.Text;
            }

            if (tabControl1.SelectedIndex == 2) // Лог
            {
                // Запрос параметров журнала протоколирования и заполнение полей
                string serverstr = "";
                string connectionstr = "";
                string dbstr = "";
                string str = "";

                // Builds one mask per row in the fixed letter order n, e, w, s, i, c. A row with
                // Notify and Error on gives "ne", and a row with nothing on gives an empty mask.
                for (int i = 0; i < 3; i++)
                {
                    SysLogListItem it = (SysLogListItem)(SysLogParams.Items[i]);

                    str = "";

                    if (it.Notify == true)
                    {
                        str += "n";
                    }
                    if (it.Error == true)
                    {
                        str += "e";
                    }
                    if (it.Warning == true)
                    {
                        str += "w";
                    }
                    if (it.Stage == true)
                    {
                        str += "s";
                    }
                    if (it.IO == true)
                    {
                        str += "i";
                    }
                    if (it.Cycle == true)
                    {
                        str += "c";
                    }

                    switch (i)
                    {
                        case 0:
                            {
                                serverstr = str;
                                break;
                            }
                        case 1:
                            {
                                connectionstr = str;
                                break;
                            }
                        case 2:
                            {
                                dbstr = str;
                                break;
                            }
                    }
                }

                Thread th = new Thread(delegate ()
                {
                    // Each row's mask goes to every subsystem it was built from at load time: the
                    // server mask to the first two arguments, the connection mask to the next
                    // three and the database mask to the last two.
                    int errn = RMIServer.SetSysLog(serverstr, serverstr, connectionstr, connectionstr, connectionstr, dbstr, dbstr);
                    if (errn != 0)
                    {
                        System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(errn));
                    }
                });
                th.Start();
                UserEvent(MyUserId, "Изменение параметров протоколировния");
            }

            if (tabControl1.SelectedIndex == 4) // НСД
            {
                // The schedule type is the combo index, the same value that GetRedial filled it
                // from.
                uint Type = (uint)NSDTypeCombo.SelectedIndex;
                uint Hour, Min, Duration, Interval;
                // All four boxes must parse as unsigned integers, even those that
                // NSDTypeCombo_SelectionChanged has disabled.
                if (!uint.TryParse(NSDHourEdt.Text, out Hour) || !uint.TryParse(NSDMinEdt.Text, out Min) || !uint.TryParse(NSDDurationEdt.Text, out Duration) || !uint.TryParse(NSDIntervalEdt.Text, out Interval))
                {
                    System.Windows.MessageBox.Show("Не верный формат числа в параметрах времени соединения");
                    return;
                }
                // Checkbox states are read here on the UI thread, because WPF controls cannot be
                // read from the worker thread that sends them.
                bool CheckSerialCheck_IsChecked = CheckSerialCheck.IsChecked == true;
                bool CheckDateTimeCheck_IsChecked = CheckDateTimeCheck.IsChecked == true;

                Thread th = new Thread(delegate ()
                {
                    // The results of both calls are ignored, so no error is shown if the server
                    // rejects them.
                    RMIServer.SetRedial(Type, Hour, Min, Duration, Interval);
                    RMIServer.SetTaskSteps(CheckSerialCheck_IsChecked ? (uint)1 : (uint)0, CheckDateTimeCheck_IsChecked ? (uint)1 : (uint)0);
                });
                th.Start();
                UserEvent(MyUserId, "Изменение параметров времени соединения контроллеров");
            }
        }

        /// <summary>
        /// Fills the user editor from the selected row. It loads the login and name, a role combo
        /// built from the Role table, and the thirteen flag checkboxes from UserPrevs. It also
        /// fills the category combo, whose selection in turn loads the group tree. With no
        /// selection every editor is cleared. The row index is used directly into the DataTable
        /// behind UsersList.
        /// </summary>
        private void UsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int id = UsersList.SelectedIndex;
            if (id == -1)
            {
                LoginEdt.Text = "";
                textBox1.Text = "";

                RoleCombo.Items.Clear();
                RoleCombo.Items.Refresh();

                adddevice.IsChecked = false;
                deldevice.IsChecked = false;
                startdevice.IsChecked = false;
                stopdevice.IsChecked = false;
                listdevices.IsChecked = false;
                configdevices.IsChecked = false;
                addconns.IsChecked = false;
                listconns.IsChecked = false;
                delconns.IsChecked = false;
                listusers.IsChecked = false;
                addusers.IsChecked = false;
                delusers.IsChecked = false;
                configusers.IsChecked = false;

                CatCombo.Items.Clear();
                CatCombo.Items.Refresh();

                GroupTree.Items.Clear();
                GroupTree.Items.Refresh();

                return;
            }

            DataTable UsersDt = (DataTable)UsersList.DataContext;

            // Read without a null check; the selected user must have a UserPrevs row, because
            // Rows[0] is used below.
            DataTable perms = db.Query("SELECT * FROM \"UserPrevs\" WHERE \"User_id\"=" + UsersDt.Rows[id]["id"]);

            LoginEdt.Text = UsersDt.Rows[id]["Login"].ToString();
            textBox1.Text = UsersDt.Rows[id]["Name"].ToString();

            RoleCombo.Items.Clear();
            DataTable dt1 = db.Query("SELECT * FROM \"Role\"");
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                ComboBoxItem it = new ComboBoxItem();
                it.Content = dt1.Rows[i]["Name"].ToString();
                it.Tag = int.Parse(dt1.Rows[i]["id"].ToString());
                RoleCombo.Items.Add(it);
                if (dt1.Rows[i]["id"].ToString() == UsersDt.Rows[id]["Role_id"].ToString())
                {
                    // Setting SelectedIndex raises RoleCombo_SelectionChanged, which returns early
                    // here because the selected role equals the stored Role_id.
                    RoleCombo.SelectedIndex = i;
                }
            }

            adddevice.IsChecked = false;
            deldevice.IsChecked = false;
            startdevice.IsChecked = false;
            stopdevice.IsChecked = false;
            listdevices.IsChecked = false;
            configdevices.IsChecked = false;
            addconns.IsChecked = false;
            listconns.IsChecked = false;
            delconns.IsChecked = false;
            listusers.IsChecked = false;
            addusers.IsChecked = false;
            delusers.IsChecked = false;
            configusers.IsChecked = false;

            if (perms.Rows[0]["adddevice"].ToString() == "1")
            {
                adddevice.IsChecked = true;
            }
            if (perms.Rows[0]["deldevice"].ToString() == "1")
            {
                deldevice.IsChecked = true;
            }
            if (perms.Rows[0]["startdevice"].ToString() == "1")
            {
                startdevice.IsChecked = true;
            }
            if (perms.Rows[0]["stopdevice"].ToString() == "1")
            {
                stopdevice.IsChecked = true;
            }
            if (perms.Rows[0]["listdevices"].ToString() == "1")
            {
                listdevices.IsChecked = true;
            }
            if (perms.Rows[0]["changedevice"].ToString() == "1")
            {
                configdevices.IsChecked = true;
            }
            if (perms.Rows[0]["addconns"].ToString() == "1")
            {
                addconns.IsChecked = true;
            }
            if (perms.Rows[0]["listconns"].ToString() == "1")
            {
                listconns.IsChecked = true;
            }
            if (perms.Rows[0]["delconns"].ToString() == "1")
            {
                delconns.IsChecked = true;
            }
            if (perms.Rows[0]["listusers"].ToString() == "1")
            {
                listusers.IsChecked = true;
            }
            if (perms.Rows[0]["addusers"].ToString() == "1")
            {
                addusers.IsChecked = true;
            }
            if (perms.Rows[0]["delusers"].ToString() == "1")
            {
                delusers.IsChecked = true;
            }
            if (perms.Rows[0]["alterusers"].ToString() == "1")
            {
                configusers.IsChecked = true;
            }

            DataTable dt = db.Query("SELECT * FROM \"Category\"");
            CatCombo.Items.Clear();
            // The category with id 2 is preselected when present; otherwise SelectId stays 0 and
            // the first category is chosen.
            int SelectId = 0;
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ComboBoxItem it = new ComboBoxItem();
                it.Content = dt.Rows[i]["Name"].ToString();
                it.Tag = int.Parse(dt.Rows[i]["id"].ToString());
                int IndexVar = CatCombo.Items.Add(it);
                if ((int)it.Tag == 2)
                {
                    SelectId = IndexVar;
                }
            }
            CatCombo.Items.Refresh();
            // Clear has just removed the old selection, so this test holds. Setting SelectedIndex
            // then raises CatCombo_SelectionChanged, which loads the group tree.
            if (CatCombo.SelectedIndex == -1)
            {
                CatCombo.SelectedIndex = SelectId;
            }
        }
        /// <summary>
        /// Rebuilds GroupTree for one category inside a modal notice, using the wait-then-Invoke
        /// pattern. Each group row carries its parent id, taken from Group_Group rows with Relation
        /// 0. Rows without a parent become top-level items, and RefreshGroup attaches their
        /// descendants. The scalar subquery expects at most one such parent row per group.
        /// </summary>
        public bool RefreshCategoryGroups(int Category_id)
        {
            ProcessNotifyWnd wnd = new ProcessNotifyWnd();
            wnd.Message.Text = "Обновление дерева групп ...";
            Thread th = new Thread(delegate ()
            {
                // Лучше подождать!
                Thread.Sleep(1000);

                this.Dispatcher.Invoke((MethodInvoker)(() =>
                {
                    GroupTree.Items.Clear();
                    // Прицепляем к таблице класификации
                    DataTable t1 = db.Query("SELECT \"id\", \"Name\", (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"Group_Group\".\"SubGroup_id\"=\"Group\".\"id\" AND \"Group_Group\".\"Relation\"=0) AS \"Parent\" FROM \"Group\" WHERE \"Category_id\"=" + Category_id + " ORDER BY \"Name\"");
                    for (int i = 0; i < t1.Rows.Count; i++)
                    {
                        // A null Parent reads as an empty string through ToString, and that marks
                        // a top-level group.
                        if (t1.Rows[i]["Parent"].ToString() == "")
                        {
                            // Добавляем Item
                            TreeViewItem it = new TreeViewItem();
                            it.Header = t1.Rows[i]["Name"];
                            it.Tag = int.Parse(t1.Rows[i]["id"].ToString());
                            // Тут нет быстрого массового поиска. Поэтому формируем временную таблицу для ускорения
                            t1.Rows.RemoveAt(i);
                            // Removing the row shifts the rest down, so the scan restarts: -1
                            // becomes 0 after the loop's increment. Only top-level rows are
                            // removed, which keeps them from being matched again.
                            i = -1; // В начнало
                            RefreshGroup(it, (int)it.Tag, t1);
                            GroupTree.Items.Add(it);
                        }
                    }
                    GroupTree.Items.Refresh();
                    wnd.Close();
                }));
            });
            th.Start();
            wnd.ShowDialog();


            return true;
        }

        /// <summary>
        /// Adds as children of root every row whose Parent equals id, building each child's own
        /// subtree first. It scans the whole table at each level and removes nothing, so parent
        /// links must not form a cycle or the recursion never ends. Top-level rows have an empty
        /// Parent and never match.
        /// </summary>
        public bool RefreshGroup(TreeViewItem root, int id, DataTable Rootds)
        {
            DataTable ds = Rootds;
            string stid = id.ToString();
            for (int i = 0; i < ds.Rows.Count; i++)
            {
                if (ds.Rows[i]["Parent"].ToString() == stid)
                {
                    // Добавляем Item
                    TreeViewItem it = new TreeViewItem();
                    it.Header = ds.Rows[i]["Name"];
                    it.Tag = int.Parse(ds.Rows[i]["id"].ToString());
                    RefreshGroup(it, (int)it.Tag, ds);
                    // Рекурсия
                    root.Items.Add(it);
                }
            }
            return true;
        }

        /// <summary>
        /// Any category change drops the pending group-rights edit and the shown permissions before
        /// the new tree is loaded.
        /// </summary>
        private void CatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PermsList.Items.Clear();
            Dirty_UserGroupRights = false;
            PermsList.Items.Refresh();

            if (CatCombo.SelectedIndex == -1)
                return;

            int Category_id = (int)(((ComboBoxItem)(CatCombo.SelectedItem)).Tag);

            RefreshCategoryGroups(Category_id);
        }
        /// <summary>
        /// Loads the rights of the selected user for the selected group, passing the user's id and
        /// Role_id from the UsersList table.
        /// </summary>
        private void GroupTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Выбор в дереве групп
            int id = UsersList.SelectedIndex;

            DataTable UsersDt = (DataTable)UsersList.DataContext;

            TreeViewItem it = (TreeViewItem)(GroupTree.SelectedItem);
            if (it == null)
                return;

            RefreshPermissions((int)it.Tag, int.Parse(UsersDt.Rows[id]["id"].ToString()), int.Parse(UsersDt.Rows[id]["Role_id"].ToString()));
        }

        /// <summary>
        /// Shows four rights rows, select, insert, delete and alter in that order, each starting at
        /// 0 with the "by default" description. ACE rows for the user on this group or a direct
        /// super group, plus any ACE row of the user's role, raise each right to the highest value
        /// found. Original is kept equal to Permission so that ComboBox_SelectionChanged can spot
        /// later edits. The pending-edit flag is reset.
        /// </summary>
        public bool RefreshPermissions(int Group_id, int User_id, int UserRole_id)
        {
            // Запрос прав для группы и пользователя
            // Права родительской группы не учитываются

            PermsList.Items.Clear();
            Dirty_UserGroupRights = false;

            PermRecord sel = new PermRecord();
            sel.ActionCode = 0;
            sel.Action = "просмотр";
            sel.Original = 0;
            sel.Permission = 0;
            sel.Description = "по умолчанию";

            PermRecord ins = new PermRecord();
            ins.ActionCode = 1;
            ins.Action = "создание";
            ins.Original = 0;
            ins.Permission = 0;
            ins.Description = "по умолчанию";

            PermRecord del = new PermRecord();
            del.ActionCode = 2;
            del.Action = "удаление";
            del.Original = 0;
            del.Permission = 0;
            del.Description = "по умолчанию";

            PermRecord alt = new PermRecord();
            alt.ActionCode = 3;
            alt.Action = "редактирование";
            alt.Original = 0;
            alt.Permission = 0;
            alt.Description = "по умолчанию";

            // Рекурсивно!!!
            DataTable acedt = db.Query("SELECT * FROM \"ACE\" WHERE (\"User_id\"=" + User_id + " AND (\"Group_id\" IN (SELECT \"SuperGroup_id\" FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + Group_id + ") OR \"Group_id\"=" + Group_id + ")) OR \"Role_id\"=" + UserRole_id);
            // In the query the final OR binds last: user rows for the group or its direct parents,
            // or role rows for any group. Only one level of Group_Group is followed.
            for (int i = 0; i < acedt.Rows.Count; i++)
            {
                // A row owned by the user clears the default text on all four rights, even rights
                // that the row does not raise.
                if (acedt.Rows[i]["User_id"].ToString() != "")
                {
                    // То описание не срабатывает для доступа из-за роли
                    sel.Description = "";
                    ins.Description = "";
                    del.Description = "";
                    alt.Description = "";
                }

                // The test uses >=, so a later row with an equal value still takes over and can
                // replace the description. Example: a role row with rSelect 1 and a user row on a
                // parent group with rSelect 2 leave select at 2, described as inherited from that
                // parent's name.
                if (int.Parse(acedt.Rows[i]["rSelect"].ToString()) >= sel.Permission)
                {
                    sel.Permission = int.Parse(acedt.Rows[i]["rSelect"].ToString());
                    sel.Original = sel.Permission;

                    // Определяем группу
                    string GrId = acedt.Rows[i]["Group_id"].ToString();
                    if (GrId != "" && GrId != Group_id.ToString())
                    {
                        // The group name is looked up for each matching row; the group must exist,
                        // since Rows[0] is read.
                        DataTable grubdt = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=" + GrId);
                        sel.Description = "унаследовано от " + grubdt.Rows[0]["Name"];
                    }
                }

                if (int.Parse(acedt.Rows[i]["rInsert"].ToString()) >= ins.Permission)
                {
                    ins.Permission = int.Parse(acedt.Rows[i]["rInsert"].ToString());
                    ins.Original = ins.Permission;

                    // Определяем группу
                    string GrId = acedt.Rows[i]["Group_id"].ToString();
                    if (GrId != "" && GrId != Group_id.ToString())
                    {
                        DataTable grubdt = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=" + GrId);
                        ins.Description = "унаследовано от " + grubdt.Rows[0]["Name"];
                    }
                }
                // del
                if (int.Parse(acedt.Rows[i]["rDelete"].ToString()) >= del.Permission)
                {
                    del.Permission = int.Parse(acedt.Rows[i]["rDelete"].ToString());
                    del.Original = del.Permission;

                    // Определяем группу
                    string GrId = acedt.Rows[i]["Group_id"].ToString();
                    if (GrId != "" && GrId != Group_id.ToString())
                    {
                        DataTable grubdt = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=" + GrId);
                        del.Description = "унаследовано от " + grubdt.Rows[0]["Name"];
                    }
                }
                // alt
                if (int.Parse(acedt.Rows[i]["rAlter"].ToString()) >= alt.Permission)
                {
                    alt.Permission = int.Parse(acedt.Rows[i]["rAlter"].ToString());
                    alt.Original = alt.Permission;

                    // Определяем группу
                    string GrId = acedt.Rows[i]["Group_id"].ToString();
                    if (GrId != "" && GrId != Group_id.ToString())
                    {
                        DataTable grubdt = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=" + GrId);
                        alt.Description = "унаследовано от " + grubdt.Rows[0]["Name"];
                    }
                }
            }

            PermsList.Items.Add(sel);
            PermsList.Items.Add(ins);
            PermsList.Items.Add(del);
            PermsList.Items.Add(alt);
            PermsList.Items.Refresh();

            return true;
        }

        /// <summary>
        /// Runs when a rights combo inside PermsList changes. The combo is found as the Parent of
        /// the added ComboBoxItem, and its Tag is used as the row index. If that record's
        /// Permission now differs from Original, the edit is marked pending for
        /// ApplyDeviceBtn_Click, Original is moved to the new value and the description is cleared.
        /// Removing and re-inserting the record makes the list show the new text. AddedItems must
        /// hold at least one item.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int id = (int)(((ComboBox)(((ComboBoxItem)(e.AddedItems[0])).Parent)).Tag);
            PermRecord rec = (PermRecord)(PermsList.Items[id]);

            // Проверка
            if (rec.Original != rec.Permission)
            {
                Dirty_UserGroupRights = true;

                PermsList.Items.RemoveAt(id);
                rec.Original = rec.Permission;
                rec.Description = "";

                PermsList.Items.Insert(id, rec);
            }
        }
        /// <summary>
        /// Changes a user's role in the database immediately, after an alterusers check and a
        /// confirmation. The early return when the new id equals the stored Role_id also covers
        /// selections made in code, including the rollbacks below. Those rollbacks set
        /// SelectedIndex back to the old role and so re-enter this handler.
        /// </summary>
        private void RoleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i1 = RoleCombo.SelectedIndex;
            if (i1 == -1)
                return;

            int i2 = UsersList.SelectedIndex;
            if (i2 == -1)
                return;

            DataTable UsersDT = (DataTable)UsersList.DataContext;

            int oldid = int.Parse(UsersDT.Rows[i2]["Role_id"].ToString());
            int newid = (int)((ComboBoxItem)RoleCombo.SelectedItem).Tag;
            if (oldid == newid)
                return;

            // Проверка разрешений на изменение роли
            if (!GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "alterusers"))
            {
                // Нет прав

                // Откатываем изменения
                System.Windows.MessageBox.Show("Нет прав");
                for (int i = 0; i < RoleCombo.Items.Count; i++)
                {
                    ComboBoxItem it2 = (ComboBoxItem)(RoleCombo.Items[i]);
                    if ((int)it2.Tag == oldid)
                    {
                        RoleCombo.SelectedIndex = i;
                    }
                }
                return;
            }


            // Вопрос описания
            if (MessageBox.Show("Изменение роли пользователя влияет на другие разрешения, поэтому, применить это изменение необходимо немедленно. Вы хотите продолжить?", "Внимание", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                for (int i = 0; i < RoleCombo.Items.Count; i++)
                {
                    ComboBoxItem it2 = (ComboBoxItem)(RoleCombo.Items[i]);
                    if ((int)it2.Tag == oldid)
                    {
                        RoleCombo.SelectedIndex = i;
                    }
                }
                return;
            }

            // Подтвержено
            DataTable dt = db.Query("UPDATE \"User\" SET \"Role_id\"=" + newid + " WHERE \"id\"=" + UsersDT.Rows[i2]["id"].ToString());
            // Only the User row changes; the UserPrevs flags keep their values. RefreshUsers below
            // reloads the lists so that the new Role_id is read back.
            if (dt == null)
            {
                System.Windows.MessageBox.Show("Ошибка обращения к базе данных при изменении роли пользователя");
                return;
            }

            // Перечитываем данные о пользователях
            RefreshUsers();
        }

        /// <summary>
        /// Users may change their own password without alterusers; changing anyone else's needs it.
        /// ChangePasswordWnd gets Mode 1 when the logged-in user's Role_id is not 0, along with the
        /// target user id, the database helper and this window.
        /// </summary>
        private void ChangePasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            int ind = UsersList.SelectedIndex;
            if (ind == -1)
                return;
            DataTable dt = (DataTable)UsersList.DataContext;

            // Проверка прав
            if ((dt.Rows[ind]["Login"].ToString() != JaldeZa.Properties.Settings.Default.ServerUserName) && !GetPrev(JaldeZa.Properties.Settings.Default.ServerUserName, "alterusers"))
            {
                System.Windows.MessageBox.Show("Нет прав");
                return;
            }


            ChangePasswordWnd wnd = new ChangePasswordWnd();

            // Определяем Id роли
            DataTable dt0 = db.Query("SELECT * FROM \"User\" WHERE \"Login\"='" + SqlText(JaldeZa.Properties.Settings.Default.ServerUserName) + "'");
            if (dt0 == null)
            {
                System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
                return;
            }
            if (dt0.Rows.Count == 0)
            {
                // The current login no longer has a User row.
                System.Windows.MessageBox.Show("Вы были стерты");
                return;
            }

            if (dt0.Rows[0]["Role_id"].ToString() != "0")
            {
                wnd.Mode = 1;
            }
            wnd.UserId = int.Parse(dt.Rows[ind]["id"].ToString());
            wnd.db = db;
            wnd.Main = this;
            wnd.ShowDialog();
        }

        /// <summary>
        /// Administrator only (role 0). Clears the server log, then reads the log statistics again
        /// to refresh the label. The event is recorded even if the statistics query fails.
        /// </summary>
        private void CleanLog_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Очистить журнал может только администратор", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            RMIServer.CleanLog();

            String str;
            String size;

            String date = "";
            UInt32 csize = 0;

            int ret = RMIServer.GetSysLogStats(ref date, ref csize);
            if (ret != 0)
            {
                if (ret == -2)
                {
                    System.Windows.MessageBox.Show("Отказано в доступе");
                }
                else
                {
                    System.Windows.MessageBox.Show("Ошибка запроса размера журнала");
                }
            }
            else
            {
                size = "" + csize;
                // The date text must be at least two characters long, as at startup.
                str = "Дата создания журнала:" + date.Remove(date.Length - 2) + ", Размер файла журнала: " + size + ".";
                LogStats.Content = str;
            }

            UserEvent(MyUserId, "Очитска лога сервера");
        }

        /// <summary>
        /// Administrator only. Sets Debug to 1 on the controller chosen in AddDebugWnd and reloads
        /// DebugList. The UserEvent entry is written whether or not the dialog was confirmed.
        /// </summary>
        private void DebugAdd_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Работа с отладкой контроллера доступна только администратору", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Добавить
            AddDebugWnd wnd = new AddDebugWnd();
            wnd.db = db;
            if (wnd.ShowDialog() == true)
            {
                db.Query("UPDATE \"Controller\" SET \"Debug\"=1 WHERE \"id\"=" + wnd.SelectedId);
                RefreshDebug();
            }

            UserEvent(MyUserId, "Добавление отладки контроллера");
        }

        /// <summary>
        /// Administrator only. Sets Debug to 0 on the selected controller, which drops it from
        /// DebugList on reload.
        /// </summary>
        private void DebugDel_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Работа с отладкой контроллера доступна только администратору", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Удалить
            if (DebugList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Необходимо выбрать контроллер");
                return;

            }
            DebugItem it1 = (DebugItem)DebugList.SelectedItem;
            db.Query("UPDATE \"Controller\" SET \"Debug\"=0 WHERE \"id\"=" + it1.Id);
            RefreshDebug();

            UserEvent(MyUserId, "Удаление отладки контроллера");
        }

        /// <summary>
        /// Administrator only. The clicked checkbox's Tag holds the controller id. The mask is
        /// rebuilt from that controller's DebugItem flags, so the new checkbox state must already
        /// have reached the item through its binding. A controller with Notify and IO on gets "ni".
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Работа с отладкой контроллера доступна только администратору", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Перезаписать
            CheckBox ch = (CheckBox)sender;
            for (int i = 0; i < DebugList.Items.Count; i++)
            {
                DebugItem it1 = (DebugItem)DebugList.Items[i];
                if (it1.Id == (int)(ch.Tag))
                {
                    string str = "";
                    if (it1.Notify)
                    {
                        str += 'n';
                    }
                    if (it1.Error)
                    {
                        str += 'e';
                    }
                    if (it1.Warning)
                    {
                        str += 'w';
                    }
                    if (it1.Stage)
                    {
                        str += 's';
                    }
                    if (it1.IO)
                    {
                        str += 'i';
                    }
                    if (it1.Debug)
                    {
                        str += 'c';
                    }

                    db.Query("UPDATE \"Controller\" SET \"DebugMask\"='" + str + "' WHERE \"id\"=" + it1.Id + ";");
                    UserEvent(MyUserId, "Изменение параметров отладки контроллера");
                    return;
                }
            }
        }

        /// <summary>
        /// Reloads the sessions of the selected controller for the current date range; a picker
        /// with no selected date falls back to its DisplayDate.
        /// </summary>
        private void DebugList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DebugList.SelectedItem == null)
                return;

            DebugItem it2 = (DebugItem)DebugList.SelectedItem;

            string SerialNumber = it2.Serial;
            RefreshSessions(SerialNumber, DebugFrom.SelectedDate ?? DebugFrom.DisplayDate, DebugTill.SelectedDate ?? DebugTill.DisplayDate);
        }

        /// <summary>
        /// Same reload when the start of the range changes.
        /// </summary>
        private void DebugFrom_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DebugList.SelectedItem == null)
                return;

            DebugItem it2 = (DebugItem)DebugList.SelectedItem;

            string SerialNumber = it2.Serial;
            RefreshSessions(SerialNumber, DebugFrom.SelectedDate ?? DebugFrom.DisplayDate, DebugTill.SelectedDate ?? DebugTill.DisplayDate);
        }

        /// <summary>
        /// Same reload when the end of the range changes.
        /// </summary>
        private void DebugTill_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DebugList.SelectedItem == null)
                return;

            DebugItem it2 = (DebugItem)DebugList.SelectedItem;

            string SerialNumber = it2.Serial;
            RefreshSessions(SerialNumber, DebugFrom.SelectedDate ?? DebugFrom.DisplayDate, DebugTill.SelectedDate ?? DebugTill.DisplayDate);
        }
        /// <summary>
        /// Shows the events of the chosen session in time order; the session id is read from the
        /// selected DataRowView.
        /// </summary>
        private void SessionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SessionsList.SelectedItem == null)
                return;
            DataRowView r = (DataRowView)SessionsList.SelectedItem;
            int Session_id = int.Parse(r.Row["id"].ToString());

            DataTable dt = db.Query("SELECT * FROM \"SessionEvent\" WHERE \"Session_id\"=" + Session_id + " ORDER BY \"Time\"");
            SessionEventList.DataContext = dt;
        }

        /// <summary>
        /// Enables the schedule fields that apply to the chosen type: 0 disables all four, 1
        /// enables hour, minute and duration, and 2 enables duration and interval. The null checks
        /// cover calls made while InitializeComponent is still creating the controls.
        /// </summary>
        private void NSDTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NSDTypeCombo.SelectedIndex == -1)
                return;

            // Проверка!
            if (NSDTypeCombo.SelectedIndex == 0)
            {
                if (NSDHourEdt != null)
                {
                    NSDHourEdt.IsEnabled = false;
                }
                if (NSDMinEdt != null)
                {
                    NSDMinEdt.IsEnabled = false;
                }
                if (NSDDurationEdt != null)
                {
                    NSDDurationEdt.IsEnabled = false;
                }
                if (NSDIntervalEdt != null)
                {
                    NSDIntervalEdt.IsEnabled = false;
                }
            }

            if (NSDTypeCombo.SelectedIndex == 1)
            {
                if (NSDHourEdt != null)
                {
                    NSDHourEdt.IsEnabled = true;
                }
                if (NSDMinEdt != null)
                {
                    NSDMinEdt.IsEnabled = true;
                }
                if (NSDDurationEdt != null)
                {
                    NSDDurationEdt.IsEnabled = true;
                }
                if (NSDIntervalEdt != null)
                {
                    NSDIntervalEdt.IsEnabled = false;
                }
            }

            if (NSDTypeCombo.SelectedIndex == 2)
            {
                if (NSDHourEdt != null)
                {
                    NSDHourEdt.IsEnabled = false;
                }
                if (NSDMinEdt != null)
                {
                    NSDMinEdt.IsEnabled = false;
                }
                if (NSDDurationEdt != null)
                {
                    NSDDurationEdt.IsEnabled = true;
                }
                if (NSDIntervalEdt != null)
                {
                    NSDIntervalEdt.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Sets which toolbar buttons work on each tab and dims the disabled ones to 0.2 opacity.
        /// Devices enables all five buttons; users enables all but start and stop; log and NSD
        /// enable only apply; debug and user log enable none. SelectionChanged is a bubbling routed
        /// event, so selection changes in lists inside the tabs also arrive here and just re-apply
        /// the same state. UserLogTab can be null during InitializeComponent.
        /// </summary>
        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            if (DevicesTab.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = true;
                ((Image)AddDeviceBtn.Content).Opacity = 1;
                DelDeviceBtn.IsEnabled = true;
                ((Image)DelDeviceBtn.Content).Opacity = 1;
                StartDeviceBtn.IsEnabled = true;
                ((Image)StartDeviceBtn.Content).Opacity = 1;
                StopDeviceBtn.IsEnabled = true;
                ((Image)StopDeviceBtn.Content).Opacity = 1;
                ApplyDeviceBtn.IsEnabled = true;
                ((Image)ApplyDeviceBtn.Content).Opacity = 1;
            }
            if (Users.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = true;
                ((Image)AddDeviceBtn.Content).Opacity = 1;
                DelDeviceBtn.IsEnabled = true;
                ((Image)DelDeviceBtn.Content).Opacity = 1;
                StartDeviceBtn.IsEnabled = false;
                ((Image)StartDeviceBtn.Content).Opacity = 0.2;
                StopDeviceBtn.IsEnabled = false;
                ((Image)StopDeviceBtn.Content).Opacity = 0.2;
                ApplyDeviceBtn.IsEnabled = true;
                ((Image)ApplyDeviceBtn.Content).Opacity = 1;
            }
            if (Log.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = false;
                ((Image)AddDeviceBtn.Content).Opacity = 0.2;
                DelDeviceBtn.IsEnabled = false;
                ((Image)DelDeviceBtn.Content).Opacity = 0.2;
                StartDeviceBtn.IsEnabled = false;
                ((Image)StartDeviceBtn.Content).Opacity = 0.2;
                StopDeviceBtn.IsEnabled = false;
                ((Image)StopDeviceBtn.Content).Opacity = 0.2;
                ApplyDeviceBtn.IsEnabled = true;
                ((Image)ApplyDeviceBtn.Content).Opacity = 1;
            }
            if (DebugTab.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = false;
                ((Image)AddDeviceBtn.Content).Opacity = 0.2;
                DelDeviceBtn.IsEnabled = false;
                ((Image)DelDeviceBtn.Content).Opacity = 0.2;
                StartDeviceBtn.IsEnabled = false;
                ((Image)StartDeviceBtn.Content).Opacity = 0.2;
                StopDeviceBtn.IsEnabled = false;
                ((Image)StopDeviceBtn.Content).Opacity = 0.2;
                ApplyDeviceBtn.IsEnabled = false;
                ((Image)ApplyDeviceBtn.Content).Opacity = 0.2;
            }
            if (NSDTab.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = false;
                ((Image)AddDeviceBtn.Content).Opacity = 0.2;
                DelDeviceBtn.IsEnabled = false;
                ((Image)DelDeviceBtn.Content).Opacity = 0.2;
                StartDeviceBtn.IsEnabled = false;
                ((Image)StartDeviceBtn.Content).Opacity = 0.2;
                StopDeviceBtn.IsEnabled = false;
                ((Image)StopDeviceBtn.Content).Opacity = 0.2;
                ApplyDeviceBtn.IsEnabled = true;
                ((Image)ApplyDeviceBtn.Content).Opacity = 1;
            }
            if (UserLogTab != null && UserLogTab.IsSelected == true)
            {
                AddDeviceBtn.IsEnabled = false;
                ((Image)AddDeviceBtn.Content).Opacity = 0.2;
                DelDeviceBtn.IsEnabled = false;
                ((Image)DelDeviceBtn.Content).Opacity = 0.2;
                StartDeviceBtn.IsEnabled = false;
                ((Image)StartDeviceBtn.Content).Opacity = 0.2;
                StopDeviceBtn.IsEnabled = false;
                ((Image)StopDeviceBtn.Content).Opacity = 0.2;
                ApplyDeviceBtn.IsEnabled = false;
                ((Image)ApplyDeviceBtn.Content).Opacity = 0.2;
            }
        }

        /// <summary>
        /// Appends an audit entry to UserEvent with the user's id, "Login (Name)" and the event
        /// text, timestamped by the database. Returns false without writing if the user row cannot
        /// be read; the result of the INSERT is not checked.
        /// </summary>
        public bool UserEvent(int User_id, string Event)
        {
            DataTable dt = db.Query("select * from \"User\" where \"id\"=" + User_id);
            if (dt == null)
                return false;
            if (dt.Rows.Count == 0)
                return false;

            db.Query("INSERT INTO \"UserEvent\"(\"User_id\", \"UserName\", \"Event\", \"Date\") VALUES (" + User_id + ", '" + SqlText(dt.Rows[0]["Login"].ToString()) + " (" + SqlText(dt.Rows[0]["Name"].ToString()) + ")', '" + SqlText(Event) + "',current_timestamp)");

            return true;
        }

        /// <summary>
        /// Administrator only. Deletes every session event and every session in one statement
        /// string, events first, then empties the shown tables. No UserEvent is written here,
        /// unlike in SessionsClean_Click_1.
        /// </summary>
        private void SessionsClean_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Вы не являетесь администратором", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            db.Query("delete from \"SessionEvent\"; delete from \"Session\";");
            if (SessionsList.DataContext != null) ((DataTable)SessionsList.DataContext).Clear();
            if (SessionEventList.DataContext != null) ((DataTable)SessionEventList.DataContext).Clear();
        }

        /// <summary>
        /// Writes the shown session events as tab-separated text: a header of column names, then
        /// one line per row, with each value followed by a tab.
        /// </summary>
        private void SaveSession_Click(object sender, RoutedEventArgs e)
        {
            if (SessionEventList.DataContext == null)
            {
                System.Windows.MessageBox.Show("Нет данных для сохоанения");
                return;
            }

            // Сохраняем диалог
            Microsoft.Win32.SaveFileDialog sd = new Microsoft.Win32.SaveFileDialog();

            sd.DefaultExt = "*.log";
            sd.Filter = "Log files (*.log)|*.log|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
            if (sd.ShowDialog(this) == true)
            {
                DataTable dt = (DataTable)SessionEventList.DataContext;

                // Сохранение
                System.IO.TextWriter tw;
                try
                {
                    // Opening failures are caught and reported. The file is overwritten rather
                    // than appended, because the second StreamWriter argument is false.
                    tw = new System.IO.StreamWriter(sd.FileName, false);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Не удалось открыть файл для записи");
                    return;
                }
                if (tw == null)
                {
                    System.Windows.MessageBox.Show("Не удалось открыть файл для записи");
                    return;
                }

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    tw.Write(dt.Columns[i].ColumnName + "\t");
                }
                tw.WriteLine("");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    for (int k = 0; k < dt.Columns.Count; k++)
                    {
                        // Each cell goes through default string conversion, so DBNull values print
                        // as empty text.
                        tw.Write(dt.Rows[i][k] + "\t");
                    }
                    tw.WriteLine("");
                }

                tw.Close();
            }


        }

        /// <summary>
        /// Lists one user's audit entries between the two picked dates, compared by day. The dates
        /// enter the SQL through DateTime.ToString, i.e. in the current culture's format, which
        /// PostgreSQL's DATE must be able to read. With no user selected, the shown entries are
        /// cleared.
        /// </summary>
        private void UserLogUsersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UserLogUsersList.SelectedItem == null)
            {
                if (UserLogEvents.DataContext != null) ((DataTable)UserLogEvents.DataContext).Clear();
                return;
            }
            DataRow r = ((DataRowView)UserLogUsersList.SelectedItem).Row;
            String query = "select * from \"UserEvent\" where \"User_id\"=" + r["id"] + " and DATE(\"Date\")>=DATE('" + (UserLogFrom.SelectedDate ?? UserLogFrom.DisplayDate).ToString() + "') AND DATE(\"Date\")<=DATE('" + (UserLogTill.SelectedDate ?? UserLogTill.DisplayDate).ToString() + "') ORDER BY \"Date\"";
            DataTable dt = db.Query(query);
            UserLogEvents.DataContext = dt;
        }

        /// <summary>
        /// Date changes re-run the user selection handler, which ignores its arguments.
        /// </summary>
        private void UserLogFrom_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UserLogUsersList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Same re-run for the end date.
        /// </summary>
        private void UserLogTill_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UserLogUsersList_SelectionChanged(null, null);
        }

        /// <summary>
        /// Administrator only. Deletes the selected user's entries in the chosen date range, using
        /// the same range text as the list query. It then clears the shown table and records the
        /// cleanup as a new entry.
        /// </summary>
        private void UserLogClean_Click(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Это действие может произвести только администратор", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (UserLogUsersList.SelectedItem == null)
            {
                if (UserLogEvents.DataContext != null) ((DataTable)UserLogEvents.DataContext).Clear();
                return;
            }
            DataRow r = ((DataRowView)UserLogUsersList.SelectedItem).Row;
            String query = "delete from \"UserEvent\" where \"User_id\"=" + r["id"] + " and DATE(\"Date\")>=DATE('" + (UserLogFrom.SelectedDate ?? UserLogFrom.DisplayDate).ToString() + "') AND DATE(\"Date\")<=DATE('" + (UserLogTill.SelectedDate ?? UserLogTill.DisplayDate).ToString() + "')";
            db.Query(query);
            ((DataTable)UserLogEvents.DataContext).Clear();
            UserEvent(MyUserId, "Очистка журанла действий пользователя");
        }

        /// <summary>
        /// Opens the about dialog modally.
        /// </summary>
        private void AboutDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            AboutWnd wnd = new AboutWnd();
            wnd.ShowDialog();
        }

        /// <summary>
        /// Administrator only. Deletes session events and sessions as two separate queries, reloads
        /// DebugList, clears the shown tables and records the cleanup.
        /// </summary>
        private void SessionsClean_Click_1(object sender, RoutedEventArgs e)
        {
            if (MyUserRoleId != 0)
            {
                System.Windows.MessageBox.Show("Работа с отладкой контроллера доступна только администратору", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            db.Query("delete from \"SessionEvent\"");
            db.Query("delete from \"Session\"");
            RefreshDebug();
            if (SessionsList.DataContext != null) ((DataTable)SessionsList.DataContext).Clear();
            if (SessionEventList.DataContext != null) ((DataTable)SessionEventList.DataContext).Clear();

            UserEvent(MyUserId, "Очистка журнала сессий и отладки");
        }

        private void ChangeUserBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }


        // Переменные для разбора журнала протоколирования
        string[] LogLevels;
        string[] LogEvents;

        // Идентификатор пользователя в базе данных
        public int MyUserId = 0;
        /// <summary>
        /// Both ids start at 0 and are set by the database thread after login. Role 0 passes every
        /// administrator check, which is why the window stays disabled until the real values are
        /// read.
        /// </summary>
        public int MyUserRoleId = 0;


        /// <summary>
        /// One editable row of the log tab: a label plus the six letter flags that
        /// TranslateLogString sets and ApplyDeviceBtn_Click writes back.
        /// </summary>
        class SysLogListItem
        {
            public string Name { set; get; }
            public bool Notify { set; get; }
            public bool Error { set; get; }
            public bool Warning { set; get; }
            public bool Stage { set; get; }
            public bool IO { set; get; }
            public bool Cycle { set; get; }
        }
        /// <summary>
        /// Rows created in Window_Loaded and read back from SysLogParams.Items at positions 0, 1
        /// and 2.
        /// </summary>
        SysLogListItem serveri;
        SysLogListItem connectioni;
        SysLogListItem dbi;

        /// <summary>
        /// Row of DebugList. The six bools mirror the letters of the controller's DebugMask, with
        /// Debug standing for the letter c.
        /// </summary>
        public class DebugItem
        {
            public int Id { set; get; }
            public string Serial { set; get; }
            public string Type { set; get; }
            public string Firmware { set; get; }
            public string SyncDate { set; get; }

            public bool Notify { set; get; }
            public bool Error { set; get; }
            public bool Warning { set; get; }
            public bool Stage { set; get; }
            public bool IO { set; get; }
            public bool Debug { set; get; }
        }

        /// <summary>
        /// Typed holder for one session: start and stop times, channel, address, author, client
        /// type and serial number.
        /// </summary>
        public class SessionsItem
        {
            public int Id { set; get; }
            public DateTime StartTime { set; get; }
            public DateTime StopTime { set; get; }
            public int Channel { set; get; }
            public string Address { set; get; }
            public int Author { set; get; }
            public int ClientType { set; get; }
            public int SerialNumber { set; get; }
        }


        /// <summary>
        /// One row of PermsList. ActionCode 0 to 3 stands for select, insert, delete and alter.
        /// Permission is the current value and Original the value last loaded or accepted; a
        /// difference between them marks an unsaved edit.
        /// </summary>
        class PermRecord
        {
            public int ActionCode { set; get; }
            public string Action { set; get; }
            public int Original { set; get; }
            public int Permission { set; get; }
            public string Description { set; get; }
        }

        /// <summary>
        /// Set by ComboBox_SelectionChanged and cleared whenever the permissions list is reloaded;
        /// ApplyDeviceBtn_Click writes group rights only while it is set.
        /// </summary>
        bool Dirty_UserGroupRights = false;


    }
}
