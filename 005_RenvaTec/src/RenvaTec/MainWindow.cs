/*
 * Reacts to task and energy notifications and to a group being chosen in the UI. It keeps the
 * window's bound DataTables and the properties pane in step with the database, and checks access
 * rights against ACE rows. Each notification handler parses a one-element XML string on the
 * calling thread, then posts its table edits through Dispatcher.BeginInvoke, so the bound tables
 * are changed on the window's thread. GroupChoosen first asks HaveARightOnGroup for "rSelect",
 * then refreshes each list pane that is in group view and fills the group properties. Both rights
 * checks take the largest value of the named right column over the matching ACE rows and grant
 * access only when that value is exactly 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Threading;
using SLibDLLLib;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

using ReportGenerator;


namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window,ISLIBEventLogger
    {
        /// <summary>
        /// Handles a task-event notification: the root element's "id" is a TaskEvent id, and
        /// "status" decides whether the event row stays in the running list or moves to the results
        /// list.
        /// </summary>
        public void OnUpdateTaskNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                // Drops the last character before parsing; an empty string makes Remove throw,
                // which the catch below swallows, so the notification is ignored.
                Notification = Notification.Remove(Notification.Length - 1);
                xmlDoc.LoadXml(Notification);

                XmlElement xRoot = xmlDoc.DocumentElement;
                // A missing attribute makes .Value throw NullReferenceException and a non-numeric
                // value throws FormatException; both end in the empty catch before anything is
                // queued.
                int id = Int32.Parse(xRoot.Attributes["id"].Value);
                System.DateTime Date = System.DateTime.Parse(xRoot.Attributes["time"].Value);
                string Text = xRoot.Attributes["text"].Value;
                int Status = Int32.Parse(xRoot.Attributes["status"].Value);

                // The delegate runs later on the UI thread, so an exception inside it is not
                // caught by this method's try block.
                Dispatcher.BeginInvoke((MethodInvoker)(() =>
                {
                    // With no task row (the task and its events were deleted) or a failed query,
                    // the notification is dropped.
                    DataTable dt = db.Query("select * from \"Task\" where \"id\"=(select \"Task\" from \"TaskEvent\" where \"id\"=" + id + ")");
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        return;
                    }
                    DataTable FullList;
                    int i;
                    
                    //изменяем состояние регламентной задачи
                    if (dt.Rows[0]["Activation"].ToString() == "0") //регламентная
                    {
                        // For tasks whose Activation is "0", the task's current Active flag is
                        // copied onto the TaskList row with the same task id (the Task id, not the
                        // TaskEvent id).
                        FullList = (DataTable)TasksPane.TaskList.DataContext;
                        if (FullList != null)
                        {
                            for (i = 0; i < FullList.Rows.Count; i++)
                            {
                                if (FullList.Rows[i]["id"].ToString() == dt.Rows[0]["id"].ToString())
                                {
                                    FullList.Rows[i]["Active"] = dt.Rows[0]["Active"];
                                    break;
                                }
                            }
                        }
                    }
                    
                    // Status 0 only refreshes an event that is already in the running list; if the
                    // id is not there, nothing changes.
                    if (Status == 0)
                    {
                        FullList = (DataTable)TasksPane.RunningList.DataContext;
                        if (FullList == null)
                        {
                            // When the running list was never loaded, the pane is reloaded through
                            // its ShowType handler instead of being edited row by row.
                            TasksPane.ShowType_SelectionChanged(null,null);
                            return;
                        }
                        for (i = 0; i < FullList.Rows.Count; i++)
                        {
                            if (FullList.Rows[i]["id"].ToString() == id.ToString())
                            {
                                // The nine columns come back in the same order as the bound
                                // table's columns, because Rows.Add below fills them by position.
                                DataTable Result = db.Query(@"SELECT
	""id"",
	""Time"",
	(SELECT ""Activation"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Activation"",
	(SELECT ""TargetType"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""TargetType"",
	(SELECT ""Serial"" FROM ""Counter"" WHERE ""AccountPoint""=""TaskEvent"".""AccountPoint_id"") AS ""AccountPoint"",
	(SELECT ""AccountPointGroup"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""AccountPointGroup"",
	(SELECT ""Comment"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Comment"",
	(SELECT ""MeasureName"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""MeasureName"",
	""Text""
FROM ""TaskEvent"" WHERE ""id""=" + id);
                                // The refreshed row is removed and appended, so it moves to the
                                // bottom of the running list.
                                FullList.Rows.RemoveAt(i);
                                FullList.Rows.Add(Result.Rows[0][0], Result.Rows[0][1], Result.Rows[0][2], Result.Rows[0][3], Result.Rows[0][4], Result.Rows[0][5], Result.Rows[0][6], Result.Rows[0][7], Result.Rows[0][8]);
                                return;
                            }
                        }
                    }
                    else
                    {
                        //удаляем задачу из проводящихся
                        DataTable FullList2 = (DataTable)TasksPane.RunningList.DataContext;
                        if (FullList2 == null)
                        {
                            TasksPane.ShowType_SelectionChanged(null, null);
                            return;
                        }
                        // Any nonzero status means the event has finished: its row is taken out of
                        // the running list and appended to the results list.
                        for (i = 0; i < FullList2.Rows.Count; i++)
                        {
                            if (FullList2.Rows[i]["id"].ToString() == id.ToString())
                            {
                                DataTable Result = db.Query(@"SELECT
	""id"",
	""Time"",
	(SELECT ""Activation"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Activation"",
	(SELECT ""TargetType"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""TargetType"",
	(SELECT ""Serial"" FROM ""Counter"" WHERE ""AccountPoint""=""TaskEvent"".""AccountPoint_id"") AS ""AccountPoint"",
	(SELECT ""AccountPointGroup"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""AccountPointGroup"",
	(SELECT ""Comment"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Comment"",
	(SELECT ""MeasureName"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""MeasureName"",
	""Text""
FROM ""TaskEvent"" WHERE ""id""=" + id);
                                FullList2.Rows.RemoveAt(i);
                                // By this point the row has already been removed from the running
                                // list; if the results list is not loaded, the pane reload
                                // rebuilds both lists.
                                FullList = (DataTable)TasksPane.ResultsList.DataContext;
                                if (FullList == null)
                                {
                                    TasksPane.ShowType_SelectionChanged(null, null);
                                    return;
                                }
                                FullList.Rows.Add(Result.Rows[0][0], Result.Rows[0][1], Result.Rows[0][2], Result.Rows[0][3], Result.Rows[0][4], Result.Rows[0][5], Result.Rows[0][6], Result.Rows[0][7], Result.Rows[0][8]);
                                return;
                            }
                        }
                        //обновляем строку о выполнении задачи
                        FullList2 = (DataTable)TasksPane.ResultsList.DataContext;
                        if (FullList2 == null)
                        {
                            TasksPane.ShowType_SelectionChanged(null, null);
                            return;
                        }
                        // The loop has no break: after RemoveAt and Add, it keeps scanning, and
                        // the appended row now sits at the end of the table.
                        for (i = 0; i < FullList2.Rows.Count; i++)
                        {
                            if (FullList2.Rows[i]["id"].ToString() == id.ToString())
                            {
                                DataTable Result = db.Query(@"SELECT
	""id"",
	""Time"",
	(SELECT ""Activation"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Activation"",
	(SELECT ""TargetType"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""TargetType"",
	(SELECT ""Serial"" FROM ""Counter"" WHERE ""AccountPoint""=""TaskEvent"".""AccountPoint_id"") AS ""AccountPoint"",
	(SELECT ""AccountPointGroup"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""AccountPointGroup"",
	(SELECT ""Comment"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""Comment"",
	(SELECT ""MeasureName"" FROM ""Task"" WHERE ""id""=""TaskEvent"".""Task"") AS ""MeasureName"",
	""Text""
FROM ""TaskEvent"" WHERE ""id""=" + id);
                                FullList2.Rows.RemoveAt(i);
                                FullList2.Rows.Add(Result.Rows[0][0], Result.Rows[0][1], Result.Rows[0][2], Result.Rows[0][3], Result.Rows[0][4], Result.Rows[0][5], Result.Rows[0][6], Result.Rows[0][7], Result.Rows[0][8]);
                            }
                        }
                    }
                }));
            }
            catch (System.Exception ex)
            {
            }
        }
        /// <summary>
        /// Handles a meter-reading notification by writing the sum and the five tariff values onto
        /// the CountersList row whose id matches, if that row is loaded.
        /// </summary>
        public void OnNewEnergyNotification(string Notification)
        {
            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                // As in the task handler, the last character is cut off before parsing, and any
                // parse or attribute failure is swallowed by the empty catch.
                Notification = Notification.Remove(Notification.Length - 1);
                xmlDoc.LoadXml(Notification);

                XmlElement xRoot = xmlDoc.DocumentElement;
                int id = Int32.Parse(xRoot.Attributes["id"].Value);
                // The values come with a decimal point, for example "12.5", and are parsed
                // independently of the current culture.
                double Sum = Double.Parse(xRoot.Attributes["sum"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double T1 = Double.Parse(xRoot.Attributes["t1"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double T2 = Double.Parse(xRoot.Attributes["t2"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double T3 = Double.Parse(xRoot.Attributes["t3"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double T4 = Double.Parse(xRoot.Attributes["t4"].Value, System.Globalization.CultureInfo.InvariantCulture);
                double T5 = Double.Parse(xRoot.Attributes["t5"].Value, System.Globalization.CultureInfo.InvariantCulture);

                Dispatcher.BeginInvoke((MethodInvoker)(() =>
                {
                    // When the counters list has not been loaded, the reading is dropped; nothing
                    // is queried or stored here.
                    if (CountersList.CountersList.DataContext == null)
                    {
                        return;
                    }
                    DataTable FullList = (DataTable)CountersList.CountersList.DataContext;
                    int i;
                    string sid=id.ToString();
                    // Ids are compared as strings, so 7 matches a cell that converts to "7"; only
                    // the first matching row is updated.
                    for (i = 0; i < FullList.Rows.Count; i++)
                    {
                        if (FullList.Rows[i]["id"].ToString() == sid)
                        {
                            FullList.Rows[i]["Sum"] = Sum;
                            FullList.Rows[i]["T1"] = T1;
                            FullList.Rows[i]["T2"] = T2;
                            FullList.Rows[i]["T3"] = T3;
                            FullList.Rows[i]["T4"] = T4;
                            FullList.Rows[i]["T5"] = T5;
                            // Date is set to the local time at which the notification is handled
                            // on the UI thread, not to any time carried in the notification.
                            FullList.Rows[i]["Date"] = System.DateTime.Now;
                            break;
                        }
                    }
                }));
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns false, leaving LastGroup and the panes unchanged, when the rSelect check fails;
        /// returns false after showing a message when the group row cannot be read.
        /// </summary>
        public bool GroupChoosen(int GroupId)
        {
            // The last argument is true, so a denial shows the access-denied box to the user.
            if (!HaveARightOnGroup("rSelect", MyUserId, MyUserRoleId, GroupId, true))
            {
                return false;
            }
            LastGroup = GroupId; //LastGroup нужен для свойства вкладок - если редактируем требуется перезагрузка
            
            //Вывод счетчиков группы
            if (ConsumersList.ShowType.SelectedIndex == 0)
            {
                ShowGroupConsumers(GroupId);
            }
            if (CountersList.ShowType.SelectedIndex == 0)
            {
                ShowGroupCounters(GroupId);
            }
            if (ControllersList.ShowType.SelectedIndex == 0)
            {
                ShowGroupControllers(GroupId);
            }
            
            // The tasks pane uses index 1 for its group view, while the other three panes use
            // index 0.
            if (TasksPane.ShowType.SelectedIndex == 1)
            {
                ShowGroupTasks(GroupId);
            }
            
            //вывод свойств группы
            DataTable gr = db.Query(@"SELECT * FROM ""Group"" WHERE ""id""=" + GroupId);
            // null signals a failed query, and zero rows means no group with this id; both show
            // the same message.
            if (gr == null)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства группы", "Ошибка");
                return false;
            }
            if (gr.Rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Не удается отобразить свойства группы", "Ошибка");
                return false;
            }
            // The category row is indexed without a row-count check, so a group whose Category_id
            // has no Category row throws here.
            DataTable TblCategory = db.Query(@"SELECT * FROM ""Category"" WHERE ""id""=" + gr.Rows[0]["Category_id"]);

            PropertiesPane.New = false;

            // Every properties-grid column is collapsed to zero width, and then only column 1, the
            // group column, is given the remaining space.
            for (int i = 0; i < PropertiesPane.MainGrid.ColumnDefinitions.Count; i++)
            {
                PropertiesPane.MainGrid.ColumnDefinitions[i].Width = new GridLength(0);
            }
            PropertiesPane.MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);

            PropertiesPane.GroupCategoryName.Content = "Категория: " + TblCategory.Rows[0]["Name"];

            string SuperGroupName="";
            int tGrId=GroupId;
            DataTable SuperGroup;
            // Walks up the hierarchy through Group_Group rows with Relation 0, using only the
            // first parent row at each level; it ends only when a group has no such parent row.
            SuperGroup = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + tGrId + @" and ""Relation""=0");
            while (SuperGroup.Rows.Count != 0)
            {
                // Names are prepended, so for C inside B inside A, the first pass gives "B, " and
                // the second gives "A, B, ", which keeps a trailing separator.
                SuperGroupName = SuperGroup.Rows[0]["Name"].ToString() + ", " + SuperGroupName;
                tGrId = Int32.Parse(SuperGroup.Rows[0]["SuperGroup_id"].ToString());
                SuperGroup = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as  ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + tGrId + @" and ""Relation""=0");
            }
            PropertiesPane.SuperGroupName.Text = SuperGroupName;
            PropertiesPane.GroupName.Text = gr.Rows[0]["Name"].ToString();
            return true; 
        }
        /// <summary>
        /// Right is an ACE column name such as "rSelect" and is read from every matching row; the
        /// query matches this user's entries on the group or its direct supergroups, and every
        /// entry for the role on any group.
        /// </summary>
        public bool HaveARightOnGroup(string Right, int User_id, int User_Role_id,int Group_id, bool ShowMessage)
        {
            // Group_Group is matched on SubGroup_id alone, so parents of any Relation count here,
            // unlike the Relation 0 walk in GroupChoosen.
            DataTable tmp = db.Query(@"SELECT * FROM ""ACE"" WHERE (""User_id""=" + User_id + @" AND (""Group_id"" IN (SELECT ""SuperGroup_id"" FROM ""Group_Group"" WHERE ""SubGroup_id""=" + Group_id + @") OR ""Group_id""=" + Group_id + @")) OR ""Role_id""=" + User_Role_id);
            if (tmp == null)
            {
                if (ShowMessage)
                {
                    System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
                }
                return false;
            }
            // rt starts at 0 and keeps the largest value seen: rows holding 0 and 1 give 1, which
            // grants; rows holding 0 and 2 give 2, which denies; no rows gives 0, which denies.
            int rt = 0;
            for (int i = 0; i < tmp.Rows.Count; i++)
            {
                // A DBNull cell turns into an empty string, and Int32.Parse then throws
                // FormatException, which is not caught here.
                if (Int32.Parse(tmp.Rows[i][Right].ToString()) >= rt)
                {
                    rt = Int32.Parse(tmp.Rows[i][Right].ToString());
                }
            }
            // Only a maximum of exactly 1 grants access; every other value, including larger ones,
            // is treated as denied.
            if (rt != 1)
            {
                if (ShowMessage)
                {
                    System.Windows.MessageBox.Show("Отказано в доступе","Контроль доступа",MessageBoxButton.OK,MessageBoxImage.Hand);
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same rule as HaveARightOnGroup, but the user's entries are those on any group containing
        /// an Element with this Type and Object_id; role entries still match regardless of group.
        /// </summary>
        public bool HaveARightOnObject(string Right, int User_id, int User_Role_id, int ObjectType,int Object_id, bool ShowMessage)
        {
            // Supergroups are not considered here: only groups that directly list the element
            // through Group_Element match for the user.
            DataTable tmp = db.Query(@"SELECT * FROM ""ACE"" WHERE (""User_id""=" + User_id + @" AND ""Group_id"" IN (select ""Group_id"" from ""Group_Element"" where ""Element_id"" in (select ""id"" from ""Element"" where ""Type""="+ObjectType+ @" AND ""Object_id""=" + Object_id + @"))) OR ""Role_id""=" + User_Role_id);
            if (tmp == null)
            {
                if (ShowMessage)
                {
                    System.Windows.MessageBox.Show("Ошибка при обращении к базе данных");
                }
                return false;
            }
            // The maximum is taken as in HaveARightOnGroup, so the result depends on the largest
            // value in the column, not on how many rows match.
            int rt = 0;
            for (int i = 0; i < tmp.Rows.Count; i++)
            {
                if (Int32.Parse(tmp.Rows[i][Right].ToString()) >= rt)
                {
                    rt = Int32.Parse(tmp.Rows[i][Right].ToString());
                }
            }
            if (rt != 1)
            {
                if (ShowMessage)
                {
                    System.Windows.MessageBox.Show("Отказано в доступе", "Контроль доступа", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return false;
            }
            return true;
        }
    }
}
