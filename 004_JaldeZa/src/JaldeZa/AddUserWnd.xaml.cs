/*
 * Collects the data for a user record. The caller presets Login, Name, Role_id and db, and the
 * window fills the fields and the role list on load. On OK it checks the input and writes the
 * accepted values back into the public fields with a true dialog result; nothing is written to the
 * database here, so the caller reads the fields after the dialog closes.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Npgsql;
using ReportGenerator;
using System.Windows.Markup;
using System.Data;

namespace JaldeZa
{
    /// <summary>
    /// Логика взаимодействия для AddUserWnd.xaml
    /// </summary>
    public partial class AddUserWnd : System.Windows.Window
    {
        public string Login;
        public string Name;
        public string Password;
        /// <summary>
        /// Role id preselected in the combo on load, and after OK the id of the chosen role.
        /// </summary>
        public int Role_id;
        public ReportGenerator.PGDB db;

        public AddUserWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoginEdt.Text = Login;
            textBox1.Text = Name;

            DataTable roledt = db.Query("SELECT * FROM \"Role\"");
            for (int i = 0; i < roledt.Rows.Count; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = roledt.Rows[i]["Name"].ToString();
                // The Tag holds the role id as a boxed int, so the unboxing cast on OK and the
                // preselect comparison both work.
                item.Tag = int.Parse(roledt.Rows[i]["id"].ToString());
                RoleCombo.Items.Add(item);
                if ((int)item.Tag == Role_id)
                    item.IsSelected = true;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Runs before the empty-login check; any existing row with this login rejects the
            // form.
            DataTable dt = db.Query("SELECT * FROM \"User\" WHERE \"Login\"=@login",
                new NpgsqlParameter("@login", LoginEdt.Text));
            // Query returns null on a connection or SQL failure, which is different from an empty
            // table meaning "no such login".
            if (dt == null)
            {
                System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
                return;
            }

            if (dt.Rows.Count != 0)
            {
                System.Windows.MessageBox.Show("Пользователь с таким именем уже есть");
                return;
            }

            // Login is assigned before it is checked, so a rejected attempt still leaves the field
            // changed.
            Login = LoginEdt.Text;
            if (Login == "")
            {
                System.Windows.MessageBox.Show("Имя пользователя не может быть пустым");
                return;
            }
            Name = textBox1.Text;

            Password = textBox2.Password;
            if (Password == "")
            {
                System.Windows.MessageBox.Show("Пароль не может быть пустым");
                return;
            }
            // textBox2 holds the password and passwordBox1 its confirmation.
            if (Password != passwordBox1.Password)
            {
                System.Windows.MessageBox.Show("Введенное подтверждение паролю не соответствует");
                return;
            }
            if (RoleCombo.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Необходимо выбрать роль");
                return;
            }
            Role_id = (int)((ComboBoxItem)RoleCombo.SelectedItem).Tag;

            DialogResult = true;
        }
    }
}
