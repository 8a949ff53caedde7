/*
 * Runs a wizard that builds a new PostgreSQL database through a fixed list of stages on a
 * background thread. StartConvertion fills the Stages table, switches to the progress page and
 * starts Convertion, which walks the rows in order and hands each id to its stage method. Each
 * stage method returns 0 or -1 and reports its status through SetStage. Field reads and UI updates
 * from the worker go through Dispatcher.Invoke because the stages run off the UI thread. One PGDB
 * instance carries the connection from stage to stage, and the InWork flag lets Stop and Close end
 * the run once the current stage finishes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ReportGenerator;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Windows.Resources;
using System.Reflection;

namespace NorroNor
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by every stage: NewServerConnect connects it to the server's postgres database,
        /// NewBaseCreate reconnects it to the new base, and the later stages query whatever it is
        /// then connected to.
        /// </summary>
        PGDB Newdb = new PGDB();

        /// <summary>
        /// InWork is set before the worker starts and cleared by StopConvertion on the UI thread;
        /// the worker checks it only after a stage returns, so a stop never interrupts a stage
        /// midway.
        /// </summary>
        public Thread Converter;
        public bool InWork;
        /// <summary>
        /// Rows of id, display name and status text, bound to StageList; row order is the execution
        /// order.
        /// </summary>
        public DataTable Stages;

        public MainWindow()
        {
            InitializeComponent();            
        }

        // при загрузке формы
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // вывод версии
            Assembly app = Assembly.GetExecutingAssembly();
            // Only the file version's major and minor parts reach the title, so a file version of
            // 2.1.5 makes the title end in "2.1".
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(app.Location);
            Version appver = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
            Title = "Создание базы данных АСКУЭ \"Мираж\"" + appver.Major + "." + appver.Minor;

            MainText.Text = "Сейчас будет создана новая база данных \"АСКУЭ Мираж 2.1\", если у Вас уже имеется актуальная\n" +
            " база данных, нажмите кнопку \"Закрыть\"";
            ShowFirstPage();
        }

        // отобразить первую страницу
        public void ShowFirstPage()
        {
            // First page: the progress row collapses to zero and the input row takes all the star
            // space, while the first page's buttons size to content and the second page's are
            // hidden.
            ProcessRD.Height = new GridLength(0, GridUnitType.Pixel);
            RequisitRD.Height = new GridLength(1, GridUnitType.Star);

            FirstPageBtnsCD.Width = new GridLength(0, GridUnitType.Auto);                       
            SecondPageBtnsCD.Width = new GridLength(0, GridUnitType.Pixel);
        }

        // отобразить вторую страницу
        public void ShowSecondPage()
        {
            // Mirror of ShowFirstPage: progress row shown, input row and first-page buttons
            // collapsed.
            ProcessRD.Height = new GridLength(1, GridUnitType.Star);
            RequisitRD.Height = new GridLength(0, GridUnitType.Pixel);

            FirstPageBtnsCD.Width = new GridLength(0, GridUnitType.Pixel);
            SecondPageBtnsCD.Width = new GridLength(0, GridUnitType.Auto);            
        }

        // нажатие кнопки "начать конвертирование"
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            StartConvertion();
        }

        // Инициализация строк прогресса выполнения
        private void InitStageList()
        {
            // Rebuilt on every start, so a second run begins with every status blank.
            Stages = new DataTable();
            Stages.Columns.Add("id");
            Stages.Columns.Add("Name");
            Stages.Columns.Add("Result");

            // Each id must match a case in Convertion's switch and the name its stage method
            // passes to SetStage, or the row is skipped or never gets a status.
            Stages.Rows.Add("NewServerConnect", "Подключение к серверу базы", "");
            Stages.Rows.Add("OldBaseDelete", "Удаление старой базы", "");
            Stages.Rows.Add("NewBaseCreate", "Создание базы", "");
            Stages.Rows.Add("RolesCreate", "Создание ролей пользователей", "");
            Stages.Rows.Add("AdminCreate", "Создание пользователя Администратор", "");
            Stages.Rows.Add("RolesACESetting", "Настройка ролей", "");
            Stages.Rows.Add("CategoriesCreate", "Создание категорий \"по умолчанию\"", "");

            StageList.DataContext = Stages;
        }

        // Установка состояния выполнения этапа
        public void SetStage(string Name, string Stage)
        {
            // Invoke runs the update on the UI thread and blocks the worker until it is done. Only
            // the first row with a matching id is changed; an unknown id changes nothing, and any
            // exception is swallowed so a failed status update never stops the run.
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                try
                {
                    DataTable dt = (DataTable)StageList.DataContext;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (dt.Rows[i]["id"].ToString() == Name)
                        {
                            dt.Rows[i]["Result"] = Stage;

                            // ScrollIntoView needs the list item view rather than the DataRow, so
                            // the items are searched again for the same id.
                            for (int j = 0; j < StageList.Items.Count; j++)
                                if (((DataRowView)StageList.Items[j]).Row["id"].ToString() == Name)
                                    StageList.ScrollIntoView(StageList.Items[j]);

                            break;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }));
        }

        // Запуск конвертирования в отдельном потоке
        public void StartConvertion()
        {
            // InWork must be true before the thread starts, or the worker's first cancel check
            // would end the run after one stage.
            InWork = true;
            InitStageList();
            ShowSecondPage();            
            BackBtn.IsEnabled = false;
            // Back stays disabled and Stop enabled until Convertion re-enables them at its end.
            Converter = new Thread(Convertion);
            Converter.Start();            
            StopBtn.IsEnabled = true;            
        }

        // Конвертация
        public void Convertion()
        {
            // The table is fetched on the UI thread because DataContext belongs to the window's
            // controls.
            DataTable dt = null;
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                dt = (DataTable)StageList.DataContext;
            }));

            // i lives outside the loop because its value where the loop stopped decides which rows
            // are marked afterwards; State keeps the not-run label unless a cancel replaces it.
            int Error = 0;
            string State = "не выполнялось";
            int i;
            for (i = 0; i < dt.Rows.Count; i++)
            {
                Error = 0;

                // The running label is set before the stage method, which then overwrites it with
                // its own result.
                SetStage(dt.Rows[i]["id"].ToString(), "выполняется");
                
                switch (dt.Rows[i]["id"].ToString())
                {
                    case "NewServerConnect":
                        Error = NewServerConnect();
                        break;
                    case "OldBaseDelete":
                        Error = OldBaseDelete();
                        break;
                    case "NewBaseCreate":
                        Error = NewBaseCreate();
                        break;
                    case "RolesCreate":
                        Error = RolesCreate();
                        break;
                    case "AdminCreate":
                        Error = AdminCreate();
                        break;
                    case "RolesACESetting":
                        Error = RolesACESetting();
                        break;
                    case "CategoriesCreate":
                        Error = CategoriesCreate();
                        break;
                }

                // A failing stage has already set its own status, so the loop just stops with i on
                // that row.
                if (Error != 0)             
                    break;

                // Cancellation is checked after a stage finishes, so the current stage always
                // completes and only later rows get the cancelled label.
                if (!InWork)
                {
                    State = "отменено";
                    break;
                }
            }

            // Skips the row the loop stopped on, which already carries its own status. With seven
            // rows and a failure at index 2, rows 3 to 6 get State; after a full run i is already
            // 7, becomes 8, and nothing is marked.
            i++;
            for (; i < dt.Rows.Count; i++)
                SetStage(dt.Rows[i]["id"].ToString(), State);


            // Clearing InWork lets Close skip the confirmation, and the button states return to
            // their idle setup.
            InWork = false;
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                BackBtn.IsEnabled = true;
                StopBtn.IsEnabled = false;
                CloseBtn.IsEnabled = true;
            }));

            // Closes whichever connection the last stage left open.
            Newdb.Disconnect();            
        }

        // нажатие кнопки "назад"
        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowFirstPage();
        }

        // нажатие кнопки "Прервать"
        private void StopBtn_Click(object sender, RoutedEventArgs e)
        {
            // Stop has an effect only while a run is active.
            if (InWork == true)            
                StopConvertion();            
        }

        // Остановить конвертацию
        public void StopConvertion()
        {           
            // Close stays disabled until the worker finishes and re-enables it; the worker stops
            // after its current stage once it sees InWork false.
            CloseBtn.IsEnabled = false; 
            StopBtn.IsEnabled = false;
            InWork = false;
        }

        // нажатие кнопки "Закрыть"
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (InWork == true)
            {
                // Confirming closes the window right after signalling the stop, without waiting
                // for the worker to reach its next check.
                if (MessageBox.Show("Вы хотите прервать процесс конвертации?", "Внимание", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    StopConvertion();
                    Close();
                }
            }
            else
                Close();
        }

        // Подключение к новому серверу
        public int NewServerConnect()
        {
            string Address = "";
            string Port = "";
            string Base = "";
            string User = "";
            string Password = "";            

            // The inputs are copied on the UI thread, since the controls cannot be read from the
            // worker.
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                Address = NewBaseAddress.Text;
                Port = NewBasePort.Text;
                Base = NewBaseName.Text;
                User = NewBaseUser.Text;
                Password = NewBasePassword.Password;
            }));

            Newdb.Main = this;
            // It connects to the postgres maintenance database, not the target name, so the next
            // stages can drop and create the target, which PostgreSQL refuses for a database the
            // session is connected to. Main is set first so PGDB can show its error dialog through
            // this window.
            if (Newdb.Connect(Address, Port, "postgres", User, Password) == false)
            {
                SetStage("NewServerConnect", "ошибка");
                return -1;
            }

            SetStage("NewServerConnect", "успешно");
            return 0;
        }
        
        // Удаление старой базы
        public int OldBaseDelete()
        {
            string Base = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate { Base = NewBaseName.Text; }));
            
            // Single quotes are doubled to keep the name a valid literal; a null table means the
            // query itself failed and PGDB has already reported it.
            DataTable dt = Newdb.Query("select \"datname\" from \"pg_database\" where \"datname\"='" + Base.Replace("'", "''") + "'" );
            if (dt == null)
                return -1;

            // No matching database means there is nothing to drop, so the stage is skipped and the
            // run goes on.
            if (dt.Rows.Count == 0)
            {
                SetStage("OldBaseDelete", "пропущено");
                return 0;
            }
                                   
            // Silent makes PGDB collect the error in Errors instead of showing it; the method
            // shows the first one and clears the list so later stages start with no errors. Double
            // quotes are doubled for the identifier, so my"db becomes "my""db".
            Newdb.Silent = true;
            dt = Newdb.Query("drop database \"" + Base.Replace("\"", "\"\"") + "\"");            
            Newdb.Silent = false;

            if (Newdb.Errors.Count != 0)
            {
                MessageBox.Show(Newdb.Errors[0]);
                Newdb.Errors.Clear();                
                SetStage("OldBaseDelete", "ошибка");
                return -1;
            }

            SetStage("OldBaseDelete", "успешно");
            return 0;
        }

        // Создание новой базы
        public int NewBaseCreate()
        {
            string Base = "";
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate { Base = NewBaseName.Text; }));            

            Newdb.Silent = true;
            // template0 is used because PostgreSQL only allows an encoding other than template1's
            // when copying template0.
            Newdb.Query("CREATE DATABASE \"" + Base.Replace("\"", "\"\"") + "\" WITH ENCODING = 'WIN1251' TEMPLATE=template0;");            
            Newdb.Silent = false;

            if (Newdb.Errors.Count != 0)
            {
                MessageBox.Show(Newdb.Errors[0]);
                Newdb.Errors.Clear();
                SetStage("NewBaseCreate", "ошибка");
                return -1;
            }

            string Address = "";
            string Port = "";
            string User = "";
            string Password = "";

            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                Address = NewBaseAddress.Text;
                Port = NewBasePort.Text;
                Base = NewBaseName.Text;
                User = NewBaseUser.Text;
                Password = NewBasePassword.Password;
            }));

            Newdb.Main = this;
            // Connect closes the postgres connection first, so every later query runs inside the
            // new base.
            if (Newdb.Connect(Address, Port, Base, User, Password) == false)
            {
                SetStage("NewBaseCreate", "ошибка");
                return -1;
            }

            // Sets the session's client encoding to WIN1251 before the scripts are sent; its
            // result is not checked.
            Newdb.Query("set client_encoding='WIN1251';"); 

            System.IO.StreamReader sr;
            try
            {
                // The script is read from an application resource; a missing resource, whether it
                // throws or gives no stream, lands in the catch and fails the stage.
                Uri uri = new Uri("/Resources/TextFile1.txt", UriKind.RelativeOrAbsolute);
                StreamResourceInfo rsinfo = Application.GetResourceStream(uri);
                sr = new System.IO.StreamReader(rsinfo.Stream);
            }
            catch (Exception)
            {
                MessageBox.Show("Не найден файл со скриптом для базы данных");
                SetStage("NewBaseCreate", "ошибка");
                return -1;
            }
            
            // The whole first script goes to the server as one Query call, so any statement error
            // is caught as a single failure.
            string scrpt = sr.ReadToEnd();
            Newdb.Silent = true;
            Newdb.Query(scrpt);
            Newdb.Silent = false;
            
            if (Newdb.Errors.Count != 0)
            {
                MessageBox.Show(Newdb.Errors[0]);
                Newdb.Errors.Clear();
                SetStage("NewBaseCreate", "ошибка");
                return -1;
            }
            
            try
            {
                Uri uri = new Uri("/Resources/TextFile2.txt", UriKind.RelativeOrAbsolute);
                StreamResourceInfo rsinfo = Application.GetResourceStream(uri);
                sr = new System.IO.StreamReader(rsinfo.Stream);
            }
            catch (Exception)
            {
                MessageBox.Show("Не найден файл со скриптом для индексов");
                SetStage("NewBaseCreate", "ошибка");
                return -1;
            }

            
            // The second script is run one line at a time, so each line must be a complete
            // statement, and the first failing line stops the stage.
            while (!sr.EndOfStream)
            {
                scrpt = sr.ReadLine();
                Newdb.Silent = true;
                Newdb.Query(scrpt);
                Newdb.Silent = false;

                if (Newdb.Errors.Count != 0)
                {
                    MessageBox.Show(Newdb.Errors[0]);
                    Newdb.Errors.Clear();
                    SetStage("NewBaseCreate", "ошибка");
                    return -1;
                }
            }

            SetStage("NewBaseCreate", "успешно");
            return 0; 
        }

        // Создание ролей пользователей
        public int RolesCreate()
        {
            // A null result marks the stage as an error and returns -1, which stops the run.
            DataTable dt = Newdb.Query("INSERT INTO \"Role\"(\"id\", \"Name\") VALUES (0, 'Администраторы');");
            if (dt == null)
            {
                SetStage("RolesCreate", "ошибка");
                return -1;
            }

            // The fixed ids 0, 1 and 2 are used again by AdminCreate (Role_id 0) and by
            // RolesACESetting (one ACE row per role).
            dt = Newdb.Query("INSERT INTO \"Role\"(\"id\", \"Name\") VALUES (1, 'Операторы');");
            if (dt == null)
            {
                SetStage("RolesCreate", "ошибка");
                return -1;
            }

            dt = Newdb.Query("INSERT INTO \"Role\"(\"id\", \"Name\") VALUES (2, 'Диспетчеры');");
            if (dt == null)
            {
                SetStage("RolesCreate", "ошибка");
                return -1;
            }

            SetStage("RolesCreate", "успешно");
            return 0;
        }

        // Создание пользователя "Администратор"
        public int AdminCreate()
        {
            // The administrator gets role 0, and the server's md5 function hashes the password
            // before it is stored.
            DataTable dt = Newdb.Query("INSERT INTO \"User\"(\"Login\", \"Password\", \"Name\", \"Role_id\")" +
                "VALUES ( 'Администратор', md5('qwerty'), '', 0);");
            if (dt == null)
            {
                SetStage("AdminCreate", "ошибка");
                return -1;
            }

            // The rights row names User_id 1 rather than reading back the id of the row just
            // inserted, and sets every right to 1.
            dt = Newdb.Query(  "INSERT INTO \"UserPrevs\"(\r\n" +
    "            \"User_id\", adddevice, listdevices, stopdevice, changedevice, \r\n" +
    "            listconns, addconns, delconns, usemodule, useconn, settask, listusers, \r\n" +
    "            addusers, delusers, alterusers, startdevice, deldevice)\r\n" +
    "    VALUES (1, 1, 1, 1, 1, \r\n" +
    "            1, 1, 1, 1, 1, 1, 1, \r\n" +
    "            1, 1, 1, 1, 1);");
            if (dt == null)
            {
                SetStage("AdminCreate", "ошибка");
                return -1;
            }

            SetStage("AdminCreate", "успешно");
            return 0; 
        }

        // Настройка ролей пользователей
        public int RolesACESetting()
        {
            // Each of the three rows leaves User_id, Group_id and Element_id null and sets only
            // Role_id. Role 0 gets all four rights, role 1 all but delete, and role 2 only select
            // and insert.
            string Query = "INSERT INTO \"ACE\"(\"User_id\", \"Role_id\", \"rSelect\", \"rInsert\", \"rDelete\", \"rAlter\", \"Group_id\", \"Element_id\") VALUES (";
            Query += "null, "; // User_id
            Query += "0, "; // Role_id
            Query += "1, "; // rSelect
            Query += "1, "; // rInsert
            Query += "1, "; // rDelete
            Query += "1, "; // rAlter
            Query += "null, "; // Group_id
            Query += "null) "; // Element_id

            DataTable dt = Newdb.Query(Query);
            if (dt == null)
            {
                SetStage("RolesACESetting", "ошибка");
                return -1;
            }



            Query = "INSERT INTO \"ACE\"(\"User_id\", \"Role_id\", \"rSelect\", \"rInsert\", \"rDelete\", \"rAlter\", \"Group_id\", \"Element_id\") VALUES (";
            Query += "null, "; // User_id
            Query += "1, "; // Role_id
            Query += "1, "; // rSelect
            Query += "1, "; // rInsert
            Query += "0, "; // rDelete
            Query += "1, "; // rAlter
            Query += "null, "; // Group_id
            Query += "null) "; // Element_id

            dt = Newdb.Query(Query);
            if (dt == null)
            {
                SetStage("RolesACESetting", "ошибка");
                return -1;
            }



            Query = "INSERT INTO \"ACE\"(\"User_id\", \"Role_id\", \"rSelect\", \"rInsert\", \"rDelete\", \"rAlter\", \"Group_id\", \"Element_id\") VALUES (";
            Query += "null, "; // User_id
            Query += "2, "; // Role_id
            Query += "1, "; // rSelect
            Query += "1, "; // rInsert
            Query += "0, "; // rDelete
            Query += "0, "; // rAlter
            Query += "null, "; // Group_id
            Query += "null) "; // Element_id

            dt = Newdb.Query(Query);
            if (dt == null)
            {
                SetStage("RolesACESetting", "ошибка");
                return -1;
            }
            
            SetStage("RolesACESetting", "успешно");
            return 0; 
        }

        // Создание категорий "по умолчанию"
        public int CategoriesCreate()
        {
            DataTable dt = Newdb.Query("INSERT INTO \"Category\"(\"Name\") VALUES ('Адреса');");
            if (dt == null)
            {
                SetStage("CategoriesCreate", "ошибка");
                return -1;
            }

            dt = Newdb.Query("INSERT INTO \"Category\"(\"Name\") VALUES ('Потребители')");
            if (dt == null)
            {
                SetStage("CategoriesCreate", "ошибка");
                return -1;
            }

            // The group rows point at Category_id 2, and their results are not checked, so the
            // stage reports success whatever they return.
            dt = Newdb.Query("INSERT INTO \"Group\"(\"Name\", \"Category_id\")VALUES ('Юридические лица', 2);");
            dt = Newdb.Query("INSERT INTO \"Group\"(\"Name\", \"Category_id\")VALUES ('Физические лица', 2);");
            dt = Newdb.Query("INSERT INTO \"Group\"(\"Name\", \"Category_id\")VALUES ('Горсети', 2);");


            SetStage("CategoriesCreate", "успешно");
            return 0; 
        }

        /// <summary>
        /// A plain holder pairing an old id and a new id with a name.
        /// </summary>
        public class CategoryRecord
        {
            public int OldId;
            public int NewId;
            public string Name;

            public CategoryRecord(int OldId, int NewId, string Name)
            {
                this.OldId = OldId;
                this.NewId = NewId;
                this.Name = Name;
            }
        }

    }
}
