/*
 * Fills the window's list panes and properties pane from database queries when the user picks a
 * view or an item. The Show* methods bind a DataTable returned by db.Query to ConsumersList,
 * ControllersList or MessagesPane and set that pane's caption. The *Choosen methods store the
 * chosen id in LastConsumer, LastController or LastCounter, refresh the counters, messages or
 * tasks pane when its ShowType selector is on the matching mode, then collapse all PropertiesPane
 * grid columns but one and load its edit fields. Group names are shown as full paths, built by
 * walking Group_Group rows with Relation 0 up to the root and joining the names with ", ".
 * PlusGroups and MinusGroups are cleared each time an item's groups are loaded.
 */
namespace RenvaTec
{
    using SLibDLLLib;
    using System;
    using System.Data;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Lists consumers with a computed Address column and keeps only those not linked to any
        /// group whose Category_id is above 2. The link runs from the consumer's Element row of
        /// Type 0, through Group_Element, to Group. A consumer whose groups all have Category_id 0,
        /// 1 or 2, or that has no groups, still appears. The nested SQL climbs from the consumer's
        /// Address_id group through at most four Relation 0 parents. It joins the names root first
        /// with ARRAY_TO_STRING, which drops null entries, so a shallow address leaves no empty
        /// slots. Always returns true.
        /// </summary>
        public bool ShowNoGroupConsumers()
        {
            // Вывод потребителей  без заполненной группы
            ConsumersList.ConsumersList.DataContext = db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\"\r\n\t\t\t\t\t\tfrom\r\n\t\t\t\t\t\t\t\"Consumer\"\r\n\t\t\t\t\t\twhere not exists \r\n\t\t\t\t\t\t(select\r\n\t\t\t\t\t\t\t\"Category_id\"\r\n\t\t\t\t\t\tfrom\r\n\t\t\t\t\t\t\t\"Group\"\r\n\t\t\t\t\t\twhere\r\n\t\t\t\t\t\t\t\"id\" in (select \"Group_id\" from \"Group_Element\" where \"Element_id\"=(select \"id\" from \"Element\" where \"Element\".\"Object_id\"=\"Consumer\".\"id\" and \"Element\".\"Type\"=0))\r\n\t\t\t\t\t\t\tand \"Category_id\">2)");
            ConsumersList.ShowName.Content = "Не входящие в группы";
            return true;
        }

        /// <summary>
        /// Binds every Consumer row, with no filter, using the same Address expression as
        /// ShowNoGroupConsumers. Example: address group "Flat 5" under "House 3" under "Street",
        /// which has no parent, gives Name0..Name2 and null Name3 and Name4, so the column reads
        /// "Street, House 3, Flat 5". Ancestors above the fourth parent are not included.
        /// </summary>
        public bool ShowAllConsumers()
        {
            // Вывод всех потребителей
            ConsumersList.ConsumersList.DataContext = db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\"");
            ConsumersList.ShowName.Content = "Все потребители";
            return true;
        }

        /// <summary>
        /// Shows the controllers linked to one group and a caption with the group's full path. A
        /// null result from the first query counts as a database error: a message is shown and
        /// false is returned. An unknown id clears the list and returns false.
        /// </summary>
        public bool ShowGroupControllers(int GroupId)
        {
            // Вывод контроллеров, привязанных к группе
            DataTable grp=db.Query("select * from \"Group\" where \"id\"=" + GroupId);
            if (grp == null)
            {
                System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
                return false;
            }
            if (grp.Rows.Count == 0)
            {
                ControllersList.ControllersList.DataContext = null;
                ControllersList.ShowName.Content = "Ни чего не выбрано";
                return false;
            }
            // Controllers are matched through their Element rows of Type 3 in Group_Element for
            // this group, with no Relation filter. Firmware is displayed as "Firmware (Base)". In
            // PostgreSQL, || with a null operand yields null, so the whole column is null when
            // either part is null.
            ControllersList.ControllersList.DataContext = db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"\r\n\t\t\t\t\t\twhere \"id\" in(select \"Object_id\" from \"Element\" WHERE \"Type\"=3 AND \"id\" in (select \"Element_id\" from \"Group_Element\" WHERE \"Group_id\"=" + GroupId + "))");
            
            // Составление полного пути

            String name = grp.Rows[0]["Name"].ToString();
            // The path is grown leftwards. Each pass reads the Relation 0 parent of parent,
            // prepends its name and moves up one level. Example: group 7 "Flat 5" has parent 4
            // "House 3", which has parent 1 "Street" with no parent row, giving "Street, House 3,
            // Flat 5" after three queries.
            int parent = GroupId;

            DataTable data = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            // The loop stops only when a group has no Relation 0 parent row. If several parent
            // rows exist, only the first returned row is followed. Unlike the SQL Address column,
            // there is no depth limit.
            while (data.Rows.Count != 0)
            {
                name = data.Rows[0]["Name"].ToString() + ", " + name;
                parent = int.Parse(data.Rows[0]["SuperGroup_id"].ToString());
                data = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            }
            ControllersList.ShowName.Content = "Группа: " + name;
            return true;
        }

        /// <summary>
        /// Lists controllers that have no Group_Element row at all for their Type 3 Element,
        /// whatever the group's category or relation. A controller with no Element row makes the
        /// inner subquery yield null, so no Group_Element row matches and the controller is listed.
        /// </summary>
        public bool ShowNoGroupControllers()
        {
            // Вывод контроллеров, не привязанных ни к одной группе
            ControllersList.ControllersList.DataContext = db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\"\r\n\t\t\t\t\t\tfrom\r\n\t\t\t\t\t\t\t\"Controller\"\r\n\t\t\t\t\t\twhere not exists \r\n\t\t\t\t\t\t(select * from \"Group_Element\" where \"Element_id\"=(select \"id\" from \"Element\" where \"Element\".\"Object_id\"=\"Controller\".\"id\" and \"Element\".\"Type\"=3))");
            ControllersList.ShowName.Content = "Не входящие в группы";
            return true;
        }

        /// <summary>
        /// Binds every Controller row with the same column set as the other controller views, so
        /// the list's bindings see identical columns in every mode. Always returns true.
        /// </summary>
        public bool ShowAllControllers()
        {
            ControllersList.ControllersList.DataContext = db.Query("select \"Comment\", \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\"");
            ControllersList.ShowName.Content = "Все контроллеры";
            return true;
        }

        /// <summary>
        /// Loads one consumer into the properties pane. LastConsumer is set before the record is
        /// checked, so it keeps the id even when loading fails and false is returned. When
        /// CountersList is in mode 1, that list is refreshed for this consumer first.
        /// </summary>
        public bool ConsumerChoosen(int ConsumerId)
        {
            LastConsumer = ConsumerId;
            if (CountersList.ShowType.SelectedIndex == 1)
            {
                ShowConsumerCounters(ConsumerId);
            }

            // Вывод свойств потребителя в панель свойств
            DataTable data = db.Query("SELECT * FROM \"Consumer\" WHERE \"id\"=" + ConsumerId);
            // A null table means the query itself failed. An empty one means no consumer has this
            // id. Both show the same message and leave the pane unchanged.
            if (data == null)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства потребителя", "Ошибка");
                return false;
            }
            if (data.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства потребителя", "Ошибка");
                return false;
            }
            // Marks the pane as showing an existing record. Every grid column is then set to zero
            // width and only column 4, the consumer editor, gets the full star width.
            PropertiesPane.New = false;
            // Установка ширины колонок
            for (int i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
            {
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new System.Windows.GridLength(0.0);
            }
            PropertiesPane.MainGrid.ColumnDefinitions[4].Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star);
            PropertiesPane.ConsumerShowName.Content = "Потребитель: " + data.Rows[0]["Name"];
            PropertiesPane.ConsmerNameEdt.Text = data.Rows[0]["Name"].ToString();
            DataTable grp = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=@id", new Npgsql.NpgsqlParameter("id", data.Rows[0]["Address_id"]));
            
            // Составление полного пути

            // A consumer without an address, or whose address group was removed, gets an empty
            // address, as a new consumer does.
            String name = grp.Rows.Count == 0 ? "" : grp.Rows[0]["Name"].ToString();
            int parent = grp.Rows.Count == 0 ? 0 : int.Parse(grp.Rows[0]["id"].ToString());

            DataTable data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            while (data2.Rows.Count != 0)
            {
                name = data2.Rows[0]["Name"].ToString() + ", " + name;
                parent = int.Parse(data2.Rows[0]["SuperGroup_id"].ToString());
                data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            }

            PropertiesPane.ConsumerAddressEdt.Text = name;
            // The tag keeps the address group id so the editor can refer back to it, 0 when there is
            // none; the unboxing cast requires the "id" column to come back as a 32-bit integer.
            PropertiesPane.ConsumerAddressEdt.Tag = grp.Rows.Count == 0 ? 0 : (int)grp.Rows[0]["id"];
            PropertiesPane.ConsumerAddressCommentEdt.Text = data.Rows[0]["Address_Comment"].ToString();
            PropertiesPane.ConsmerContactEdt.Text = data.Rows[0]["Contact"].ToString();
            PropertiesPane.ConsmerAccountEdt.Text = data.Rows[0]["Account"].ToString();
            PropertiesPane.ConsmerPhoneEdt.Text = data.Rows[0]["Phone"].ToString();
            PropertiesPane.ConsmerEMailEdt.Text = data.Rows[0]["mail"].ToString();
            PropertiesPane.ConsmerFaxEdt.Text = data.Rows[0]["fax"].ToString();
            // The pending group additions and removals and the displayed group list are emptied so
            // that groups from a previously chosen item do not carry over.
            PropertiesPane.PlusGroups.Clear();
            PropertiesPane.MinusGroups.Clear();
            PropertiesPane.ConsumerGroupList.Items.Clear();
            // Only memberships with Relation 0 are loaded, through the consumer's Element rows of
            // Type 0.
            DataTable PGroups = db.Query("SELECT * FROM \"Group\" WHERE \"id\" IN (SELECT \"Group_id\" FROM \"Group_Element\" WHERE \"Relation\"=0 AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"=" + ConsumerId + " AND \"Type\"=0))");
            if (PGroups == null)
            {
                System.Windows.MessageBox.Show("Ошибка при получении групп контроллера", "Ошибка");
                return false;
            }
            // Each group becomes a ListBoxItem whose text is its full path and whose Tag is the
            // group id as an int. The path walk restarts from each group and reuses the name,
            // parent and data2 variables.
            for (int i = 0; i < PGroups.Rows.Count; i++)
            {
                System.Windows.Controls.ListBoxItem item = new System.Windows.Controls.ListBoxItem();
                
                // Составление полного пути

                name = PGroups.Rows[i]["Name"].ToString();
                parent = int.Parse(PGroups.Rows[i]["id"].ToString());

                data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                while (data2.Rows.Count != 0)
                {
                    name = data2.Rows[0]["Name"].ToString() + ", " + name;
                    parent = int.Parse(data2.Rows[0]["SuperGroup_id"].ToString());
                    data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                }

                item.Content = name;
                item.Tag = int.Parse(PGroups.Rows[i]["id"].ToString());
                PropertiesPane.ConsumerGroupList.Items.Add(item);
            }
            return true;
        }

        /// <summary>
        /// Loads one controller into the properties pane, showing column 0. LastController is set
        /// first. The counters pane is refreshed when it is in mode 2, and the messages pane when
        /// it is in mode 0, before the controller row is checked.
        /// </summary>
        public bool ControllerChoosen(int ControllerId) // Вывод присыла контроллера в панель свойств
        {
            LastController = ControllerId;
            if (this.CountersList.ShowType.SelectedIndex == 2)
            {
                ShowControllerCounters(ControllerId);
            }
            if (this.MessagesPane.ShowType.SelectedIndex == 0)
            {
                ShowControllerMessages(ControllerId);
            }

            // Вывод свойств контроллера в панель свойств
            DataTable data = db.Query("SELECT * FROM \"Controller\" WHERE \"id\"=" + ControllerId);
            if (data == null)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства контроллера", "Ошибка");
                return false;
            }
            if (data.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства контроллера", "Ошибка");
                return false;
            }
            PropertiesPane.New = false;
            // Установка ширины колонок
            for (int i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
            {
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new System.Windows.GridLength(0.0);
            }
            PropertiesPane.MainGrid.ColumnDefinitions[0].Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star);
            PropertiesPane.ShowName.Content = "Контроллер: " + data.Rows[0]["Serial"];
            // The model combo is chosen by comparing each ComboBoxItem's Tag text with the stored
            // Type text. If no item matches, the combo keeps whatever selection it had before.
            for (int i = 0; i < PropertiesPane.CtrModelCombo.Items.Count; i++)
            {
                if (((System.Windows.Controls.ComboBoxItem)PropertiesPane.CtrModelCombo.Items[i]).Tag.ToString() == data.Rows[0]["Type"].ToString())
                {
                    PropertiesPane.CtrModelCombo.SelectedIndex = i;
                    break;
                }
            }
            PropertiesPane.CtrSerialEdt.Text = data.Rows[0]["Serial"].ToString();
            PropertiesPane.CtrAddressEdt.Text = data.Rows[0]["Address"].ToString();
            PropertiesPane.CtrPasswordEdt.Text = data.Rows[0]["Password"].ToString();
            PropertiesPane.CtrCommentEdt.Text = data.Rows[0]["Comment"].ToString();
            PropertiesPane.PlusGroups.Clear();
            PropertiesPane.MinusGroups.Clear();
            PropertiesPane.CtrGroupList.Items.Clear();
            // Memberships come from the controller's Element rows of Type 3 with Relation 0. They
            // are listed with full paths and int group ids as Tags, the same way as for consumers.
            DataTable CGroups = db.Query("SELECT * FROM \"Group\" WHERE \"id\" IN (SELECT \"Group_id\" FROM \"Group_Element\" WHERE \"Relation\"=0 AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"=" + ControllerId + " AND \"Type\"=3))");
            if (CGroups == null)
            {
                System.Windows.MessageBox.Show("Ошибка при получении групп контроллера", "Ошибка");
                return false;
            }
            for (int i = 0; i < CGroups.Rows.Count; i++)
            {
                System.Windows.Controls.ListBoxItem item = new System.Windows.Controls.ListBoxItem();
                
                // Составление полного пути

                String name = CGroups.Rows[i]["Name"].ToString();
                int parent = int.Parse(CGroups.Rows[i]["id"].ToString());

                DataTable data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                while (data2.Rows.Count != 0)
                {
                    name = data2.Rows[0]["Name"].ToString() + ", " + name;
                    parent = int.Parse(data2.Rows[0]["SuperGroup_id"].ToString());
                    data2 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                }

                item.Content = name;
                item.Tag = int.Parse(CGroups.Rows[i]["id"].ToString());
                PropertiesPane.CtrGroupList.Items.Add(item);
            }
            return true;
        }

        /// <summary>
        /// CounterId is the id of the metering point (AccountPoint) whose meter is shown.
        /// </summary>
        public bool CounterChoosen(int CounterId)
        {
            // LastCounter is set first. The messages pane is refreshed in mode 0 and the tasks
            // pane in mode 2 before anything is read. The pane is then switched to column 2, the
            // meter editor.
            LastCounter = CounterId;
            if (this.MessagesPane.ShowType.SelectedIndex == 0)
            {
                ShowCounterMessages(CounterId);
            }
            if (this.TasksPane.ShowType.SelectedIndex == 2)
            {
                ShowCountersTasks(CounterId);
            }
            PropertiesPane.New = false;
            for (int i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
            {
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new System.Windows.GridLength(0.0);
            }
            PropertiesPane.MainGrid.ColumnDefinitions[2].Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star);
            // The meter, address, consumer and controller are all looked up from the account
            // point.
            DataTable data2 = db.Query("SELECT * FROM \"AccountPoint\" WHERE \"id\"=" + CounterId); // Информация о точке учета
            DataTable data3 = db.Query("SELECT * FROM \"Counter\" WHERE \"AccountPoint\"=" + data2.Rows[0]["id"]); // Информация о счетчике
            DataTable data4 = db.Query("SELECT * FROM \"Group\" WHERE \"id\"=@id", new Npgsql.NpgsqlParameter("id", data2.Rows[0]["Address_id"])); // Информация о адресе
            DataTable data5 = db.Query("SELECT * FROM \"Consumer\" WHERE \"id\"=@id", new Npgsql.NpgsqlParameter("id", data2.Rows[0]["Consumer_id"])); // Информация о потребителе
            DataTable data6 = db.Query("SELECT * FROM \"Controller\" WHERE \"id\"=@id", new Npgsql.NpgsqlParameter("id", data2.Rows[0]["Controller_id"])); // Информация о контроллере
            // An account point without a Counter row is deleted outright and the meters list is
            // reloaded by calling its selection handler with null arguments. An address, consumer
            // or controller that is not set or not found is shown empty with Tag 0, as for a new
            // meter.
            if (data3.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Параметры точки учета заполнены с ошибкой, эта информация будет удалена");
                db.Query("DELETE FROM \"AccountPoint\" WHERE \"id\"=" + CounterId);
                CountersList.ShowType_SelectionChanged(null, null);
                return false;
            }
            // The serial is written to both meter captions, CEShowName and CEShowName1.
            PropertiesPane.CEShowName.Content = "Счётчик: " + data3.Rows[0]["Serial"];
            PropertiesPane.CEShowName1.Content = "Счётчик: " + data3.Rows[0]["Serial"];

            // Составление полного пути

            String name = data4.Rows.Count == 0 ? "" : data4.Rows[0]["Name"].ToString();
            int parent = data4.Rows.Count == 0 ? 0 : int.Parse(data4.Rows[0]["id"].ToString());

            DataTable data7 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            while (data7.Rows.Count != 0)
            {
                name = data7.Rows[0]["Name"].ToString() + ", " + name;
                parent = int.Parse(data7.Rows[0]["SuperGroup_id"].ToString());
                data7 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
            }

            PropertiesPane.CEAddressEdt.Text = name;
            PropertiesPane.CEAddressCommentEdt.Text = data2.Rows[0]["Address_Comment"].ToString();
            PropertiesPane.CEAddressEdt.Tag = data4.Rows.Count == 0 ? 0 : (int)data4.Rows[0]["id"];
            PropertiesPane.CEConsumerEdt.Text = data5.Rows.Count == 0 ? "" : data5.Rows[0]["Name"].ToString();
            PropertiesPane.CEConsumerEdt.Tag = data5.Rows.Count == 0 ? 0 : (int)data5.Rows[0]["id"];
            PropertiesPane.CEControllerEdt.Text = data6.Rows.Count == 0 ? "" : data6.Rows[0]["Serial"].ToString();
            PropertiesPane.CEControllerEdt.Tag = data6.Rows.Count == 0 ? 0 : (int)data6.Rows[0]["id"];
            PropertiesPane.CECommentsEdt.Text = data2.Rows[0]["Comment"].ToString();
            PropertiesPane.CESerialEdt.Text = data3.Rows[0]["Serial"].ToString();
            PropertiesPane.CEModelCombo.Text = data3.Rows[0]["Model"].ToString();
            PropertiesPane.CEIDEdt.Text = data3.Rows[0]["RS485Id"].ToString();
            PropertiesPane.CEPasswordEdt.Text = data3.Rows[0]["Password"].ToString();
            // The speed and data-bits combos are matched by comparing each item's ToString text
            // with the stored RS485 value as text. If no item matches, the previous selection
            // remains.
            for (int i = 0; i < PropertiesPane.CESpeedEdt.Items.Count; i++)
            {
                if (PropertiesPane.CESpeedEdt.Items[i].ToString() == data3.Rows[0]["RS485Speed"].ToString())
                {
                    PropertiesPane.CESpeedEdt.SelectedIndex = i;
                    break;
                }
            }
            for (int i = 0; i < PropertiesPane.CEDataBitsEdt.Items.Count; i++)
            {
                if (PropertiesPane.CEDataBitsEdt.Items[i].ToString() == data3.Rows[0]["RS485Databits"].ToString())
                {
				PropertiesPane.CEDataBitsEdt.SelectedIndex = i;
					break;
				}
			}
			// Stop bits and parity are stored as combo indexes and applied directly. The stored
			// number must be a valid index in each combo's item list.
			PropertiesPane.CEStopBitsEdt.SelectedIndex = int.Parse(data3.Rows[0]["RS485Stopbits"].ToString());
			PropertiesPane.CEParityEdt.SelectedIndex = int.Parse(data3.Rows[0]["RS485Parity"].ToString());
			PropertiesPane.PlusGroups.Clear();
			PropertiesPane.MinusGroups.Clear();
			PropertiesPane.CEGroupList.Items.Clear();
			// Memberships here are looked up with the account point id as Object_id and Element
			// Type 1, not with the meter's own id.
			DataTable AGroups = db.Query("SELECT * FROM \"Group\" WHERE \"id\" IN (SELECT \"Group_id\" FROM \"Group_Element\" WHERE \"Relation\"=0 AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"=" + data2.Rows[0]["id"] + " AND \"Type\"=1))");
			if (AGroups == null)
			{
                System.Windows.MessageBox.Show("Ошибка при получении групп контроллера", "Ошибка");
                return false;
			}
			for (int i = 0; i < AGroups.Rows.Count; i++)
			{
				System.Windows.Controls.ListBoxItem item = new System.Windows.Controls.ListBoxItem();

                // Составление полного пути

                name = AGroups.Rows[i]["Name"].ToString();
                parent = int.Parse(AGroups.Rows[i]["id"].ToString());

                data7 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                while (data7.Rows.Count != 0)
                {
                    name = data7.Rows[0]["Name"].ToString() + ", " + name;
                    parent = int.Parse(data7.Rows[0]["SuperGroup_id"].ToString());
                    data7 = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent + " and \"Relation\"=0");
                }

                item.Content = name;
				item.Tag = int.Parse(AGroups.Rows[i]["id"].ToString());
				PropertiesPane.CEGroupList.Items.Add(item);
			}
			// These casts unbox the column values directly. LastCheck and NextCheck must come back
			// as DateTime and the readings as Double. A DBNull value or any other numeric type
			// throws InvalidCastException.
			PropertiesPane.CEParams.LastCheck = (DateTime)data3.Rows[0]["LastCheck"];
			PropertiesPane.CEParams.NextCheck = (DateTime)data3.Rows[0]["NextCheck"];
			PropertiesPane.CEParams.InSum = (Double)data3.Rows[0]["InSum"];
			PropertiesPane.CEParams.InT1 = (Double)data3.Rows[0]["InT1"];
			PropertiesPane.CEParams.InT2 = (Double)data3.Rows[0]["InT2"];
			PropertiesPane.CEParams.InT3 = (Double)data3.Rows[0]["InT3"];
			PropertiesPane.CEParams.InT4 = (Double)data3.Rows[0]["InT4"];
			PropertiesPane.CEParams.InT5 = (Double)data3.Rows[0]["InT5"];
			PropertiesPane.CEParams.OutSum = (Double)data3.Rows[0]["OutSum"];
			PropertiesPane.CEParams.OutT1 = (Double)data3.Rows[0]["OutT1"];
			PropertiesPane.CEParams.OutT2 = (Double)data3.Rows[0]["OutT2"];
			PropertiesPane.CEParams.OutT3 = (Double)data3.Rows[0]["OutT3"];
			PropertiesPane.CEParams.OutT4 = (Double)data3.Rows[0]["OutT4"];
			PropertiesPane.CEParams.OutT5 = (Double)data3.Rows[0]["OutT5"];
			PropertiesPane.CEParams.Current = (Double)data3.Rows[0]["Current"];
			PropertiesPane.CEParams.Precision = (Double)data3.Rows[0]["Precision"];
			PropertiesPane.CEParams.Plomb = data3.Rows[0]["Plomb"].ToString();
			PropertiesPane.CEParams.OtherPlomb = data3.Rows[0]["OtherPlombs"].ToString();
			PropertiesPane.CEParams.IKtr = data3.Rows[0]["IKtr"].ToString();
			PropertiesPane.CEParams.UKtr = data3.Rows[0]["UKtr"].ToString();
			PropertiesPane.CEParams.EKtr = data3.Rows[0]["EKtr"].ToString();
			// The selection handler is called with null sender and arguments once every CEParams
			// value has been set.
			PropertiesPane.MeasureList_SelectedItemChanged(null,null);
            return true;
		}

		/// <summary>
		/// Shows the messages for one controller. It resets LastChoosen to 0, gives column 0 the
		/// full width and hides column 1. A null query result shows a database error. An unknown id
		/// clears the list, sets a "nothing chosen" caption, and both cases return false.
		/// </summary>
		public bool ShowControllerMessages(int ControllerId)
		{
			this.MessagesPane.LastChoosen = 0;
			this.MessagesPane.MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
			this.MessagesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(0);

			DataTable dtContoller = db.Query("select * from \"Controller\" where \"id\"=" + ControllerId);
			if (dtContoller == null)
			{
				System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
				return false;
			}
			if (dtContoller.Rows.Count == 0)
			{
				this.MessagesPane.MessagesList.DataContext = null;
				this.MessagesPane.ShowName.Content = "Ни чего не выбрано";
				return false;
			}
			// Messages are matched by the controller's serial, not its id. The serial is passed as
			// a parameter; a controller without a serial matches no messages.
			this.MessagesPane.MessagesList.DataContext = db.Query("SELECT * FROM \"Messages\" WHERE \"Serial\"=@serial", new Npgsql.NpgsqlParameter("serial", dtContoller.Rows[0]["Serial"]));
			this.MessagesPane.ShowName.Content = "Контроллер: " + dtContoller.Rows[0]["Serial"];
			return true;
		}
	}
}
