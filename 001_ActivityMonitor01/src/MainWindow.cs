/*
 * WPF main window of a monitor that signs in to a server through a ServerRMIDefs object, then
 * shows the server's devices, its live device, client and PG connections, and a stream of server
 * log events. Window_Loaded and MainMenu_Connection_Click run the same connect-then-authorize
 * loop. After that loop they fill the lists once with RefreshDevices and RefreshConnections, hand
 * OnNotification to the server object and start RefreshThread. From then on, XML notifications are
 * routed by keyword to handlers that add, update or remove entries in the shared lists.
 * RefreshThread polls traffic counters about once a second and asks the UI thread to redraw. The
 * device buttons build create, start, stop, delete and configure requests from the selected list
 * item and the property editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using System.Xml;

using System.Threading;

using SLibDLLLib;

using System.Diagnostics;

namespace ActivityMonitor01
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Sent as the first argument of Authorize in both sign-in loops.
        /// </summary>
        public const int Client_Type = 1;

        /// <summary>
        /// Within this window it only chooses between the two title texts, in Window_Loaded and
        /// after each successful sign-in.
        /// </summary>
        public static bool DemoMode = false;

        /// <summary>
        /// One row of the SysLogParams list: Name is the object type shown to the user, and the six
        /// flags are the levels ticked for it. The row's position, not its Name, decides which
        /// SetMonitorLog argument it fills.
        /// </summary>
        private class SysLogListItem
        {
            public string Name { get; set; }
            /// <summary>
            /// Each flag becomes one letter in SubscribeSysLog_Click: Notify n, Error e, Warning w,
            /// Stage s, IO i, Cycle c. The letters are always joined in that order.
            /// </summary>
            public bool   Notify { get; set; }
            public bool Error { get; set; }
            public bool Warning { get; set; }
            public bool Stage { get; set; }
            public bool IO { get; set; }
            public bool Cycle { get; set; }
        }

        /// <summary>
        /// Server proxy used by every handler. MainMenu_Connection_Click disposes it and puts a new
        /// instance here, so Main, the callbacks and the subscriptions are all set again on the new
        /// object after reconnecting.
        /// </summary>
        private ServerRMIDefs RMIServer = new ServerRMIDefs();

        /// <summary>
        /// All three connection lists and the event list are changed by notification handlers, by
        /// RefreshThread and on the UI thread, so the code here that reads or changes one locks it.
        /// </summary>
        private List<ServerRMIDefs.ServerConnection> DeviceConnectionsList = new List<ServerRMIDefs.ServerConnection>();
        /// <summary>
        /// Holds connections of Type 2; entries are read back as ServerClientConnection.
        /// </summary>
        private List<ServerRMIDefs.ServerConnection> ClientConnectionsList = new List<ServerRMIDefs.ServerConnection>();
        /// <summary>
        /// Holds connections of Type 3; entries are read back as ServerPGConnection.
        /// </summary>
        private List<ServerRMIDefs.ServerConnection> PGConnectionsList = new List<ServerRMIDefs.ServerConnection>();
        /// <summary>
        /// Grows by one entry per event notification. It is cleared only by CleanEventList_Click; a
        /// reconnect keeps it.
        /// </summary>
        private List<ServerRMIDefs.EventNotification> EventsList = new List<ServerRMIDefs.EventNotification>();

        /// <summary>
        /// Filled by ConnectModule("Server", ref ...) after sign-in. It is passed as the module
        /// cookie to every UsedConnection call and to ConnectToDevice.
        /// </summary>
        public uint ServerModuleCookie = 0;
        /// <summary>
        /// Set by OnUseConnection for a new connection that is not MyConnectionCookie, and reset to
        /// 0 by OnUsedConnectionLost.
        /// </summary>
        public uint ServerConnectionCookie = 0;
        /// <summary>
        /// Written by ConnectToDevice on the thread started in button1_Click. OnUseConnection
        /// compares each new connection id with it to pick its first branch.
        /// </summary>
        public uint MyConnectionCookie = 0;
        /// <summary>
        /// Loop flag of RefreshThread. It is set to true only after notifications are switched on,
        /// and set to false to stop the thread before reconnecting or closing.
        /// </summary>
        public bool InWork = false;

        /// <summary>
        /// The current polling thread. It is replaced by a new thread each time sign-in completes,
        /// and joined before the server object is disposed.
        /// </summary>
        private System.Threading.Thread RefreshTh;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the window is shown. It sets the title, fills the fixed choice lists, and then
        /// repeats the settings dialog until both connecting and authorizing succeed; cancelling
        /// the dialog ends the process. Only after that are the lists filled, the server callbacks
        /// hooked up and polling started.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Version _v;
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo _version = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            _v = new System.Version(_version.FileMajorPart, _version.FileMinorPart, _version.FileBuildPart);

            // This first title has no user name; the user name is added only after Authorize
            // succeeds.
            if (DemoMode)
                Title = "Монитор активности АСКУЭ \"Мираж\" (Демо) " + _v.Major + "." + _v.Minor;
            else
                Title = "Монитор активности АСКУЭ \"Мираж\" " + _v.Major + "." + _v.Minor;

            // Rows 0, 1 and 2 hold the TCP, modem and other-device editors, as
            // DevicesList_SelectionChanged sets them. All three stay collapsed until a device is
            // selected.
            DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

            // Adds COM1 through COM19 in the "\\.\COMn" device path form.
            // DevicesList_SelectionChanged selects a port by comparing the device's Port text with
            // these items, so a port written any other way selects nothing.
            for (int i = 1; i < 20; i++)
            {
                String _port = "\\\\.\\COM" + i;
                ModemPortCombo.Items.Add(_port);
            }

            // Speeds are matched by their text in DevicesList_SelectionChanged and sent back as
            // the combo text in ApplyDeviceBtn_Click.
            ModemSpeedCombo.Items.Add(2400);
            ModemSpeedCombo.Items.Add(4800);
            ModemSpeedCombo.Items.Add(9600);
            ModemSpeedCombo.Items.Add(19200);
            ModemSpeedCombo.Items.Add(38400);
            ModemSpeedCombo.Items.Add(57600);
            ModemSpeedCombo.Items.Add(115200);

            // These must stay 5 to 8 in order, because the index is the data bit count minus 5.
            // For example, 8 data bits is index 3, and ApplyDeviceBtn_Click adds 5 back to send 8.
            ModemDataBitsCombo.Items.Add(5);
            ModemDataBitsCombo.Items.Add(6);
            ModemDataBitsCombo.Items.Add(7);
            ModemDataBitsCombo.Items.Add(8);

            // The index itself is the stop-bit code sent and read back: 0 for 1, 1 for 1.5, 2 for
            // 2. Reordering these items changes what is sent.
            ModemStopBitsCombo.Items.Add(1);
            ModemStopBitsCombo.Items.Add(1.5);
            ModemStopBitsCombo.Items.Add(2);

            // As with stop bits, the index is the parity code sent and read back: 0, 1 and 2 in
            // this order.
            ModemParityCombo.Items.Add("нет");
            ModemParityCombo.Items.Add("чет");
            ModemParityCombo.Items.Add("нечет");

            // The order of these seven rows is a contract. SubscribeSysLog_Click maps row index 0
            // to 6 to its seven arguments, the Select*Events handlers work on index ranges, and
            // OnEventNotification decodes object type codes 0 to 6 to these same names.
            SysLogParams.Items.Add(new SysLogListItem() { Name = "SLIB" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "DEVICE" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "STREAM" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "MSRV" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "RMI" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "MSRVPG" });
            SysLogParams.Items.Add(new SysLogListItem() { Name = "PGMSRV" });

            // Each pass shows the settings dialog, connects, then authorizes. The dispatched
            // lambdas set _cnt to true on a failure, which sends control back to the top of the
            // loop.
            for (;;)
            {
                // ShowDialog returns a nullable bool, and only an explicit false takes the exit
                // branch here.
                ServerPropsWnd _wnd = new ServerPropsWnd();

                if (_wnd.ShowDialog() == false)
                {
                    // The process is killed rather than the window closed, so Window_Closing and
                    // its confirmation never run on this path.
                    Process _p = Process.GetCurrentProcess();
                    _p.Kill();
                    return;
                }

                // Whatever the dialog left in the settings is persisted before connecting, even if
                // the attempt then fails. The address, port, user and password below are all read
                // from Properties.Settings.Default.
                Properties.Settings.Default.Save();
                RMIServer.Main = this;

                // The modal notice blocks this method while a worker thread, after 100 ms, runs
                // the server calls back on the UI thread through Dispatcher.Invoke. They run
                // inside the notice's message loop, and closing the notice is what lets ShowDialog
                // return.
                ProcessNotifyWnd _not = new ProcessNotifyWnd();
                _not.Message.Text = "Подключение к серверу ...";
                // Captured by the lambdas below and read only after ShowDialog returns. True means
                // go back to the settings dialog.
                bool _cnt = false;
                Thread proc = new Thread(() =>
                {
                    Thread.Sleep(100);
                    this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        // If Init fails, or ConnectServer fails, the notice is closed and a retry
                        // is requested. This method shows no message of its own for either
                        // failure.
                        if (!RMIServer.Init(this))
                        {
                            _not.Close();
                            _cnt = true;
                            return;
                        }

                        if (RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "11111") == false)
                        {
                            _not.Close();
                            _cnt = true;
                            return;
                        }

                        // The message text is changed and the notice closed straight away, so on
                        // success ShowDialog returns here.
                        _not.Message.Text = "Получение списка устройств ...";
                        _not.Close();
                    }));
                });
                proc.Start();
                // Blocks until one of the Close calls above runs. Only then is _cnt reliable to
                // read.
                _not.ShowDialog();

                // A failure in Init or ConnectServer skips authorization and goes straight back to
                // the settings dialog.
                if (_cnt) continue;

                ProcessNotifyWnd _not2 = new ProcessNotifyWnd();
                _not2.Message.Text = "Авторизация пользователя ...";
                _cnt = false;
                Thread proc2 = new Thread(() =>
                {
                    Thread.Sleep(100);
                    this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        RMIServer.GetVersion();
                        // Authorize receives the client type, the file version parts and the saved
                        // credentials. A result of 0 is success; -2 shows an access-denied
                        // message, and any other non-zero value shows a general authorization
                        // error. Both failures request a retry.
                        int _r = RMIServer.Authorize(Client_Type, _v.Major, _v.Minor, _v.Build, Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw);
                        if (_r != 0)
                        {
                            if (_r == -2) System.Windows.MessageBox.Show("Отказано в доступе");
                            else System.Windows.MessageBox.Show("Ошибка авторизации");
                            _not2.Close();
                            _cnt = true;
                            return;
                        }

                        // After success the title gains the signed-in user name in parentheses.
                        if (DemoMode)
                            Title = "Монитор активности АСКУЭ \"Мираж\" (Демо) " + _v.Major + "." + _v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";
                        else
                            Title = "Монитор активности АСКУЭ \"Мираж\" " + _v.Major + "." + _v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";

                        _not2.Close();
                    }));
                });
                proc2.Start();
                _not2.ShowDialog();

                // Only a successful authorization leaves the loop. A failure repeats the whole
                // sequence, including Init and ConnectServer.
                if (_cnt == false) break;
            }

            // The views are bound to plain List<T> objects, which send WPF no change
            // notifications. Added or removed entries therefore appear only when RefreshThread
            // calls Items.Refresh.
            _DeviceConnectionsList.DataContext = DeviceConnectionsList;
            _ClientConnectionsList.DataContext = ClientConnectionsList;
            _PGConnectionsList.DataContext = PGConnectionsList;
            _EventsList.DataContext = EventsList;

            // The lists are filled with a snapshot first. Notifications are handled only after
            // OnNotification is assigned and switched on below, so changes from before that point
            // are not applied twice.
            RefreshDevices();
            RefreshConnections();

            // Registers the "Server" module and stores its cookie in ServerModuleCookie.
            // OnUseConnection and button1_Click rely on that cookie.
            RMIServer.ConnectModule("Server", ref ServerModuleCookie);

            // All callbacks are assigned before SetNotifications(true), so the first notification
            // already has a handler.
            RMIServer.OnUseConnection = OnUseConnection;
            RMIServer.OnUsedConnectionLost = OnUsedConnectionLost;

            RMIServer.OnNotification = OnNotification;
            // One call switches on the notifications handled by OnNotification's keyword tests;
            // the next switches on the "<ev " event notifications.
            RMIServer.SetNotifications(true);

            RMIServer.SetEventNotifications(true);

            // Set just before the thread starts, so its while loop runs at least once.
            InWork = true;

            // A background thread does not keep the process alive. Window_Closing ends the process
            // with Kill in any case.
            RefreshTh = new Thread(this.RefreshThread);
            RefreshTh.SetApartmentState(ApartmentState.MTA);
            RefreshTh.IsBackground = true;
            RefreshTh.Start();
        }

        /// <summary>
        /// Reconnects, possibly to another server. It stops polling, tears down the current server
        /// object and clears the device and connection lists. It then repeats Window_Loaded's
        /// sign-in loop on a fresh ServerRMIDefs, and finally restores the callbacks, subscriptions
        /// and a new polling thread.
        /// </summary>
        public void MainMenu_Connection_Click(object sender, RoutedEventArgs e)
        {
            System.Version _v;
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo _version = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            _v = new System.Version(_version.FileMajorPart, _version.FileMinorPart, _version.FileBuildPart);
            
            // The poll thread is stopped as in Window_Closing, and waited for, before the server
            // object is disposed; a new one is started after sign-in below.
            InWork = false;
            // RefreshThread posts its redraw with BeginInvoke, never Invoke, so joining it from
            // the UI thread cannot wait on itself. The wait can last up to about one poll period.
            RefreshTh.Join();

            // Both subscriptions are switched off on the old object before its server device is
            // destroyed and the object disposed.
            RMIServer.AcceptNotification = false;

            RMIServer.SetNotifications(false);
            RMIServer.SetEventNotifications(false);

            // If a server device exists, its handle is read and destroyed through SLib. A zero
            // handle skips DestroyDevice, but the reference is cleared either way.
            if (RMIServer.Server != null)
            {
                uint _h = 0;
                RMIServer.Server._GetHandle(out _h);

                if (_h != 0) RMIServer.SLib._DestroyDevice(_h, 0);

                RMIServer.Server = null;
            }

            // After Dispose the old object is dropped. Main, the callbacks and the subscriptions
            // belong to it, so they are set again on the new instance below.
            RMIServer.Dispose();
            RMIServer = null;

            RMIServer = new ServerRMIDefs();

            // DevicesList is cleared because RefreshDevices only appends. The connection lists are
            // cleared under their locks, and EventsList is left as it was.
            DevicesList.Items.Clear();
            lock (DeviceConnectionsList) DeviceConnectionsList.Clear();
            lock (ClientConnectionsList) ClientConnectionsList.Clear();
            lock (PGConnectionsList) PGConnectionsList.Clear();

            System.Threading.Thread.Sleep(1000);

            // Same sign-in loop as in Window_Loaded. Cancelling kills the process, so the else
            // branch is the only path that continues.
            for (;;)
            {
                ServerPropsWnd _wnd = new ServerPropsWnd();

                // GetValueOrDefault also treats a dialog closed without a result (null) as a
                // cancel.
                if (_wnd.ShowDialog().GetValueOrDefault() == false)
                {
                    Process _p = Process.GetCurrentProcess();
                    _p.Kill();
                }
                else
                {
                    Properties.Settings.Default.Save();
                    RMIServer.Main = this;

                    ProcessNotifyWnd _not = new ProcessNotifyWnd();
                    _not.Message.Text = "Подключение к серверу ...";
                    bool _cnt = false;
                    Thread proc = new Thread(() =>
                    {
                        Thread.Sleep(100);
                        this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            if (!RMIServer.Init(this))
                            {
                                _not.Close();
                                _cnt = true;
                                return;
                            }

                            if (RMIServer.ConnectServer(Properties.Settings.Default.ServerAddress, Properties.Settings.Default.ServerPort, "11111") == false)
                            {
                                _not.Close();
                                _cnt = true;
                                return;
                            }

                            _not.Message.Text = "Получение списка устройств ...";
                            _not.Close();

                        }));
                    }
                    );
                    proc.Start();
                    _not.ShowDialog();

                    // Authorization runs only if Init and ConnectServer both succeeded; otherwise
                    // the loop shows the settings dialog again.
                    if (_cnt == false)
                    {
                        ProcessNotifyWnd _not2 = new ProcessNotifyWnd();
                        _not2.Message.Text = "Авторизация пользователя ...";
                        _cnt = false;
                        Thread proc2 = new Thread(() =>
                        {
                            Thread.Sleep(100);
                            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                RMIServer.GetVersion();
                                int _r = RMIServer.Authorize(Client_Type, _v.Major, _v.Minor, _v.Build, Properties.Settings.Default.ServerUserName, Properties.Settings.Default.ServerUserPsw);
                                if (_r != 0)
                                {
                                    if (_r == -2) System.Windows.MessageBox.Show("Отказано в доступе");
                                    else System.Windows.MessageBox.Show("Ошибка авторизации");
                                    _not2.Close();
                                    _cnt = true;
                                }
                                else
                                {
                                    if (DemoMode)
                                        Title = "Монитор активности АСКУЭ \"Мираж\" (Демо) " + _v.Major + "." + _v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";
                                    else
                                        Title = "Монитор активности АСКУЭ \"Мираж\" " + _v.Major + "." + _v.Minor + " (" + Properties.Settings.Default.ServerUserName + ")";

                                    _not2.Close();
                                }
                            }));
                        }
                        );
                        proc2.Start();
                        _not2.ShowDialog();

                        // Leaves the loop only when Authorize returned 0.
                        if (_cnt == false) break;
                    }
                }
            }

            // These are the same list objects as before, now empty. EventsList's binding is not
            // touched because that list was kept.
            _DeviceConnectionsList.DataContext = DeviceConnectionsList;
            _ClientConnectionsList.DataContext = ClientConnectionsList;
            _PGConnectionsList.DataContext = PGConnectionsList;

            // DevicesList was cleared above, so this fills it without duplicates.
            RefreshDevices();
            RefreshConnections();

            RMIServer.ConnectModule("Server", ref ServerModuleCookie);

            RMIServer.OnUseConnection = OnUseConnection;
            RMIServer.OnUsedConnectionLost = OnUsedConnectionLost;

            RMIServer.OnNotification = OnNotification;
            RMIServer.SetNotifications(true);

            RMIServer.SetEventNotifications(true);

            InWork = true;

            // The previous thread ended at the Join above, so a new thread object is needed.
            RefreshTh = new Thread(this.RefreshThread);
            RefreshTh.SetApartmentState(ApartmentState.MTA);
            RefreshTh.IsBackground = true;
            RefreshTh.Start();
        }

        /// <summary>
        /// Background poll. While InWork is true, it reads each connection's counters with
        /// GetConnectionStats, stores them on the entry and drops entries whose sent counter is
        /// zero. Then it posts a redraw of all four lists to the UI thread and sleeps one second.
        /// </summary>
        [MTAThread]
        public void RefreshThread()
        {
            while (InWork)
            {
                try
                {
                    // InWork is tested on every item, so a stop request ends a pass part way
                    // through the list.
                    for (int i = 0; i < DeviceConnectionsList.Count && InWork; i++)
                    {
                        ServerRMIDefs.ServerDeviceConnection _c;

                        // A notification may have shortened the list since the loop test.
                        lock (DeviceConnectionsList)
                        {
                            if (i >= DeviceConnectionsList.Count) break;
                            _c = (ServerRMIDefs.ServerDeviceConnection)DeviceConnectionsList[i];
                        }

                        UInt32 _Sent = 0;
                        UInt64 _SentTime = 0;
                        UInt32 _Received = 0;
                        UInt64 _ReceivedTime = 0;
                        
                        // The ref arguments receive the sent and received counts and times. The
                        // two 64-bit times are narrowed to Int32 when stored on the entry.
                        Int32 _ret = RMIServer.GetConnectionStats((uint)_c.Id, ref _Sent, ref _SentTime, ref _Received, ref _ReceivedTime);
                        // A non-zero result removes the entry. Then i is decremented, so the item
                        // that moved into slot i is not skipped: for example, removing slot 2 of 5
                        // makes i 1, and the loop's i++ visits the former slot 3, now at 2.
                        if (_ret != 0)
                        {
                            // The lock is not held over the server call, so _c is removed by
                            // reference: a notification may have moved it meanwhile.
                            lock (DeviceConnectionsList) DeviceConnectionsList.Remove(_c);
                            i--;
                            continue;
                        }

                        _c.Sent = (Int32)_Sent;
                        _c.SentTime = (Int32)_SentTime;
                        _c.Received = (Int32)_Received;
                        _c.ReceivedTime = (Int32)_ReceivedTime;

                        // An entry whose sent counter reads zero is removed in the same way.
                        if (_Sent == 0)
                        {
                            lock (DeviceConnectionsList) DeviceConnectionsList.Remove(_c);
                            i--;
                            continue;
                        }
                    }

                    // Same pass for client connections. Here only the zero-sent test removes
                    // entries.
                    for (int i = 0; i < ClientConnectionsList.Count && InWork; i++)
                    {
                        ServerRMIDefs.ServerClientConnection _c;

                        // A notification may have shortened the list since the loop test.
                        lock (ClientConnectionsList)
                        {
                            if (i >= ClientConnectionsList.Count) break;
                            _c = (ServerRMIDefs.ServerClientConnection)ClientConnectionsList[i];
                        }

                        UInt32 _Sent = 0;
                        UInt64 _SentTime = 0;
                        UInt32 _Received = 0;
                        UInt64 _ReceivedTime = 0;

                        Int32 _ret = RMIServer.GetConnectionStats((uint)_c.Id, ref _Sent, ref _SentTime, ref _Received, ref _ReceivedTime);

                        _c.Sent = (Int32)_Sent;
                        _c.SentTime = (Int32)_SentTime;
                        _c.Received = (Int32)_Received;
                        _c.ReceivedTime = (Int32)_ReceivedTime;

                        if (_Sent == 0)
                        {
                            lock (ClientConnectionsList) ClientConnectionsList.Remove(_c);
                            i--;
                            continue;
                        }
                    }

                    // Same pass for PG connections, with the same zero-sent removal.
                    for (int i = 0; i < PGConnectionsList.Count && InWork; i++)
                    {
                        ServerRMIDefs.ServerPGConnection _c;

                        // A notification may have shortened the list since the loop test.
                        lock (PGConnectionsList)
                        {
                            if (i >= PGConnectionsList.Count) break;
                            _c = (ServerRMIDefs.ServerPGConnection)PGConnectionsList[i];
                        }

                        UInt32 _Sent = 0;
                        UInt64 _SentTime = 0;
                        UInt32 _Received = 0;
                        UInt64 _ReceivedTime = 0;

                        Int32 _ret = RMIServer.GetConnectionStats((uint)_c.Id, ref _Sent, ref _SentTime, ref _Received, ref _ReceivedTime);

                        _c.Sent = (Int32)_Sent;
                        _c.SentTime = (Int32)_SentTime;
                        _c.Received = (Int32)_Received;
                        _c.ReceivedTime = (Int32)_ReceivedTime;

                        if (_Sent == 0)
                        {
                            lock (PGConnectionsList) PGConnectionsList.Remove(_c);
                            i--;
                            continue;
                        }
                    }

                    // Each Refresh runs under its list's lock, so a view is not enumerating while
                    // a handler changes that list. BeginInvoke lets this thread go on without
                    // waiting for the UI.
                    if (InWork)
                        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(
                        () =>
                        {
                            lock (DeviceConnectionsList) _DeviceConnectionsList.Items.Refresh();
                            lock (ClientConnectionsList) _ClientConnectionsList.Items.Refresh();
                            lock (PGConnectionsList) _PGConnectionsList.Items.Refresh();
                            lock (EventsList) _EventsList.Items.Refresh();
                        }));
                }
                catch (Exception)
                {
                }

                // The pause follows every pass, including one that threw, so polling happens at
                // most about once a second.
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Timer callback that sets the four counters of every entry in the three connection lists
        /// to zero, each list under its own lock. It then redraws the three connection views
        /// synchronously through Dispatcher.Invoke.
        /// </summary>
        public void OnTimer(object o, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                lock (DeviceConnectionsList)
                for (int i = 0; i < DeviceConnectionsList.Count; i++)
                {
                    ServerRMIDefs.ServerDeviceConnection _c;

                    _c = (ServerRMIDefs.ServerDeviceConnection)DeviceConnectionsList[i];

                    UInt32 _Sent = 0;
                    UInt64 _SentTime = 0;
                    UInt32 _Received = 0;
                    UInt64 _ReceivedTime = 0;

                    _c.Sent = (Int32)_Sent;
                    _c.SentTime = (Int32)_SentTime;
                    _c.Received = (Int32)_Received;
                    _c.ReceivedTime = (Int32)_ReceivedTime;
                }

                lock (ClientConnectionsList)
                for (int i = 0; i < ClientConnectionsList.Count; i++)
                {
                    ServerRMIDefs.ServerClientConnection _c;

                    _c = (ServerRMIDefs.ServerClientConnection)ClientConnectionsList[i];

                    UInt32 _Sent = 0;
                    UInt64 _SentTime = 0;
                    UInt32 _Received = 0;
                    UInt64 _ReceivedTime = 0;

                    _c.Sent = (Int32)_Sent;
                    _c.SentTime = (Int32)_SentTime;
                    _c.Received = (Int32)_Received;
                    _c.ReceivedTime = (Int32)_ReceivedTime;
                }

                lock (PGConnectionsList)
                for (int i = 0; i < PGConnectionsList.Count; i++)
                {
                    ServerRMIDefs.ServerPGConnection _c;

                    _c = (ServerRMIDefs.ServerPGConnection)PGConnectionsList[i];

                    UInt32 _Sent = 0;
                    UInt64 _SentTime = 0;
                    UInt32 _Received = 0;
                    UInt64 _ReceivedTime = 0;

                    _c.Sent = (Int32)_Sent;
                    _c.SentTime = (Int32)_SentTime;
                    _c.Received = (Int32)_Received;
                    _c.ReceivedTime = (Int32)_ReceivedTime;
                }

                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                                    () =>
                                    {
                                        _DeviceConnectionsList.Items.Refresh();
                                        _ClientConnectionsList.Items.Refresh();
                                        _PGConnectionsList.Items.Refresh();
                                    }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends the server's devices to DevicesList without clearing it first, so callers clear
        /// it when needed. The call runs on the UI thread under the same notice pattern used for
        /// sign-in. A null list adds nothing, and the method returns true in every case.
        /// </summary>
        public bool RefreshDevices()
        {
            ProcessNotifyWnd _not = new ProcessNotifyWnd();
            _not.Message.Text = "Обновление списка устройств ...";

            Thread proc = new Thread(() =>
            {
                Thread.Sleep(100);

                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        // GetDeviceList runs on the UI thread inside the notice's message loop.
                        List<ServerRMIDefs.ServerDevice> DL = RMIServer.GetDeviceList();

                        if (DL != null)
                        {
                            for (int i = 0; i < DL.Count; i++)
                            {
                                // Only a device named exactly "Postgre" is left out. Device
                                // handlers that look items up by name therefore never find it.
                                if (DL[i].Name != "Postgre")
                                DevicesList.Items.Add(DL[i]);
                            }
                        }
                        _not.Close();
                    }));
            }
            );
            proc.Start();
            _not.ShowDialog();

            return true;
        }

        /// <summary>
        /// Unlike RefreshDevices, this fetches the list before the notice opens. The worker then
        /// only sorts the entries by Type into the three lists: 1 for device, 2 for client, 3 for
        /// PG; any other Type is dropped.
        /// </summary>
        public bool RefreshConnections()
        {
            ProcessNotifyWnd _not = new ProcessNotifyWnd();
            _not.Message.Text = "Обновление списка соединений ...";

            // This call runs on the calling UI thread before the notice is shown, so no progress
            // window is visible while it waits on the server.
            List<ServerRMIDefs.ServerConnection> DL = RMIServer.GetConnectionsList();
            Thread proc = new Thread(() =>
            {
                Thread.Sleep(100);

                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        if (DL != null)
                        {
                            for (int i = 0; i < DL.Count; i++)
                            {
                                // RefreshThread and the handlers cast entries of each list to
                                // ServerDeviceConnection, ServerClientConnection or
                                // ServerPGConnection. Entries placed here must therefore be of the
                                // subtype that matches their list.
                                switch (DL[i].Type)
                                {
                                    case 1:
                                        lock (DeviceConnectionsList) DeviceConnectionsList.Add(DL[i]);
                                        break;
                                    case 2:
                                        lock (ClientConnectionsList) ClientConnectionsList.Add(DL[i]);
                                        break;
                                    case 3:
                                        lock (PGConnectionsList) PGConnectionsList.Add(DL[i]);
                                        break;
                                }
                            }
                        }

                        _not.Close();
                    }));
            }
            );
            proc.Start();
            _not.ShowDialog();

            return true;
        }

        public void _Log(UInt32 Level, UInt32 ObjectType, String ObjectName, string Event)
        {
            StringBuilder _st = new StringBuilder();
            _st.AppendFormat("{0:D}\t0x{1:X8}\t{2:D}\t{3:D}\t{4:S}\t{5:S}\n", DateTime.Now, Thread.CurrentThread.ManagedThreadId, Level, ObjectType, ObjectName, Event);
        }

        /// <summary>
        /// The level codes 0, 1 and 2 passed by these three methods are the same codes
        /// OnEventNotification decodes as NOTIFY, ERROR and WARNING.
        /// </summary>
        public void _LogNotify(UInt32 ObjectType, String ObjectName, string Event)
        {
            _Log(0, ObjectType, ObjectName, Event);
        }

        public void _LogError(UInt32 ObjectType, String ObjectName, string Event)
        {
            _Log(1, ObjectType, ObjectName, Event);
        }

        public void _LogWarning(UInt32 ObjectType, String ObjectName, string Event)
        {
            _Log(2, ObjectType, ObjectName, Event);
        }

        public void _LogStage(UInt32 ObjectType, String ObjectName, string Event)
        {
        }

        public void _LogIO(UInt32 ObjectType, String ObjectName, string Event)
        {
        }

        public void _LogCycle(UInt32 ObjectType, String ObjectName, string Event)
        {
        }

        /// <summary>
        /// Asks for confirmation, and answering No cancels the close. Otherwise it clears all log
        /// subscriptions, stops polling, disposes the server object and kills the process.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Вы действительно хотите выйти?", "Внимание", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            // Seven empty strings, in the same argument order as SubscribeSysLog_Click, subscribe
            // to no levels for any object type.
            RMIServer.SetMonitorLog("", "", "", "", "", "", "");
            InWork = false;
            // There is no Join here; the one-second pause gives RefreshThread about one poll
            // period to see InWork set to false before Dispose.
            System.Threading.Thread.Sleep(1000);
            RMIServer.Dispose();
            // Killing the process ends it immediately, so no further close events are handled.
            Process _p = Process.GetCurrentProcess();
            _p.Kill();
        }

        /// <summary>
        /// Shows one editor row according to the selected item's type: row 0 for ServerTCPDevice,
        /// row 1 for ServerModemDevice, row 2 for anything else. It ignores its arguments, so
        /// OnDeviceConfigNotification also calls it with nulls to reload the editors.
        /// </summary>
        private void DevicesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i = DevicesList.SelectedIndex;
            // With nothing selected, the editors keep whatever they showed before.
            if (i == -1) return;

            ServerRMIDefs.ServerDevice _d = (ServerRMIDefs.ServerDevice)DevicesList.SelectedItem;

            if (_d is ServerRMIDefs.ServerTCPDevice)
            {
                ServerRMIDefs.ServerTCPDevice _tcpd = (ServerRMIDefs.ServerTCPDevice)_d;

                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

                TCPNameEdt.Text = _tcpd.Name;
                TCPPortEdt.Text = _tcpd.Port.ToString();
            }
            else if (_d is ServerRMIDefs.ServerModemDevice)
            {
                ServerRMIDefs.ServerModemDevice _modemd = (ServerRMIDefs.ServerModemDevice)_d;

                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);

                ModemNameEdt.Text = _modemd.Name;

                // The port is selected only when its text equals one of the "\\.\COMn" items. With
                // no match, the combo keeps its previous selection.
                for (int i2 = 0; i2 < ModemPortCombo.Items.Count; i2++)
                {
                    if (ModemPortCombo.Items[i2].ToString() == _modemd.Port.ToString())
                    {
                        ModemPortCombo.SelectedIndex = i2;
                        break;
                    }
                }

                for (int i2 = 0; i2 < ModemSpeedCombo.Items.Count; i2++)
                {
                    if (ModemSpeedCombo.Items[i2].ToString() == _modemd.Speed.ToString())
                    {
                        ModemSpeedCombo.SelectedIndex = i2;
                        break;
                    }
                }

                // Codes are turned into indices as they were added in Window_Loaded. For example,
                // DataBits 7 selects index 2 ("7"), while StopBits and Parity are used as indices
                // unchanged.
                ModemDataBitsCombo.SelectedIndex = _modemd.DataBits - 5;
                ModemStopBitsCombo.SelectedIndex = _modemd.StopBits;
                ModemParityCombo.SelectedIndex = _modemd.Parity;

                // The previous device's init strings are cleared first.
                for (int i2 = 0; i2 < listBox1.Items.Count; i2++)
                {
                    ((TextBox)((ListBoxItem)listBox1.Items[i2]).Content).Text = "";
                }

                // Init strings go into listBox1's rows in order. Each row is a ListBoxItem whose
                // Content is a TextBox, and there must be at least as many rows as init strings.
                for (int i2 = 0; i2 < _modemd.Inits.Count; i2++)
                {
                    TextBox _tb;

                    _tb = (TextBox)((ListBoxItem)listBox1.Items[i2]).Content;
                    _tb.Text = _modemd.Inits[i2];
                }
            }
            else
            {
                DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
                DevicePropsGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

                // Devices other than TCP and modem have only a name to edit.
                USBNameEdt.Text = _d.Name;
            }
        }

        /// <summary>
        /// Each "c" element of the notification becomes one connection. The element is parsed once
        /// as a base ServerConnection to learn its Type, and again into the matching subtype: 1
        /// device, 2 client, 3 PG. Other types are ignored.
        /// </summary>
        public void OnNewConnectionNotify(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                // Every handler drops the final character before LoadXml. An empty notification
                // makes Remove throw, and the catch then shows the error message.
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                XmlNodeList xL = xRoot.GetElementsByTagName("c");

                for (int i = 0; i < xL.Count; i++)
                {
                    ServerRMIDefs.ServerConnection _c = new ServerRMIDefs.ServerConnection();

                    _c.FromXML(xL[i] as XmlElement);

                    // Only the subtype object is stored. The base object is used just to choose
                    // which one to build.
                    switch (_c.Type)
                    {
                        case 1:
                            ServerRMIDefs.ServerDeviceConnection _devc = new ServerRMIDefs.ServerDeviceConnection();
                            _devc.FromXML(xL[i] as XmlElement);
                            lock (DeviceConnectionsList) DeviceConnectionsList.Add(_devc);
                            break;
                        case 2:
                            ServerRMIDefs.ServerClientConnection _cnlc = new ServerRMIDefs.ServerClientConnection();
                            _cnlc.FromXML(xL[i] as XmlElement);
                            lock (ClientConnectionsList) ClientConnectionsList.Add(_cnlc);
                            break;
                        case 3:
                            ServerRMIDefs.ServerPGConnection _pgc = new ServerRMIDefs.ServerPGConnection();
                            _pgc.FromXML(xL[i] as XmlElement);
                            lock (PGConnectionsList) PGConnectionsList.Add(_pgc);
                            break;
                    }
                }
            }
            catch (Exception ee)
            {
                // One message box per failed notification. Elements already added before the
                // failure stay in their lists.
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Each "c" element describes a PG connection that takes the place of the device connection
        /// whose Id equals its "oldid" attribute. The first matching device entry is removed, and
        /// the PG entry is added whether or not one matched.
        /// </summary>
        public void OnNewPGConnectionNotify(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                XmlNodeList xL = xRoot.GetElementsByTagName("c");

                for (int i = 0; i < xL.Count; i++)
                {
                    ServerRMIDefs.ServerPGConnection _pgc = new ServerRMIDefs.ServerPGConnection();
                    _pgc.FromXML(xL[i] as XmlElement);

                    // A missing "oldid" attribute makes the indexer return null, and the resulting
                    // exception ends up in the catch.
                    int _oldid = System.Int32.Parse((xL[i] as XmlElement).Attributes["oldid"].Value);

                    // The device lock is released before the PG lock is taken, so the two are
                    // never held together.
                    lock (DeviceConnectionsList)
                    for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                    {
                        if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _oldid)
                        {
                            DeviceConnectionsList.RemoveAt(i2);
                            break;
                        }
                    }

                    lock (PGConnectionsList) PGConnectionsList.Add(_pgc);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Same as OnNewPGConnectionNotify, except that the new entry is a client connection added
        /// to ClientConnectionsList after the device entry with Id "oldid" is removed.
        /// </summary>
        public void OnNewRMIConnectionNotify(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                XmlNodeList xL = xRoot.GetElementsByTagName("c");

                for (int i = 0; i < xL.Count; i++)
                {
                    ServerRMIDefs.ServerClientConnection _cltc = new ServerRMIDefs.ServerClientConnection();
                    _cltc.FromXML(xL[i] as XmlElement);

                    int _oldid = System.Int32.Parse((xL[i] as XmlElement).Attributes["oldid"].Value);

                    lock (DeviceConnectionsList)
                    for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                    {
                        if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _oldid)
                        {
                            DeviceConnectionsList.RemoveAt(i2);
                            break;
                        }
                    }

                    lock (ClientConnectionsList) ClientConnectionsList.Add(_cltc);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Reads the root's "id" and "serial" attributes and sets Serial on the first device
        /// connection with that Id. An Id that is not listed changes nothing.
        /// </summary>
        public void OnDeviceAuthorizedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                // Both values are parsed before any lock is taken, so a bad attribute leaves the
                // list untouched.
                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                int _serial = System.Int32.Parse(xRoot.Attributes["serial"].Value);

                lock (DeviceConnectionsList)
                for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                {
                    if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _id)
                    {
                        (DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Serial = _serial;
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
        /// Sets User on the first client connection whose Id equals the root's "id" attribute.
        /// </summary>
        public void OnUserAuthorizedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                String _user = xRoot.Attributes["user"].Value;

                lock (ClientConnectionsList)
                for (int i2 = 0; i2 < ClientConnectionsList.Count; i2++)
                {
                    if ((ClientConnectionsList[i2] as ServerRMIDefs.ServerClientConnection).Id == _id)
                    {
                        (ClientConnectionsList[i2] as ServerRMIDefs.ServerClientConnection).User = _user;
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
        /// Copies "clienttype", "network" and "channel" onto the device connection whose Id equals
        /// "id". The "channel" value is stored in ChannelType.
        /// </summary>
        public void OnDeviceConfiguredNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                // All four attributes must be present and numeric before the list is searched.
                // Otherwise nothing changes and the catch reports the error.
                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                int _ClientType = System.Int32.Parse(xRoot.Attributes["clienttype"].Value);
                int _Network = System.Int32.Parse(xRoot.Attributes["network"].Value);
                int _Channel = System.Int32.Parse(xRoot.Attributes["channel"].Value);

                lock (DeviceConnectionsList)
                for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                {
                    if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _id)
                    {
                        ServerRMIDefs.ServerDeviceConnection _cnl = (DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection);

                        _cnl.ClientType = _ClientType;
                        _cnl.Network = _Network;
                        _cnl.ChannelType = _Channel;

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
        /// Copies "clienttype" and the "version" text onto the client connection with the matching
        /// Id.
        /// </summary>
        public void OnUserConfiguredNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                int _ClientType = System.Int32.Parse(xRoot.Attributes["clienttype"].Value);
                String _version = xRoot.Attributes["version"].Value;

                lock (ClientConnectionsList)
                for (int i2 = 0; i2 < ClientConnectionsList.Count; i2++)
                {
                    if ((ClientConnectionsList[i2] as ServerRMIDefs.ServerClientConnection).Id == _id)
                    {
                        ServerRMIDefs.ServerClientConnection _cnl = (ClientConnectionsList[i2] as ServerRMIDefs.ServerClientConnection);

                        _cnl.ClientType = _ClientType;
                        _cnl.Version = _version;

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
        /// Removes the single entry whose Id equals "id", searching the device list, then the
        /// client list, then the PG list.
        /// </summary>
        public void OnConnectionLost(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);

                // Once an entry is found, the later loops' conditions fail at once. An Id present
                // in two lists is therefore removed only from the first one searched.
                bool _found = false;
                lock (DeviceConnectionsList)
                for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                {
                    if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _id)
                    {
                        DeviceConnectionsList.RemoveAt(i2);
                        _found = true;
                        break;
                    }
                }

                lock (ClientConnectionsList)
                for (int i2 = 0; i2 < ClientConnectionsList.Count && !_found; i2++)
                {
                    if ((ClientConnectionsList[i2] as ServerRMIDefs.ServerClientConnection).Id == _id)
                    {
                        ClientConnectionsList.RemoveAt(i2);
                        _found = true;
                        break;
                    }
                }

                lock (PGConnectionsList)
                for (int i2 = 0; i2 < PGConnectionsList.Count && !_found; i2++)
                {
                    if ((PGConnectionsList[i2] as ServerRMIDefs.ServerPGConnection).Id == _id)
                    {
                        PGConnectionsList.RemoveAt(i2);
                        _found = true;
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
        /// Stores "devicetype" and "frimware" on the device connection with the matching Id.
        /// </summary>
        public void OnDeviceInfoChangedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                // "base" must also be present and numeric for the update to happen, though only
                // the first three values are stored.
                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                int _DeviceType = System.Int32.Parse(xRoot.Attributes["devicetype"].Value);
                String _Frimware = xRoot.Attributes["frimware"].Value;
                int _Base = System.Int32.Parse(xRoot.Attributes["base"].Value);

                lock (DeviceConnectionsList)
                for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                {
                    if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _id)
                    {
                        ServerRMIDefs.ServerDeviceConnection _cnl = (DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection);

                        _cnl.DeviceType = _DeviceType;
                        _cnl.Firmware = _Frimware;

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
        /// Copies "module", "activity" and "stage" onto the device connection with the matching Id.
        /// The "stage" value goes to ActivityStage.
        /// </summary>
        public void OnActivityChangedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                int _id = System.Int32.Parse(xRoot.Attributes["id"].Value);
                String _Module = xRoot.Attributes["module"].Value;
                String _Activity = xRoot.Attributes["activity"].Value;
                String _Stage = xRoot.Attributes["stage"].Value;

                lock (DeviceConnectionsList)
                for (int i2 = 0; i2 < DeviceConnectionsList.Count; i2++)
                {
                    if ((DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection).Id == _id)
                    {
                        ServerRMIDefs.ServerDeviceConnection _cnl = (DeviceConnectionsList[i2] as ServerRMIDefs.ServerDeviceConnection);

                        _cnl.Module = _Module;
                        _cnl.Activity = _Activity;
                        _cnl.ActivityStage = _Stage;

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
        /// Parses the root once as a base ServerDevice to learn its Type. It then builds the object
        /// to add: ServerTCPDevice for 2, ServerModemDevice for 3, a plain ServerDevice for 4; any
        /// other Type is ignored. Unlike RefreshDevices, no name is filtered out.
        /// </summary>
        public void OnDeviceAddedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                ServerRMIDefs.ServerDevice _dev = new ServerRMIDefs.ServerDevice();
                _dev.FromXML(xRoot);

                switch (_dev.Type)
                {
                    case 2:
                        ServerRMIDefs.ServerTCPDevice _tcpdevice = new ServerRMIDefs.ServerTCPDevice();
                        _tcpdevice.FromXML(xRoot);

                        // DevicesList is a UI element, so the add is queued to the UI thread. Each
                        // case captures its own local, so the queued lambda adds the object built
                        // in that case.
                        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                                    {
                                        DevicesList.Items.Add(_tcpdevice);
                                        DevicesList.Items.Refresh();
                                    }));
                        break;
                    case 3:
                        ServerRMIDefs.ServerModemDevice _modemdevice = new ServerRMIDefs.ServerModemDevice();
                        _modemdevice.FromXML(xRoot);
                        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            DevicesList.Items.Add(_modemdevice);
                            DevicesList.Items.Refresh();
                        }));
                        break;
                    case 4:
                        ServerRMIDefs.ServerDevice _usbdevice = new ServerRMIDefs.ServerDevice();
                        _usbdevice.FromXML(xRoot);
                        Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            DevicesList.Items.Add(_usbdevice);
                            DevicesList.Items.Refresh();
                        }));
                        break;
                }

            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Reads "name" and "state" on the calling thread. On the UI thread it sets State on the
        /// first listed device with that Name and redraws the list.
        /// </summary>
        public void OnDeviceStateChangedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                String Name = xRoot.Attributes["name"].Value;
                String State = xRoot.Attributes["state"].Value;
                // An exception inside the queued lambda is raised on the UI thread, not in this
                // method's try.
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        for (int i = 0; i < DevicesList.Items.Count; i++)
                        {
                            if ((DevicesList.Items[i] as ServerRMIDefs.ServerDevice).Name == Name)
                            {
                                ServerRMIDefs.ServerDevice _dev = DevicesList.Items[i] as ServerRMIDefs.ServerDevice;

                                _dev.Name = Name;
                                _dev.State = State;

                                DevicesList.Items.Refresh();
                                break;
                            }
                        }
                    }));
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Removes the first listed device whose Name equals the "name" attribute, on the UI
        /// thread. A name that is not listed changes nothing.
        /// </summary>
        public void OnDeviceDeletedNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                String Name = xRoot.Attributes["name"].Value;
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        for (int i = 0; i < DevicesList.Items.Count; i++)
                        {
                            if ((DevicesList.Items[i] as ServerRMIDefs.ServerDevice).Name == Name)
                            {
                                DevicesList.Items.RemoveAt(i);
                                DevicesList.Items.Refresh();

                                break;
                            }
                        }
                    }));
            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Parses the root once to learn the device's current Name and its Type. On the UI thread
        /// the listed object with that Name is then re-read in place from the same XML, renamed,
        /// redrawn, and shown again in the editors.
        /// </summary>
        public void OnDeviceConfigNotification(String Notification)
        {
            XmlDocument _d = new XmlDocument();

            try
            {
                Notification = Notification.Remove(Notification.Length - 1);

                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                // _dev is only a lookup key here. The object that gets updated is the one already
                // in DevicesList.
                ServerRMIDefs.ServerDevice _dev = new ServerRMIDefs.ServerDevice();
                _dev.FromXML(xRoot);

                // DevicesList items may only be read on the UI thread, so the lookup and the update
                // run there, as in OnDeviceStateChangedNotification.
                Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                    {
                        ServerRMIDefs.ServerDevice _cdev = null;

                        for (int i = 0; i < DevicesList.Items.Count; i++)
                        {
                            if (((ServerRMIDefs.ServerDevice)DevicesList.Items[i]).Name == _dev.Name)
                            {
                                _cdev = (ServerRMIDefs.ServerDevice)DevicesList.Items[i];
                                break;
                            }
                        }

                        // A device that is not listed (such as "Postgre") is skipped, as in
                        // OnDeviceStateChangedNotification: an exception here would not reach the
                        // catch below.
                        if (_cdev == null) return;

                        switch (_dev.Type)
                        {
                            case 2:
                                ServerRMIDefs.ServerTCPDevice _tcpd = (ServerRMIDefs.ServerTCPDevice)_cdev;
                                _tcpd.FromXML(xRoot);
                                // Name takes the NewName read from the XML. Later notifications,
                                // and button handlers that send _dev.Name, then use the new name.
                                _tcpd.Name = _tcpd.NewName;
                                break;
                            case 3:
                                ServerRMIDefs.ServerModemDevice _modemd = (ServerRMIDefs.ServerModemDevice)_cdev;
                                _modemd.FromXML(xRoot);
                                _modemd.Name = _modemd.NewName;
                                break;
                            case 4:
                                ServerRMIDefs.ServerDevice _device = _cdev;
                                _device.FromXML(xRoot);
                                _device.Name = _device.NewName;
                                break;
                        }

                        DevicesList.Items.Refresh();
                        // Reloads the editors for whichever item is selected now, which may be a
                        // different device.
                        DevicesList_SelectionChanged(null, null);
                    }));

            }
            catch (Exception)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
        }

        /// <summary>
        /// Routes a raw notification to one handler by substring test, in the order written; a
        /// notification with no keyword is ignored. A notification containing several keywords goes
        /// to the first one tested, so an event ("&lt;ev ") whose text mentions, say, "devicestate"
        /// is handled as a state change. A new keyword must not contain, or be contained in, an
        /// earlier one.
        /// </summary>
        public void OnNotification(String Notification)
        {
            if (Notification.Contains("newconnection"))
            {
                OnNewConnectionNotify(Notification);
            }
            else if (Notification.Contains("newpgconnection"))
            {
                OnNewPGConnectionNotify(Notification);
            }
            else if (Notification.Contains("newrmiconnection"))
            {
                OnNewRMIConnectionNotify(Notification);
            }
            else if (Notification.Contains("deviceauthorized"))
            {
                OnDeviceAuthorizedNotification(Notification);
            }
            else if (Notification.Contains("userauthorized"))
            {
                OnUserAuthorizedNotification(Notification);
            }
            else if (Notification.Contains("deviceconfigured"))
            {
                OnDeviceConfiguredNotification(Notification);
            }
            else if (Notification.Contains("userconfigured"))
            {
                OnUserConfiguredNotification(Notification);
            }
            else if (Notification.Contains("connectionlost"))
            {
                OnConnectionLost(Notification);
            }
            else if (Notification.Contains("deviceinfochanged"))
            {
                OnDeviceInfoChangedNotification(Notification);
            }
            else if (Notification.Contains("activitychanged"))
            {
                OnActivityChangedNotification(Notification);
            }
            else if (Notification.Contains("deviceadded"))
            {
                OnDeviceAddedNotification(Notification);
            }
            else if (Notification.Contains("devicestate"))
            {
                OnDeviceStateChangedNotification(Notification);
            }
            else if (Notification.Contains("devicedeleted"))
            {
                OnDeviceDeletedNotification(Notification);
            }
            else if (Notification.Contains("devconfig"))
            {
                OnDeviceConfigNotification(Notification);
            }
            else if (Notification.Contains("<ev "))
            {
                OnEventNotification(Notification);
            }
        }

        /// <summary>
        /// Reads the event's "t", "th", "ot", "et" and "n" attributes and its inner text. It then
        /// turns the codes into names and appends one EventNotification to EventsList. If parsing
        /// fails, it shows the raw text and adds nothing.
        /// </summary>
        public void OnEventNotification(String Notification)
        {
            ServerRMIDefs.EventNotification _ev = new ServerRMIDefs.EventNotification();

            UInt64 _t = 0;
            UInt32 _th = 0;
            UInt32 _ot = 0;
            UInt32 _et = 0;
            String _n = "";
            String _notif = "";

            XmlDocument _d = new XmlDocument();

            // Every attribute is read inside the try, so any missing or non-numeric attribute
            // rejects the whole event.
            try
            {
                Notification = Notification.Remove(Notification.Length - 1);
                _d.LoadXml(Notification);
                XmlElement xRoot = _d.DocumentElement;

                _t = UInt64.Parse(xRoot.Attributes["t"].Value);
                _th = UInt32.Parse(xRoot.Attributes["th"].Value);
                _ot = UInt32.Parse(xRoot.Attributes["ot"].Value);
                _et = UInt32.Parse(xRoot.Attributes["et"].Value);
                _n = xRoot.Attributes["n"].Value.ToString();
                _notif = xRoot.InnerText;
            }
            catch(Exception e)
            {
                MessageBox.Show("Ошибка интерпретации нотификации:\n" + Notification, "Событие");
                return;
            }

            // t counts seconds, since one second is 10,000 × 1,000 = 10^7 ticks of 100 ns from
            // DateTime's zero point. For example, t = 90 gives 00:01:30 on 1 January of year 1.
            _ev.Time = new DateTime((Int64)_t * 10000 * 1000);
            _ev.ThreadId = _th;

            // Codes 0 to 6 match the rows of SysLogParams in order. An unknown code leaves
            // ObjectType as the new object had it.
            switch (_ot)
            {
                case 0:
                    _ev.ObjectType = "SLIB";
                    break;
                case 1:
                    _ev.ObjectType = "DEVICE";
                    break;
                case 2:
                    _ev.ObjectType = "STREAM";
                    break;
                case 3:
                    _ev.ObjectType = "MSRV";
                    break;
                case 4:
                    _ev.ObjectType = "RMI";
                    break;
                case 5:
                    _ev.ObjectType = "MSRVPG";
                    break;
                case 6:
                    _ev.ObjectType = "PGMSRV";
                    break;
            }

            // Codes 0 to 2 match the levels sent by _LogNotify, _LogError and _LogWarning; 5 is
            // shown as DEBUG. An unknown code leaves EventType unchanged.
            switch (_et)
            {
                case 0:
                    _ev.EventType = "NOTIFY";
                    break;
                case 1:
                    _ev.EventType = "ERROR";
                    break;
                case 2:
                    _ev.EventType = "WARNING";
                    break;
                case 3:
                    _ev.EventType = "STAGE";
                    break;
                case 4:
                    _ev.EventType = "IO";
                    break;
                case 5:
                    _ev.EventType = "DEBUG";
                    break;
            }

            _ev.ObjectName = _n;
            _ev.Notification = _notif;

            // The event appears in the view at RefreshThread's next redraw.
            lock (EventsList) EventsList.Add(_ev);
        }
             
        /// <summary>
        /// Opens CreateDeviceWnd and, if it returns true, sends its DeviceString to CreateDevice.
        /// Nothing is added to DevicesList here; devices are added by OnDeviceAddedNotification.
        /// </summary>
        private void AddDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            CreateDeviceWnd _wnd = new CreateDeviceWnd();

            if (_wnd.ShowDialog().GetValueOrDefault() == true)
            {
                // A non-zero result is shown as text through ErrorToString.
                int _ret = RMIServer.CreateDevice(_wnd.DeviceString);

                if (_ret != 0)
                {
                    MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(_ret));
                }
            }
        }

        /// <summary>
        /// Starts the selected device by its Name and shows any non-zero result as text.
        /// </summary>
        private void StartDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            int i = DevicesList.SelectedIndex;
            if (i == -1)
            {
                System.Windows.MessageBox.Show("Запускаемое устройство не выбрано");
                return;
            }
            ServerRMIDefs.ServerDevice _dev = (ServerRMIDefs.ServerDevice)DevicesList.Items[i];

            int _ret = RMIServer.StartDevice(_dev.Name);

            if (_ret != 0)
            {
                System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(_ret));
            }
        }

        /// <summary>
        /// Stops the selected device by its Name and shows any non-zero result as text.
        /// </summary>
        private void StopDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            int i = DevicesList.SelectedIndex;
            if (i == -1)
            {
                System.Windows.MessageBox.Show("Останавливаемое устройство не выбрано");
                return;
            }
            ServerRMIDefs.ServerDevice _dev = (ServerRMIDefs.ServerDevice)DevicesList.Items[i];

            int _ret = RMIServer.StopDevice(_dev.Name);

            if (_ret != 0)
            {
                System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(_ret));
            }
        }

        /// <summary>
        /// Deletes the selected device by its Name. The list item itself is removed by
        /// OnDeviceDeletedNotification.
        /// </summary>
        private void DelDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            int i = DevicesList.SelectedIndex;
            if (i == -1)
            {
                System.Windows.MessageBox.Show("Удаляемое устройство не выбрано");
                return;
            }
            ServerRMIDefs.ServerDevice _dev = (ServerRMIDefs.ServerDevice)DevicesList.Items[i];

            int _ret = RMIServer.DeleteDevice(_dev.Name);

            if (_ret != 0)
            {
                System.Windows.MessageBox.Show("Ошибка: " + RMIServer.ErrorToString(_ret));
            }

            // The editors are collapsed whether or not the delete succeeded.
            DevicePropsGrid.RowDefinitions[0].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[1].Height = new GridLength(0);
            DevicePropsGrid.RowDefinitions[2].Height = new GridLength(0);
        }

        /// <summary>
        /// Builds a &lt;config&gt; XML from the editors for the selected device's Type and sends it
        /// with ConfigDevice. The "name" attribute holds the current name and &lt;newname&gt; the
        /// edited one. A Type other than 2, 3 or 4 leaves _config empty, and that empty string is
        /// sent.
        /// </summary>
        private void ApplyDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            int i = DevicesList.SelectedIndex;
            if (i == -1)
            {
                System.Windows.MessageBox.Show("Изменений не сделано");
                return;
            }
            ServerRMIDefs.ServerDevice _dev = (ServerRMIDefs.ServerDevice)DevicesList.Items[i];

            string _config = "";

            // The Type is taken from the list item, not from which editor row is visible.
            switch (_dev.Type)
            {
                case 2:
                    if (TCPNameEdt.Text == "")
                    {
                        MessageBox.Show("Не указано имя устройства");
                        return;
                    }

                    if (TCPPortEdt.Text != "")
                    {
                        // For example, device "Dev1" with port 5000 and new name "Dev2" gives
                        // <config name="Dev1"
                        // type="2"><port>5000</port><newname>Dev2</newname></config>. With an
                        // empty port box, the <port> element is left out.
                        _config = String.Format("<config name=\"{0}\" type=\"2\"><port>{1}</port><newname>{2}</newname></config>",
                                                _dev.Name,
                                                TCPPortEdt.Text,
                                                TCPNameEdt.Text);
                    }
                    else
                    {
                        _config = String.Format("<config name=\"{0}\" type=\"2\"><newname>{1}</newname></config>",
                                                                                   _dev.Name,
                                                                                   TCPNameEdt.Text);
                    }
                    break;
                case 3:
                    if (ModemNameEdt.Text == "")
                    {
                        MessageBox.Show("Не указано имя устройства");
                        return;
                    }

                    // Each non-empty init box becomes one <init> CDATA element followed by a
                    // newline. Empty boxes are skipped, so a gap between init strings closes up.
                    String _inits = "";

                    for (int i2 = 0; i2 < listBox1.Items.Count; i2++)
                    {
                        TextBox _tb;

                        _tb = (TextBox)((ListBoxItem)listBox1.Items[i2]).Content;

                        if (_tb.Text != "")
                        {
                            _inits += String.Format("<init><![CDATA[{0}]]></init>\n", _tb.Text);
                        }
                    }
                    // The encoding mirrors DevicesList_SelectionChanged: port and speed as combo
                    // text, data bits as index + 5, stop bits and parity as indices. For example,
                    // COM3 at 9600 baud, 8 bits, 1 stop bit and no parity sends port "\\.\COM3",
                    // speed 9600, databits 8, stopbits 0, parity 0.
                    _config = String.Format(
                        "<config name=\"{0}\" type=\"3\"><port>{1}</port><speed>{2}</speed><databits>{3}</databits><stopbits>{4}</stopbits><parity>{5}</parity>{6}<newname>{7}</newname></config>",
                        _dev.Name,
                        ModemPortCombo.Text,
                        ModemSpeedCombo.Text,
                        ModemDataBitsCombo.SelectedIndex + 5,
                        ModemStopBitsCombo.SelectedIndex,
                        ModemParityCombo.SelectedIndex,
                        _inits,
                        ModemNameEdt.Text);
                    break;
                case 4:
                    if (USBNameEdt.Text == "")
                    {
                        MessageBox.Show("Не указано имя устройства");
                        return;
                    }
                    _config = String.Format("<config name=\"{0}\" type=\"4\"><newname>{1}</newname></config>",
                        _dev.Name,
                        USBNameEdt.Text);
                    break;
            }

            // When a "devconfig" notification for this device arrives, OnDeviceConfigNotification
            // updates the list item and the editors.
            RMIServer.ConfigDevice(_config);
        }

        /// <summary>
        /// Callback for a connection offered to this client; only offers with New set are taken,
        /// returning true, and any other offer returns false. Each taken offer starts a thread that
        /// sets an activity, then runs passes that set the stage to the pass number, send command
        /// 1, 0, 14 with empty data, read the reply and wait 500 ms. Any non-zero result ends the
        /// passes.
        /// </summary>
        bool OnUseConnection(UInt32 ModuleCookie, UInt32 ConnectionId, UInt32 Serial, String Version, UInt32 BaseVersion, bool New, Int32 ConnectioType)
        {
            if (New)
            {
                // A connection opened by this client through button1_Click gets the first branch,
                // with at most 2 passes.
                if (ConnectionId == this.MyConnectionCookie)
                {
                    Thread _thr = new Thread(new ThreadStart(
                        () =>
                            {
                                int i;
                                int ret = 0;

                                RMIServer.UsedConnectionSetActivity(this.ServerModuleCookie, this.MyConnectionCookie, "Модемная операция", "0");

                                // With every call returning 0, stages "0" and "1" are set and the
                                // loop ends after the second pass.
                                for (i = 0; i < 2 && ret == 0; i++)
                                {
                                    RMIServer.UsedConnectionSetActivityStage(this.ServerModuleCookie, this.MyConnectionCookie, i.ToString());

                                    byte[] _data = new byte[0];

                                    ret = RMIServer.UsedConnectionCmd(this.ServerModuleCookie, this.MyConnectionCookie, 1, 0, 14, _data);
                                    if (ret != 0) break;

                                    Byte _staus = 0;
                                    Byte _reason = 0;
                                    ret = RMIServer.UsedConnectionRead(this.ServerModuleCookie, this.MyConnectionCookie, ref _staus, ref _reason, ref _data);
                                    if (ret != 0) break;

                                    Byte _cs = _data[7];
                                    Byte _nn = _data[8];
                                    Byte _cc = _data[9];

                                    System.Threading.Thread.Sleep(500);
                                }

                                if (ret != 11)
                                {
                                    RMIServer.UsedConnectionRelease(this.ServerModuleCookie, this.MyConnectionCookie, 1);
                                }

                                RMIServer.UsedConnectionRelease(this.ServerModuleCookie, this.MyConnectionCookie, 1);
                            }
                            ));
                    _thr.Start();

                    return true;
                }

                // Any other new connection is kept in this field. The thread reads the field on
                // every call, so an OnUsedConnectionLost that resets it to 0 changes the cookie
                // used by later calls.
                this.ServerConnectionCookie = ConnectionId;

                {
                    Thread _thr = new Thread(new ThreadStart(
                        () =>
                            {
                                int i;
                                int ret = 0;

                                RMIServer.UsedConnectionSetActivity(this.ServerModuleCookie, this.ServerConnectionCookie, "Сервисная операция", "0");

                                // At most 10 passes, stages "0" to "9", about 500 ms apart.
                                for (i = 0; i < 10 && ret == 0; i++)
                                {
                                    RMIServer.UsedConnectionSetActivityStage(this.ServerModuleCookie, this.ServerConnectionCookie, i.ToString());

                                    byte[] _data = new byte[0];

                                    ret = RMIServer.UsedConnectionCmd(this.ServerModuleCookie, this.ServerConnectionCookie, 1, 0, 14, _data);
                                    if (ret != 0) break;

                                    Byte _staus = 0;
                                    Byte _reason = 0;
                                    ret = RMIServer.UsedConnectionRead(this.ServerModuleCookie, this.ServerConnectionCookie, ref _staus, ref _reason, ref _data);
                                    if (ret != 0) break;

                                    Byte _cs = _data[7];
                                    Byte _nn = _data[8];
                                    Byte _cc = _data[9];

                                    System.Threading.Thread.Sleep(500);
                                }

                                // A final result of 11 skips the release; any other value,
                                // including 0 after all passes, releases the connection with last
                                // argument 0.
                                if (ret != 11)
                                {
                                    RMIServer.UsedConnectionRelease(this.ServerModuleCookie, this.ServerConnectionCookie, 0);
                                }
                            }
                            ));
                    _thr.Start();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only ServerConnectionCookie is reset; MyConnectionCookie keeps its value.
        /// </summary>
        void OnUsedConnectionLost(UInt32 ModuleCookie, UInt32 ConnectionId)
        {
            ServerConnectionCookie = 0;
        }

        /// <summary>
        /// Asks the server for a device connection on a background thread, so the UI does not wait
        /// for the call.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Thread _thr = new Thread(new ThreadStart(
                                    () =>
                                    {
                                        // MyConnectionCookie is written through ref on this
                                        // thread. OnUseConnection compares new connection ids with
                                        // it.
                                        RMIServer.ConnectToDevice(this.ServerModuleCookie, "Modem-0", "+70001234567", 501251, "11111", "<tasks/>", 0, ref MyConnectionCookie);
                                    }
                                   ));
            _thr.IsBackground = true;
            _thr.Start();
        }

        /// <summary>
        /// Turns each SysLogParams row into a string of level letters and sends the seven strings
        /// with SetMonitorLog. The row's index chooses the argument. For example, row 1 (DEVICE)
        /// with Error and Warning ticked becomes "ew" as the second argument, and a row with
        /// nothing ticked sends an empty string.
        /// </summary>
        private void SubscribeSysLog_Click(object sender, RoutedEventArgs e)
        {
            String _DEVICE = "";
            String _SLIB = "";
            String _STREAM = "";
            String _MSRV = "";
            String _RMI = "";
            String _DBPG = "";
            String _PGDB = "";

            for (int i = 0; i < SysLogParams.Items.Count; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                String _lev = "";

                // The letters are appended in this fixed order whatever order the boxes were
                // ticked in, so all six ticked always gives "newsic".
                if (_ll.Notify) _lev += "n";
                if (_ll.Error) _lev += "e";
                if (_ll.Warning) _lev += "w";
                if (_ll.Stage) _lev += "s";
                if (_ll.IO) _lev += "i";
                if (_ll.Cycle) _lev += "c";

                // Index 5 fills _DBPG and index 6 fills _PGDB, which are the MSRVPG and PGMSRV
                // rows.
                switch(i)
                {
                    case 0:
                        _SLIB = _lev;
                        break;
                    case 1:
                        _DEVICE = _lev;
                        break;
                    case 2:
                        _STREAM = _lev;
                        break;
                    case 3:
                        _MSRV = _lev;
                        break;
                    case 4:
                        _RMI = _lev;
                        break;
                    case 5:
                        _DBPG = _lev;
                        break;
                    case 6:
                        _PGDB = _lev;
                        break;
                }
            }

            // The argument order is SLIB, DEVICE, STREAM, MSRV, RMI, then the two database rows.
            // Window_Closing sends seven empty strings in the same order.
            RMIServer.SetMonitorLog(_SLIB,
                                    _DEVICE,
                                    _STREAM,
                                    _MSRV,
                                    _RMI,
                                    _DBPG,
                                    _PGDB);
        }

        /// <summary>
        /// The view changes at RefreshThread's next redraw.
        /// </summary>
        private void CleanEventList_Click(object sender, RoutedEventArgs e)
        {
            lock (EventsList) EventsList.Clear();
        }

        /// <summary>
        /// Ticks every level on every row.
        /// </summary>
        private void SelectAllEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < SysLogParams.Items.Count; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = true;
                _ll.Error = true;
                _ll.Warning = true;
                _ll.Stage = true;
                _ll.IO = true;
                _ll.Cycle = true;
            }

            // SysLogListItem raises no change notifications, so the check boxes show new values
            // only after this Refresh.
            SysLogParams.Items.Refresh();
        }

        private void UnselectAllEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < SysLogParams.Items.Count; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = false;
                _ll.Error = false;
                _ll.Warning = false;
                _ll.Stage = false;
                _ll.IO = false;
                _ll.Cycle = false;
            }

            SysLogParams.Items.Refresh();
        }

        /// <summary>
        /// Ticks every level on rows 0 and 1 (SLIB and DEVICE) and leaves the other rows as they
        /// were.
        /// </summary>
        private void SelectServerEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 2; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = true;
                _ll.Error = true;
                _ll.Warning = true;
                _ll.Stage = true;
                _ll.IO = true;
                _ll.Cycle = true;
            }

            SysLogParams.Items.Refresh();
        }

        /// <summary>
        /// Ticks every level on rows 2 to 4 (STREAM, MSRV and RMI).
        /// </summary>
        private void SelectConnectionEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 2; i < 5; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = true;
                _ll.Error = true;
                _ll.Warning = true;
                _ll.Stage = true;
                _ll.IO = true;
                _ll.Cycle = true;
            }

            SysLogParams.Items.Refresh();
        }

        /// <summary>
        /// Ticks every level on rows 5 and 6 (MSRVPG and PGMSRV).
        /// </summary>
        private void SelectDBEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 5; i < 7; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = true;
                _ll.Error = true;
                _ll.Warning = true;
                _ll.Stage = true;
                _ll.IO = true;
                _ll.Cycle = true;
            }

            SysLogParams.Items.Refresh();
        }

        /// <summary>
        /// Ticks Notify, Error and Warning on every row and leaves Stage, IO and Cycle unchanged.
        /// </summary>
        private void SelectSignEvents_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < SysLogParams.Items.Count; i++)
            {
                SysLogListItem _ll = (SysLogListItem)SysLogParams.Items[i];

                _ll.Notify = true;
                _ll.Error = true;
                _ll.Warning = true;
            }

            SysLogParams.Items.Refresh();
        }

        /// <summary>
        /// Shows the About dialog modally.
        /// </summary>
        private void AboutDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            AboutWnd _wnd = new AboutWnd();
            _wnd.ShowDialog();
        }

        /// <summary>
        /// Tab 0 enables the five device buttons at full opacity, while tabs 1 and 2 disable them
        /// and dim their images to 0.2. Any other tab index leaves them as they were. Each button's
        /// Content must be an Image for these casts to succeed.
        /// </summary>
        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (tabControl1.SelectedIndex)
            {
                case 0:             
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

                    break;
                case 1:
                case 2:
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

                    break;
            }
        }
    }
}
