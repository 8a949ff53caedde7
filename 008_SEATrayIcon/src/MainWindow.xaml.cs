/*
 * Runs a tray icon that watches and controls a Windows service whose name ends in this
 * executable's major.minor version. The constructor allows only one running copy, builds the icon
 * and menu, reads the first service status, then starts a one-second timer and a background
 * message thread. The timer checks prophilaxy.cfg for an overdue maintenance reminder and polls
 * the service. It hands status changes to the UI thread, where the shared state field drives the
 * tooltip, notifications and enabled menu items. The thread keeps a named-pipe connection to the
 * server and turns each received line into a normal or error icon. Menu commands start, continue
 * or stop the service, or open separate tools found through a registry install path.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;
using System.Reflection;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using System.IO;
using System.IO.Pipes;
using System.Timers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SEATrayIcon
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        // инициализация контекстного меню в трее
        public TaskbarIcon tbi;
        /// <summary>
        /// Menu items are kept in fields so the constructor and RefreshMenu can enable or disable
        /// them by service state. RefreshMenu toggles Start, Stop, Config and About, and never the
        /// maintenance submenu or Exit.
        /// </summary>
        private MenuItem MenuStart;
        private MenuItem MenuStop;
        private MenuItem MenuConfig;
        private MenuItem MenuProphilaxy;
        private MenuItem MenuProphilaxy_LastDate;
        private MenuItem MenuProphilaxy_Force;
        private MenuItem MenuAbout;
        private MenuItem MenuExit;

        /// <summary>
        /// Static so the about dialog can read it too; when true, ShowStatus, ShowMessage and the
        /// about text add the demo marker to the title.
        /// </summary>
        public static bool DemoMode;

        // инициализация переменных службы
        Version v;
        /// <summary>
        /// Created once in the constructor for the service name built from v; the timer calls
        /// Refresh on it before each Status read.
        /// </summary>
        private ServiceController service = null;
        /// <summary>
        /// Last service status seen, written on the UI thread and read by the timer, the message
        /// thread and the menu handlers. Its default value 0 is no ServiceControllerStatus member,
        /// so until a status is read every switch on it matches nothing, and the first real status
        /// always counts as a change.
        /// </summary>
        private ServiceControllerStatus state;

        // инициализация поточного клиента Named Pipe
        private NamedPipeClientStream MessagePipe = null;
        /// <summary>
        /// The reader and writer wrap the current pipe; the message thread replaces all three
        /// whenever it reconnects.
        /// </summary>
        private StreamReader sr = null;
        private StreamWriter sw = null;
        /// <summary>
        /// Runs ServerThreadProc for the life of the process.
        /// </summary>
        private System.Threading.Thread ServerThread = null;

        /// <summary>
        /// Brings an already running tool's main window to the front instead of starting a second
        /// copy.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        // инициализация таймера
        System.Timers.Timer tmr = new System.Timers.Timer();

        /// <summary>
        /// Registering the code-pages provider makes Encoding.GetEncoding(1251) available on .NET
        /// Core and later; without it, building the pipe reader would throw. A static constructor
        /// runs before any instance exists, so the provider is in place first.
        /// </summary>
        static MainWindow()
        {   // сообщения сервера приходят в кодовой странице 1251
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public MainWindow()
        {   // проверка на однопроцессность
            InitializeComponent();
            // Counts running processes whose main module is this executable. The count includes
            // the current process, so a value above 1 means another copy is already running.
            Process[] processes = Process.GetProcesses();
            int NumberOfInstances = 0;
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    // MainModule throws for processes that cannot be inspected; those are skipped
                    // and not counted.
                    if (processes[i].MainModule.ModuleName == "SEATrayIcon.exe")
                        NumberOfInstances++;
                }
                catch (Exception e)
                {
                    // do nothing. access was denied
                }
            }
            if (NumberOfInstances > 1)
            {
                // Kill ends this process at once, so the second copy never creates its icon, timer
                // or thread.
                Process.GetCurrentProcess().Kill();
                // уже запущена
            }

            // инициализация иконки в трее
            tbi = new TaskbarIcon();
            // The icon is an application resource; the same normal icon is reloaded when an error
            // clears or the service stops.
            Uri iconUri = new Uri("/Resources/MainIconNormal.ico", UriKind.RelativeOrAbsolute);
            System.Drawing.Icon icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(iconUri).Stream);
            tbi.Icon = icon;
            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fileVerInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            // Only the major and minor parts are used afterwards, in the tooltip, the notification
            // titles and the service name.
            v = new Version(fileVerInfo.FileMajorPart, fileVerInfo.FileMinorPart, fileVerInfo.FileBuildPart);
            // ShowStatus reads tbi and v, so it can only run after both are set above.
            this.ShowStatus("неизвестно");
            // инициализация контекстного меню
            ContextMenu cm = new ContextMenu();
            MenuStart = new MenuItem();
            MenuStart.Header = "Старт"; // запуск службы
            MenuStart.Click += new RoutedEventHandler(MenuStart_Click);
            cm.Items.Add(MenuStart);
            MenuStop = new MenuItem();
            MenuStop.Header = "Стоп"; // остановка службы
            MenuStop.Click += new RoutedEventHandler(MenuStop_Click);
            cm.Items.Add(MenuStop);
            // Separator for menu
            cm.Items.Add(new Separator());
            MenuConfig = new MenuItem();
            MenuConfig.Header = "Настройка"; // запуск приложения настройки сервера

            MenuConfig.Click += new RoutedEventHandler(MenuConfig_Click);
            cm.Items.Add(MenuConfig);

            // The maintenance entry is a submenu without its own handler; its two children open
            // the parameters dialog and launch or focus the maintenance tool.
            MenuProphilaxy = new MenuItem();
            MenuProphilaxy.Header = "Профилактика"; // подменю профилактики
            cm.Items.Add(MenuProphilaxy);

            MenuProphilaxy_LastDate = new MenuItem();
            MenuProphilaxy_LastDate.Header = "Время профилактики"; // окно параметров профилактики
            MenuProphilaxy_LastDate.Click += MenuProphilaxy_LastDate_Click;
            MenuProphilaxy.Items.Add(MenuProphilaxy_LastDate);

            MenuProphilaxy_Force = new MenuItem();
            MenuProphilaxy_Force.Header = "Провести"; // запуск инструмента профилактики
            MenuProphilaxy_Force.Click += MenuProphilaxy_Force_Click;
            MenuProphilaxy.Items.Add(MenuProphilaxy_Force);

            cm.Items.Add(new Separator());
            MenuAbout = new MenuItem();
            MenuAbout.Header = "О программе...";
            MenuAbout.Click += new RoutedEventHandler(MenuAbout_Click);
            cm.Items.Add(MenuAbout);

            // Separator for menu
            cm.Items.Add(new Separator());

            MenuExit = new MenuItem();
            MenuExit.Header = "Выход";
            MenuExit.Click += new RoutedEventHandler(MenuExit_Click);
            cm.Items.Add(MenuExit);
            // заполнение контекстного меню трея
            tbi.ContextMenu = cm;
            // значок, созданный в коде, показывается только после ForceCreate
            tbi.ForceCreate(false);

            // проверка, установлен ли сервис
            string s = "EServer " + v.Major + "." + v.Minor;
            // The name is a fixed prefix plus major.minor; e.g. file version 2.1.5 gives a name
            // ending in "2.1".
            service = new ServiceController(s);
            // Reading Status throws when no service by that name exists. That case leaves the menu
            // disabled; the timer still runs (maintenance reminder) and enables the menu once the
            // service appears.
            try
            { state = service.Status; }
            catch (Exception e) // если нет службы
            {
                ShowStatus("не установлен");
                ShowMessage("Сервис не установлен", NotificationIcon.Error);
                MenuStart.IsEnabled = false;
                MenuStop.IsEnabled = false;
                MenuConfig.IsEnabled = false;
                MenuAbout.IsEnabled = false;
            }
            // With no service, state keeps its default 0, so RefreshMenu and the switch below
            // match no case and the items disabled above stay disabled. Otherwise the menu,
            // tooltip and a notification reflect the first status.
            RefreshMenu();
            // обработка сообщения о текущем состоянии сервиса
            switch (state)
            {
                case ServiceControllerStatus.ContinuePending:
                    ShowStatus("запуск");
                    break;
                case ServiceControllerStatus.Paused:
                    ShowStatus("приостановлен");
                    ShowMessage("Сервис приостановлен", NotificationIcon.Info);
                    break;
                case ServiceControllerStatus.PausePending:
                    ShowStatus("приостановка");
                    break;
                case ServiceControllerStatus.Running:
                    ShowStatus("запущен");
                    ShowMessage("Сервис запущен", NotificationIcon.Info);
                    break;
                case ServiceControllerStatus.StartPending:
                    ShowStatus("запуск");
                    break;
                case ServiceControllerStatus.Stopped:
                    ShowStatus("остановлен");
                    ShowMessage("Сервис остановлен", NotificationIcon.Info);
                    break;
                case ServiceControllerStatus.StopPending:
                    ShowStatus("останавливается");
                    break;
            }

            // Инициализация таймера
            
            tmr.Elapsed += new ElapsedEventHandler(tmr_Elapsed);
            // System.Timers.Timer raises Elapsed on a thread-pool thread rather than the UI
            // thread; status changes found there are applied through the Dispatcher.
            tmr.Interval = 1000;    // обновление каждую секунду
            tmr.Start();
            
            // Соединение с сервером сообщений и запуск потока для работы с ним
            try
            {
                // "." is the local machine; the pipe is opened for both reading and writing.
                MessagePipe = new NamedPipeClientStream(".", "EServerMessages", PipeDirection.InOut);
                // Connect waits at most 1000 ms and throws if the server is not listening. The
                // empty catch leaves the pipe unconnected, and the message thread retries about
                // once a second.
                MessagePipe.Connect(1000);
                if (MessagePipe.IsConnected)
                {
                    // The reader decodes code page 1251, the code page the server writes messages in.
                    sr = new System.IO.StreamReader(MessagePipe, Encoding.GetEncoding(1251));
                    sw = new System.IO.StreamWriter(MessagePipe);
                }
            }
            catch (Exception ex)
            {
            }
            // A background thread does not keep the process alive after the window closes.
            ServerThread = new System.Threading.Thread(ServerThreadProc);
            ServerThread.IsBackground = true;
            ServerThread.Start();
        }

        //
        // обработка команд из контекстного меню
        //
        public void MenuStart_Click(System.Object sender, RoutedEventArgs e)
        {   // запуск службы
            // Start and Stop may throw if the state changed since the menu was refreshed, or if
            // the user lacks rights to control the service; the error is shown as a tray message.
            // A paused service is continued rather than started.
            try
            {
                // state is the status cached by the last timer pass, so it can briefly lag the
                // real service status.
                if (state == ServiceControllerStatus.Paused)
                    service.Continue();
                else
                    service.Start();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, NotificationIcon.Error);
            }
        }

        public void MenuStop_Click(System.Object sender, RoutedEventArgs e)
        {
            // остановка службы
            try
            {
                service.Stop();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, NotificationIcon.Error);
            }
        }

        /// <summary>
        /// At most one JaldeZa instance is wanted. If one is found, it is brought to the
        /// foreground and nothing new is launched.
        /// </summary>
        public void MenuConfig_Click(System.Object sender, RoutedEventArgs e)
        {
            // работа с настройками
            Process[] processes = Process.GetProcesses(); // проверка, запущен ли уже администратор
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    // Processes whose MainModule cannot be read throw and are skipped by the catch
                    // below.
                    if (processes[i].MainModule.ModuleName == "JaldeZa.exe")
                    {
                        // передача фокуса запущенному администратору
                        IntPtr handle = processes[i].MainWindowHandle;
                        SetForegroundWindow(handle);
                        return;
                    }
                }
                catch (Exception ex) // ошибка -  игнорируем это процесс
                {
                    // do nothing. 
                }
            }
            // запуск администратора
            // узнаем, где находится администратор
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\Mirevel\Energo\2.1");
            // The install folder is read from a key under HKEY_LOCAL_MACHINE; if the key is
            // missing, the user is told to reinstall and nothing starts.
            if (regkey == null)
            {
                MessageBox.Show("Необходимо переустановить сервер", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string dir = (string)regkey.GetValue("Directory"); // получаем путь к папке установки
            string s = "\"" + dir + @"\JaldeZa.exe" + "\""; // формируем путь к запускаемому файлу администратора
            Process p = Process.Start(s); // запуск
            // Process.Start returns null when no new process was started, and that case gets an
            // error box. An exception from Start is not caught here and goes to the caller.
            if (p == null)
            {
                MessageBox.Show("Не удалось запустить администратор", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        public void MenuProphilaxy_LastDate_Click(System.Object sender, RoutedEventArgs e)
        {
            // отображаем окно с настройками профилактики
            ProphilaxyParamsWnd wnd = new ProphilaxyParamsWnd();
            // ShowDialog blocks this handler until the dialog closes; the dialog reads and
            // rewrites the same prophilaxy.cfg that the timer checks.
            wnd.ShowDialog();
        }

        public void MenuProphilaxy_Force_Click(System.Object sender, RoutedEventArgs e)
        {
            // работа с инструментом профилактики
            Process[] processes = Process.GetProcesses(); // проверка, запущен ли уже инструмент профилактики
            // Uses the same find-or-launch steps as MenuConfig_Click, here for the maintenance
            // tool executable.
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    if (processes[i].MainModule.ModuleName == "ProphilaxyTool.exe")
                    {
                        // передача фокуса 
                        IntPtr handle = processes[i].MainWindowHandle;
                        SetForegroundWindow(handle);
                        return;
                    }
                }
                catch (Exception ex) // ошибка -  игнорируем это процесс
                {
                    // do nothing. 
                }
            }
            // запуск инструмента профилактики
            // узнаем, где находится папка установки
            RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"Software\Mirevel\Energo\2.1");
            if (regkey == null)
            {
                MessageBox.Show("Необходимо переустановить сервер", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string dir = (string)regkey.GetValue("Directory"); // получаем путь к папке установки
            string s = "\"" + dir + @"\ProphilaxyTool.exe" + "\""; // формируем путь к запускаемому файлу инструмента профилактики
            Process p = Process.Start(s); // запуск
            if (p == null)
            {
                MessageBox.Show("Не удалось запустить администратор", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void MenuAbout_Click(System.Object sender, RoutedEventArgs e)
        {   // запуск окна О программе
            AboutWnd wnd = new AboutWnd();
            // Modal; the dialog reads DemoMode and the file version itself when it loads.
            wnd.ShowDialog();
        }

        public void MenuExit_Click(System.Object sender, RoutedEventArgs e)
        {
            // закрывем окно
            tbi.Dispose();
            // Disposing tbi removes the icon from the notification area before the window closes.
            this.Close();
        }
        
        // отображение состояния сервиса
        public void ShowStatus(String Message)
        {
            // Builds a two-line tooltip: the title with major.minor, then the status text. E.g.
            // version 2.1 and "запущен" give a title ending "2.1" and a second line "Состояние:
            // запущен".
            if (DemoMode)
                tbi.ToolTipText = "Сервер АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor + "\nСостояние: " + Message;
            else
                tbi.ToolTipText = "Сервер АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor + "\nСостояние: " + Message;
        }

        // отображение сообщения
        public void ShowMessage(String Message, NotificationIcon StateIcon) {
            // The tooltip's title becomes the balloon title; StateIcon picks the balloon's info or
            // error symbol.
            if (DemoMode)
                tbi.ShowNotification("Сервер АСКУЭ \"Мираж\" (Демо) " + v.Major + "." + v.Minor, Message, StateIcon);
            else
                tbi.ShowNotification("Сервер АСКУЭ \"Мираж\" " + v.Major + "." + v.Minor, Message, StateIcon);
        }

        // обновление контекстного меню
        public void RefreshMenu()
        {
            // Start is enabled only for Paused and Stopped, Stop only for Running, and Config and
            // About for every listed status; the pending states disable both Start and Stop. A
            // value outside the list, such as the initial 0, changes nothing.
            switch (state)
            {
                case ServiceControllerStatus.ContinuePending:
                    MenuStart.IsEnabled = false;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.Paused:
                    MenuStart.IsEnabled = true;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.PausePending:
                    MenuStart.IsEnabled = false;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.Running:
                    MenuStart.IsEnabled = false;
                    MenuStop.IsEnabled = true;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.StartPending:
                    MenuStart.IsEnabled = false;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.Stopped:
                    MenuStart.IsEnabled = true;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
                case ServiceControllerStatus.StopPending:
                    MenuStart.IsEnabled = false;
                    MenuStop.IsEnabled = false;
                    MenuConfig.IsEnabled = true;
                    MenuAbout.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Returns true only for character codes 32–126, 128–175 and 224–239; e.g. 'A' (65) and 130
        /// pass, while 10, 127, 200 and 240 fail.
        /// </summary>
        bool IsLetterOrDigit(char b)
        {
            if ((b >= 32) && (b <= 126))
                return true;
            if ((b >= 128) && (b <= 175))
                return true;
            if ((b >= 224) && (b <= 239))
                return true;
            return false;
        }
        /// <summary>
        /// Returns the text before the first '\0' character, or the whole string if there is none;
        /// e.g. "ab\0cd" gives "ab" and "" gives "". A null input throws on In.Length.
        /// </summary>
        string ZString(string In)
        {
            string s = "";
            for (int i = 0; i < In.Length; i++)
            {
                if (In[i] == 0)
                    return s;
                s = s + In[i];
            }
            return s;
        }
        // процедура потока для работы с сообщениями
        public void ServerThreadProc()
        {
            // Each pass of this endless loop reconnects if needed, handles at most one line, then
            // sleeps one second, so queued lines are taken one per second. An exception ends only
            // the current pass.
            while (true)
            {
                try
                {
                    // A dropped or never-made connection is replaced by a fresh pipe object after
                    // the old one is disposed.
                    if (!MessagePipe.IsConnected)
                    {
                        MessagePipe.Dispose();
                        MessagePipe = new NamedPipeClientStream(".", "EServerMessages", PipeDirection.InOut);
                        // Waits up to 1000 ms; a timeout throws, the catch below swallows it, and
                        // the next attempt follows after the sleep.
                        MessagePipe.Connect(1000);
                        if (MessagePipe.IsConnected)
                        {
                            // The reader and writer are rebuilt for each new pipe because the old
                            // ones wrapped the disposed stream.
                            sr = new System.IO.StreamReader(MessagePipe, Encoding.GetEncoding(1251));
                            sw = new System.IO.StreamWriter(MessagePipe);
                        }
                    }
                    if (MessagePipe.IsConnected)
                    {
                        int l = 0;

                        string s = "";
                        // ReadLine blocks this thread until the server sends a full line and
                        // returns null at the end of the stream.
                        s = sr.ReadLine();

                        if (s == null)
                            l = 0;
                        else
                            l = s.Length;
                        // Null and empty lines are ignored, which also keeps s1[0] below from
                        // being read on an empty string.
                        if ((s != null) && (l != 0))
                        {
                            string s1 = s;
                            // A line of exactly "test" is dropped without any UI change.
                            if (s1 != "test")
                            {
                                // Invoke runs the delegate on the UI thread and waits for it,
                                // because tbi and the menu belong to that thread. s1 is local to
                                // this pass, so each delegate sees its own line.
                                this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                                    delegate ()
                                    {
                                        // A line starting with '0' clears the error: the tooltip
                                        // returns to the cached service status and the normal icon
                                        // is restored. Any other first character marks an error,
                                        // and its text follows that character.
                                        if ((s1[0] == '0'))
                                        {   // меняем иконку на обычную
                                            Alarm = false;
                                            switch (state)
                                            {
                                                case ServiceControllerStatus.ContinuePending:
                                                    ShowStatus("запуск");
                                                    break;
                                                case ServiceControllerStatus.Paused:
                                                    ShowStatus("приостановлен");
                                                    break;
                                                case ServiceControllerStatus.PausePending:
                                                    ShowStatus("приостановка");
                                                    break;
                                                case ServiceControllerStatus.Running:
                                                    ShowStatus("запущен");
                                                    break;
                                                case ServiceControllerStatus.StartPending:
                                                    ShowStatus("запуск");
                                                    break;
                                                case ServiceControllerStatus.Stopped:
                                                    ShowStatus("остановлен");
                                                    break;
                                                case ServiceControllerStatus.StopPending:
                                                    ShowStatus("останавливается");
                                                    break;
                                            }
                                            Uri iconUri = new Uri("/Resources/MainIconNormal.ico", UriKind.RelativeOrAbsolute);
                                            System.Drawing.Icon icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(iconUri).Stream);
                                            tbi.Icon = icon;
                                            Alarm = false;
                                        }
                                        else
                                        {   // меняем иконку на ошибку
                                            try
                                            {   
                                                Alarm = true;
                                                // The first character is dropped from the shown
                                                // text; e.g. the line "7disk full" shows "ошибка:
                                                // disk full" in both the tooltip and the
                                                // notification.
                                                ShowStatus("ошибка: " + s1.Substring(1));
                                                ShowMessage("ошибка: " + s1.Substring(1), NotificationIcon.Error);
                                                Uri iconUri = new Uri("/Resources/MainIconRed.ico", UriKind.RelativeOrAbsolute);
                                                System.Drawing.Icon icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(iconUri).Stream);
                                                tbi.Icon = icon;
                                            }
                                            catch (Exception e)
                                            {   // аварийное завершение
                                            }
                                        }
                                    }
                                    ));
                            }
                        }
                    }
                }
                catch (Exception e)
                {   // аварийное завершение
                    // переподключемся на следующей итерации, если разорвана связь
                }
                // Sleeping after every pass also spaces out reconnection attempts while the server
                // is down.
                System.Threading.Thread.Sleep(1000);
            }
        }

        // обработка событий таймера
        public void tmr_Elapsed(Object o, ElapsedEventArgs e)
        {
            // The timer is disabled during the handler so a slow file or service call cannot start
            // overlapping passes. It is re-enabled in the finally block, also when the pass throws.
            tmr.Enabled = false;
            try
            {
            // проверка на необходимость проведения профилактики
            DateTime LastProphilaxyDate = DateTime.Now;
            // These defaults apply when the file is missing or unreadable: last date now, period
            // 90 days, lock 0.
            int ProphilaxyPeriod = 90;
            int ProphilaxyLock = 0;
            TextReader tr_pr = null;
            try
            {
                // The file is opened by relative name, so it lives in the process's current
                // directory. Its three lines are the ticks of the last maintenance, the period in
                // days and a lock value.
                tr_pr = new StreamReader("prophilaxy.cfg");
                string s;
                s = tr_pr.ReadLine();
                long i = long.Parse(s);
                LastProphilaxyDate = new DateTime(i);
                s = tr_pr.ReadLine();
                ProphilaxyPeriod = int.Parse(s);
                s = tr_pr.ReadLine();
                ProphilaxyLock = int.Parse(s);
                tr_pr.Close();
            }
            catch (Exception ex)
            {
                // Any read or parse failure, including a missing file, closes the reader and
                // recreates the file. The new file holds the current time, the period held so far
                // and lock 0, which restarts the reminder countdown.
                if (tr_pr != null)
                    tr_pr.Close();
                TextWriter tw_pr = new StreamWriter("prophilaxy.cfg", false);
                tw_pr.WriteLine(DateTime.Now.Ticks.ToString());
                tw_pr.WriteLine(ProphilaxyPeriod);
                tw_pr.WriteLine("0");
                tw_pr.Close();
            }
            // Shows a reminder when the period has run out and the lock is not 2; e.g. period 90
            // with 95 days passed shows "95 дней". The check repeats on every timer pass while
            // this holds.
            if ((DateTime.Now >= LastProphilaxyDate.AddDays(ProphilaxyPeriod)) && (ProphilaxyLock != 2))
            {
                // TimeSpan.Days counts whole days, so 95 days and 20 hours shows 95.
                ShowMessage("Профилактика не проводилась " + (DateTime.Now - LastProphilaxyDate).Days.ToString() + " дней", NotificationIcon.Info);
            }

            // проверка состояния сервера
            service.Refresh();
            // st starts equal to the cached state, so a Status read that throws, as for a missing
            // service, counts as no change.
            ServiceControllerStatus st = this.state;
            try
            { st = service.Status; }
            catch (Exception) // если нет службы
            { }
            // Only a change is reported, so a notification appears once per transition rather than
            // every second.
            if (this.state != st)
            {   // изменилось состояние сервера - отобразим
                this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                    delegate ()
                    {
                        // Status is read again on the UI thread and stored in state before
                        // RefreshMenu and the switch below use it.
                        this.state = service.Status;
                        this.RefreshMenu();
                        switch (state)
                        {
                            case ServiceControllerStatus.ContinuePending:
                                ShowStatus("запуск");
                                break;
                            case ServiceControllerStatus.Paused:
                                ShowStatus("приостановлен");
                                ShowMessage("Сервис приостановлен", NotificationIcon.Info);
                                break;
                            case ServiceControllerStatus.PausePending:
                                ShowStatus("приостановка");
                                break;
                            case ServiceControllerStatus.Running:
                                ShowStatus("запущен");
                                ShowMessage("Сервис запущен", NotificationIcon.Info);
                                break;
                            case ServiceControllerStatus.StartPending:
                                ShowStatus("запуск");
                                break;
                            case ServiceControllerStatus.Stopped:
                                ShowStatus("остановлен");
                                ShowMessage("Сервис остановлен", NotificationIcon.Info);
                                break;
                            case ServiceControllerStatus.StopPending:
                                ShowStatus("останавливается");
                                break;
                        }
                        // Once the service has stopped, any error icon left by the message thread
                        // is replaced by the normal one and Alarm is cleared.
                        if (state == ServiceControllerStatus.Stopped)
                        {
                            Uri iconUri = new Uri("/Resources/MainIconNormal.ico", UriKind.RelativeOrAbsolute);
                            System.Drawing.Icon icon = new System.Drawing.Icon(System.Windows.Application.GetResourceStream(iconUri).Stream);
                            tbi.Icon = icon;
                            Alarm = false;
                        }
                    }
                    ));
            }
            }
            finally
            {
                tmr.Enabled = true;
            }
        }

        /// <summary>
        /// Set true when the message thread shows an error line, and false when a '0' line arrives
        /// or the timer sees the service stopped.
        /// </summary>
        bool Alarm;
        private void Window_Closed(object sender, EventArgs e)
        {
            // The message thread is a background thread and ends with the process.
        }
    }
}
