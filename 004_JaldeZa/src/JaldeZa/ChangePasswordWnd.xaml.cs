/*
 * Changes a user's password, which is stored as an MD5 hash computed by the database. In mode 1 it
 * first checks the old password against the stored hash and logs the change through
 * Main.UserEvent; mode 0 skips that check and hides the old-password row on load. The caller must
 * set db, UserId and Mode, and also Main for mode 1, before showing the window.
 */
using System.Data;
using System.Windows;
using Npgsql;
using ReportGenerator;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для ChangePasswordWnd.xaml
    /// </summary>
    public partial class ChangePasswordWnd : System.Windows.Window
    {
        public MainWindow Main;
        public ReportGenerator.PGDB db;
        public int UserId;
        public string NewPassword;
        /// <summary>
        /// 1 requires the old password and 0 hides its row; any other value skips the check but
        /// keeps the row visible.
        /// </summary>
        public int Mode;

        public ChangePasswordWnd()
        {
            InitializeComponent();
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Password.Password == "")
            {
                System.Windows.MessageBox.Show("Пароль не может быть пустым");
                return;
            }

            if (Password.Password != Coniformatin.Password)
            {
                System.Windows.MessageBox.Show("Подтверждение не совпадает с паролем");
                return;
            }

            NewPassword = Password.Password;

            if (Mode == 1)
            {
                DataTable dt = db.Query("SELECT * FROM \"User\" WHERE \"id\"=" + UserId + " AND \"Password\"=md5(@oldpass)",
                    new NpgsqlParameter("@oldpass", OldPassword.Password));
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
                    return;
                }
                if (dt.Rows.Count == 0)
                {
                    System.Windows.MessageBox.Show("Не верный пароль");
                    return;
                }
                // The event is logged before the update runs, so it is recorded even if the update
                // then fails.
                Main.UserEvent(Main.MyUserId, "Изменение пароля пользователя " + dt.Rows[0]["Login"]);
            }

            // An UPDATE returns no rows, so dt2 is an empty table on success and null only on
            // failure.
            DataTable dt2 = db.Query("UPDATE \"User\" SET \"Password\"=md5(@newpass) WHERE \"id\"=" + UserId,
                new NpgsqlParameter("@newpass", NewPassword));
            if (dt2 == null)
            {
                System.Windows.MessageBox.Show("Ошибка при изменении пароля пользователя");
                return;
            }

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Mode == 0)
            {
                grd.RowDefinitions[0].Height = new GridLength(0, GridUnitType.Pixel);
                // Shrinks the window by 30 units to make up for the collapsed row.
                Height = ActualHeight - 30;
            }
        }
    }
}
