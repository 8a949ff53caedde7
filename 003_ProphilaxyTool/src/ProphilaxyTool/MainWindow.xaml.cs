/*
 * Runs a fixed sequence of maintenance stages against a PostgreSQL database and a Windows service
 * from a two-page WPF window. The first page collects connection settings. The start button builds
 * the Stages table, binds it to StageList and switches to the second page, where StopBtn starts a
 * worker thread that runs Convertion. Convertion walks the rows in order and hands each id to a
 * stage method that returns 0 or -1 and writes its outcome to the Result column through SetStage,
 * which marshals to the UI thread. Stages share the db connection and BinDir, so their order
 * matters, and InWork lets the UI cancel the run between stages.
 */
using System;
using System.Windows;

namespace ProphilaxyTool
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Worker thread created by StartConvertion, which replaces it on each start; it runs
        /// Convertion once and ends.
        /// </summary>
        public System.Threading.Thread Converter;
        /// <summary>
        /// Shared between the UI thread and the worker. It is set true before the worker starts,
        /// and it goes false when StopConvertion asks for a stop or when Convertion finishes; the
        /// worker reads it only after a stage completes.
        /// </summary>
        public bool InWork;
        /// <summary>
        /// Rows describe the stages in the order Convertion runs them. The table is bound to
        /// StageList and edited by Button_Click when a period changes.
        /// </summary>
        public System.Data.DataTable Stages;
        /// <summary>
        /// One connection object is reused by every stage. Each stage that connects, disconnects or
        /// switches databases changes what the stages after it find open.
        /// </summary>
        private ReportGenerator.PGDB db = new ReportGenerator.PGDB();
        /// <summary>
        /// Major, minor and build parts of the executable's file version, set in Window_Loaded.
        /// Only Major and Minor are used, for the title and the service name.
        /// </summary>
        private System.Version v;
        /// <summary>
        /// Directory of the PostgreSQL command-line tools. It is set only by BackupBase and read by
        /// RestoreBase, so a restore depends on a backup having run earlier in the same process.
        /// </summary>
        String BinDir;
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before any stage that touches the service, because StopService and ServiceStart
        /// build the service name from v.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Читаем версию из исполняемого файла 
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(a.Location);
            // The file version, not the assembly version, is what is read. For a file version
            // 3.5.12, v becomes 3.5.12 and the title ends with "3.5".
            v = new System.Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart);
            Title = "Утилита профилактики АСКУЭ \"Мираж\"" + v.Major.ToString() + "." + v.Minor.ToString();
            ShowFirstPage();
        }
        /// <summary>
        /// Shows the settings page. The process row gets zero pixels and the settings row takes all
        /// remaining height, and the button columns swap the same way. For an Auto column the
        /// numeric 0 is ignored, so it sizes to its content.
        /// </summary>
        public void ShowFirstPage()
        {
            StartBtn.Content = "Далее";
            ProcessRD.Height = new GridLength(0, GridUnitType.Pixel);
            RequisitRD.Height = new GridLength(1, GridUnitType.Star);
            FirstPageBtnsCD.Width = new GridLength(0, GridUnitType.Auto);
            SecondPageBtnsCD.Width = new GridLength(0, GridUnitType.Pixel);

        }

        /// <summary>
        /// Mirror of ShowFirstPage: the process row and the second button column become visible and
        /// the settings row and first button column collapse to zero pixels.
        /// </summary>
        public void ShowSecondPage()
        {
            ProcessRD.Height = new GridLength(1, GridUnitType.Star);
            RequisitRD.Height = new GridLength(0, GridUnitType.Pixel);
            FirstPageBtnsCD.Width = new GridLength(0, GridUnitType.Pixel);
            SecondPageBtnsCD.Width = new GridLength(0, GridUnitType.Auto);            
        }


        /// <summary>
        /// The table is rebuilt on every click, so going back and forward again resets every Check,
        /// period and Result to its default.
        /// </summary>
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            InitStageList();
            ShowSecondPage();
        }

        /// <summary>
        /// Columns are added without a type, so DataTable stores every value as a string. True
        /// becomes "True", a Visibility becomes its name and a DateTime its text in the current
        /// culture, and null becomes DBNull. This is why later code compares Check with "True" and
        /// uses DateTime.Parse on Begin and End.
        /// </summary>
        private void InitStageList()
        {
            Stages = new System.Data.DataTable();
            Stages.Columns.Add("id");
            Stages.Columns.Add("Check");
            Stages.Columns.Add("IsCheckable");
            Stages.Columns.Add("Name");
            Stages.Columns.Add("Text");
            Stages.Columns.Add("Btn");
            Stages.Columns.Add("Begin");
            Stages.Columns.Add("End");
            Stages.Columns.Add("Result");
            // Argument order follows the columns: id, Check, IsCheckable, Name, Text, Btn, Begin,
            // End, Result. The id must match a case in Convertion's switch and the name a stage
            // method passes to SetStage.
            Stages.Rows.Add("StopService", true, false, "Остановка сервиса АСКУЭ", "Остановка сервиса АСКУЭ", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("BaseConnect", true, false, "Подключение к базе данных", "Подключение к базе данных", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanMessages", true, false, "Очистка сообщений приборов", "Очистка сообщений приборов", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanServiceTaskEvents", true, false, "Очистка событий сервисных задач", "Очистка событий сервисных задач", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanSessionEvents", true, false, "Очистка событий сессий", "Очистка событий сессий", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanSession", true, false, "Очистка журнала сессий", "Очистка журнала сессий", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanTaskEvent", true, false, "Очистка событий задач", "Очистка событий задач", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanUserEvent", true, false, "Очистка событий пользователей", "Очистка событий пользователей", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("CleanCounterMessage", true, false, "Очистка сообщений счетчиков", "Очистка сообщений счетчиков", System.Windows.Visibility.Hidden, null, null, "");
            // Default period for the date-range stages is the year up to the moment the list is
            // built. Begin and End keep the time of day, but the delete conditions compare dates
            // only.
            DateTime Begin = DateTime.Now.AddYears(-1);
            DateTime End = DateTime.Now;
            System.Text.StringBuilder PeriodStr = new System.Text.StringBuilder();
            // Produces "с dd/MM/yyyy по dd/MM/yyyy". The same format string is used in
            // Button_Click, so the Text column reads the same after a period is changed.
            PeriodStr.AppendFormat("с {0:dd}/{0:MM}/{0:yyyy} по {1:dd}/{1:MM}/{1:yyyy}", Begin, End);
            string Period = PeriodStr.ToString();
            // Only the six date-range rows carry Begin and End and a Visible Btn. CleanCurrent
            // gets two tabs before the period, the rest one, and Button_Click keeps that
            // difference when it rewrites Text.
            Stages.Rows.Add("CleanCurrent", true, true, "Очистка показаний тока", "Очистка показаний тока\t\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("CleanEnergy", true, true, "Очистка показаний энергии", "Очистка показаний энергии\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("CleanFrequency", true, true, "Очистка показаний частоты", "Очистка показаний частосты\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("CleanPower", true, true, "Очистка показаний мощности", "Очистка показаний мощьности\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("CleanProfile", true, true, "Очистка профилей нагрузки", "Очистка профилей нагрузки\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("CleanVoltage", true, true, "Очистка показаний наряжения", "Очистка показаний наряжения\t(" + Period + ")", System.Windows.Visibility.Visible, Begin, End, "");
            Stages.Rows.Add("BackupBase", true, false, "Резервное копирование базы", "Резервное копирование базы", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("BaseDelete", true, false, "Удаление базы", "Удаление базы", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("BaseCreate", true, false, "Создание базы", "Создание базы", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("RestoreBase", true, false, "Восстановление базы", "Восстановление базы", System.Windows.Visibility.Hidden, null, null, "");
            // BackupDelete and ServiceStart are checkable but have no period. Button_Click's
            // apply-to-all branch skips them because their Begin is DBNull.
            Stages.Rows.Add("BackupDelete", true, true, "Удаление резервной копии", "Удаление резервной копии", System.Windows.Visibility.Hidden, null, null, "");
            Stages.Rows.Add("ServiceStart", true, true, "Запуск сервиса", "Запуск сервиса", System.Windows.Visibility.Hidden, null, null, "");
            // Setting DataContext is what SetStage and Convertion later read back. They take the
            // table from StageList rather than from the Stages field.
            StageList.DataContext = Stages;
        }
        /// <summary>
        /// Called from the worker thread by Convertion and every stage. Dispatcher.Invoke is
        /// synchronous, so the worker waits until the row is updated.
        /// </summary>
        public void SetStage(string Name, string Stage)
        {   
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {

                try
                {
                    // Only the first row whose id equals Name is updated, because of the break
                    // below. Any exception, for example when DataContext is not a DataTable, is
                    // swallowed and the call has no effect.
                    System.Data.DataTable Table = (System.Data.DataTable)StageList.DataContext;
                    for (int i = 0; i < Table.Rows.Count; i++)
                    {
                        if (Table.Rows[i]["id"].ToString() == Name)
                        {
                            Table.Rows[i]["Result"] = Stage;
                            // StageList.Items holds DataRowView wrappers. The loop finds the item
                            // for the same id so the list scrolls to the stage being reported.
                            for (int j = 0; j < StageList.Items.Count; j++)
                            {
                                if (((System.Data.DataRowView)StageList.Items[j]).Row["id"].ToString() == Name)
                                {
                                    StageList.ScrollIntoView(StageList.Items[j]);
                                }
                            }
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Runs on the UI thread. InWork is set before the thread starts, so a second StopBtn click
        /// already takes the stop branch.
        /// </summary>
        public void StartConvertion()
        {
            InWork = true;
            BackBtn.IsEnabled = false;
            Converter = new System.Threading.Thread(new System.Threading.ThreadStart(Convertion));
            Converter.Start();
            // Stop stays enabled during the run so the user can request cancellation. Close is not
            // touched here.
            StopBtn.IsEnabled = true;
        }

        /// <summary>
        /// Body of the worker thread. Anything touching controls goes through Dispatcher.Invoke,
        /// including this first read of the bound table.
        /// </summary>
        public void Convertion()
        {
            System.Data.DataTable Tasks = null;
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Tasks = (System.Data.DataTable)StageList.DataContext;
            }));

            // Записываем ключ запуска 
            string MaxDuration = "90";
            // The config file is relative to the working directory. Only its second line is kept.
            // A missing or unreadable file leaves the default "90", and a file with fewer lines
            // makes ReadLine return null, so an empty line is written back.
            try
            {
                System.IO.TextReader tr = new System.IO.StreamReader("prophilaxy.cfg");
                tr.ReadLine();
                MaxDuration = tr.ReadLine();
                tr.ReadLine();
                tr.Close();
            }
            catch (Exception)
            {
                
            }
            try
            {
                // Overwrites the file with three lines: current ticks, the kept second line and a
                // state code. The code is "2" while the stages run and "1" at the end.
                System.IO.TextWriter tw = new System.IO.StreamWriter("prophilaxy.cfg", false);
                tw.WriteLine(DateTime.Now.Ticks.ToString());
                tw.WriteLine(MaxDuration);
                tw.WriteLine("2"); // В работе
                tw.Close();
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }

            // Выполняем задачи
            string Msg = "не выполнялось";
            int i;
            int Res;

            for (i = 0; i < Tasks.Rows.Count; i++)
            {
                Res = 0;
                // Each row is marked as running before its method is called. The method then
                // overwrites Result with "успешно", "ошибка" or, for the backup and restore
                // stages, tool output lines.
                SetStage(Tasks.Rows[i]["id"].ToString(), "выполняется");
                // Dispatch is by id text. A row whose id has no case leaves Res at 0 and the loop
                // moves on.
                switch (Tasks.Rows[i]["id"].ToString())
                {
                    case "StopService":
                        Res = this.StopService();
                        break;
                    case "BaseConnect":
                        Res = this.BaseConnect();
                        break;
                    case "CleanMessages":
                        Res = this.CleanMessages();
                        break;
                    case "CleanServiceTaskEvents":
                        Res = this.CleanServiceTaskEvents();
                        break;
                    case "CleanSessionEvents":
                        Res = this.CleanSessionEvents();
                        break;
                    case "CleanSession":
                        Res = this.CleanSession();
                        break;
                    case "CleanTaskEvent":
                        Res = this.CleanTaskEvent();
                        break;
                    case "CleanUserEvent":
                        Res = this.CleanUserEvent();
                        break;
                    case "CleanCounterMessage":
                        Res = this.CleanCounterMessage();
                        break;
                    case "CleanCurrent":
                        // Only the date-range stages, BackupDelete and ServiceStart read Check. An unchecked row
                        // is marked as skipped, and continue bypasses both the failure check and
                        // the cancel check.
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartCurrent = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopCurrent = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanCurrent(StartCurrent, StopCurrent);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "CleanEnergy":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartEnergy = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopEnergy = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanEnergy(StartEnergy, StopEnergy);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "CleanFrequency":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartFrequency = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopFrequency = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanFrequency(StartFrequency, StopFrequency);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "CleanPower":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartPower = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopPower = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanPower(StartPower, StopPower);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "CleanProfile":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartProfile = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopProfile = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanProfile(StartProfile, StopProfile);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;

                    case "CleanVoltage":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            DateTime StartVoltage = System.DateTime.Parse(Tasks.Rows[i]["Begin"].ToString());
                            DateTime StopVoltage = System.DateTime.Parse(Tasks.Rows[i]["End"].ToString());
                            Res = this.CleanVoltage(StartVoltage, StopVoltage);
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "BackupBase":
                        Res = this.BackupBase();
                        break;
                    case "BaseDelete":
                        Res = this.BaseDelete();
                        break;
                    case "BaseCreate":
                        Res = this.BaseCreate();
                        break;
                    case "RestoreBase":
                        Res = this.RestoreBase();
                        break;
                    case "BackupDelete":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            Res = this.BackupDelete();
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                    case "ServiceStart":
                        if (Tasks.Rows[i]["Check"].ToString() == "True")
                        {
                            Res = this.ServiceStart();
                        }
                        else
                        {
                            SetStage(Tasks.Rows[i]["id"].ToString(), "пропущено");
                            continue;
                        }
                        break;
                }
                // A stage returning non-zero stops the run at once. That stage has already written
                // its own error text, and i still points at it.
                if (Res != 0) break;
                // Cancellation is seen only here, after a stage has finished. A stop request never
                // interrupts a running stage, such as a dump or a long delete.
                if (InWork == false)
                {
                    Msg = "отменено";
                    break;
                }
            }
            // Moves past the stage that stopped the loop so its own result stays visible. When
            // every row ran, i goes to Count + 1 and the loop below does nothing.
            i++;
            for (; i < Tasks.Rows.Count; i++)
            {
                SetStage(Tasks.Rows[i]["id"].ToString(), Msg);
            }
            
            // Cleared here as well as by StopConvertion, so StopBtn_Click starts a new run on the
            // next click.
            InWork = false;
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                BackBtn.IsEnabled = true;
                // Reverses StopConvertion's disabling. StopBtn becomes the start button for
                // another run over the same table.
                StopBtn.IsEnabled = true;
                StopBtn.Content = "Начать";
                CloseBtn.IsEnabled = true;
            }));

            // Записываем конец сеанса 
            MaxDuration = "90";
            try
            {
                System.IO.TextReader tr = new System.IO.StreamReader("prophilaxy.cfg");
                tr.ReadLine();
                MaxDuration = tr.ReadLine();
                tr.ReadLine();
                tr.Close();
            }
            catch (Exception)
            {

            }
            try
            {
                System.IO.TextWriter tw = new System.IO.StreamWriter("prophilaxy.cfg", false);
                tw.WriteLine(DateTime.Now.Ticks.ToString());
                tw.WriteLine(MaxDuration);
                tw.WriteLine("1");
                tw.Close();
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }
            // The connection is closed whatever stage the run stopped at.
            db.Disconnect();
        }

        /// <summary>
        /// Returns to the settings page. BackBtn is disabled while a run is active, so this only
        /// happens between runs.
        /// </summary>
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowFirstPage();   
        }

        /// <summary>
        /// One button toggles between starting and stopping, using InWork to decide which.
        /// </summary>
        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            if (InWork == true)
            {
                StopConvertion();
            }
            else
            {
                StartConvertion();
                StopBtn.Content = "Остановить"; 
            }
        }

        /// <summary>
        /// Only requests a stop. The worker finishes its current stage, and Close and Stop stay
        /// disabled until Convertion re-enables them.
        /// </summary>
        public void StopConvertion()
        {
            CloseBtn.IsEnabled = false;
            StopBtn.IsEnabled = false;
            InWork = false;
        }

        /// <summary>
        /// While a run is active the user must confirm. Yes requests a stop and closes the window
        /// without waiting for the worker; No leaves everything running.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (InWork)
            {
                if (MessageBox.Show("Вы хотите прервать процесс конвертации?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    StopConvertion();
                    Close();
                    return;
                }
                else return;
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// The service name is built from the file version, so a 3.5 executable controls the
        /// service whose name ends in "3.5". Reading Status on a service that does not exist
        /// throws, and that is reported as not installed.
        /// </summary>
        public int StopService()
        {
            string s = "EServer " + v.Major.ToString() + "." + v.Minor.ToString();
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(s);
            System.ServiceProcess.ServiceControllerStatus Status;
            try
            {
                Status = service.Status;
            }
            catch (Exception)
            {
                MessageBox.Show("Сервис " + s + " не установлен");
                SetStage("StopService", "ошибка");
                return -1;
            }
            if (Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                try
                {
                    // Stop is only sent when the service is running. Any other status, including
                    // one already stopping, counts as success without waiting.
                    service.Stop();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    SetStage("StopService", "ошибка");
                    return -1;
                }
                // Blocks the worker with no timeout until the service reports Stopped.
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
            }
            SetStage("StopService", "успешно");
            return 0;
        }

        /// <summary>
        /// Connection values are copied from the controls on the UI thread, because the worker may
        /// not read them directly.
        /// </summary>
        public int BaseConnect()
        {
            String Address = "";
            String Port = "";
            String Base = "";
            String User = "";
            String Password = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Address = BaseAddress.Text;
                Port = BasePort.Text;
                Base = BaseName.Text;
                User = BaseUser.Text;
                Password = BasePassword.Password;
            }));
            db.Main = this;
            // The boolean result of Connect is the only failure signal here. Any message to the
            // user is up to Connect itself.
            if (db.Connect(Address, Port, Base , User, Password, false) == false)
            {               
                SetStage("BaseConnect", "ошибка");
                return -1;
            }
            SetStage("BaseConnect", "успешно");
            return 0;
        }

        /// <summary>
        /// Shared runner for a single SQL stage. The query runs silent, so failure is detected
        /// through db.Errors, and only the first error is shown.
        /// </summary>
        public int ExecuteQueryStage(string Stage, string Query)
        {
            // Silent is turned on only for this query and back off right after. Failure is judged
            // from the Errors count, which this method does not clear.
            db.Silent = true;
            System.Data.DataTable Result = db.Query(Query);
            db.Silent = false;
            if (db.Errors.Count > 0)
            {
                MessageBox.Show(db.Errors[0]);
                SetStage(Stage, "ошибка");
                Result = null;
                return -1;
            }
            SetStage(Stage, "успешно");
            // Result is disposed only on success. The error branch returns without touching it.
            Result.Dispose();
            Result = null;
            return 0;
        }

        /// <summary>
        /// Deletes every row of its table, with no condition. The six table-only stages after it
        /// follow the same pattern.
        /// </summary>
        public int CleanMessages()
        {
            return ExecuteQueryStage("CleanMessages", "delete from \"Messages\"");
        }

        public int CleanServiceTaskEvents()
        {
            return ExecuteQueryStage("CleanServiceTaskEvents", "delete from \"ServiceTaskEvent\"");
        }

        public int CleanSessionEvents()
        {
            return ExecuteQueryStage("CleanSessionEvents", "delete from \"SessionEvent\"");
        }

        public int CleanSession()
        {
            return ExecuteQueryStage("CleanSession", "delete from \"Session\"");
        }

        public int CleanTaskEvent()
        {
            return ExecuteQueryStage("CleanTaskEvent", "delete from \"TaskEvent\"");
        }

        public int CleanUserEvent()
        {
            return ExecuteQueryStage("CleanUserEvent", "delete from \"UserEvent\"");
        }

        public int CleanCounterMessage()
        {
            return ExecuteQueryStage("CleanCounterMessage", "delete from \"CounterMessage\"");
        }

        public int CleanCurrent(DateTime Start, DateTime Stop)
        {
            // Both ends are inclusive and compared by day only, so all rows dated on Stop's day
            // are deleted. The parts are not zero-padded: month 3 and day 5 give 'Y-3-5', which
            // DATE parses.
            string Res = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            return ExecuteQueryStage("CleanCurrent", "delete from \"Current\"" + Res);
        }

        /// <summary>
        /// Clears four tables in a fixed order with the same condition, stopping at the first
        /// failure. Tables already cleared stay cleared, and each sub-step writes its result under
        /// the single CleanEnergy stage.
        /// </summary>
        public int CleanEnergy(DateTime Start, DateTime Stop)
        {
            int Res = 0;
            string Cond = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            Res =  ExecuteQueryStage("CleanEnergy", "delete from \"EnergyAC\"" + Cond);
            // On failure ExecuteQueryStage has already shown the database error. This second
            // message only names the table that failed.
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Активную потребленную энергию");
                return Res;
            }
            Res = ExecuteQueryStage("CleanEnergy", "delete from \"EnergyAT\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Активную отданую энергию");
                return Res;
            }
            Res = ExecuteQueryStage("CleanEnergy", "delete from \"EnergyRC\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Реактивную потребленную энергию");
                return Res;
            }
            Res = ExecuteQueryStage("CleanEnergy", "delete from \"EnergyRT\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Реактивную отданую энергию");
                return Res;
            }
            return Res;
        }

        public int CleanFrequency(DateTime Start, DateTime Stop)
        {
            string Res = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            return ExecuteQueryStage("CleanFrequency", "delete from \"Frequency\"" + Res);
        }

        /// <summary>
        /// Same structure as CleanEnergy over four power tables: the first failure stops the
        /// sequence, after a table-specific message.
        /// </summary>
        public int CleanPower(DateTime Start, DateTime Stop)
        {
            int Res = 0;
            string Cond = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            Res = ExecuteQueryStage("CleanPower", "delete from \"PowerA\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Активную потребляемую мощьность");
                return Res;
            }
            Res = ExecuteQueryStage("CleanPower", "delete from \"PowerAT\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Активную отдаваемую мощность");
                return Res;
            }
            Res = ExecuteQueryStage("CleanPower", "delete from \"PowerR\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Реактивную потребляемую мощьность");
                return Res;
            }
            Res = ExecuteQueryStage("CleanPower", "delete from \"PowerRT\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Реактивную отдаваемую мощность");
                return Res;
            }
            return Res;
        }

        /// <summary>
        /// Same pattern as CleanEnergy, over the two profile tables.
        /// </summary>
        public int CleanProfile(DateTime Start, DateTime Stop)
        {
            int Res = 0;
            string Cond = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            Res = ExecuteQueryStage("CleanProfile", "delete from \"ProfileAC\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Профиль активной нагрузки");
                return Res;
            }
            Res = ExecuteQueryStage("CleanProfile", "delete from \"ProfileRC\"" + Cond);
            if (Res != 0)
            {
                MessageBox.Show("Не удалось очистить Профиль реактивной нагрузки");
                return Res;
            }
            return Res;
        }

        public int CleanVoltage(DateTime Start, DateTime Stop)
        {
            string Res = " WHERE DATE(\"Date\")>=DATE('" + Start.Year + "-" + Start.Month + "-" + Start.Day + "') and DATE(\"Date\")<=DATE('" + Stop.Year + "-" + Stop.Month + "-" + Stop.Day + "')";
            return ExecuteQueryStage("CleanVoltage", "delete from \"Voltage\"" + Res);
        }

        /// <summary>
        /// Builds one quoted cmd argument. Double quotes are removed so the value cannot end the
        /// quoting early, and percent signs are removed so cmd has no variable reference to expand.
        /// For example ab"c%d becomes "abcd", and null becomes "".
        /// </summary>
        private static string QuoteArg(string Value)
        {
            if (Value == null) Value = "";
            return "\"" + Value.Replace("\"", "").Replace("%", "") + "\"";
        }

        /// <summary>
        /// Relies on the connection opened by BaseConnect to ask the server for its data directory,
        /// then closes that connection before running the dump tool.
        /// </summary>
        public int BackupBase()
        {
            String Address = "";
            String Port = "";
            String Base = "";
            String User = "";
            String Password = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Address = BaseAddress.Text;
                Port = BasePort.Text;
                Base = BaseName.Text;
                User = BaseUser.Text;
                Password = BasePassword.Password;
            }));
            try
            {
                // Unlike ExecuteQueryStage, this query runs without Silent.
                System.Data.DataTable Result = db.Query("SELECT * FROM pg_settings WHERE name = 'data_directory'");
                if (db.Errors.Count > 0)
                {
                    MessageBox.Show(db.Errors[0]);
                    SetStage("BackupBase", "ошибка");
                    Result.Dispose();
                    Result = null;
                    return -1;
                }
                if (Result.Rows.Count == 0)
                {
                    MessageBox.Show("Не удалось определить директорию установки PostgreSQL");
                    SetStage("BackupBase", "ошибка");
                    Result.Dispose();
                    Result = null;
                    return -1;
                }
                // Derives the tools directory from the data directory by replacing every "data"
                // with "bin" and forward slashes with backslashes. A setting of C:/PG/data gives
                // C:\PG\bin.
                BinDir = Result.Rows[0]["setting"].ToString().Replace("data", "bin").Replace("/", "\\");
                Result.Dispose();
                Result = null;
                // Disconnects before the dump. BaseDelete, which runs next, opens its own
                // connection to the postgres database.
                db.Disconnect();
                
                string ss = "\"" + BinDir + "\\pg_dump.exe\"";
                // -F c writes the custom archive format that pg_restore reads, and -b includes
                // large objects. The file name is relative to the working directory, the same name
                // RestoreBase and BackupDelete use.
                string StartParams = " --host " + QuoteArg(Address) + " --port " + QuoteArg(Port) + " --username " + QuoteArg(User) + " -F c -b --verbose --file \"Backup.sql.dat\" " + QuoteArg(Base);
                string Cmd = ss + StartParams;
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd";
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                // The password reaches the tool through the PGPASSWORD environment variable of the
                // child process, not the command line.
                p.StartInfo.EnvironmentVariables.Add("PGPASSWORD", Password);
                p.StartInfo.CreateNoWindow = true;
                if (!p.Start())
                {
                    MessageBox.Show("Не удается запустить процесс резервирования");
                    SetStage("BackupBase", "ошибка");
                    return -1;
                }
                // The command is sent to cmd as one line, followed by an exit that passes on its
                // error level, and stdin is closed afterwards so that cmd exits once the command
                // finishes. Otherwise the output loop below would never reach end of stream.
                p.StandardInput.WriteLine(Cmd);
                p.StandardInput.WriteLine("exit %ERRORLEVEL%");
                p.StandardInput.Flush();
                p.StandardInput.Close();
                string str;
                // Each stdout line replaces the stage's Result as a progress display. Only cmd's
                // standard output is read, as standard error is not redirected, and the final
                // "успешно" overwrites the last line.
                while (!p.StandardOutput.EndOfStream)
                {
                    str = p.StandardOutput.ReadLine();
                    SetStage("BackupBase", str);
                }
                p.WaitForExit();
                // ExitCode is cmd's, which the exit line set to the error level left by the dump
                // tool.
                if (p.ExitCode != 0)
                {
                    MessageBox.Show("Процесс резервирования завершился с ошибкой");
                    SetStage("BackupBase", "ошибка");
                    return -1;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                SetStage("BackupBase", "ошибка");
                return -1;
            }
            SetStage("BackupBase", "успешно");
            return 0;
        }

        /// <summary>
        /// A database cannot be dropped over a connection to itself, so this connects to the
        /// postgres maintenance database with the same credentials.
        /// </summary>
        public int BaseDelete()
        {
            String Address = "";
            String Port = "";
            String Base = "";
            String User = "";
            String Password = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Address = BaseAddress.Text;
                Port = BasePort.Text;
                Base = BaseName.Text;
                User = BaseUser.Text;
                Password = BasePassword.Password;
            }));

            db.Main = this;

            if (db.Connect(Address, Port, "postgres", User, Password, false) == false)
            {
                SetStage("BaseDelete", "ошибка");
                return -1;
            }

            db.Silent = true;
            // Embedded double quotes are doubled so the name stays one quoted identifier. A name
            // containing a"b produces "a""b".
            db.Query("drop database \"" + Base.Replace("\"", "\"\"") + "\"");
            db.Silent = false;
            if (db.Errors.Count != 0)
            {
                MessageBox.Show(db.Errors[0]);
                // Errors are cleared after being shown, so later stages start with an empty list.
                db.Errors.Clear();
                SetStage("BaseDelete", "ошибка");
                return -1;
            }
            SetStage("BaseDelete", "успешно");
            return 0;
        }

        /// <summary>
        /// Runs on the connection to the postgres database that BaseDelete left open, so it depends
        /// on BaseDelete having run just before.
        /// </summary>
        public int BaseCreate()
        {
            String Base = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Base = BaseName.Text;
            }));
            db.Silent = true;
            // template0 is used because PostgreSQL accepts a new encoding only when it differs
            // from the template's if the template is template0.
            System.Data.DataTable dt = db.Query("CREATE DATABASE \"" + Base.Replace("\"", "\"\"") + "\" WITH ENCODING = 'WIN1251' TEMPLATE=template0;");
            if (dt != null)
                dt.Dispose();
            dt = null;
            db.Silent = false;
            if (db.Errors.Count != 0)
            {
                MessageBox.Show(db.Errors[0]);
                db.Errors.Clear();
                SetStage("BaseCreate", "ошибка");
                return -1;
            }

            String Address = "";
            String Port = "";
            String User = "";
            String Password = "";
            // The fields are read again, which also reassigns Base. The second read is used for
            // the connection to the new database.
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Address = BaseAddress.Text;
                Port = BasePort.Text;
                Base = BaseName.Text;
                User = BaseUser.Text;
                Password = BasePassword.Password;
            }));

            db.Main = this;

            // From here on db points at the freshly created database, which RestoreBase then
            // disconnects.
            if (db.Connect(Address, Port, Base, User, Password, false) == false)
            {
                SetStage("BaseCreate", "ошибка");
                return -1;
            }

            // Sets the session encoding to match the encoding chosen for the new database. The
            // result and any error are not checked.
            db.Query("set client_encoding='WIN1251';");

            SetStage("BaseCreate", "успешно");
            return 0;
        }

        /// <summary>
        /// Disconnects first so the tool's own connection works against the database with no
        /// session held by this program.
        /// </summary>
        public int RestoreBase()
        {
            db.Disconnect();
            String Address = "";
            String Port = "";
            String Base = "";
            String User = "";
            String Password = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                Address = BaseAddress.Text;
                Port = BasePort.Text;
                Base = BaseName.Text;
                User = BaseUser.Text;
                Password = BasePassword.Password;
            }));
            try
            {
                // BinDir is the directory BackupBase derived. The command structure, password
                // handling and output loop match BackupBase.
                string ss = "\"" + BinDir + "\\pg_restore.exe\"";
                // -d names the target database, which BaseCreate has just created empty. The
                // archive is the relative Backup.sql.dat written by BackupBase.
                string StartParams = " -h " + QuoteArg(Address) + " -p " + QuoteArg(Port) + " -U " + QuoteArg(User) + " -d " + QuoteArg(Base) + " -v \"Backup.sql.dat\"";
                string Cmd = ss + StartParams;
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd";
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.EnvironmentVariables.Add("PGPASSWORD", Password);
                p.StartInfo.CreateNoWindow = true;
                if (!p.Start())
                {
                    MessageBox.Show("Не удается запустить процесс резервирования");
                    SetStage("RestoreBase", "ошибка");
                    return -1;
                }
                p.StandardInput.WriteLine(Cmd);
                p.StandardInput.WriteLine("exit %ERRORLEVEL%");
                p.StandardInput.Flush();
                p.StandardInput.Close();
                string str;
                while (!p.StandardOutput.EndOfStream)
                {
                    str = p.StandardOutput.ReadLine();
                    SetStage("RestoreBase", str);
                }
                p.WaitForExit();
                // As in BackupBase, the exit code comes from cmd's exit line and reflects the
                // restore tool's error level.
                if (p.ExitCode != 0)
                {
                    MessageBox.Show("Процесс восстановления завершился с ошибкой");
                    SetStage("RestoreBase", "ошибка");
                    return -1;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                SetStage("RestoreBase", "ошибка");
                return -1;
            }
            SetStage("RestoreBase", "успешно");
            return 0;
        }

        public int BackupDelete()
        {
            try
            {
                // A missing file does not make File.Delete throw, so a missing backup still counts
                // as success. Errors such as a locked file or denied access are reported.
                System.IO.File.Delete("Backup.sql.dat");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                SetStage("BackupDelete", "ошибка");
                return -1;
            }
            SetStage("BackupDelete", "успешно");
            return 0;
        }

        public int ServiceStart()
        {
            // Uses the same version-based service name as StopService.
            string s = "EServer " + v.Major.ToString() + "." + v.Minor.ToString();
            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(s);
            System.ServiceProcess.ServiceControllerStatus Status;
            try
            {
                Status = service.Status;
            }
            catch (Exception)
            {
                MessageBox.Show("Сервис " + s + " не установлен");
                SetStage("ServiceStart", "ошибка");
                return -1;
            }
            // Start is called only when the service is not already running, and an error from it
            // is turned into an "ошибка" result.
            if (Status != System.ServiceProcess.ServiceControllerStatus.Running)
            {
                try
                {
                    service.Start();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    SetStage("ServiceStart", "ошибка");
                    return -1;
                }
            }
            // Success is reported once Start returns, without waiting for the service to reach
            // Running.
            SetStage("ServiceStart", "успешно");
            return 0;
        }

        /// <summary>
        /// Period button handler for a date-range row. The clicked button's Tag is matched against
        /// the id column to find the row the dialog edits.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            NorroNor.PeriodWnd Dlg = new NorroNor.PeriodWnd();
            Dlg.Owner = this;
            int i = 0;
            for (; i < Stages.Rows.Count; i++)
            {
                if (Stages.Rows[i]["id"].ToString() == ((System.Windows.Controls.Button)sender).Tag.ToString())
                {
                    break;
                }
            }
            // Begin and End are stored as text, so they are parsed back to DateTime to seed the
            // dialog.
            Dlg.Start = DateTime.Parse(Stages.Rows[i]["Begin"].ToString());
            Dlg.Stop = DateTime.Parse(Stages.Rows[i]["End"].ToString());
            if (Dlg.ShowDialog() == true)
            {
                System.Text.StringBuilder PeriodStr = new System.Text.StringBuilder();
                PeriodStr.AppendFormat("с {0:dd}/{0:MM}/{0:yyyy} по {1:dd}/{1:MM}/{1:yyyy}", Dlg.Start, Dlg.Stop);
                string Period = PeriodStr.ToString();
                // When ForAll is false only the clicked row gets the new period. Its Text keeps
                // the two-tab spacing for CleanCurrent and one tab for the rest.
                if (Dlg.ForAll == false)
                {
                    Stages.Rows[i]["Begin"] = Dlg.Start;
                    Stages.Rows[i]["End"] = Dlg.Stop;
                    if (Stages.Rows[i]["id"].ToString() == "CleanCurrent")
                    {
                        Stages.Rows[i]["Text"] = Stages.Rows[i]["Name"] + "\t\t(" + Period + ")";
                    }
                    else
                    {
                        Stages.Rows[i]["Text"] = Stages.Rows[i]["Name"] + "\t(" + Period + ")";
                    }

                }
                else
                {
                    // The ForAll branch changes every checkable row that has a period, meaning the
                    // six date-range rows. BackupDelete and ServiceStart are excluded by their
                    // DBNull Begin.
                    for (i = 0; i < Stages.Rows.Count; i++)
                    {
                        if (Stages.Rows[i]["IsCheckable"].ToString() == "True" && Stages.Rows[i]["Begin"] != DBNull.Value)
                        {
                            Stages.Rows[i]["Begin"] = Dlg.Start;
                            Stages.Rows[i]["End"] = Dlg.Stop;
                            // Text is first written with one tab for every row, then overwritten
                            // for CleanCurrent with two, keeping the same alignment as
                            // InitStageList.
                            Stages.Rows[i]["Text"] = Stages.Rows[i]["Name"] + "\t(" + Period + ")";
                            if (Stages.Rows[i]["id"].ToString() == "CleanCurrent")
                            {
                                Stages.Rows[i]["Text"] = Stages.Rows[i]["Name"] + "\t\t(" + Period + ")";
                            }
                        }
                    }
                }
                // The DataTable changes are not otherwise reflected in the list, so the items are
                // refreshed to redraw the new Text values.
                StageList.Items.Refresh();
            }
        }
    }
}
