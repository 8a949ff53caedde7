/*
 * Backs a dockable properties pane whose tabs edit controller, counter, consumer, group and task
 * records through hand-built SQL sent to Main.db.Query. The same pane shows a counter's stored
 * measurements as a table or a graph, which can be printed or exported to Excel. Each Apply
 * handler checks rights through Main, writes its record, logs a UserEvent, then reloads the
 * matching list in Main and reselects the edited row by id. Group membership edits are staged in
 * PlusGroups and MinusGroups by the add and delete buttons and reach the Group_Element table when
 * the owning Apply handler runs. The New flag picks the INSERT path over the UPDATE path and is
 * cleared after a successful insert. ExcelExport runs on a worker thread and reads every WPF
 * control it needs through Dispatcher.Invoke.
 */
using Loya.Dameer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using GraphTry;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;
namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для PropertiesWnd.xaml
    /// </summary>
    public partial class PropertiesWnd : AvalonDock.DockableContent
    {
        /// <summary>
        /// Integer codes named after Excel's border-index, line-style and line-weight constants,
        /// kept as private class constants.
        /// </summary>
        private const int xlDiagonalDown = 5;
        private const int xlDiagonalUp = 6;
        private const int xlEdgeLeft = 7;
        private const int xlContinuous = 1;
        private const int xlThin = 2;
        private const int xlEdgeTop = 8;
        private const int xlEdgeBottom = 9;
        private const int xlEdgeRight = 10;
        private const int xlInsideVertical = 11;
        private const int xlInsideHorizontal = 12;
    
        /// <summary>
        /// Keeps the View_Properties menu check in step with the pane. A hidden pane unchecks the
        /// item, and any other docking state checks it. The constructor wires this handler to
        /// StateChanged.
        /// </summary>
        public void MyStateChanged(object sender, RoutedEventArgs e)
        {
            // StateChanged can fire before the owner assigns Main, so the handler does nothing
            // until Main is set.
            if (Main == null) { return; }
            if (this.State == AvalonDock.DockableContentState.Hidden) { Main.View_Properties.IsChecked = false; }
            else { Main.View_Properties.IsChecked = true; }
        }

        /// <summary>
        /// Owning main window. Every handler reaches the database, the rights checks, the current
        /// ids (LastController, LastCounter, LastConsumer, LastGroup, LastTask) and the lists in
        /// the other panes through it, so Main must be assigned before the pane is used.
        /// </summary>
        public MainWindow Main;
        /// <summary>
        /// Group ids picked in an add-group dialog but not yet written. On Apply, each one gets a
        /// direct Group_Element link with Relation 0, plus a Relation 1 link for every super group
        /// that Group_Group lists for it.
        /// </summary>
        public List<int> PlusGroups = new List<int>();
        /// <summary>
        /// Group ids taken off a group list but not yet unlinked. On Apply, the direct link and the
        /// links to each super group are deleted. The add and delete handlers keep a group out of
        /// both lists at once: adding cancels a pending removal, and deleting cancels a pending
        /// addition.
        /// </summary>
        public List<int> MinusGroups = new List<int>();
        /// <summary>
        /// True while the pane describes a record that is not yet in the database. The Apply
        /// handlers then take their INSERT path and set it back to false once the insert has gone
        /// through.
        /// </summary>
        public bool New;
        /// <summary>
        /// Extra counter settings edited in CEAdditionalWnd. CEApplyBtn_Click writes them field by
        /// field into the Counter row, in the same way on update and on insert.
        /// </summary>
        public class CounterAdditionalParams
        {
            /// <summary>
            /// LastCheck and NextCheck are written as DateTime.ToString text. A fresh instance
            /// holds DateTime.MinValue for both.
            /// </summary>
            public DateTime LastCheck;
            public DateTime NextCheck;
            
            /// <summary>
            /// The In and Out groups each have a total and five values, T1 to T5, which go to the
            /// InSum…InT5 and OutSum…OutT5 columns with a dot as decimal separator.
            /// </summary>
            public double InSum;
            public double InT1;
            public double InT2;
            public double InT3;
            public double InT4;
            public double InT5;
            
            public double OutSum;
            public double OutT1;
            public double OutT2;
            public double OutT3;
            public double OutT4;
            public double OutT5;
            /// <summary>
            /// Current and Precision are written in the same way as the sums, through ToString with
            /// any comma turned into a dot.
            /// </summary>
            public double Current;

            public double Precision;

            /// <summary>
            /// Plomb and OtherPlomb are stored in the Plomb and OtherPlombs columns. A null here
            /// becomes an empty SQL string through SqlText.
            /// </summary>
            public string Plomb;
            public string OtherPlomb;

            /// <summary>
            /// IKtr, UKtr and EKtr are stored as quoted text in the columns of the same names.
            /// </summary>
            public string IKtr;
            public string UKtr;
            public string EKtr;
        }

        /// <summary>
        /// Holds the extra values for the counter being edited. CEAdditionalBtn_Click hands this
        /// object to the dialog and replaces the field with the dialog's Params when the user
        /// presses OK.
        /// </summary>
        public CounterAdditionalParams CEParams = new CounterAdditionalParams();
        public PropertiesWnd()
        {
            New = false;
            // InitializeComponent must run first because it creates the named graph controls used
            // below. Subscribing to StateChanged after it means MyStateChanged cannot run before
            // the controls exist.
            InitializeComponent();
            this.StateChanged += this.MyStateChanged;
            // The Current and Voltage graphs receive three series (columns A, B and C) through
            // SetDatumInMixMode. Both their line and histogram areas are therefore switched to mix
            // mode once, here, before any data is shown.
            CurrentGraph.LineArea.MixMode = true;
            CurrentGraph.GistArea.MixMode = true;
            VoltageGraph.LineArea.MixMode = true;
            VoltageGraph.GistArea.MixMode = true;
        }

        /// <summary>
        /// Escapes text for use inside a single-quoted SQL literal by doubling each apostrophe. For
        /// example, it's becomes it''s. A null becomes an empty string, so callers can concatenate
        /// form fields without checking for null first.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Saves the controller tab. With New false, it updates the Controller row for
        /// Main.LastController, patches the selected list row, applies the staged group changes and
        /// reselects the row. With New true, it inserts a Controller row and its Element row, links
        /// PlusGroups, and selects the new row.
        /// </summary>
        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The serial number and the phone (stored in the Address column) must be non-empty.
            // These checks stop the handler before any rights check or database work.
            if (CtrSerialEdt.Text == "") { System.Windows.MessageBox.Show("Не заполнено поле серийного номера", "Внимание"); return; }
            if (CtrAddressEdt.Text == "") { System.Windows.MessageBox.Show("Не указан телефон", "Внимание"); return; }
            if (!New)
            {
                // Changing an existing controller needs the rAlter right on object type 3 with
                // this controller's id. When the call returns false, the handler stops before
                // writing anything.
                if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 3, Main.LastController, true)) { return; }
                // Silent is raised only around the UPDATE and lowered right after it. A null
                // DataTable from Query is treated as failure, and nothing else is written or
                // logged.
                Main.db.Silent = true;
                // The Tag of the selected model item is written unquoted as the Type value.
                // CtrModelCombo therefore needs a selected ComboBoxItem whose Tag is numeric; the
                // text fields go through SqlText.
                System.Data.DataTable dt = Main.db.Query("UPDATE \"Controller\" SET \"Serial\"='" + SqlText(CtrSerialEdt.Text) + "', \"Password\"='" + SqlText(CtrPasswordEdt.Text) + "', \"Type\"=" + (CtrModelCombo.SelectedItem as ComboBoxItem).Tag + ", \"Address\"='" + SqlText(CtrAddressEdt.Text) + "', \"Comment\"='" + SqlText(CtrCommentEdt.Text) + "' WHERE \"id\"=" + Main.LastController + ";");
                Main.db.Silent = false;
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    return;
                }

                Main.UserEvent(Main.MyUserId, "Изменение параметров контроллера " + CtrSerialEdt.Text + " новый серийный номер " + CtrSerialEdt.Text);

                // Patches the DataRow behind the selected item of the controllers list so the list
                // shows the new values. When the list has no selection, nothing is patched, and
                // the reload below still shows the saved data.
                if (Main.ControllersList.ControllersList.SelectedItem != null)
                {
                    DataRow row = (Main.ControllersList.ControllersList.SelectedItem as DataRowView).Row;
                    row["Serial"] = CtrSerialEdt.Text;
                    row["Password"] = CtrPasswordEdt.Text;
                    row["Type"] = (CtrModelCombo.SelectedItem as ComboBoxItem).Tag;
                    row["Address"] = CtrAddressEdt.Text;
                    row["Comment"] = CtrCommentEdt.Text;
                }

                // The controller's Element row has Type 3 and Object_id equal to the controller
                // id, and its id is the element used in Group_Element. elt.Rows[0] is read only
                // when one of the staged group lists is non-empty. CtrAddGroupBtn_Click creates
                // the row the first time a group is picked for an existing controller.
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=3 AND \"Object_id\"=" + Main.LastController);

                // Раслинкуем от старых групп
                for (int i = 0; i < MinusGroups.Count; i++)
                {
                    // Removing a membership first deletes the link to every super group that
                    // Group_Group lists for the removed group, then deletes the direct link to the
                    // group itself. This undoes what the linking loop below inserts.
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + MinusGroups[i]);
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + sg.Rows[j]["SuperGroup_id"] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    }
                    Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + MinusGroups[i] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    // Main.g_gnc turns the group id into the text used as the group name in the
                    // log entry.
                    string grname = (string)Main.g_gnc.Convert(MinusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Удаление контроллера " + CtrSerialEdt.Text + " из группы " + grname);
                }

                // Привязываемся к новым группам
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    // Each staged group is linked directly with Relation 0, and each of its super
                    // groups gets a Relation 1 row for the same element. For example, adding group
                    // 7, whose Group_Group rows list super groups 2 and 5, inserts (2, e, 1), (5,
                    // e, 1) and (7, e, 0), where e is the element id.
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        // Silent is switched on inside the inner loop and off after it. The
                        // super-group inserts therefore run silently, while the direct insert
                        // below runs with Silent off, even when the group has no super groups.
                        Main.db.Silent = true;
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Добавление контроллера " + CtrSerialEdt.Text + " в группу " + grname);
                }



                // Reloading the controllers list drops the old selection. The loop then finds the
                // row whose id matches Main.LastController, comparing both as strings, scrolls it
                // into view and selects it. If no row matches, nothing is selected.
                Main.ControllersList.ShowType_SelectionChanged(null, null);
                for (int i = 0; i < Main.ControllersList.ControllersList.Items.Count; i++)
                {
                    if ((Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == Main.LastController.ToString())
                    {
                        Main.ControllersList.ControllersList.ScrollIntoView((Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView));
                        Main.ControllersList.ControllersList.SelectedItem = (Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
            else
            {
                // For a new controller, the INSERT and a currval on Controller_id_seq run as one
                // command. dt.Rows[0][0] is therefore the id just assigned in this database
                // session.
                Main.db.Silent = true;
                // Fields the form does not edit get fixed starting values: a Firmware text, Base
                // 0, a fixed early SyncDate, Debug 0, an empty DebugMask and State 0.
                System.Data.DataTable dt = Main.db.Query("INSERT INTO \"Controller\"(\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\", \"Base\", \"SyncDate\", \"Debug\", \"DebugMask\", \"State\", \"Comment\") VALUES ('" + SqlText(CtrSerialEdt.Text) + "', '" + SqlText(CtrPasswordEdt.Text) + "', " + (CtrModelCombo.SelectedItem as ComboBoxItem).Tag.ToString() + ", '" + SqlText(CtrAddressEdt.Text) + "', 'не определено', 0, '2000-01-01', 0, '', 0, '" + SqlText(CtrCommentEdt.Text) + "'); SELECT currval('\"Controller_id_seq\"');");
                Main.db.Silent = false;
                if (dt == null) { System.Windows.MessageBox.Show("Не удалось добавить контроллер", "Ошибка"); return; }
                if (dt.Rows.Count == 0) { System.Windows.MessageBox.Show("Не удалось добавить контроллер", "Ошибка"); return; }
                // This id is a local variable. Main.LastController is not changed here; the value
                // serves to reselect the new row after the list reload.
                int LastController = int.Parse(dt.Rows[0][0].ToString());

                Main.UserEvent(Main.MyUserId, "Создание контроллера " + CtrSerialEdt.Text);

                Main.db.Silent = true;
                // Reads the new row back by id. A null or empty result stops the handler before
                // the Element row and the group links are created.
                System.Data.DataTable dt1 = Main.db.Query("select \"State\", \"id\",\"Serial\", \"Password\", \"Type\", \"Address\", \"Firmware\"||' ('||\"Base\"||')' as \"Firmware\", \"SyncDate\" from \"Controller\" where \"id\"=" + dt.Rows[0][0].ToString());
                Main.db.Silent = false;
                if (dt1 == null) { System.Windows.MessageBox.Show("Не удалось добавить контроллер", "Ошибка"); return; }
                if (dt1.Rows.Count == 0) { System.Windows.MessageBox.Show("Не удалось добавить контроллер", "Ошибка"); return; }

                // The new controller gets its Element row (Type 3) at once, so the group links
                // below have an element id. That id is read back by Type and Object_id instead of
                // through a sequence.
                Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (3, " + dt.Rows[0][0].ToString() + ");");
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=3 AND \"Object_id\"=" + dt.Rows[0][0].ToString());
                // A new record has no links to remove, so this path reads only PlusGroups. Each
                // group gets the same Relation 1 super-group rows and Relation 0 direct row as on
                // update.
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    Main.db.Silent = true;
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Добавление контроллера " + CtrSerialEdt.Text + " в группу " + grname);
                }

                Main.ControllersList.ShowType_SelectionChanged(null, null);
                // New is cleared so the next Apply on this pane takes the UPDATE path. The
                // reselect loop matches the local id of the inserted row.
                New = false;
                for (int i = 0; i < Main.ControllersList.ControllersList.Items.Count; i++)
                {
                    if ((Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == LastController.ToString())
                    {
                        Main.ControllersList.ControllersList.ScrollIntoView((Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView));
                        Main.ControllersList.ControllersList.SelectedItem = (Main.ControllersList.ControllersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user pick a group for the controller and stages it in PlusGroups; the link is
        /// written later by ApplyBtn_Click. For an existing controller, it first finds or creates
        /// the controller's Element row so the dialog receives a real Element_id. For a new
        /// controller, Element_id stays 0.
        /// </summary>
        private void CtrAddGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            AddGroupMemberWnd addGroupMemberWnd = new AddGroupMemberWnd();
            addGroupMemberWnd.Main = Main;
            addGroupMemberWnd.Element_id = 0;

            if (!New)
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                // Looks up the controller's Element row (Type 3, Object_id = Main.LastController).
                // A null result stops the handler with an error message.
                dt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=3 AND \"Object_id\"=" + Main.LastController);
                if (dt == null) { System.Windows.MessageBox.Show("Непредвиденная ошибка", "Ошибка"); return; }
                if (dt.Rows.Count == 0)
                {
                    // There is no Element row yet, so one is inserted, and its id is read with
                    // currval on Element_id_seq in the same command.
                    dt = Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (3, " + Main.LastController + ");SELECT currval('\"Element_id_seq\"');");
                    if (dt == null) { System.Windows.MessageBox.Show("Непредвиденная ошибка"); return; }

                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0][0].ToString());
                }
                else
                {
                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0]["id"].ToString());
                }
            }

            // On OK, the chosen id is checked against the staged lists. Re-adding a group whose
            // removal is pending just cancels that removal, because the database link still
            // exists. Picking a group already staged for adding returns without a second list
            // entry. Any other group is appended to PlusGroups.
            if (addGroupMemberWnd.ShowDialog() == true)
            {
                int i;
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == addGroupMemberWnd.Group_id)
                    {
                        break;
                    }
                }
                if (i != MinusGroups.Count)
                {
                    MinusGroups.RemoveAt(i);
                }
                else
                {
                    for (i = 0; i < PlusGroups.Count; i++)
                    {
                        if (PlusGroups[i] == addGroupMemberWnd.Group_id)
                        {
                            return;
                        }
                    }
                    PlusGroups.Add(addGroupMemberWnd.Group_id);
                }
                // Добавляем имя группы в список
                ListBoxItem lbi = new ListBoxItem();
                // Builds the name shown in the list by walking Relation 0 parents in Group_Group
                // upward and putting each parent's name in front. For example, picking Street
                // under City under Region gives "Region, City, Street". At each level only the
                // first parent row is followed, and the loop ends when a group has no Relation 0
                // parent.
                string gname = addGroupMemberWnd.Group_Name;
                int gid = addGroupMemberWnd.Group_id;
                System.Data.DataTable dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"="+gid+" and \"Relation\"=0");
                while (dt.Rows.Count != 0)
                {
                    gname = dt.Rows[0]["Name"].ToString() + ", " + gname;
                    gid = int.Parse(dt.Rows[0]["SuperGroup_id"].ToString());
                    dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                }
                lbi.Content = gname;
                // The Tag keeps the picked group's own id, not the top ancestor reached by the
                // walk, because the delete handler reads the id back from the Tag.
                lbi.Tag = addGroupMemberWnd.Group_id;
                CtrGroupList.Items.Add(lbi);
            }
        }

        /// <summary>
        /// Takes the selected group off the controller's list and stages the change. A group still
        /// in PlusGroups has never been written, so it is just dropped from that list. Any other
        /// group is added to MinusGroups for ApplyBtn_Click to unlink. The rDelete right on that
        /// group is required first.
        /// </summary>
        private void CtrDelGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CtrGroupList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Группа не выбрана");
                return;
            }
            // The item's Tag must hold a boxed int group id, as the add handler stores it; the
            // cast fails for any other value.
            int selectedGroupId = (int)(CtrGroupList.SelectedItem as ListBoxItem).Tag;
            if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, selectedGroupId, true)) { return; }
            int i;
            for (i = 0; i < PlusGroups.Count; i++)
            {
                if (PlusGroups[i] == selectedGroupId)
                {
                    break;
                }
            }
            if (i != PlusGroups.Count)
            {
                PlusGroups.RemoveAt(i);
            }
            else
            {
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == selectedGroupId)
                    {
                        // A group already pending removal makes the handler return before the list
                        // item is removed.
                        return;
                    }
                }
                MinusGroups.Add(selectedGroupId);
            }
            CtrGroupList.Items.Remove(CtrGroupList.SelectedItem);
        }

        /// <summary>
        /// Renames the group Main.LastGroup and shows the new name in its category tree. Only the
        /// existing-group path is handled. With New set, the handler does nothing after the
        /// empty-name prompt.
        /// </summary>
        private void GroupApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // An empty name is accepted only when the user answers Yes to the prompt; answering No
            // leaves everything unchanged.
            if (GroupName.Text == "" && System.Windows.MessageBox.Show("Вы хотите оставить поле имени группы пустым?", "Внимание", MessageBoxButton.YesNo) ==  MessageBoxResult.No) { return; }
            if (!New)
            {
                // Renaming needs the rAlter right on the group itself; a refusal stops the handler
                // before the old name is read.
                if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, Main.LastGroup, true)) { return; }
                // The old name is read before the UPDATE so the log entry can show both the old
                // and the new name.
                string oldname = (string)Main.g_gnc.Convert(Main.LastGroup.ToString(), null, null, null);
                Main.db.Silent = true;
                System.Data.DataTable dt = Main.db.Query("UPDATE \"Group\" SET \"Name\"='" + SqlText(GroupName.Text) + "' WHERE \"id\"=" + Main.LastGroup + ";");
                // Silent is lowered on both the failure path and the success path, so a failed
                // rename does not leave the database object in silent mode.
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    Main.db.Silent = false;
                    return;
                }
                Main.db.Silent = false;

                Main.UserEvent(Main.MyUserId, "Изменение названия группы \"" + oldname + "\" на \"" + GroupName.Text + "\"");

                // The category tree is searched only when the docking manager's root content is a
                // ResizingPanel. Otherwise the rename is saved and logged without touching any
                // tree.
                object ctrent = Main.dockingManager.Content;
                if (ctrent is AvalonDock.ResizingPanel)
                {
                    AvalonDock.ResizingPanel dockPanel = (AvalonDock.ResizingPanel)ctrent;
                    // The first 11 characters of the category label's text are removed, and the
                    // rest is passed as the category name to FindCategoryWnd. The label therefore
                    // has to carry at least 11 characters in front of the name. When no window is
                    // found or nothing is selected, the tree is left as it is.
                    CategoryTreeWnd categoryTreeWnd = Main.FindCategoryWnd(((string)GroupCategoryName.Content).Remove(0, 11), dockPanel);
                    if (categoryTreeWnd != null)
                    {
                        if (categoryTreeWnd.GroupTree.SelectedItem != null)
                        {
                            (categoryTreeWnd.GroupTree.SelectedItem as TreeViewItem).Header = GroupName.Text;
                            // Each group item's Tag is an object array whose element 1 is the
                            // parent item; the chain ends at null or at the "ROOT" item. Walking
                            // that chain and expanding each level keeps the renamed item visible
                            // before it takes focus.
                            object[] list = (object[])(categoryTreeWnd.GroupTree.SelectedItem as TreeViewItem).Tag;
                            TreeViewItem prev = (TreeViewItem)list[1];
                            while (prev != null)
                            {
                                prev.ExpandSubtree();
                                list = prev.Tag as object[];
                                prev = list == null ? null : (TreeViewItem)list[1];
                            }
                            (categoryTreeWnd.GroupTree.SelectedItem as TreeViewItem).Focus();
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Fills the serial-line combos. Their item order is part of the stored data:
        /// CEApplyBtn_Click writes RS485Stopbits and RS485Parity as SelectedIndex. Stop bits 1, 1.5
        /// and 2 are stored as 0, 1 and 2, and parity нет, нечет and чет are stored as 0, 1 and 2.
        /// Speed and data bits are stored as the displayed text.
        /// </summary>
        private void DockableContent_Loaded(object sender, RoutedEventArgs e)
        {
            CESpeedEdt.Items.Add(2400);
            CESpeedEdt.Items.Add(4800);
            CESpeedEdt.Items.Add(9600);
            CESpeedEdt.Items.Add(19200);
            CESpeedEdt.Items.Add(38400);
            CESpeedEdt.Items.Add(57600);
            CESpeedEdt.Items.Add(115200);

            CEDataBitsEdt.Items.Add(5);
            CEDataBitsEdt.Items.Add(6);
            CEDataBitsEdt.Items.Add(7);
            CEDataBitsEdt.Items.Add(8);
            // Picking 1.5 stop bits stores the index 1, not the value 1.5, so reordering these
            // items changes what existing rows mean.
            CEStopBitsEdt.Items.Add(1);
            CEStopBitsEdt.Items.Add(1.5);
            CEStopBitsEdt.Items.Add(2);

            CEParityEdt.Items.Add("нет");
            CEParityEdt.Items.Add("нечет");
            CEParityEdt.Items.Add("чет");
        }

        /// <summary>
        /// Counter version of the add-group flow. The counter's Element row has Type 1 and
        /// Object_id Main.LastCounter, and the ids 1 and 2 are put in the dialog's Forbidden list
        /// before it opens. Staging in PlusGroups and MinusGroups and the path-style name work as
        /// in CtrAddGroupBtn_Click.
        /// </summary>
        private void CEAddGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            AddGroupMemberWnd addGroupMemberWnd = new AddGroupMemberWnd();
            addGroupMemberWnd.Forbidden.Add(1);
            addGroupMemberWnd.Forbidden.Add(2);
            addGroupMemberWnd.Main = Main;
            addGroupMemberWnd.Element_id = 0;

            if (!New)
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                dt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=1 AND \"Object_id\"=" + Main.LastCounter);
                if (dt == null) { System.Windows.MessageBox.Show("Не предвиденная ошибка", "Ошибка"); return; }
                if (dt.Rows.Count == 0)
                {
                    // When the counter has no Element row, one with Type 1 is created, and its id
                    // comes from currval on Element_id_seq in the same command.
                    dt = Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (1, " + Main.LastCounter + ");SELECT currval('\"Element_id_seq\"');");
                    if (dt == null) { System.Windows.MessageBox.Show("Не предвиденная ошибка"); return; }

                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0][0].ToString());
                }
                else
                {
                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0]["id"].ToString());
                }
            }

            // Same staging rules as for controllers: cancel a pending removal, ignore a duplicate
            // addition, or append the id to PlusGroups. The shown name is built from the Relation
            // 0 parent chain.
            if (addGroupMemberWnd.ShowDialog() == true)
            {
                int i;
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == addGroupMemberWnd.Group_id)
                    {
                        break;
                    }
                }
                if (i != MinusGroups.Count)
                {
                    MinusGroups.RemoveAt(i);
                }
                else
                {
                    for (i = 0; i < PlusGroups.Count; i++)
                    {
                        if (PlusGroups[i] == addGroupMemberWnd.Group_id)
                        {
                            return;
                        }
                    }
                    PlusGroups.Add(addGroupMemberWnd.Group_id);
                }
                // Добавляем имя группы в список
                ListBoxItem lbi = new ListBoxItem();
                string gname = addGroupMemberWnd.Group_Name;
                int gid = addGroupMemberWnd.Group_id;
                System.Data.DataTable dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                while(dt.Rows.Count!=0)
                {
                    gname = dt.Rows[0]["Name"].ToString() + ", " + gname;
                    gid = int.Parse(dt.Rows[0]["SuperGroup_id"].ToString());
                    dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                }
                lbi.Content = gname;
                lbi.Tag = addGroupMemberWnd.Group_id;
                CEGroupList.Items.Add(lbi);
            }
        }

        /// <summary>
        /// Counter version of the staged group removal. It follows the same rules as
        /// CtrDelGroupBtn_Click and needs the rDelete right on the selected group.
        /// </summary>
        private void CEDelGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CEGroupList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Группа не выбрана");
                return;
            }
            int selectedGroupId = (int)(CEGroupList.SelectedItem as ListBoxItem).Tag;

            if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, selectedGroupId, true)) { return; }


            int i;
            for (i = 0; i < PlusGroups.Count; i++)
            {
                if (PlusGroups[i] == selectedGroupId)
                {
                    break;
                }
            }
            if (i != PlusGroups.Count)
            {
                PlusGroups.RemoveAt(i);
            }
            else
            {
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == selectedGroupId)
                    {
                        return;
                    }
                }
                MinusGroups.Add(selectedGroupId);
            }
            CEGroupList.Items.Remove(CEGroupList.SelectedItem);
        }

        /// <summary>
        /// The dialog receives the same CEParams object that this pane holds; no copy is made here.
        /// On OK, the field is replaced by whatever Params the dialog then returns, and nothing is
        /// written to the database until CEApplyBtn_Click.
        /// </summary>
        private void CEAdditionalBtn_Click(object sender, RoutedEventArgs e)
        {
            CEAdditionalWnd AddWnd = new CEAdditionalWnd();
            AddWnd.Params = CEParams; 
            if (AddWnd.ShowDialog() == true)
            {
                CEParams  = AddWnd.Params;
            }
        }

        /// <summary>
        /// Saves the counter tab. An existing counter is updated in two tables: AccountPoint
        /// (address, consumer, controller, comments) and Counter (serial-line settings and CEParams
        /// values). Then the staged group changes are applied. A new counter inserts both rows, its
        /// Element row and its PlusGroups links.
        /// </summary>
        private void CEApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The address, consumer and controller Tags hold ids chosen through the browse
            // dialogs, and 0 means none was chosen. The casts need each Tag to hold a boxed int
            // before this handler runs.
            if ((int)CEAddressEdt.Tag == 0) { System.Windows.MessageBox.Show("Не указан адрес установки", "Внимание"); return; }
            if ((int)CEConsumerEdt.Tag == 0) { System.Windows.MessageBox.Show("Не указан потребитель", "Внимание"); return; }
            if ((int)CEControllerEdt.Tag == 0) { System.Windows.MessageBox.Show("Не указан контроллер", "Внимание"); return; }
            if (CESerialEdt.Text == "") { System.Windows.MessageBox.Show("Не указан серийный номер", "Внимание"); return; }
            if (CEModelCombo.Text == "") { System.Windows.MessageBox.Show("Не указана модель", "Внимание"); return; }
            if (CEIDEdt.Text == "") { System.Windows.MessageBox.Show("Не указан идентификатор", "Внимание"); return; }

            if (!New)
            {
                // Three rights are needed before writing: rAlter on the counter (object type 1),
                // on the address group, and on the consumer (object type 0). Any refusal stops the
                // handler.
                if(!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 1, Main.LastCounter, true)){return;}
                if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, (int)CEAddressEdt.Tag, true)) { return; }
                if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, (int)CEConsumerEdt.Tag, true)) { return; }
                Main.db.Silent = true;
                // Ids from the Tags are concatenated unquoted, and free text goes through SqlText.
                // The AccountPoint row is matched by Main.LastCounter.
                System.Data.DataTable dt = Main.db.Query("UPDATE \"AccountPoint\" SET \"Address_id\"=" + CEAddressEdt.Tag + ", \"Address_Comment\"='" + SqlText(CEAddressCommentEdt.Text) + "', \"Consumer_id\"=" + CEConsumerEdt.Tag + ", \"Controller_id\"=" + CEControllerEdt.Tag + ", \"Comment\"='" + SqlText(CECommentsEdt.Text) + "' WHERE \"id\"=" + Main.LastCounter + ";");
                Main.db.Silent = false;
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    return;
                    }
                // The two updates run as separate statements. If the Counter update fails, the
                // AccountPoint changes already written remain, and the handler stops before the
                // list patch and the group changes.
                Main.db.Silent = true;
                // LastCheck and NextCheck are written with the default DateTime.ToString, so the
                // SQL text follows the current culture's date format. The doubles get a dot as
                // decimal separator, as the energy values in AddEnergyValue_Click do.
                dt = Main.db.Query("UPDATE \"Counter\" SET \"RS485Id\"='" + SqlText(CEIDEdt.Text) + "', \"User\"='', \"Password\"='" + SqlText(CEPasswordEdt.Text) + "',\"Model\"='" + SqlText(CEModelCombo.Text) + "', \"Serial\"='" + SqlText(CESerialEdt.Text) + "', \"RS485Speed\"='" + SqlText(CESpeedEdt.Text) + "', \"RS485Databits\"='" + SqlText(CEDataBitsEdt.Text) + "', \"RS485Stopbits\"=" + CEStopBitsEdt.SelectedIndex + ", \"RS485Parity\"=" + CEParityEdt.SelectedIndex + ", \"LastCheck\"='" + CEParams.LastCheck.ToString() + "', \"NextCheck\"='" + CEParams.NextCheck.ToString() + "', \"InSum\"=" + CEParams.InSum.ToString().Replace(',', '.') + ", \"InT1\"=" + CEParams.InT1.ToString().Replace(',', '.') + ", \"InT2\"=" + CEParams.InT2.ToString().Replace(',', '.') + ", \"InT3\"=" + CEParams.InT3.ToString().Replace(',', '.') + ", \"InT4\"=" + CEParams.InT4.ToString().Replace(',', '.') + ", \"InT5\"=" + CEParams.InT5.ToString().Replace(',', '.') + ", \"OutSum\"=" + CEParams.OutSum.ToString().Replace(',', '.') + ", \"OutT1\"=" + CEParams.OutT1.ToString().Replace(',', '.') + ", \"OutT2\"=" + CEParams.OutT2.ToString().Replace(',', '.') + ", \"OutT3\"=" + CEParams.OutT3.ToString().Replace(',', '.') + ", \"OutT4\"=" + CEParams.OutT4.ToString().Replace(',', '.') + ", \"OutT5\"=" + CEParams.OutT5.ToString().Replace(',', '.') + ", \"Current\"=" + CEParams.Current.ToString().Replace(',', '.') + ", \"Precision\"=" + CEParams.Precision.ToString().Replace(',', '.') + ", \"Plomb\"='" + SqlText(CEParams.Plomb) + "', \"OtherPlombs\"='" + SqlText(CEParams.OtherPlomb) + "', \"IKtr\"='" + SqlText(CEParams.IKtr) + "', \"UKtr\"='" + SqlText(CEParams.UKtr) + "', \"EKtr\"='" + SqlText(CEParams.EKtr) + "' WHERE \"AccountPoint\"=" + Main.LastCounter + ";");
                Main.db.Silent = false;
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    return; 
                }

                Main.UserEvent(Main.MyUserId, "Изменение параметров счетчика " + CEConsumerEdt.Text + " новый серийный номер " + CESerialEdt.Text);

                // Patches the DataRow behind the selected counters-list item with the shown texts
                // for consumer, address and controller, not their ids. The reload below replaces
                // it anyway.
                if (Main.CountersList.CountersList.SelectedItem != null)
                {
                    DataRow row = (Main.CountersList.CountersList.SelectedItem as DataRowView).Row;
                    row["Consumer"] = CEConsumerEdt.Text;
                    row["Address"] = CEAddressEdt.Text;
                    row["Serial"] = CESerialEdt.Text;
                    row["Model"] = CEModelCombo.Text;
                    row["Controller"] = CEControllerEdt.Text;
                }

                // The counter's Element row has Type 1 and Object_id equal to the AccountPoint id.
                // Its id is the element used in every Group_Element row below.
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=1 AND \"Object_id\"=" + Main.LastCounter);

                // Раслинкуем от старых групп
                for (int i = 0; i < MinusGroups.Count; i++)
                {
                    // Same unlink order as for controllers: the super-group links of the removed
                    // group first, then its direct link.
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + MinusGroups[i]);
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + sg.Rows[j]["SuperGroup_id"] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    }
                    Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + MinusGroups[i] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    string grname = (string)Main.g_gnc.Convert(MinusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Удаление счетчика " + CESerialEdt.Text + " из группы " + grname);
                }

                // Привязываемся к новым группам
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    // Same link pattern as for controllers: Relation 1 rows for the super groups,
                    // inserted silently, then the Relation 0 row for the group itself.
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    Main.db.Silent = true;
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Добавление счетчика " + CESerialEdt.Text + " в группу " + grname);
                }

                // Reloads the counters list and reselects the row whose id matches
                // Main.LastCounter, comparing both as strings.
                Main.CountersList.ShowType_SelectionChanged(null, null);
                for (int i = 0; i < Main.CountersList.CountersList.Items.Count; i++)
                {
                    if ((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == Main.LastCounter.ToString())
                    {
                        Main.CountersList.CountersList.ScrollIntoView((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView));
                        Main.CountersList.CountersList.SelectedItem = (Main.CountersList.CountersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
            else
            {
                Main.db.Silent = true;
                // For a new counter, the AccountPoint row is inserted first, because its id
                // becomes Counter.AccountPoint and the Element row's Object_id. The id comes from
                // currval on AccountPoint_id_seq in the same command.
                System.Data.DataTable dt = Main.db.Query("INSERT INTO \"AccountPoint\"(\"Address_id\", \"Address_Comment\", \"Consumer_id\", \"Controller_id\", \"Comment\") VALUES (" + CEAddressEdt.Tag + ", '" + SqlText(CEAddressCommentEdt.Text) + "'," + CEConsumerEdt.Tag + ", " + CEControllerEdt.Tag + ", '" + SqlText(CECommentsEdt.Text) + "');SELECT currval('\"AccountPoint_id_seq\"');");
                Main.db.Silent = false;
                if (dt == null) { System.Windows.MessageBox.Show("Не удалось добавить счетчик", "Ошибка"); return; }
                if (dt.Rows.Count == 0) { System.Windows.MessageBox.Show("Не удалось добавить счетчик", "Ошибка"); return; }
                int LastCounter = int.Parse(dt.Rows[0][0].ToString());

                Main.db.Silent = true;
                // The CEParams values go in with the same formatting as on update. User starts as
                // an empty string and State as 0.
                if (Main.db.Query("INSERT INTO \"Counter\"(\"AccountPoint\", \"RS485Id\", \"User\", \"Password\", \"Model\", \"Serial\", \r\n            \"RS485Speed\", \"RS485Databits\", \"RS485Stopbits\", \"RS485Parity\", \r\n            \"LastCheck\", \"NextCheck\", \"InSum\", \"InT1\", \"InT2\", \"InT3\", \"InT4\", \r\n            \"InT5\", \"OutSum\", \"OutT1\", \"OutT2\", \"OutT3\", \"OutT4\", \"OutT5\", \r\n            \"Current\", \"Precision\", \"Plomb\", \"OtherPlombs\", \"IKtr\", \"UKtr\", \r\n            \"EKtr\", \"State\") VALUES (" + dt.Rows[0][0] + ", '" + SqlText(CEIDEdt.Text) + "', '', '" + SqlText(CEPasswordEdt.Text) + "', '" + SqlText(CEModelCombo.Text) + "', '" + SqlText(CESerialEdt.Text) + "', '" + SqlText(CESpeedEdt.Text) + "', '" + SqlText(CEDataBitsEdt.Text) + "', " + CEStopBitsEdt.SelectedIndex + ", " + CEParityEdt.SelectedIndex + ", '" + CEParams.LastCheck.ToString() + "', '" + CEParams.NextCheck.ToString() + "', " + CEParams.InSum.ToString().Replace(',', '.') + ", " + CEParams.InT1.ToString().Replace(',', '.') + ", " + CEParams.InT2.ToString().Replace(',', '.') + ", " + CEParams.InT3.ToString().Replace(',', '.') + ", " + CEParams.InT4.ToString().Replace(',', '.') + ", " + CEParams.InT5.ToString().Replace(',', '.') + ", " + CEParams.OutSum.ToString().Replace(',', '.') + ", " + CEParams.OutT1.ToString().Replace(',', '.') + ", " + CEParams.OutT2.ToString().Replace(',', '.') + ", " + CEParams.OutT3.ToString().Replace(',', '.') + ", " + CEParams.OutT4.ToString().Replace(',', '.') + ", " + CEParams.OutT5.ToString().Replace(',', '.') + ", " + CEParams.Current.ToString().Replace(',', '.') + ", " + CEParams.Precision.ToString().Replace(',', '.') + ", '" + SqlText(CEParams.Plomb) + "', '" + SqlText(CEParams.OtherPlomb) + "', '" + SqlText(CEParams.IKtr) + "', '" + SqlText(CEParams.UKtr) + "', '" + SqlText(CEParams.EKtr) + "', 0)") == null)
                {
                    Main.db.Silent = false;
                    System.Windows.MessageBox.Show("Не удалось добавить счетчик", "Ошибка");
                    // If the Counter insert fails, the AccountPoint row just created is deleted
                    // again, so the failed attempt does not leave that row behind.
                    Main.db.Query("delete from \"AccountPoint\" where \"id\"=" + LastCounter);
                    return;
                }
                Main.db.Silent = false;

                Main.UserEvent(Main.MyUserId, "Создание счетчика " + CESerialEdt.Text);

                // The new counter gets its Element row (Type 1) at once, and its id is read back
                // by Type and Object_id for the group links.
                Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (1, " + dt.Rows[0][0].ToString() + ");");
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=1 AND \"Object_id\"=" + dt.Rows[0][0]);
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    Main.db.Silent = true;
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Добавление счетчика " + CESerialEdt.Text + " в группу " + grname);
                }


                // After the list reload, New is cleared and the new AccountPoint id, held locally,
                // selects the fresh row.
                Main.CountersList.ShowType_SelectionChanged(null, null);
                New = false;
                for (int i = 0; i < Main.CountersList.CountersList.Items.Count; i++)
                {
                    if ((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == LastCounter.ToString())
                    {
                        Main.CountersList.CountersList.ScrollIntoView((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView));
                        Main.CountersList.CountersList.SelectedItem = (Main.CountersList.CountersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The text box shows the chosen address, and its Tag keeps the address id.
        /// CEApplyBtn_Click checks that id against 0 and writes it as Address_id. Cancelling the
        /// dialog leaves both as they were.
        /// </summary>
        private void CEBrowseAddressBtn_Click(object sender, RoutedEventArgs e)
        {

            AddressBrowseWnd addressBrowseWnd = new AddressBrowseWnd();
            addressBrowseWnd.Main = Main;
            if (addressBrowseWnd.ShowDialog() == true)
            {
                CEAddressEdt.Text = addressBrowseWnd.SelectedAddress;
                CEAddressEdt.Tag = addressBrowseWnd.SelectedId;
            }
        }

        /// <summary>
        /// Same pattern for the consumer: the name is shown and the id is kept in the Tag, which
        /// becomes Consumer_id on Apply.
        /// </summary>
        private void CEBrowseConsumerBtn_Click(object sender, RoutedEventArgs e)
        {
            ConsumerBrowseWnd cbw = new ConsumerBrowseWnd();
            cbw.Main = Main;
            if (cbw.ShowDialog() == true)
            {
                CEConsumerEdt.Text = cbw.SelectedConsumer;
                CEConsumerEdt.Tag = cbw.SelectedId;
            }
        }

        /// <summary>
        /// Same pattern for the controller: the shown text plus the id in the Tag, which becomes
        /// Controller_id on Apply.
        /// </summary>
        private void CEBrowseControllerBtn_Click(object sender, RoutedEventArgs e)
        {
            ControllerBrowseWnd cbw = new ControllerBrowseWnd();
            cbw.Main = Main;
            if (cbw.ShowDialog() == true)
            {
                CEControllerEdt.Text = cbw.SelectedController;
                CEControllerEdt.Tag = cbw.SelectedId;
            }
        }

        /// <summary>
        /// Blank state of the measurement area. Printing and export are disabled and their icons
        /// dimmed, every MeatGrid column is collapsed to width 0, and only mrNothing gets the full
        /// star width.
        /// </summary>
        public void MeasureShowNothing()
        {
            PrintBtn.IsEnabled = false;
            PrintBtnIco.Opacity = 0.2;
            ExcelBtn.IsEnabled = false;
            ExcelBtnIco.Opacity = 0.2;

            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrNothing.Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Routes the selected MeasureList item to its view method. The item's Tag string picks the
        /// method. Every case reads the period from the two date pickers, using DateTime.Now for an
        /// empty picker, and queries by Main.LastCounter. An unknown Tag or no selection shows the
        /// blank state. The date handlers and AddEnergyValue_Click also call it with null
        /// arguments, so it reads neither sender nor e.
        /// </summary>
        public void MeasureList_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MeasureList.SelectedItem == null) { MeasureShowNothing(); return; }

            TreeViewItem trs = (TreeViewItem)MeasureList.SelectedItem;
            if (trs == null) { MeasureShowNothing(); return; }

            // The Tag must be a string; the names in the switch below are also table names and the
            // keys used by PrintBtn_Click and ExcelExport.
            string measureName = (string)trs.Tag;
            DateTime start;
            DateTime end;

            switch(measureName)
            {
                case "Current": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                MeasureShowCurrent(Main.LastCounter, start, end);
                                break;
                case "EnergyAC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                 end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                 MeasureShowEnergyAC(Main.LastCounter, start, end);
                                 break;
                case "EnergyAT": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                 end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                 MeasureShowEnergyAT(Main.LastCounter, start, end);
                                 break;
                case "EnergyRC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                 end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                 MeasureShowEnergyRC(Main.LastCounter, start, end);
                                 break;
                case "EnergyRT": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                 end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                 MeasureShowEnergyRT(Main.LastCounter, start, end);
                                 break;
                case "Frequency": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                  end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                  MeasureShowFrequency(Main.LastCounter, start, end);
                                  break;
                case "PowerAC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                MeasureShowPowerAC(Main.LastCounter, start, end);
                                break;
                case "PowerRC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                MeasureShowPowerRC(Main.LastCounter, start, end);
                                break;
                case "ProfileAC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                  end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                  MeasureShowProfileAC(Main.LastCounter, start, end);
                                  break;
                case "ProfileRC": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                  end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                  MeasureShowProfileRC(Main.LastCounter, start, end);
                                  break;
                case "Voltage": start = mrdatePicker1.SelectedDate != null ? mrdatePicker1.SelectedDate.Value : DateTime.Now;
                                end = mrdatePicker2.SelectedDate != null ? mrdatePicker2.SelectedDate.Value : DateTime.Now;
                                MeasureShowVoltage(Main.LastCounter, start, end);
                                break;
                default: MeasureShowNothing(); return;
            }
        }

        /// <summary>
        /// Shows the ProfileAC rows of one AccountPoint between two days as a table and a
        /// single-series graph. All MeasureShow methods follow one pattern: enable the output
        /// buttons, collapse MeatGrid to the one column for their view, query by AccountPoint and
        /// whole dates, bind the table to the list, and turn each row into a point. They return
        /// true.
        /// </summary>
        public bool MeasureShowProfileAC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrProfile.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            // DATE() on both sides compares whole days, inclusive at both ends, so the time of day
            // in Begin and End does not matter. The bounds are sent as DateTime.ToString text and
            // therefore follow the current culture's date format. ORDER BY Date keeps the points
            // in ascending x.
            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"ProfileAC\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            // The profile ListView binds to this table through its DataContext. PrintBtn_Click and
            // ExcelExport later read the values back from the list's items.
            ProfileList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                // x is the row's Date in 100-nanosecond ticks, and y is the Value column, parsed
                // with the current culture. For example, two rows one hour apart differ in x by
                // 36,000,000,000.
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Value"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            ProfileGraph.Scale.ScaleTitle = "кВт";
            ProfileGraph.LineArea.Units = "кВт";
            ProfileGraph.GistArea.Units = "кВт";
            ProfileGraph.GraphTitle.Text = "Профиль активной нагрузки";
            // The time line is anchored at the first row's date. With no rows it keeps its
            // previous anchor, while the graph receives an empty list.
            if(d1.Rows.Count>0)
            {
                ProfileGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }

            ProfileGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Same as MeasureShowProfileAC but on the ProfileRC table, with reactive units and its own
        /// title, sharing ProfileList and ProfileGraph.
        /// </summary>
        public bool MeasureShowProfileRC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrProfile.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"ProfileRC\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            ProfileList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Value"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            ProfileGraph.Scale.ScaleTitle = "кВАр";
            ProfileGraph.LineArea.Units = "кВАр";
            ProfileGraph.GistArea.Units = "кВАр";
            ProfileGraph.GraphTitle.Text = "Профиль реактивной нагрузки";
            if (d1.Rows.Count > 0)
            {
                ProfileGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            ProfileGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Three-series view: columns A, B and C of each Voltage row become three point lists with
        /// the same x. SetDatumInMixMode draws them together on the graph that the constructor put
        /// in mix mode.
        /// </summary>
        public bool MeasureShowVoltage(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrVoltage.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"Voltage\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            VoltageList.DataContext = d1;

            List<System.Windows.Point> listA = new List<System.Windows.Point>();
            List<System.Windows.Point> listB = new List<System.Windows.Point>();
            List<System.Windows.Point> listC = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["A"].ToString());
                listA.Add(new System.Windows.Point(x, y));
                y = double.Parse(d1.Rows[i]["B"].ToString());
                listB.Add(new System.Windows.Point(x, y));
                y = double.Parse(d1.Rows[i]["C"].ToString());
                listC.Add(new System.Windows.Point(x, y));
            }

            VoltageGraph.Scale.ScaleTitle = "В";
            VoltageGraph.LineArea.Units = "В";
            VoltageGraph.GistArea.Units = "В";
            VoltageGraph.GraphTitle.Text = "Напряжение";
            if (d1.Rows.Count > 0)
            {
                VoltageGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            VoltageGraph.SetDatumInMixMode(listA, listB, listC);

            return true;
        }

        /// <summary>
        /// Reads the PowerA table and plots its Consumed column. MeasureShowPowerRC reads PowerR
        /// instead, and both share PowerList and PowerGraph, so the last one shown decides what is
        /// printed.
        /// </summary>
        public bool MeasureShowPowerAC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrPower.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"PowerA\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            PowerList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Consumed"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            PowerGraph.Scale.ScaleTitle = "кВ";
            PowerGraph.LineArea.Units = "кВ";
            PowerGraph.GistArea.Units = "кВ";
            PowerGraph.GraphTitle.Text = "Мощность активная";
            if (d1.Rows.Count > 0)
            {
                PowerGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            PowerGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Reactive counterpart of MeasureShowPowerAC: same Consumed column and list, but the
        /// PowerR table and its own units and title.
        /// </summary>
        public bool MeasureShowPowerRC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrPower.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"PowerR\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            PowerList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Consumed"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            PowerGraph.Scale.ScaleTitle = "кВА";
            PowerGraph.LineArea.Units = "кВА";
            PowerGraph.GistArea.Units = "кВА";
            PowerGraph.GraphTitle.Text = "Мощьность реактивная";
            if (d1.Rows.Count > 0)
            {
                PowerGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            PowerGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Single-series view of the Frequency table's Value column, bound to FrequencyList and
        /// drawn on FrequencyGraph.
        /// </summary>
        public bool MeasureShowFrequency(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrFrequency.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"Frequency\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            FrequencyList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Value"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            FrequencyGraph.Scale.ScaleTitle = "Гц";
            FrequencyGraph.LineArea.Units = "Гц";
            FrequencyGraph.GistArea.Units = "Гц";
            FrequencyGraph.GraphTitle.Text = "Частота";
           
            if (d1.Rows.Count > 0)
            {
                FrequencyGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            FrequencyGraph.SetDatum(list);

            return true;
        }
        
        /// <summary>
        /// Same three-series pattern as the voltage view, on the Current table. CurrentGraph is in
        /// mix mode from the constructor.
        /// </summary>
        public bool MeasureShowCurrent(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrCurrent.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"Current\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            CurrentList.DataContext = d1;

            List<System.Windows.Point> listA = new List<System.Windows.Point>();
            List<System.Windows.Point> listB = new List<System.Windows.Point>();
            List<System.Windows.Point> listC = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["A"].ToString());
                listA.Add(new System.Windows.Point(x, y));
                y = double.Parse(d1.Rows[i]["B"].ToString());
                listB.Add(new System.Windows.Point(x, y));
                y = double.Parse(d1.Rows[i]["C"].ToString());
                listC.Add(new System.Windows.Point(x, y));
            }

            CurrentGraph.Scale.ScaleTitle = "А";
            CurrentGraph.LineArea.Units = "А";
            CurrentGraph.GistArea.Units = "А";
            CurrentGraph.GraphTitle.Text = "Ток";
            if (d1.Rows.Count > 0)
            {
                CurrentGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            CurrentGraph.SetDatumInMixMode(listA, listB, listC);

            return true;
        }

        /// <summary>
        /// The four energy views share EnergyList and EnergyGraph. Each reads its own table
        /// (EnergyAC, EnergyAT, EnergyRC, EnergyRT) and plots the Sum column. The table name equals
        /// the MeasureList Tag, which AddEnergyValue_Click also uses as the table to insert into.
        /// </summary>
        public bool MeasureShowEnergyAC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrEnergy.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"EnergyAC\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            EnergyList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Sum"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }

            EnergyGraph.Scale.ScaleTitle = "кВт";
            EnergyGraph.LineArea.Units = "кВт";
            EnergyGraph.GistArea.Units = "кВт";
            EnergyGraph.GraphTitle.Text = "Энергия активная потребленная";
            if (d1.Rows.Count > 0)
            {
                EnergyGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            EnergyGraph.SetDatum(list);

            return true;
        }
        /// <summary>
        /// Same as MeasureShowEnergyAC but reading EnergyAT, with its own title.
        /// </summary>
        public bool MeasureShowEnergyAT(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrEnergy.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"EnergyAT\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            EnergyList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Sum"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }


            EnergyGraph.Scale.ScaleTitle = "кВт";
            EnergyGraph.LineArea.Units = "кВт";
            EnergyGraph.GistArea.Units = "кВт";
            EnergyGraph.GraphTitle.Text = "Энергия активная отданная";
            if (d1.Rows.Count > 0)
            {
                EnergyGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            EnergyGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Same pattern on the EnergyRC table, with reactive units.
        /// </summary>
        public bool MeasureShowEnergyRC(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrEnergy.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"EnergyRC\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            EnergyList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Sum"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }


            EnergyGraph.Scale.ScaleTitle = "кВА";
            EnergyGraph.LineArea.Units = "кВА";
            EnergyGraph.GistArea.Units = "кВА";
            EnergyGraph.GraphTitle.Text = "Энергия реактивная потребленная";
            if (d1.Rows.Count > 0)
            {
                EnergyGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            EnergyGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Same pattern on the EnergyRT table, with reactive units.
        /// </summary>
        public bool MeasureShowEnergyRT(int APId, DateTime Begin, DateTime End)
        {
            PrintBtn.IsEnabled = true;
            PrintBtnIco.Opacity = 1;
            ExcelBtn.IsEnabled = true;
            ExcelBtnIco.Opacity = 1;
            for (int i = 0; i < MeatGrid.ColumnDefinitions.Count; i++)
            {
                MeatGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            mrEnergy.Width = new GridLength(1, GridUnitType.Star);
            System.Text.StringBuilder gdb = new System.Text.StringBuilder();
            System.Text.StringBuilder gde = new System.Text.StringBuilder();
            gdb.AppendFormat("{0:D4}-{1:D2}-{2:D3}", Begin.Year, Begin.Month, Begin.Day);
            gde.AppendFormat("{0:D4}-{1:D2}-{2:D3}", End.Year, End.Month, End.Day);

            System.Data.DataTable d1 = Main.db.Query("SELECT * FROM \"EnergyRT\" WHERE \"AccountPoint\"=" + APId + " AND DATE(\"Date\")>=DATE('" + Begin.ToString() + "') AND DATE(\"Date\")<=DATE('" + End.ToString() + "') ORDER BY \"Date\"");


            EnergyList.DataContext = d1;

            List<System.Windows.Point> list = new List<System.Windows.Point>();

            for (int i = 0; i < d1.Rows.Count; i++)
            {
                double x = DateTime.Parse(d1.Rows[i]["Date"].ToString()).Ticks;
                double y = double.Parse(d1.Rows[i]["Sum"].ToString());
                list.Add(new System.Windows.Point(x, y));
            }


            EnergyGraph.Scale.ScaleTitle = "кВА";
            EnergyGraph.LineArea.Units = "кВА";
            EnergyGraph.GistArea.Units = "кВА";
            EnergyGraph.GraphTitle.Text = "Энергия реактивная отданная";
            if (d1.Rows.Count > 0)
            {
                EnergyGraph.TimeLine.Now = DateTime.Parse(d1.Rows[0]["Date"].ToString());
            }
            EnergyGraph.SetDatum(list);

            return true;
        }

        /// <summary>
        /// Changing either date reruns the selected view with the new period. With no item
        /// selected, this falls through to the blank state.
        /// </summary>
        private void mrdatePicker1_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            MeasureList_SelectedItemChanged(null, null);
        }

        private void mrdatePicker2_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            MeasureList_SelectedItemChanged(null, null);
        }

        /// <summary>
        /// The table, line and histogram buttons switch between the ListView and the graph of one
        /// view. Which one is visible decides the output: PrintBtn_Click and ExcelExport treat a
        /// hidden list as graph mode.
        /// </summary>
        private void ProfileShowTable_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.Visibility = Visibility.Hidden;
            ProfileList.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// ShowLine and ShowGistogram switch how the graph draws. PrintBtn_Click and ExcelExport
        /// read that choice back through the graph's Gistogram property.
        /// </summary>
        private void ProfileShowLine_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.Visibility = Visibility.Visible;
            ProfileList.Visibility = Visibility.Hidden;
            ProfileGraph.ShowLine();
        }

        private void ProfileShowGist_Click(object sender, RoutedEventArgs e)
        {
            ProfileGraph.Visibility = Visibility.Visible;
            ProfileList.Visibility = Visibility.Hidden;
            ProfileGraph.ShowGistogram();
        }

        /// <summary>
        /// Current view toggles, following the same visibility rules as the profile toggles above.
        /// </summary>
        private void CurrentShowTable_Click(object sender, RoutedEventArgs e)
        {
            CurrentGraph.Visibility = Visibility.Hidden;
            CurrentList.Visibility = Visibility.Visible;
        }

        private void CurrentShowLine_Click(object sender, RoutedEventArgs e)
        {
            CurrentGraph.Visibility = Visibility.Visible;
            CurrentList.Visibility = Visibility.Hidden;
            CurrentGraph.ShowLine();
        }

        private void CurrentShowGist_Click(object sender, RoutedEventArgs e)
        {
            CurrentGraph.Visibility = Visibility.Visible;
            CurrentList.Visibility = Visibility.Hidden;
            CurrentGraph.ShowGistogram();
        }

        /// <summary>
        /// Energy view toggles, shared by all four energy measures because they use one list and
        /// one graph.
        /// </summary>
        private void EnergyShowTable_Click(object sender, RoutedEventArgs e)
        {
            EnergyGraph.Visibility = Visibility.Hidden;
            EnergyList.Visibility = Visibility.Visible;
        }

        private void EnergyShowLine_Click(object sender, RoutedEventArgs e)
        {
            EnergyGraph.Visibility = Visibility.Visible;
            EnergyList.Visibility = Visibility.Hidden;
            EnergyGraph.ShowLine();
        }

        private void EnergyShowGist_Click(object sender, RoutedEventArgs e)
        {
            EnergyGraph.Visibility = Visibility.Visible;
            EnergyList.Visibility = Visibility.Hidden;
            EnergyGraph.ShowGistogram();
        }

        private void FrequencyShowTable_Click(object sender, RoutedEventArgs e)
        {
            FrequencyGraph.Visibility = Visibility.Hidden;
            FrequencyList.Visibility = Visibility.Visible;
        }

        private void FrequencyShowLine_Click(object sender, RoutedEventArgs e)
        {
            FrequencyGraph.Visibility = Visibility.Visible;
            FrequencyList.Visibility = Visibility.Hidden;
            FrequencyGraph.ShowLine();
        }

        private void FrequencyShowGist_Click(object sender, RoutedEventArgs e)
        {
            FrequencyGraph.Visibility = Visibility.Visible;
            FrequencyList.Visibility = Visibility.Hidden;
            FrequencyGraph.ShowGistogram();
        }

        /// <summary>
        /// Power view toggles, shared by the active and reactive power measures.
        /// </summary>
        private void PowerShowTable_Click(object sender, RoutedEventArgs e)
        {
            PowerGraph.Visibility = Visibility.Hidden;
            PowerList.Visibility = Visibility.Visible;
        }

        private void PowerShowLine_Click(object sender, RoutedEventArgs e)
        {
            PowerGraph.Visibility = Visibility.Visible;
            PowerList.Visibility = Visibility.Hidden;
            PowerGraph.ShowLine();
        }

        private void PowerShowGist_Click(object sender, RoutedEventArgs e)
        {
            PowerGraph.Visibility = Visibility.Visible;
            PowerList.Visibility = Visibility.Hidden;
            PowerGraph.ShowGistogram();
        }

        private void VoltageShowTable_Click(object sender, RoutedEventArgs e)
        {
            VoltageGraph.Visibility = Visibility.Hidden;
            VoltageList.Visibility = Visibility.Visible;
        }

        private void VoltageShowLine_Click(object sender, RoutedEventArgs e)
        {
            VoltageGraph.Visibility = Visibility.Visible;
            VoltageList.Visibility = Visibility.Hidden;
            VoltageGraph.ShowLine();
        }

        private void VoltageShowGist_Click(object sender, RoutedEventArgs e)
        {
            VoltageGraph.Visibility = Visibility.Visible;
            VoltageList.Visibility = Visibility.Hidden;
            VoltageGraph.ShowGistogram();
        }

        /// <summary>
        /// Adds a manually entered reading to the table of the selected energy measure for the
        /// current counter. Afterwards the view and the counters list are reloaded.
        /// </summary>
        private void AddEnergyValue_Click(object sender, RoutedEventArgs e)
        {
            // Adding a reading needs the rInsert right on the counter (object type 1).
            if (!Main.HaveARightOnObject("rInsert", Main.MyUserId, Main.MyUserRoleId, 1, Main.LastCounter, true)) { return; }

            AddEnargyValueWnd addWnd = new AddEnargyValueWnd();
            TaskMeasureConverter cnv = new TaskMeasureConverter();
            // MeasureList must have a selection. Its Tag is shown to the user through
            // TaskMeasureConverter and is also used as the name of the table the row is inserted
            // into.
            string mt = (string)(MeasureList.SelectedItem as TreeViewItem).Tag;
            addWnd.ValueName = (string)cnv.Convert(mt, null, null, null);
            // Reads the Counter row of the current AccountPoint. Column 0, Serial, goes to the
            // dialog, and column 1, id, fills the Counter column of the new row. The query must
            // return at least one row.
            System.Data.DataTable dt = Main.db.Query("select \"Serial\", \"id\" from \"Counter\" where \"AccountPoint\"=" + Main.LastCounter);
            addWnd.CounterSerial = dt.Rows[0][0].ToString();
            if (addWnd.ShowDialog() == true)
            {
                // Commas in the typed numbers become dots so the SQL reads them as decimals; for
                // example, 1234,56 becomes 1234.56. The values are still sent as quoted text.
                addWnd.SumEdt.Text = addWnd.SumEdt.Text.Replace(',', '.');
                addWnd.T1Edt.Text = addWnd.T1Edt.Text.Replace(',', '.');
                addWnd.T2Edt.Text = addWnd.T2Edt.Text.Replace(',', '.');
                addWnd.T3Edt.Text = addWnd.T3Edt.Text.Replace(',', '.');
                addWnd.T4Edt.Text = addWnd.T4Edt.Text.Replace(',', '.');
                addWnd.T5Edt.Text = addWnd.T5Edt.Text.Replace(',', '.');

                System.Text.StringBuilder dtr = new System.Text.StringBuilder();
                // The time is built field by field as a quoted yyyy-MM-dd HH:mm:ss literal, so
                // unlike the ToString dates elsewhere it does not depend on the culture.
                dtr.AppendFormat("'{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}'", addWnd.Time.Year, addWnd.Time.Month, addWnd.Time.Day, addWnd.Time.Hour, addWnd.Time.Minute, addWnd.Time.Second);

                // The new row gets Res 0 and, as Author, the server user name from the application
                // settings.
                System.Data.DataTable tr = Main.db.Query("INSERT INTO \""+ mt +"\"(\"AccountPoint\", \"Counter\", \"Sum\", \"T1\", \"T2\", \"T3\", \"T4\", \"T5\", \"Date\", \"Res\", \"Author\")VALUES (" + Main.LastCounter + "," + dt.Rows[0][1].ToString() + ", '" + SqlText(addWnd.SumEdt.Text) + "','" + SqlText(addWnd.T1Edt.Text) + "','" + SqlText(addWnd.T2Edt.Text) + "','" + SqlText(addWnd.T3Edt.Text) + "','" + SqlText(addWnd.T4Edt.Text) + "','" + SqlText(addWnd.T5Edt.Text) + "'," + dtr.ToString() + ", 0, '"+RenvaTec.Properties.Settings.Default.ServerUserName+"')");
                // A failed insert shows an error and leaves the view and lists as they were.
                if (tr == null) { System.Windows.MessageBox.Show("Ошибка при записи данных", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand); return; }
                MeasureList_SelectedItemChanged(null, null);
                Main.CountersList.ShowType_SelectionChanged(null, null);
                for (int i = 0; i < Main.CountersList.CountersList.Items.Count; i++)
                {
                    if ((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == Main.LastCounter.ToString())
                    {
                        Main.CountersList.CountersList.ScrollIntoView((Main.CountersList.CountersList.Items[i] as System.Data.DataRowView));
                        Main.CountersList.CountersList.SelectedItem = (Main.CountersList.CountersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Enables task options by activation mode. Index 0 forces target type 0, locks it, and
        /// turns date and time control off. Index 1 frees the target type and keeps date and time
        /// control off. Index 2 frees the target type and turns both controls on. CheckInput
        /// requires date or time control only for index 2.
        /// </summary>
        private void TaskActivationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before these controls
            // exist, so the handler waits until they do.
            if (TaskDateControl == null || TaskTimeControl == null) { return; }
            switch (TaskActivationCombo.SelectedIndex)
            {
                case 0: TaskTargetTypeCombo.SelectedIndex = 0;
                    TaskTargetTypeCombo.IsEnabled = false;
                    TaskDateControl.IsChecked = false;
                    TaskDateControl.IsEnabled = false;
                    TaskTimeControl.IsChecked = false;
                    TaskTimeControl.IsEnabled = false;
                    break;
                case 1: TaskTargetTypeCombo.IsEnabled = true;
                    TaskDateControl.IsChecked = false;
                    TaskDateControl.IsEnabled = false;
                    TaskTimeControl.IsChecked = false;
                    TaskTimeControl.IsEnabled = false;
                    break;
                case 2: TaskTargetTypeCombo.IsEnabled = true;
                    TaskDateControl.IsChecked = true;
                    TaskDateControl.IsEnabled = true;
                    TaskTimeControl.IsChecked = true;
                    TaskTimeControl.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Clears the target that no longer applies: index 0 clears the group, 1 the counter, and 2
        /// both. Tags go back to 0. The browse handlers change SelectedIndex before filling in
        /// their own field, so this clearing hits only the other field.
        /// </summary>
        private void TaskTargetTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Like the activation handler, this guards against running while the XAML is still
            // creating controls.
            if (TaskGroupEdt == null || TaskCounterEdt == null) { return; }
            switch (TaskTargetTypeCombo.SelectedIndex)
            {
                case 0: TaskGroupEdt.Text = "";
                    TaskGroupEdt.Tag = 0;
                    break;
                case 1: TaskCounterEdt.Text = "";
                    TaskCounterEdt.Tag = 0;
                    break;
                case 2: TaskCounterEdt.Text = "";
                    TaskCounterEdt.Tag = 0;
                    TaskGroupEdt.Text = "";
                    TaskGroupEdt.Tag = 0;
                    break;
            }
        }

        /// <summary>
        /// The user needs the rAlter right on the counter, on its address group and on its
        /// consumer, both for the counter currently set and for the newly chosen one. Each set of
        /// checks runs only when an AccountPoint row is found, so a Tag of 0 skips them.
        /// </summary>
        private void TaskCounterBrowse_Click(object sender, RoutedEventArgs e)
        {
            if(TaskCounterEdt.Tag!=null)
            {
                System.Data.DataTable dt = Main.db.Query("select * from \"AccountPoint\" where \"id\"="+(int)TaskCounterEdt.Tag);
                if(dt!=null && dt.Rows.Count!=0)
                {
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 1, (int)TaskCounterEdt.Tag, true)) { return; }
                    if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, int.Parse(dt.Rows[0]["Address_id"].ToString()), true)) { return; }
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, int.Parse(dt.Rows[0]["Consumer_id"].ToString()), true)) { return; }
                }          
            }
            CounterBrowseWnd cbw = new CounterBrowseWnd();
            cbw.Main = Main;
            if (cbw.ShowDialog() == true)
            {
                // The chosen AccountPoint row supplies the Address_id and Consumer_id used by the
                // group and consumer rights checks.
                System.Data.DataTable dt = Main.db.Query("select * from \"AccountPoint\" where \"id\"=" + cbw.SelectedId);
                if (dt != null && dt.Rows.Count != 0)
                {
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 1, cbw.SelectedId, true)) { return; }
                    if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, int.Parse(dt.Rows[0]["Address_id"].ToString()), true)) { return; }
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, int.Parse(dt.Rows[0]["Consumer_id"].ToString()), true)) { return; }
                }
                // Switching to target type 0 clears the group fields through
                // TaskTargetTypeCombo_SelectionChanged before the counter's serial and id are
                // filled in.
                TaskTargetTypeCombo.SelectedIndex = 0;
                TaskCounterEdt.Text = cbw.SelectedSerial;
                TaskCounterEdt.Tag = cbw.SelectedId;
            }
        }

        /// <summary>
        /// The user needs the rAlter right on the group currently set and on the newly chosen one.
        /// The chosen group is shown with its full Relation 0 parent path, as in the add-group
        /// handlers, while the Tag keeps the group's own id.
        /// </summary>
        private void TaskGroupBrowse_Click(object sender, RoutedEventArgs e)
        {
            if(TaskGroupEdt.Tag!=null)
            {
                if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, (int)TaskGroupEdt.Tag, true)) { return; }
            }

            AddGroupMemberWnd addWnd = new AddGroupMemberWnd();
            addWnd.Title = "Выбор группы";
            addWnd.Main = Main;
            addWnd.Element_id = 0;
            if (addWnd.ShowDialog() == true)
            {
                if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, addWnd.Group_id, true)) { return; }
                // Target type 1 clears the counter fields through the target-type handler.
                TaskTargetTypeCombo.SelectedIndex = 1;
                string gname = addWnd.Group_Name;
                int gid = addWnd.Group_id;
                System.Data.DataTable dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                while (dt.Rows.Count != 0)
                {
                    gname = dt.Rows[0]["Name"].ToString() + ", " + gname;
                    gid = int.Parse(dt.Rows[0]["SuperGroup_id"].ToString());
                    dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                }

                TaskGroupEdt.Text = gname;
                TaskGroupEdt.Tag = addWnd.Group_id;
            }
        }

        /// <summary>
        /// The extra profile parameter controls appear only for ProfileAC and ProfileRC. Its check
        /// box is set when a value is already typed, so an earlier value comes back switched on.
        /// </summary>
        private void TaskMeasureBrowse_Click(object sender, RoutedEventArgs e)
        {
            MeasureBrowseWnd mbw = new MeasureBrowseWnd();
            if (mbw.ShowDialog() == true)
            {
                TaskMeasureEdt.Text = mbw.SelectedName;
                TaskMeasureEdt.Tag = mbw.SelectedTag;
                if ((string)TaskMeasureEdt.Tag == "ProfileAC" || (string)TaskMeasureEdt.Tag == "ProfileRC")
                {
                    TaskProfileParamOnCheck.Visibility = Visibility.Visible;
                    TaskProfileParam.Visibility = Visibility.Visible;
                    TaskProfileParamDL.Visibility = Visibility.Visible;
                    string val = TaskProfileParam.Text;
                    if (val != "")
                    {
                        TaskProfileParamOnCheck.IsChecked = true;
                        TaskProfileParam.Text = val;
                    }
                    else
                    {
                        TaskProfileParamOnCheck.IsChecked = false;
                    }
                }
                else
                {
                    TaskProfileParamOnCheck.Visibility = Visibility.Hidden;
                    TaskProfileParam.Visibility = Visibility.Hidden;
                    TaskProfileParamDL.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Validates the task form before TaskApplyBtn_Click parses it, showing a message and
        /// returning false at the first problem. Only the integer format is checked, not the range,
        /// so an hour of 25 or a day of 40 passes.
        /// </summary>
        private bool CheckInput()
        {
            if(TaskMeasureEdt.Text == "")
            {
                System.Windows.MessageBox.Show("Не выбрано значение", "Внимание");
                return false;
            }
            // Activation 2 needs at least one of date control and time control. Either one, or
            // both, satisfies the check.
            if (TaskActivationCombo.SelectedIndex == 2)
            {
                if (TaskDateControl.IsChecked == false && TaskTimeControl.IsChecked == false)
                {
                    System.Windows.MessageBox.Show("При активации по времени, необходим включить контроль даты или времени, или и то и другое");
                    return false;
                }
                if (TaskDateControl.IsChecked == true)
                {
                    // A day of the month is required for date modes 2 (day) and 3 (day and month),
                    // matching the fields that TaskApplyBtn_Click parses.
                    if(TaskDateControlCombo.SelectedIndex == 2 || TaskDateControlCombo.SelectedIndex == 3)
                    {
                        int result = 0;
                        if(!int.TryParse(TaskDayEdt.Text, out result))
                        {
                            System.Windows.MessageBox.Show("Не верный формат числа в поле числа месяца");
                            return false;
                        }
                    }
                }
                // With time control on, hour, minute and duration must all parse, because
                // TaskApplyBtn_Click calls int.Parse on each.
                if (TaskTimeControl.IsChecked == true)
                {
                    int result = 0;
                    if (!int.TryParse(TaskHourEdt.Text, out result))
                    {
                        System.Windows.MessageBox.Show("Не верный формат часа");
                        return false;
                    }
                    if (!int.TryParse(TaskMinEdt.Text, out result))
                    {
                        System.Windows.MessageBox.Show("Не верный формат минуты");
                        return false;
                    }
                    if (!int.TryParse(TaskDurationEdt.Text, out result))
                    {
                        System.Windows.MessageBox.Show("Не верный формат длительности интервала времени");
                        return false;
                    }
                }
            }

            // Target type 0 needs a counter and type 1 a group. Type 2 needs neither.
            if(TaskTargetTypeCombo.SelectedIndex == 0 && TaskCounterEdt.Text=="")
            {
                System.Windows.MessageBox.Show("Не задан счетчик");
                return false;
            }
           if (TaskTargetTypeCombo.SelectedIndex == 1 && TaskGroupEdt.Text == "")
            {
                System.Windows.MessageBox.Show("Не задана группа");
                return false;
            }

           // For the profile measures, a switched-on extra parameter must be an integer; it is
           // written as Params.
           if ((string)TaskMeasureEdt.Tag == "ProfileAC" || (string)TaskMeasureEdt.Tag == "ProfileRC")
           {
               if(TaskProfileParamOnCheck.IsChecked == true)
               {
                   int result = 0;
                   if(!int.TryParse(TaskProfileParam.Text, out result))
                   {
                       System.Windows.MessageBox.Show("Не верный формат параметра \"докачки\"");
                       return false;
                   }
               }
           }
            return true;
        }

        /// <summary>
        /// Saves the task form into the Task table and sends tasks that should run at once to
        /// Main.RMIServer. The rights checks come first, then CheckInput, then the field mapping
        /// and the UPDATE or INSERT.
        /// </summary>
        private void TaskApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Before saving, the user needs the rAlter right on the counter currently in the form,
            // on its address group and on its consumer, and on the form's group, whichever Tags
            // are set.
            if (TaskCounterEdt.Tag != null)
            {
                System.Data.DataTable dt = Main.db.Query("select * from \"AccountPoint\" where \"id\"=" + (int)TaskCounterEdt.Tag);
                if (dt != null && dt.Rows.Count != 0)
                {
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 1, (int)TaskCounterEdt.Tag, true)) { return; }
                    if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, int.Parse(dt.Rows[0]["Address_id"].ToString()), true)) { return; }
                    if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, int.Parse(dt.Rows[0]["Consumer_id"].ToString()), true)) { return; }
                }
            }
            if (TaskGroupEdt.Tag != null)
            {
                if (!Main.HaveARightOnGroup("rAlter", Main.MyUserId, Main.MyUserRoleId, (int)TaskGroupEdt.Tag, true)) { return; }
            }




            // CheckInput runs after the rights checks, so a user without rights gets no input
            // messages.
            if (!CheckInput()) { return; }
            int activation = TaskActivationCombo.SelectedIndex;
            int targettype = TaskTargetTypeCombo.SelectedIndex;

            string tcounter = "";
            string tgrp = "";
            // Target ids are written unquoted, and the target that does not apply is the SQL
            // literal NULL. For example, type 1 with group 12 gives AccountPoint=NULL and
            // AccountPointGroup=12.
            switch (targettype)
            {
                case 0: tcounter = TaskCounterEdt.Tag.ToString();
                        tgrp = "NULL";
                        break;
                case 1: tcounter = "NULL";
                        tgrp = TaskGroupEdt.Tag.ToString();
                        break;
                case 2: tcounter = "NULL";
                        tgrp = "NULL";
                        break;
            }

            // -1 marks the time fields as unused. With time control on, the parsed values are
            // stored as typed, and duration goes to the Duration column.
            int hour = 0, min = 0, duraion = 0;
            if (TaskTimeControl.IsChecked == true)
            {
                hour = int.Parse(TaskHourEdt.Text);
                min = int.Parse(TaskMinEdt.Text);
                duraion = int.Parse(TaskDurationEdt.Text);
            }
            else
            {
                hour = -1;
                min = -1;
                duraion = -1;
            }

            // The date modes map to three fields, with -1 meaning unused. Mode 0 sets all three to
            // -1. Mode 1 sets weekday to the combo index plus one. Mode 2 sets the day of the
            // month. Mode 3 sets day and month, the month also as index plus one. For example,
            // mode 3 with day 15 and the third month item gives -1, 15, 3.
            int weekday = 0, monthday = 0, month = 0;
            if (TaskDateControl.IsChecked == true)
            {
                if(TaskDateControlCombo.SelectedIndex == 0){weekday = -1; monthday = -1; month = -1;}
                if (TaskDateControlCombo.SelectedIndex == 1) { weekday = TaskWeekDayCombo.SelectedIndex + 1; monthday = -1; month = -1; }
                if (TaskDateControlCombo.SelectedIndex == 2) { weekday = -1; monthday = int.Parse(TaskDayEdt.Text); month = -1; }
                if (TaskDateControlCombo.SelectedIndex == 3) { weekday = -1; monthday = int.Parse(TaskDayEdt.Text); month = TaskMonthCombo.SelectedIndex + 1; }
            }
            else 
            {
                weekday = -1;
                monthday = -1;
                month = -1;
            }

            string comment = TaskCommentEdt.Text;
            string mName = TaskMeasureEdt.Tag.ToString();

            int active = 0;
            if (TaskActiveCheck.IsChecked == true)
            {
                active = 1;
            }

            // Alarm is written as 1 on every save.
            int alarm = 1;

            // Params holds the profile parameter for ProfileAC and ProfileRC, "0" when its box is
            // off, and stays empty for other measures.
            string pr = "";
            if (mName == "ProfileAC" || mName == "ProfileRC")
            {
                if (TaskProfileParamOnCheck.IsChecked == true)
                {
                    pr = TaskProfileParam.Text;
                }
                else
                {
                    pr = "0";
                }
            }

            if (!New)
            {
                // The stored row is read before the UPDATE so that its old Active value can be
                // compared afterwards.
                System.Data.DataTable dt = Main.db.Query("select * from \"Task\" where \"id\"=" + Main.LastTask);


                Main.db.Silent = true;
                System.Data.DataTable dt1 = Main.db.Query("UPDATE \"Task\" SET \"Activation\"=" + activation + ", \"TargetType\"=" + targettype + ", \"AccountPoint\"=" + tcounter + ", \"AccountPointGroup\"=" + tgrp + ", \"Hour\"=" + hour + ", \"Min\"=" + min + ", \"WeekDay\"=" + weekday + ", \"MonthDay\"=" + monthday + ", \"Month\"=" + month + ", \"Comment\"='" + SqlText(comment) + "', \"MeasureName\"='" + mName + "', \"Active\"=" + active + ", \"Alarm\"=" + alarm + ", \"Params\"='" + pr + "', \"Duration\"=" + duraion + " WHERE \"id\"=" + Main.LastTask);
                Main.db.Silent = false;
                if (dt1 == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    return;
                }

                Main.UserEvent(Main.MyUserId, "Изменение параметров задания " + comment);

                // Patches the selected TaskList row. AccountPoint gets the counter text shown in
                // the form, while AccountPointGroup gets the group id from the Tag; an unused
                // target becomes DBNull.
                if (Main.TasksPane.TaskList.SelectedItem != null)
                {
                    DataRow row = (Main.TasksPane.TaskList.SelectedItem as DataRowView).Row;
                    row["Activation"] =  activation;
                    row["TargetType"] = targettype;
                    if (tcounter == "NULL"){row["AccountPoint"] = DBNull.Value;} else{ row["AccountPoint"] =  TaskCounterEdt.Text;}
                    if (tgrp == "NULL"){row["AccountPointGroup"] = DBNull.Value;}else{row["AccountPointGroup"] = TaskGroupEdt.Tag;}
                    row["Comment"] =  comment;
                    row["MeasureName"] =  mName;
                    row["Active"] =  active;
                }

                // A task switched from inactive to active with activation 0 is sent to the RMI
                // server at once. For example, Active going from 0 to 1 with activation 0 triggers
                // the call, while an already active task or another activation mode does not.
                if (dt.Rows[0]["Active"].ToString() == "0" && active == 1 && activation == 0)
                {
                    Main.RMIServer.NewImmediateTask((uint)Main.LastTask);
                }

            }
            else
            {
                // The INSERT and a currval on Task_id_seq run as one command, returning the new
                // task id.
                string query = "INSERT INTO \"Task\"(\"Activation\", \"TargetType\", \"AccountPoint\", \"AccountPointGroup\", \r\n            \"Hour\", \"Min\", \"WeekDay\", \"MonthDay\", \"Month\", \"Comment\", \"MeasureName\", \r\n            \"Active\", \"Alarm\", \"Params\", \"Duration\") VALUES (" + activation + ", " + targettype + ", " + tcounter + ", " + tgrp + ", " + hour + ", " + min + ", " + weekday + ", " + monthday + ", " + month + ", '" + SqlText(comment) + "', '" + mName + "', " + active + ", " + alarm + ", '" + pr + "', " + duraion + ");SELECT currval('\"Task_id_seq\"');";

                Main.db.Silent = true;
                System.Data.DataTable dt = Main.db.Query(query);
                if(dt == null)
                {
                    Main.db.Silent = false;
                    System.Windows.MessageBox.Show("Не удалось добавить задание", "Ошибка");
                    return;
                }
                Main.db.Silent = false;
                if (dt.Rows.Count == 0) { System.Windows.MessageBox.Show("Не удалось добавить задание", "Ошибка"); return; }
                // The new id becomes Main.LastTask, so a later Apply on this pane updates this
                // task.
                Main.LastTask = int.Parse(dt.Rows[0][0].ToString());

                Main.UserEvent(Main.MyUserId, "Создание задания " + comment);

                int tskid = int.Parse(dt.Rows[0][0].ToString());
                // Every new task is sent to the RMI server, whatever its Active and Activation
                // values. Then the tasks list is reloaded and New is cleared.
                Main.RMIServer.NewImmediateTask((uint)tskid);
                Main.TasksPane.ShowType_SelectionChanged(null, null);
                New = false;
            }
        }

        /// <summary>
        /// Enables the date fields by date mode, matching the mapping in TaskApplyBtn_Click. Mode 0
        /// enables none, 1 the weekday, 2 the day of the month, and 3 the day and the month. The
        /// null guard covers calls made while the XAML is still loading.
        /// </summary>
        private void TaskDateControlCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(TaskWeekDayCombo==null || TaskDayEdt==null || TaskMonthCombo==null) { return; }
            switch (TaskDateControlCombo.SelectedIndex)
            {
                case 0: TaskWeekDayCombo.IsEnabled = false; TaskDayEdt.IsEnabled = false; TaskMonthCombo.IsEnabled = false; break;
                case 1: TaskWeekDayCombo.IsEnabled = true; TaskDayEdt.IsEnabled = false; TaskMonthCombo.IsEnabled = false; break;
                case 2: TaskWeekDayCombo.IsEnabled = false; TaskDayEdt.IsEnabled = true; TaskMonthCombo.IsEnabled = false; break;
                case 3: TaskWeekDayCombo.IsEnabled = false; TaskDayEdt.IsEnabled = true; TaskMonthCombo.IsEnabled = true; break;
            }
        }

        /// <summary>
        /// Reapplies the enabling rules of the date mode when date control is switched on.
        /// </summary>
        private void TaskDateControl_Checked(object sender, RoutedEventArgs e)
        {
            TaskDateControlCombo_SelectionChanged(null, null);
        }

        /// <summary>
        /// Consumer version of the add-group flow. The consumer's Element row has Type 0 and
        /// Object_id Main.LastConsumer, and id 1 is put in the dialog's Forbidden list. Staging and
        /// naming follow CtrAddGroupBtn_Click.
        /// </summary>
        private void ConsumerAddGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            AddGroupMemberWnd addGroupMemberWnd = new AddGroupMemberWnd();
            addGroupMemberWnd.Forbidden.Add(1);
            addGroupMemberWnd.Main = Main;
            addGroupMemberWnd.Element_id = 0;

            if (!New)
            {
                System.Data.DataTable dt = new System.Data.DataTable();

                dt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=0 AND \"Object_id\"=" + Main.LastConsumer);
                if (dt == null) { System.Windows.MessageBox.Show("Не предвиденная ошибка", "Ошибка"); return; }
                if (dt.Rows.Count == 0)
                {
                    // When the consumer has no Element row, one with Type 0 is created, and its id
                    // is read with currval in the same command.
                    dt = Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (0, " + Main.LastConsumer + ");SELECT currval('\"Element_id_seq\"');");
                    if (dt == null) { System.Windows.MessageBox.Show("Не предвиденная ошибка"); return; }

                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0][0].ToString());
                }
                else
                {
                    addGroupMemberWnd.Element_id = int.Parse(dt.Rows[0]["id"].ToString());
                }
            }

            if (addGroupMemberWnd.ShowDialog() == true)
            {
                int i;
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == addGroupMemberWnd.Group_id)
                    {
                        break;
                    }
                }
                if (i != MinusGroups.Count)
                {
                    MinusGroups.RemoveAt(i);
                }
                else
                {
                    for (i = 0; i < PlusGroups.Count; i++)
                    {
                        if (PlusGroups[i] == addGroupMemberWnd.Group_id)
                        {
                            return;
                        }
                    }
                    PlusGroups.Add(addGroupMemberWnd.Group_id);
                }
                // Добавляем имя группы в список
                ListBoxItem lbi = new ListBoxItem();
                string gname = addGroupMemberWnd.Group_Name;
                int gid = addGroupMemberWnd.Group_id;
                System.Data.DataTable dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                while (dt.Rows.Count != 0)
                {
                    gname = dt.Rows[0]["Name"].ToString() + ", " + gname;
                    gid = int.Parse(dt.Rows[0]["SuperGroup_id"].ToString());
                    dt = Main.db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + gid + " and \"Relation\"=0");
                }
                lbi.Content = gname;
                lbi.Tag = addGroupMemberWnd.Group_id;
                ConsumerGroupList.Items.Add(lbi);
            }
        }

        /// <summary>
        /// Consumer version of the staged group removal. It needs the rDelete right on the group
        /// and uses the same PlusGroups and MinusGroups rules.
        /// </summary>
        private void ConsumerDelGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ConsumerGroupList.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Группа не выбрана");
                return;
            }
            int selectedGroupId = (int)(ConsumerGroupList.SelectedItem as ListBoxItem).Tag;
            if (!Main.HaveARightOnGroup("rDelete", Main.MyUserId, Main.MyUserRoleId, selectedGroupId, true)) { return; }   
            int i;
            for (i = 0; i < PlusGroups.Count; i++)
            {
                if (PlusGroups[i] == selectedGroupId)
                {
                    break;
                }
            }
            if (i != PlusGroups.Count)
            {
                PlusGroups.RemoveAt(i);
            }
            else
            {
                for (i = 0; i < MinusGroups.Count; i++)
                {
                    if (MinusGroups[i] == selectedGroupId)
                    {
                        return;
                    }
                }
                MinusGroups.Add(selectedGroupId);
            }
            ConsumerGroupList.Items.Remove(ConsumerGroupList.SelectedItem);
        }

        /// <summary>
        /// The address text goes to the text box and its id to the Tag, which
        /// ConsumerApplyBtn_Click writes unquoted as Address_id.
        /// </summary>
        private void ConsumerBrowseAddressBtn_Click(object sender, RoutedEventArgs e)
        {
            AddressBrowseWnd addressBrowseWnd = new AddressBrowseWnd();
            addressBrowseWnd.Main = Main;
            if (addressBrowseWnd.ShowDialog() == true)
            {
                ConsumerAddressEdt.Text = addressBrowseWnd.SelectedAddress;
                ConsumerAddressEdt.Tag = addressBrowseWnd.SelectedId;
            }
        }

        /// <summary>
        /// Saves the consumer tab. An existing consumer needs the rAlter right on object type 0 and
        /// is updated, patched in the list, and relinked to the staged groups. A new consumer is
        /// inserted with its Element row and PlusGroups links.
        /// </summary>
        private void ConsumerApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ConsmerNameEdt.Text == "") { System.Windows.MessageBox.Show("Не заполнено поле имени потребителя", "Внимание"); return; }
            // The check is on the address text; the Tag behind it supplies the id written to
            // Address_id.
            if (ConsumerAddressEdt.Text == "") { System.Windows.MessageBox.Show("Не указан адрес потребителя", "Внимание"); return; }
            if (!New)
            {
                if (!Main.HaveARightOnObject("rAlter", Main.MyUserId, Main.MyUserRoleId, 0, Main.LastConsumer, true)) { return; }
                Main.db.Silent = true;
                // The address Tag is written unquoted as Address_id, and the other fields go
                // through SqlText.
                System.Data.DataTable dt = Main.db.Query("UPDATE \"Consumer\" SET \"Name\"='" + SqlText(ConsmerNameEdt.Text) + "', \"Address_id\"=" + ConsumerAddressEdt.Tag + ", \"Address_Comment\"='" + SqlText(ConsumerAddressCommentEdt.Text) + "', \"Contact\"='" + SqlText(ConsmerContactEdt.Text) + "',  \"Account\"='" + SqlText(ConsmerAccountEdt.Text) + "', \"Phone\"='" + SqlText(ConsmerPhoneEdt.Text) + "', \"mail\"='" + SqlText(ConsmerEMailEdt.Text) + "', \"fax\"='" + SqlText(ConsmerFaxEdt.Text) + "' WHERE \"id\"=" + Main.LastConsumer);
                Main.db.Silent = false;
                if (dt == null)
                {
                    System.Windows.MessageBox.Show("Не удалось применить новые параметры", "Ошибка");
                    return;
                }

                Main.UserEvent(Main.MyUserId, "Измененние параметров потребителя " + ConsmerNameEdt.Text + " новое имя " + ConsmerNameEdt.Text);

                // Patches the DataRow behind the selected consumers-list item. The reload below
                // replaces it.
                if (Main.ConsumersList.ConsumersList.SelectedItem != null)
                {
                    DataRow row = (Main.ConsumersList.ConsumersList.SelectedItem as DataRowView).Row;
                    row["Name"] = ConsmerNameEdt.Text;
                    row["Address"] = ConsumerAddressEdt.Text;
                    row["Account"] = ConsmerAccountEdt.Text;
                    row["Contact"] = ConsmerContactEdt.Text;
                    row["Phone"] = ConsmerPhoneEdt.Text;
                    row["mail"] = ConsmerEMailEdt.Text;
                    row["fax"] = ConsmerFaxEdt.Text;
                }

                // The consumer's Element row has Type 0. elt.Rows[0] is read only when a staged
                // group list is non-empty.
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=0 AND \"Object_id\"=" + Main.LastConsumer);

                // Раслинкуем от старых групп
                for (int i = 0; i < MinusGroups.Count; i++)
                {
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + MinusGroups[i]);
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + sg.Rows[j]["SuperGroup_id"] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    }
                    Main.db.Query("DELETE FROM \"Group_Element\" WHERE \"Group_id\"=" + MinusGroups[i] + " AND \"Element_id\"=" + elt.Rows[0]["id"]);
                    string grname = (string)Main.g_gnc.Convert(MinusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Удаление потребителя " + ConsmerNameEdt.Text + " из группы " + grname);
                }

                // Привязываемся к новым группам
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    // Same pattern as for controllers: Relation 1 rows for each super group,
                    // inserted silently, then the Relation 0 row for the group.
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Silent = true;
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);

                    Main.UserEvent(Main.MyUserId, "Добавение потребителя " + ConsmerNameEdt.Text + " в группу " + grname);
                }

                Main.ConsumersList.ShowType_SelectionChanged(null, null);
                for (int i = 0; i < Main.ConsumersList.ConsumersList.Items.Count; i++)
                {
                    if ((Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == Main.LastConsumer.ToString())
                    {
                        Main.ConsumersList.ConsumersList.ScrollIntoView((Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView));
                        Main.ConsumersList.ConsumersList.SelectedItem = (Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
            else
            {
                Main.db.Silent = true;
                // For a new consumer, the INSERT and a currval on Consumer_id_seq run in one
                // command, giving the new id.
                System.Data.DataTable dt = Main.db.Query("INSERT INTO \"Consumer\"(\"Name\", \"Address_id\", \"Address_Comment\", \"Contact\", \"Account\", \"Phone\", \"mail\", \"fax\") VALUES ('" + SqlText(ConsmerNameEdt.Text) + "', " + ConsumerAddressEdt.Tag + ", '" + SqlText(ConsumerAddressCommentEdt.Text) + "', '" + SqlText(ConsmerContactEdt.Text) + "', '" + SqlText(ConsmerAccountEdt.Text) + "', '" + SqlText(ConsmerPhoneEdt.Text) + "', '" + SqlText(ConsmerEMailEdt.Text) + "', '" + SqlText(ConsmerFaxEdt.Text) + "'); SELECT currval('\"Consumer_id_seq\"');");
                Main.db.Silent = false;
                if (dt == null) { System.Windows.MessageBox.Show("Не удалось добавить потребителя", "Ошибка"); return; }
                if (dt.Rows.Count == 0) { System.Windows.MessageBox.Show("Не удалось добавить потребителя", "Ошибка"); return; }
                int LastConsumer = int.Parse(dt.Rows[0][0].ToString());

                Main.UserEvent(Main.MyUserId, "Создание потребителя " + ConsmerNameEdt.Text);

                // The Element row (Type 0) is created straight after the consumer so the group
                // links have an element id.
                Main.db.Query("INSERT INTO \"Element\"(\"Type\", \"Object_id\")VALUES (0, " + dt.Rows[0][0].ToString() + ");");
                System.Data.DataTable elt = Main.db.Query("SELECT * FROM \"Element\" WHERE \"Type\"=0 AND \"Object_id\"=" + dt.Rows[0][0].ToString());
                for (int i = 0; i < PlusGroups.Count; i++)
                {
                    System.Data.DataTable sg = Main.db.Query("SELECT * FROM \"Group_Group\" WHERE \"SubGroup_id\"=" + PlusGroups[i]);
                    for (int j = 0; j < sg.Rows.Count; j++)
                    {
                        Main.db.Silent = true;
                        Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + sg.Rows[j]["SuperGroup_id"] + ", " + elt.Rows[0]["id"] + ", 1);");
                    }
                    Main.db.Silent = false;
                    Main.db.Query("INSERT INTO \"Group_Element\"(\"Group_id\", \"Element_id\", \"Relation\")VALUES (" + PlusGroups[i] + ", " + elt.Rows[0]["id"] + ", 0);");
                    string grname = (string)Main.g_gnc.Convert(PlusGroups[i], null, null, null);
                    Main.UserEvent(Main.MyUserId, "Добавение потребителя " + ConsmerNameEdt.Text + " в группу " + grname);
                }

                Main.ConsumersList.ShowType_SelectionChanged(null, null);
                // New is cleared, and the local id selects the new row after the reload.
                New = false;
                for (int i = 0; i < Main.ConsumersList.ConsumersList.Items.Count; i++)
                {
                    if ((Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView).Row["id"].ToString() == LastConsumer.ToString())
                    {
                        Main.ConsumersList.ConsumersList.ScrollIntoView((Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView));
                        Main.ConsumersList.ConsumersList.SelectedItem = (Main.ConsumersList.ConsumersList.Items[i] as System.Data.DataRowView);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a cell with one paragraph and run holding Text to row Row of the table's first
        /// row group, and returns the cell so the caller can style it. The row must already exist,
        /// so callers add a TableRow before filling it.
        /// </summary>
        private System.Windows.Documents.TableCell AddCell(System.Windows.Documents.Table table, int Row, string Text)
        {
            System.Windows.Documents.TableCell cell;
            System.Windows.Documents.Paragraph parag;
            cell = new System.Windows.Documents.TableCell();
            parag = new System.Windows.Documents.Paragraph();
            System.Windows.Documents.Run run = new System.Windows.Documents.Run(Text);
            parag.Inlines.Add(run);
            cell.Blocks.Add(parag);
            table.RowGroups[0].Rows[Row].Cells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Builds a FlowDocument for the selected measurement and opens it in TablePrintWnd. The
        /// document has a header table with counter, consumer, address, period, creation time and
        /// user. It then contains either a scaled copy of the graph, when the list is hidden, or a
        /// bordered copy of the list's columns and rows.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            TablePrintWnd print = new TablePrintWnd();
            System.Windows.Documents.FlowDocument doc = new System.Windows.Documents.FlowDocument();
            print.DocReader.Document = doc;
            print.DocReader.IsPrintEnabled = true;
            // MeasureList must have a selection; its Tag picks which list and graph are printed.
            string mname = (string)(MeasureList.SelectedItem as TreeViewItem).Tag;
            // Any Tag not named in the switch falls back to the energy list and graph.
            System.Windows.Controls.ListView mList = EnergyList;
            ProfilrGraph gr = EnergyGraph;

            switch (mname)
            {
                case "Current": mList = CurrentList;
                    gr = CurrentGraph;
                    break;
                case "EnergyAC": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyAT": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyRC": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyRT": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "Frequency": mList = FrequencyList;
                    gr = FrequencyGraph;
                    break;
                case "PowerAC": mList = PowerList;
                    gr = PowerGraph;
                    break;
                case "PowerRC": mList = PowerList;
                    gr = PowerGraph;
                    break;
                case "ProfileAC": mList = ProfileList;
                    gr = ProfileGraph;
                    break;
                case "ProfileRC": mList = ProfileList;
                    gr = ProfileGraph;
                    break;
                case "Voltage": mList = VoltageList;
                    gr = VoltageGraph;
                    break;
            }

            // Header table with two columns, 200 and 500 pixels wide. Row 0 holds the measure
            // title across both columns, row 1 stays empty, and the header fields start at row 2.
            // Each field adds its row before AddCell fills it.
            System.Windows.Documents.Table tab = new System.Windows.Documents.Table();
            tab.FontSize = 12;
            tab.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            tab.CellSpacing = 5;
            tab.BorderThickness = new System.Windows.Thickness(0);
            tab.TextAlignment = System.Windows.TextAlignment.Left;
            System.Windows.Documents.TableColumn col = new System.Windows.Documents.TableColumn();
            col.Width = new System.Windows.GridLength(200, System.Windows.GridUnitType.Pixel);
            tab.Columns.Add(col);
            col = new System.Windows.Documents.TableColumn();
            col.Width = new System.Windows.GridLength(500, System.Windows.GridUnitType.Pixel);
            tab.Columns.Add(col);
            tab.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            TaskMeasureConverter tmc = new TaskMeasureConverter();
            System.Windows.Documents.TableCell cell = new System.Windows.Documents.TableCell();
            System.Windows.Documents.Paragraph parag;
            parag = new System.Windows.Documents.Paragraph();
            System.Windows.Documents.Run run = new System.Windows.Documents.Run((string)tmc.Convert(mname, null, null, null));
            run.FontSize = 14;
            run.FontWeight = System.Windows.FontWeights.Bold;
            parag.Inlines.Add(run);
            cell.Blocks.Add(parag);
            cell.ColumnSpan = 2;
            tab.RowGroups[0].Rows[0].Cells.Add(cell);
            // trow is the index of the next header row to fill and advances after each label and
            // value pair.
            int trow = 2;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());

            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            #region Шапка
            // Вытащим необходимый счетчик
            System.Data.DataTable counter = Main.db.Query("select * from \"Counter\" where \"AccountPoint\"=" + Main.LastCounter);
            AddCell(tab, trow, "Счетчик:");
            // The counter and consumer queries must each return a row, because Rows[0] is read
            // directly.
            AddCell(tab, trow, counter.Rows[0]["Serial"].ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            AddCell(tab, trow, "Потребитель:");
            // Вытаскиваем потребителя
            System.Data.DataTable cons = Main.db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + Main.LastCounter + ")");
            AddCell(tab, trow, cons.Rows[0]["Name"].ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            AddCell(tab, trow, "Адрес:");
            // Вытаскиваем адрес
            AddCell(tab, trow, Main.g_gnc.Convert(cons.Rows[0]["Address_id"].ToString(), null, null, null).ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            DateTime dtime;
            // The period bounds print the picker's date, or the picker's DisplayDate when nothing
            // is picked.
            if (mrdatePicker1.SelectedDate != null)
            {
                dtime = mrdatePicker1.SelectedDate.Value;
            }
            else
            {
                dtime = mrdatePicker1.DisplayDate;
            }

            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // Dates are printed as dd.MM.yyyy through explicit format parts.
            text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dtime);
            AddCell(tab, trow, "Начало периода:");
            AddCell(tab, trow, text.ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            if (mrdatePicker2.SelectedDate != null)
            {
                dtime = mrdatePicker2.SelectedDate.Value;
            }
            else
            {
                dtime = mrdatePicker2.DisplayDate;
            }
            text = new System.Text.StringBuilder();
            text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dtime);
            AddCell(tab, trow, "Конец периода:");
            AddCell(tab, trow, text.ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            dtime = DateTime.Now;
            text = new System.Text.StringBuilder();
            text.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", dtime);
            AddCell(tab, trow, "Время формирования:");
            AddCell(tab, trow, text.ToString());
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            AddCell(tab, trow, "Пользователь:");
            AddCell(tab, trow, RenvaTec.Properties.Settings.Default.ServerUserName);
            trow++;
            // trow advances twice, and two empty rows separate the header from the data.
            trow++;
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
            tab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());


            doc.Blocks.Add(tab);

            #endregion


            #region Таблица


            // The data table uses 1-pixel black borders and no cell spacing.
            System.Windows.Documents.Table itab = new System.Windows.Documents.Table();
            itab.FontSize = 12;
            itab.FontFamily = new System.Windows.Media.FontFamily("Seqoe UI");
            itab.CellSpacing = 0;
            itab.BorderThickness = new System.Windows.Thickness(1);
            itab.BorderBrush = System.Windows.Media.Brushes.Black;
            itab.RowGroups.Add(new System.Windows.Documents.TableRowGroup());
            GridView gv = null;

            int rowCount;
            // rowCount holds the number of GridView columns in the chosen list.
            gv = (GridView)mList.View;
            rowCount = gv.Columns.Count;
            // A hidden list means the graph is on screen, so a graph is printed instead of rows.
            if (mList.Visibility != System.Windows.Visibility.Visible)  // График
            {
                System.Windows.Documents.Paragraph pr1 = new System.Windows.Documents.Paragraph();
                System.Windows.Documents.InlineUIContainer ui = new System.Windows.Documents.InlineUIContainer();
                // A new ProfilrGraph is built for the page, so the on-screen control is not moved
                // into the document.
                GraphTry.ProfilrGraph gr1 = new GraphTry.ProfilrGraph();

                ui.Child = gr1;
                ui.Child.IsEnabled = true;
                pr1.Inlines.Add(ui);
                doc.Blocks.Add(pr1);


                #region Расчет масштаба
                // A PrintDialog is created only to read the printable area, which sets the page
                // size of the document.
                System.Windows.Controls.PrintDialog ps = new System.Windows.Controls.PrintDialog();

                doc.PageHeight = ps.PrintableAreaHeight;
                doc.PageWidth = ps.PrintableAreaWidth;
                doc.ColumnWidth = ps.PrintableAreaWidth;
                doc.IsColumnWidthFlexible = false;
                float mH = (float)doc.PageHeight;
                float mW = (float)doc.PageWidth;
                // kscale fits the copy inside the printable area while keeping the on-screen
                // aspect ratio. For example, a 1200×600 graph on an 816×1056 area gives kw 0.68
                // and kh 1.76, so kscale is 0.68 and the printed size is 816×408.
                double kw = mW / gr.ActualWidth;
                double kh = mH / gr.ActualHeight;
                double kscale = Math.Min(kw, kh);

                gr1.Height = gr.ActualHeight * kscale;
                gr1.Width = gr.ActualWidth * kscale;
                // The copy takes the screen graph's first data list, time line and titles. In mix
                // mode, the three data lists are set again through SetDatumInMixMode.
                gr1.SetDatum(gr.LineArea.Datum);
                gr1.TimeLine.Now = gr.TimeLine.Now;
                gr1.TimeLine.TimeScale = gr.TimeLine.TimeScale;
                gr1.GraphTitle = gr.GraphTitle;
                gr1.Scale.ScaleTitle = gr.Scale.ScaleTitle;
                gr1.LineArea.Units = gr.LineArea.Units;
                gr1.GistArea.Units = gr.GistArea.Units;
                gr1.GraphTitle.Text = gr.GraphTitle.Text;
                gr1.LineArea.MixMode = gr.LineArea.MixMode;
                gr1.GistArea.MixMode = gr.GistArea.MixMode;
                if (gr.LineArea.MixMode)
                {
                    gr1.SetDatumInMixMode(gr.LineArea.Datum, gr.LineArea.Datum2, gr.LineArea.Datum3);
                }
                // The print window receives the copy through its gr field and shows it in the same
                // line or histogram mode as the screen.
                print.gr = gr1;
                if (gr.Gistogram == false) { gr1.ShowLine(); } else { gr1.ShowGistogram(); }
                #endregion





                print.ShowDialog();
            }
            else // Не график
            {
                // Table mode copies each GridView column, with its header text and its displayed
                // width plus 2 pixels, into a document column.
                for (int j = 0; j < rowCount; j++)
                {
                    string ColumnName = "";
                    bool isvisible = false;
                    int ItemsCount = 0;
                    string FieldName = "";
                    double ColumnWidth = 100;

                    ColumnName = (string)gv.Columns[j].Header;
                    isvisible = true;
                    ColumnWidth = gv.Columns[j].ActualWidth;
                    ItemsCount = mList.Items.Count;
                    // The cell value is read by the binding path of the column's
                    // DisplayMemberBinding, so the path must name a column of the DataRowView.
                    if (gv.Columns[j].DisplayMemberBinding != null)
                    {
                        FieldName = (gv.Columns[j].DisplayMemberBinding as System.Windows.Data.Binding).Path.Path;
                    }

                    if (isvisible)
                    {
                        col = new System.Windows.Documents.TableColumn();
                        col.Width = new System.Windows.GridLength(ColumnWidth + 2, System.Windows.GridUnitType.Pixel);
                        itab.Columns.Add(col);
                            // The header row is created once, by the first column, and gets gray
                            // background and centred text.
                            if (itab.RowGroups[0].Rows.Count == 0) { itab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow()); }
                            System.Windows.Documents.TableCell cell1 = AddCell(itab, 0, ColumnName);
                            cell1.BorderThickness = new System.Windows.Thickness(1);
                            cell1.BorderBrush = System.Windows.Media.Brushes.Black;
                            cell1.Background = System.Windows.Media.Brushes.LightGray;
                            cell1.TextAlignment = System.Windows.TextAlignment.Center;
                            ((System.Windows.Documents.Paragraph)cell1.Blocks.FirstBlock).Padding = new System.Windows.Thickness(1);

                        for (int k = 0; k < ItemsCount; k++)
                        {
                            // Data rows are created by the first column and reused by the others.
                            // Row k+1 holds item k because row 0 is the header.
                            if (itab.RowGroups[0].Rows.Count <= (k + 1))
                            {
                                itab.RowGroups[0].Rows.Add(new System.Windows.Documents.TableRow());
                            }
                            string res = "";
                            res = (mList.Items[k] as System.Data.DataRowView)[FieldName].ToString();

                            #region Форматирование

                            // In the measurement columns, -1 prints as an empty cell. Other values
                            // print as their text.
                            if (FieldName == "A" || FieldName == "B" || FieldName == "C" || FieldName == "Sum" || FieldName == "T1" || FieldName == "T2" || FieldName == "T3" || FieldName == "T4" || FieldName == "T5" || FieldName == "Value")
                            {
                                if (res == "-1")
                                {
                                    res = "";
                                }
                            }

                            if (FieldName == "Consumed")
                            {
                                if (res == "-1")
                                {
                                    res = "";
                                }
                            }
                            #endregion

                            cell1 = AddCell(itab, k + 1, res);
                            cell1.TextAlignment = System.Windows.TextAlignment.Right;
                            cell1.BorderBrush = System.Windows.Media.Brushes.Black;
                            cell1.BorderThickness = new System.Windows.Thickness(1);
                            ((System.Windows.Documents.Paragraph)cell1.Blocks.FirstBlock).Padding = new System.Windows.Thickness(1);
                        }
                    }
                }
                doc.Blocks.Add(itab);
                #region Расчет масштаба
                // The document is laid out at the printable area's size before the print window
                // opens.
                System.Windows.Controls.PrintDialog ps = new System.Windows.Controls.PrintDialog();

                doc.PageHeight = ps.PrintableAreaHeight;
                doc.PageWidth = ps.PrintableAreaWidth;
                // A column width equal to the page width, with IsColumnWidthFlexible false, keeps
                // the FlowDocument to one text column per page.
                doc.ColumnWidth = ps.PrintableAreaWidth;
                doc.IsColumnWidthFlexible = false;
                #endregion


                print.ShowDialog();
            }
            #endregion
        }

        /// <summary>
        /// Runs on the worker thread that ExcelBtn_Click starts, writing the selected measurement
        /// into a new Excel workbook. It reports progress, cancellation and errors through the
        /// ExportProgressWnd passed as obj. WPF controls are read only inside Dispatcher.Invoke
        /// because they belong to the UI thread.
        /// </summary>
        private void ExcelExport(object obj)
        {
            ExportProgressWnd ew = (ExportProgressWnd)obj;
            ProfilrGraph gr = EnergyGraph;
            string mname = "";
            // The measure Tag is read on the UI thread. MeasureList must have a selection.
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { mname = (string)(MeasureList.SelectedItem as TreeViewItem).Tag; }));

            ListView mList = EnergyList;
            switch (mname)
            {
                case "Current": mList = CurrentList;
                    gr = CurrentGraph;
                    break;
                case "EnergyAC": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyAT": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyRC": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "EnergyRT": mList = EnergyList;
                    gr = EnergyGraph;
                    break;
                case "Frequency": mList = FrequencyList;
                    gr = FrequencyGraph;
                    break;
                case "PowerAC": mList = PowerList;
                    gr = PowerGraph;
                    break;
                case "PowerRC": mList = PowerList;
                    gr = PowerGraph;
                    break;
                case "ProfileAC": mList = ProfileList;
                    gr = ProfileGraph;
                    break;
                case "ProfileRC": mList = ProfileList;
                    gr = ProfileGraph;
                    break;
                case "Voltage": mList = VoltageList;
                    gr = VoltageGraph;
                    break;
            }


            Microsoft.Office.Interop.Excel.Application ex1 = null;
            try
            {
                // Creating the Excel application through COM can throw when Excel is not
                // available. Any exception becomes null, and the window shows the error.
                ex1 = new Microsoft.Office.Interop.Excel.Application();
            }
            catch (Exception)
            {
                ex1 = null;
            }
            if (ex1 == null) { ew.SetError("Не удалось создать экземпляр Excel, возможно это приложение не установлено."); return; }

            Microsoft.Office.Interop.Excel.Workbook wb;
            try
            {
                Microsoft.Office.Interop.Excel.Worksheet ws;
                // A new workbook is made with three sheets, and the export writes to the first
                // sheet of the first open workbook.
                ex1.SheetsInNewWorkbook = 3;
                wb = ex1.Workbooks.Add();
                ws = ex1.Workbooks[1].Worksheets[1];
                TaskMeasureConverter tmc = new TaskMeasureConverter();
                // The title goes to B2 in 14-point bold.
                Microsoft.Office.Interop.Excel.Range r = ws.Range["B2", "B2"];
                r.Value2 = (string)tmc.Convert(mname, null, null, null);
                r.Font.Size = 14;
                r.Font.Bold = true;

                #region Шапка
                System.Text.StringBuilder gbuilder = new System.Text.StringBuilder();
                // The header labels go in column B and their values in column C, starting at row
                // 4.
                int rowindex = 4;
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Счетчик:";
                // Вытащим необходимый счетчик
                System.Data.DataTable counter = Main.db.Query("select * from \"Counter\" where \"AccountPoint\"=" + Main.LastCounter);
                r = ws.Range["C" + rowindex, "C" + rowindex];
                // The "@" text format keeps the serial exactly as written instead of letting Excel
                // turn it into a number.
                r.NumberFormat = "@";
                r.Value2 = counter.Rows[0]["Serial"].ToString();

                rowindex++;
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Потребитель:";
                // Вытаскиваем потребителя
                System.Data.DataTable cons = Main.db.Query("select * from \"Consumer\" where \"id\" in (select \"Consumer_id\" from \"AccountPoint\" where \"id\"=" + Main.LastCounter + ")");
                r = ws.Range["C" + rowindex, "C" + rowindex];
                r.Value2 = cons.Rows[0]["Name"].ToString();

                rowindex++;
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Адрес:";
                // Вытаскиваем адрес
                r = ws.Range["C" + rowindex, "C" + rowindex];
                string tmps = (string)Main.g_gnc.Convert(cons.Rows[0]["Address_id"].ToString(), null, null, null);
                // A non-empty address comment is appended in parentheses after the address.
                if (cons.Rows[0]["Address_Comment"].ToString() != "") { tmps = tmps + " (" + cons.Rows[0]["Address_Comment"].ToString() + ")"; }
                r.Value2 = tmps;

                rowindex++;
                DateTime dtime = System.DateTime.Now;
                // The period bounds use the picker's date or its DisplayDate, read through the
                // dispatcher.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { dtime = (mrdatePicker1.SelectedDate != null) ? mrdatePicker1.SelectedDate.Value : mrdatePicker1.DisplayDate; }));

                gbuilder = new System.Text.StringBuilder();
                gbuilder.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dtime);
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Начало периода:";
                r = ws.Range["C" + rowindex, "C" + rowindex];
                r.Value2 = gbuilder.ToString();

                rowindex++;
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { dtime = (mrdatePicker2.SelectedDate != null) ? mrdatePicker2.SelectedDate.Value : mrdatePicker2.DisplayDate; }));
                gbuilder = new System.Text.StringBuilder();
                gbuilder.AppendFormat("{0:dd}.{0:MM}.{0:yyyy}", dtime);
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Конец периода:";
                r = ws.Range["C" + rowindex, "C" + rowindex];
                r.Value2 = gbuilder.ToString();

                rowindex++;
                dtime = DateTime.Now;
                gbuilder = new System.Text.StringBuilder();
                gbuilder.AppendFormat("{0:dd}.{0:MM}.{0:yyyy} {0:HH}:{0:mm}:{0:ss}", dtime);
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Время формирования:";
                r = ws.Range["C" + rowindex, "C" + rowindex];
                r.Value2 = gbuilder.ToString();

                rowindex++;
                r = ws.Range["B" + rowindex, "B" + rowindex];
                r.Value2 = "Пользователь:";
                r = ws.Range["C" + rowindex, "C" + rowindex];
                r.Value2 = RenvaTec.Properties.Settings.Default.ServerUserName;

                // Header rows fill 4 to 10. These two steps leave row 11 blank and rowindex at 12,
                // the row of the column titles, so data starts at row 13.
                rowindex++;
                rowindex++;



                #endregion

                gbuilder = new System.Text.StringBuilder();
                GridView gv = null;

                double total = 0;
                double curr = 0;
                int colcount = 0;
                int rowcount = 0;
                // One dispatcher call reads the column count, the item count and their product,
                // total, which is the number of cells used for progress.
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { gv = (GridView)mList.View; total = gv.Columns.Count * mList.Items.Count; colcount = gv.Columns.Count; rowcount = mList.Items.Count; }));

                int i = 0;
                int hitem = 0;
                // Columns are written one at a time until all are done or the progress window
                // reports a cancel.
                while (i < colcount && !ew.IsCanceled)
                {
                    string ColumnName = "";
                    bool isvisible = false;
                    int ItemsCount = 0;
                    string FieldName = "";

                    // Header text and binding path of column i are read on the UI thread. i is
                    // captured by the lambda, and Invoke waits for it, so the value read is the
                    // current one.
                    Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                        {
                            ColumnName = (string)gv.Columns[i].Header;
                            isvisible = true;
                            ItemsCount = mList.Items.Count;
                            if (gv.Columns[i].DisplayMemberBinding != null)
                            {
                                FieldName = (gv.Columns[i].DisplayMemberBinding as System.Windows.Data.Binding).Path.Path;
                            }
                        }));

                    if (isvisible)
                    {
                        gbuilder.Clear();
                        // Column letters come from 66 + hitem: hitem 0 is B, 1 is C, and 24 is Z.
                        // Only single letters are produced, which covers up to 25 exported
                        // columns.
                        gbuilder.AppendFormat("{0}{1:D}", (char)(66 + hitem), rowindex);
                        r = ws.Range[gbuilder.ToString(), gbuilder.ToString()];
                        r.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        r.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        r.Value2 = ColumnName;
                        for (int j = 0; j < ItemsCount && !ew.IsCanceled; j++)
                        {
                            gbuilder.Clear();
                            gbuilder.AppendFormat("{0}{1:D}", (char)(66 + hitem), rowindex + (j + 1));
                            r = ws.Range[gbuilder.ToString(), gbuilder.ToString()];

                            string Value = "";
                            // Each cell value is read from the DataRowView on the UI thread, one
                            // dispatcher call per cell.
                            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { Value = (mList.Items[j] as System.Data.DataRowView)[FieldName].ToString(); }));
                            // The cell is first set as text, so a field without a case below keeps
                            // its value as written.
                            r.NumberFormat = "@";
                            r.Value2 = Value;

                            #region Форматирование
                            switch (FieldName)
                            {
                                // Measurement fields get a 0.000 format and are written as doubles
                                // parsed with the current culture. A value of -1 becomes an empty
                                // cell.
                                case "A": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "B": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "C": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "Sum": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "T1": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "T2": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "T3": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "T4": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "T5": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "Value": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                case "Consumed": r.NumberFormat = "0.000"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = double.Parse(Value);
                                    break;
                                // Date cells get a long-date format, but the value is written as
                                // the text from the DataRowView.
                                case "Date": r.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy"; if (Value == "-1") { r.Value2 = ""; break; }
                                    r.Value2 = Value;
                                    break;
                                case "Time": r.NumberFormat = "[$-F800]dddd, mmmm dd, yyyy"; r.Value2 = Value;
                                    break;
                                // Res codes that have a case get a message in place of the code.
                                // Other codes stay as the text written above.
                                case "Res": r.NumberFormat = "0";
                                    switch (Value)
                                    {
                                        case "1":
                                            r.Value2 = "Нет связи";
                                            break;
                                        case "2":
                                            r.Value2 = "Нет связи";
                                            break;
                                        case "16":
                                            r.Value2 = "Ошибка контрольной суммы";
                                            break;
                                        case "17":
                                            r.Value2 = "Таймаут";
                                            break;
                                        case "19":
                                            r.Value2 = "Длина не равна заявленной";
                                            break;
                                        case "18":
                                            r.Value2 = "Ошибка контрольной суммы";
                                            break;
                                    }
                                    break;
                            }
                            #endregion

                            r.HorizontalAlignment = XlHAlign.xlHAlignRight;
                            r.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            curr++;
                            // Progress is cells done over total cells. For example, 4 columns of
                            // 50 rows make 200 cells, so after 30 cells it reports 15.
                            ew.SetValue((int)(curr / total * 100));
                        }
                        // Each finished column is auto-fitted to its contents before the next
                        // column starts.
                        r.EntireColumn.AutoFit();
                        hitem++;
                    }
                    // Cancel is checked after each column. The export then stops without borders
                    // or saving, and shows Excel with what has been written so far.
                    if (ew.IsCanceled)
                    {
                        ew.SetOK();
                        ex1.Visible = true;
                        return;
                    }
                    i++;
                }
                gbuilder.Clear();
                // hitem - 1 gives the last column used. With three columns it is D, so B12:D12
                // gets the gray title fill.
                gbuilder.AppendFormat("{0}{1:D}", (char)(66 + hitem - 1), rowindex);
                r = ws.Range["B" + rowindex, gbuilder.ToString()];
                r.Interior.Pattern = Constants.xlSolid;
                r.Interior.PatternColorIndex = Constants.xlAutomatic;
                r.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(217, 217, 217));
                gbuilder.Clear();
                // Thin borders cover the title row and every data row. For example, three columns
                // and 50 rows give the range B12:D62.
                gbuilder.AppendFormat("{0}{1:D}", (char)(66 + hitem - 1), rowindex + rowcount);
                r = ws.Range["B" + rowindex, gbuilder.ToString()];
                r.Borders[XlBordersIndex.xlDiagonalDown].LineStyle = XlLineStyle.xlLineStyleNone;
                r.Borders[XlBordersIndex.xlDiagonalUp].LineStyle = XlLineStyle.xlLineStyleNone;
                r.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlEdgeLeft].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlEdgeLeft].Weight = XlBorderWeight.xlThin;
                r.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlEdgeTop].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlEdgeTop].Weight = XlBorderWeight.xlThin;
                r.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlEdgeBottom].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThin;
                r.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlEdgeRight].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlEdgeRight].Weight = XlBorderWeight.xlThin;
                r.Borders[XlBordersIndex.xlInsideVertical].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlInsideVertical].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlInsideVertical].Weight = XlBorderWeight.xlThin;
                r.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle = XlLineStyle.xlContinuous;
                r.Borders[XlBordersIndex.xlInsideHorizontal].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                r.Borders[XlBordersIndex.xlInsideHorizontal].Weight = XlBorderWeight.xlThin;

                #region График
                // A hidden list means the graph was on screen, so a matching Excel chart is added
                // next to the table.
                bool listHidden = false;
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => { listHidden = mList.Visibility != Visibility.Visible; }));
                if (listHidden)
                {
                    Microsoft.Office.Interop.Excel.ChartObjects cobjs = (ChartObjects)ws.ChartObjects(System.Reflection.Missing.Value);
                   // The chart object is placed at 400, 200 with the on-screen graph's width and
                   // height.
                   Microsoft.Office.Interop.Excel.ChartObject cobj = cobjs.Add(400, 200, gr.ActualWidth, gr.ActualHeight);

                    cobj.Activate();
                    Microsoft.Office.Interop.Excel.Chart cha = wb.ActiveChart;
                    // The Excel chart type follows the screen mode: clustered columns for the
                    // histogram, a line otherwise.
                    if (gr.Gistogram == true)
                    {
                        cha.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlColumnClustered;
                    }
                    else
                    {
                        cha.ChartType = Microsoft.Office.Interop.Excel.XlChartType.xlLine;
                    }
                    Microsoft.Office.Interop.Excel.SeriesCollection coll = (SeriesCollection)ex1.ActiveChart.SeriesCollection(System.Reflection.Missing.Value);
                    Microsoft.Office.Interop.Excel.Series srs = coll.NewSeries();
                    // The first series takes X from column B and values from column C of the data
                    // rows. Columns D and E become extra series when the graph holds a second or
                    // third data list. The columns follow the GridView column order as written
                    // above.
                    srs.XValues = ws.Range["B" + (rowindex + 1), "B" + (rowindex + rowcount)];
                    srs.Values = ws.Range["C" + (rowindex + 1), "C" + (rowindex + rowcount)];

                    if (gr.LineArea.Datum2.Count > 0)
                    {
                        srs = coll.NewSeries();
                        srs.XValues = ws.Range["B" + (rowindex + 1), "B" + (rowindex + rowcount)];
                        srs.Values = ws.Range["D" + (rowindex + 1), "D" + (rowindex + rowcount)];
                    }

                    if (gr.LineArea.Datum3.Count > 0)
                    {
                        srs = coll.NewSeries();
                        srs.XValues = ws.Range["B" + (rowindex + 1), "B" + (rowindex + rowcount)];
                        srs.Values = ws.Range["E" + (rowindex + 1), "E" + (rowindex + rowcount)];

                    }
                }
                #endregion
            }
            catch (Exception exc)
            {
                // Any failure inside the workbook code is shown in the progress window, and Excel
                // is made visible with what has been written so far.
                ew.SetError(exc.Message);
                ex1.Visible = true;
                return;
            }
            // Reached only after a full export. The workbook is then saved under the reports
            // folder.
            ew.SetOK();
            // Сохраняем сформированный документ
            System.Text.StringBuilder reppath = new System.Text.StringBuilder();
            // A backslash is added only when ReportsDir does not end with one. The file name is
            // built from the current day, month and year plus ReportsCount, as
            // dd_MM_yyyy_report_N.
            if (Main.ReportsDir[Main.ReportsDir.Length - 1] == '\\')
            {
                reppath.AppendFormat("{0:S}{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, System.DateTime.Now, Main.ReportsCount);
            }
            else
            {
                reppath.AppendFormat("{0:S}\\{1:dd}_{1:MM}_{1:yyyy}_report_{2:D}", Main.ReportsDir, System.DateTime.Now, Main.ReportsCount);
            }
            // ReportsCount grows even when the save below fails, so each attempt gets a new
            // number.
            Main.ReportsCount++;
            try
            {
                // Save errors are caught and ignored, and Excel is shown in either case so the
                // workbook stays open on screen.
                wb.SaveAs(reppath.ToString(), System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            }
            catch (Exception)
            {

            }
            ex1.Visible = true;
        }

        /// <summary>
        /// Starts ExcelExport on a new thread with the progress window as its argument, then shows
        /// that window modally. ShowDialog runs a nested message loop, so the worker's
        /// Dispatcher.Invoke calls are handled while the dialog is open. The thread must be started
        /// before ShowDialog, which does not return until the window closes.
        /// </summary>
        private void ExcelBtn_Click(object sender, RoutedEventArgs e)
        {

            ExportProgressWnd wnd = new ExportProgressWnd();
            wnd.Owner = Main;
            Thread thr = new Thread(ExcelExport);
            thr.Start(wnd);
            wnd.ShowDialog();

        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
