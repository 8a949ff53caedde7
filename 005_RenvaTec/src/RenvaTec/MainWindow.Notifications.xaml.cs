/*
 * Keeps the main window's open lists in step with XML notifications about controller messages,
 * counter line and task states, counter messages and new task events, so that a full reload is
 * rarely needed. Each handler drops the last character of the notification, reads attributes from
 * the root element, and queues the list work on the window's dispatcher. There it picks a branch
 * from a pane's ShowType selection and does one of three things: appends one row to the DataTable
 * bound as a DataContext, rewrites State bits in a counter row, or calls a Show… method to rebuild
 * a list that has no table bound. Message and task rows are fetched by id through db.Query. The
 * shared fields LastController, LastCounter, LastGroup and LastChoosen decide whether an event
 * belongs to the view on screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Data.Sql;
using Npgsql;
using System.Xml;
using SLibDLLLib;
using ReportGenerator;
namespace RenvaTec
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Adds a controller message to the messages list when the list on screen should contain
        /// it. Only the all-controllers view (ShowType 1) and the single-controller view (ShowType
        /// 0) react. Every other selection ignores the message, which stays in whatever source the
        /// Show… methods read.
        /// </summary>
        public void OnControllerMessageNotification(String Notification)
        {
            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlElement xmlControllerMessageNotification;
            try
            {
                // The final character of the notification is cut off before parsing. An empty
                // notification makes Remove(-1) throw, and the catch below turns that into the
                // error box, just as it does for malformed XML.
                xmlDoc.LoadXml(Notification.Remove(Notification.Length - 1));
                xmlControllerMessageNotification = xmlDoc.DocumentElement;
                // A missing attribute makes the indexer return null, so .Value throws. Because all
                // six values are read here, one absent attribute drops the whole notification.
                String Serial = xmlControllerMessageNotification.Attributes["serial"].Value;
                // DateTime.Parse uses the current culture, so the time attribute must be in a form
                // that culture accepts, or the notification is rejected.
                DateTime dt = DateTime.Parse(xmlControllerMessageNotification.Attributes["time"].Value);
                String Message = xmlControllerMessageNotification.Attributes["message"].Value;
                int State = int.Parse(xmlControllerMessageNotification.Attributes["state"].Value);
                int Read = int.Parse(xmlControllerMessageNotification.Attributes["read"].Value);
                int id = int.Parse(xmlControllerMessageNotification.Attributes["id"].Value);
                // Only parsing and queuing happen on the calling thread. Work on the bound
                // DataTable and the pane controls is queued to the dispatcher, and this method
                // returns without waiting. Exceptions raised later inside the delegate are outside
                // this try block.
                this.Dispatcher.BeginInvoke(
                        new System.Windows.Forms.MethodInvoker(() =>
                            {
                                // With ShowType 1 every controller message belongs in the list, so
                                // no serial check is made.
                                if (MessagesPane.ShowType.SelectedIndex == 1)
                                {
                                    // The list's DataContext is the DataTable that backs it. A
                                    // null value means no table has been loaded into the list yet.
                                    DataTable dtMessagesList = (DataTable)MessagesPane.MessagesList.DataContext;
                                    if (dtMessagesList == null)
                                    {
                                        // With no table to append to, the whole list is rebuilt
                                        // instead, and nothing further is done for this message.
                                        this.ShowAllControllersMessages();
                                        return;
                                    }
                                    // Values are added by position: id, serial, time, message,
                                    // state, read. They must follow the column order of the bound
                                    // table.
                                    dtMessagesList.Rows.Add(new object[] { id, Serial, dt, Message, State, Read });
                                }
                                // With ShowType 0 only the selected controller's messages are
                                // shown. The new message is added only if it comes from that
                                // controller.
                                if (MessagesPane.ShowType.SelectedIndex == 0)
                                {
                                    // LastController holds a controller id. Its serial is looked
                                    // up because the notification identifies the controller by
                                    // serial, not by id.
                                    DataTable dtTemp = db.Query("SELECT \"Serial\" FROM \"Controller\" WHERE \"id\"=" + LastController);
                                    // A null result or an unknown controller id leaves the list
                                    // untouched.
                                    if (dtTemp == null) return;
                                    if (dtTemp.Rows.Count == 0) return;
                                    // LastChoosen must be 0 here. The counter-message handler
                                    // checks for 1 on the same field. The serials are compared as
                                    // strings.
                                    if ((MessagesPane.LastChoosen == 0) && (dtTemp.Rows[0][0].ToString() == Serial))
                                    {
                                        DataTable dtMessagesList = (DataTable)MessagesPane.MessagesList.DataContext;
                                        if (dtMessagesList != null)
                                        {
                                            // Same positional row layout as the all-controllers
                                            // branch. If the table is missing,
                                            // ShowControllerMessages reloads the selected
                                            // controller's list.
                                            dtMessagesList.Rows.Add(new object[] { id, Serial, dt, Message, State, Read });
                                        }
                                        else
                                            this.ShowControllerMessages(LastController);
                                    }
                                }
                            }
                ));
            }
            catch (Exception ex)
            {
                // Reached only when reading the notification or queuing the delegate fails.
                // Nothing has been queued, so every list stays as it was.
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
            
            
            
            
            
            return;
        }
        /// <summary>
        /// Updates the line-state part of one counter's State value in the counters list. The row
        /// is found by the id attribute.
        /// </summary>
        public void OnCounterLineStateNotification(String Notification)
        {
            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlElement xmlCounterLineStateNotification;
            try
            {
                // Same rule as the other handlers: the last character is removed before parsing,
                // and an empty string ends in the error box.
                xmlDoc.LoadXml(Notification.Remove(Notification.Length - 1));
                xmlCounterLineStateNotification = xmlDoc.DocumentElement;
                // The id is kept as a string because rows are matched by comparing the string
                // forms of their id column.
                String id = xmlCounterLineStateNotification.Attributes["id"].Value.ToString();
                int State = int.Parse(xmlCounterLineStateNotification.Attributes["state"].Value);
                this.Dispatcher.BeginInvoke(
                        new System.Windows.Forms.MethodInvoker(() =>
                            {
                                // If no counters table is bound, the notification is dropped.
                                // Nothing is reloaded.
                                DataTable dt = (DataTable)CountersList.CountersList.DataContext;
                                if (dt != null)
                                {
                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        // The first row whose id matches is updated and the loop
                                        // stops. An id that is not in the list changes nothing.
                                        if (dt.Rows[i]["id"].ToString() == id)
                                        {
                                            // State is read back through its string form. A null
                                            // or non-numeric cell throws inside the delegate,
                                            // where no catch surrounds it.
                                            int val = int.Parse(dt.Rows[i]["State"].ToString());
                                            // The low four bits, used by the task-state handler,
                                            // are kept. Everything above them is replaced by
                                            // State. For example, a stored value of 0x12 with
                                            // State 0 becomes 0x02, and a stored 0x02 with State
                                            // 0x10 becomes 0x12.
                                            val = (val & 0x0f) | State;
                                            dt.Rows[i]["State"] = val;
                                            break;
                                        }
                                    }
                                }
                            }
                ));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }





            return;
        }
        /// <summary>
        /// Updates the task-state part, the low four bits, of one counter's State value. It only
        /// ever moves that part upward.
        /// </summary>
        public void OnCounterTaskStateNotification(String Notification)
        {
            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlElement xmlCounterLineStateNotification;
            try
            {
                xmlDoc.LoadXml(Notification.Remove(Notification.Length - 1));
                xmlCounterLineStateNotification = xmlDoc.DocumentElement;
                String id = xmlCounterLineStateNotification.Attributes["id"].Value.ToString();
                int State = int.Parse(xmlCounterLineStateNotification.Attributes["state"].Value);
                this.Dispatcher.BeginInvoke(
                        new System.Windows.Forms.MethodInvoker(() =>
                        {
                            DataTable dt = (DataTable)CountersList.CountersList.DataContext;
                            if (dt != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    if (dt.Rows[i]["id"].ToString() == id)
                                    {
                                        int val = int.Parse(dt.Rows[i]["State"].ToString());
                                        // If the stored low nibble is already equal to or higher
                                        // than the new State, the row is left alone. With a stored
                                        // 0x12, State 1 is ignored because 2 >= 1, and a State of
                                        // 0 can never apply.
                                        if ((val & 0x0f) >= State) break;
                                        // Only bit 0x10, the part the line-state handler sets, is
                                        // kept, and State goes into the rest. A stored 0x12 with
                                        // State 3 becomes 0x10 | 3 = 0x13.
                                        val = (val & 0x10) | State;
                                        dt.Rows[i]["State"] = val;
                                        break;
                                    }
                                }
                            }
                        }
                ));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }





            return;
        }
        /// <summary>
        /// Adds a counter message to the second messages list when the view on screen should
        /// contain it. The row is built from the database record rather than from the
        /// notification's text.
        /// </summary>
        public void OnCounterMessageNotification(String Notification)
        {
            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlElement xmlCounterMessageNotification;
            try
            {
                // The same trimming and parsing as the controller handler. All six attributes must
                // be present and parse, even though the ShowType 2 branch uses only the id.
                xmlDoc.LoadXml(Notification.Remove(Notification.Length - 1));
                xmlCounterMessageNotification = xmlDoc.DocumentElement;
                String Serial = xmlCounterMessageNotification.Attributes["serial"].Value;
                DateTime dt = DateTime.Parse(xmlCounterMessageNotification.Attributes["time"].Value);
                String Message = xmlCounterMessageNotification.Attributes["message"].Value;
                int State = int.Parse(xmlCounterMessageNotification.Attributes["state"].Value);
                int Read = int.Parse(xmlCounterMessageNotification.Attributes["read"].Value);
                int id = int.Parse(xmlCounterMessageNotification.Attributes["id"].Value);
                this.Dispatcher.BeginInvoke(
                        new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // With ShowType 2 all counter messages are listed, so the message is
                            // added without any serial check.
                            if (MessagesPane.ShowType.SelectedIndex == 2)
                            {
                                DataTable dtMessagesList = (DataTable)MessagesPane.MessagesList2.DataContext;
                                if (dtMessagesList == null)
                                {
                                    // With no bound table, the all-counters list is rebuilt, but
                                    // only while LastChoosen is 1. In either case the method stops
                                    // here.
                                    if (MessagesPane.LastChoosen == 1) this.ShowAllCountersMessages();
                                    return;
                                }
                                // The Address column joins up to five group names with ", ". The
                                // outermost group comes first, down to the group the meter's
                                // account point belongs to. Each level climbs one step through
                                // Group_Group from SubGroup to SuperGroup. Every step
                                // requires Relation=0. A missing level yields a null name, which
                                // ARRAY_TO_STRING leaves out.
                                DataTable Temp = db.Query("SELECT \"id\", \"State\", \"Read\", \"Time\", \"Counter_id\", (select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n" +
"(\r\n" +
"select \r\n" +
"		(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n" +
"		\"Name3\",\r\n" +
"		\"Name2\",\r\n" +
"		\"Name1\",\r\n" +
"		\"Name0\"\r\n" +
"	from\r\n" +
"	(\r\n" +
"	select \r\n" +
"		(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n" +
"		\"Name2\",\r\n" +
"		\"Name1\",\r\n" +
"		\"Name0\",\r\n" +
"		(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n" +
"	from\r\n" +
"		(\r\n" +
"		select \r\n" +
"			(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n" +
"			\"Name1\",\r\n" +
"			\"Name0\",\r\n" +
"			(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n" +
"		from\r\n" +
"			(\r\n" +
"			select\r\n" +
"				(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n" +
"				\"Name0\",\r\n" +
"				(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n" +
"			from\r\n" +
"				(\r\n" +
"				select\r\n" +
"					\"Name\" as \"Name0\",\r\n" +
"					(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n" +
"				from\r\n" +
"					\"Group\"\r\n" +
"				where\r\n" +
"					\"id\" IN (SELECT \"Address_id\" FROM \"AccountPoint\" WHERE \"AccountPoint\".\"id\" IN (SELECT \"AccountPoint\" FROM \"Counter\" WHERE \"id\"=\"CounterMessage\".\"Counter_id\"))\r\n" +
"				) as \"LQ0\"\r\n" +
"			) as \"LQ2\"\r\n" +
"		) as \"LQ3\"\r\n" +
"	) as \"LQ4\"\r\n" +
") as \"LQ5\"\r\n" +
") as \"Address\",  (SELECT \"Serial\" FROM \"Counter\" WHERE \"id\"=\"CounterMessage\".\"Counter_id\") as \"Serial\",  \"Message\" FROM \"CounterMessage\" where \"id\"=" + id);
                                // If the message id is not in CounterMessage, or the query fails,
                                // nothing is added.
                                if (Temp == null) return;
                                if (Temp.Rows.Count == 0) return;
                                // Eight values are added by position: id, State, Read, Time,
                                // Counter_id, Address, Serial, Message. This order must match the
                                // bound table's columns.
                                dtMessagesList.Rows.Add(new object[] { Temp.Rows[0]["id"], Temp.Rows[0]["State"], Temp.Rows[0]["Read"], Temp.Rows[0]["Time"], Temp.Rows[0]["Counter_id"], Temp.Rows[0]["Address"], Temp.Rows[0]["Serial"], Temp.Rows[0]["Message"] });
                            }
                            // With ShowType 0 only the selected meter's messages are shown. The
                            // new message is added only if its serial matches that meter.
                            if (MessagesPane.ShowType.SelectedIndex == 0)
                            {
                                // LastCounter holds an account point id, matched against
                                // Counter.AccountPoint. Only the first matching counter's serial
                                // is compared.
                                DataTable dtTemp = db.Query("SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=" + LastCounter);
                                if (dtTemp == null) return;
                                if (dtTemp.Rows.Count == 0) return;
                                // LastChoosen 1 is the value this handler treats as a counter
                                // being selected. The serials are compared as strings.
                                if ((MessagesPane.LastChoosen == 1) && (dtTemp.Rows[0][0].ToString() == Serial))
                                {
                                    DataTable dtMessagesList = (DataTable)MessagesPane.MessagesList2.DataContext;
                                    if (dtMessagesList != null)
                                    {
                                        // This query is the same as the one for ShowType 2, except
                                        // that the meter is taken from LastCounter (its metering
                                        // point) instead of the message row. The result is the
                                        // same row, because the serial was already matched above.
                                        dtTemp = db.Query("SELECT \"id\", \"State\", \"Read\", \"Time\", \"Counter_id\", (select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n" +
"(\r\n" +
"select \r\n" +
"		(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n" +
"		\"Name3\",\r\n" +
"		\"Name2\",\r\n" +
"		\"Name1\",\r\n" +
"		\"Name0\"\r\n" +
"	from\r\n" +
"	(\r\n" +
"	select \r\n" +
"		(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n" +
"		\"Name2\",\r\n" +
"		\"Name1\",\r\n" +
"		\"Name0\",\r\n" +
"		(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n" +
"	from\r\n" +
"		(\r\n" +
"		select \r\n" +
"			(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n" +
"			\"Name1\",\r\n" +
"			\"Name0\",\r\n" +
"			(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n" +
"		from\r\n" +
"			(\r\n" +
"			select\r\n" +
"				(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n" +
"				\"Name0\",\r\n" +
"				(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n" +
"			from\r\n" +
"				(\r\n" +
"				select\r\n" +
"					\"Name\" as \"Name0\",\r\n" +
"					(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n" +
"				from\r\n" +
"					\"Group\"\r\n" +
"				where\r\n" +
"					\"id\" IN (SELECT \"Address_id\" FROM \"AccountPoint\" WHERE \"AccountPoint\".\"id\" IN (SELECT \"AccountPoint\" FROM \"Counter\" WHERE \"AccountPoint\"=" + LastCounter + "))\r\n" +
"				) as \"LQ0\"\r\n" +
"			) as \"LQ2\"\r\n" +
"		) as \"LQ3\"\r\n" +
"	) as \"LQ4\"\r\n" +
") as \"LQ5\"\r\n" +
") as \"Address\",  (SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=" + LastCounter + ") as \"Serial\",  \"Message\" FROM \"CounterMessage\" WHERE \"id\"=" + id);
                                        // A missing message row leaves the list as it was.
                                        if (dtTemp == null) return;
                                        if (dtTemp.Rows.Count == 0) return;
                                        // The same eight-column positional layout as the ShowType
                                        // 2 branch. If no table is bound, ShowCounterMessages
                                        // reloads the selected meter's list.
                                        dtMessagesList.Rows.Add(new object[] { dtTemp.Rows[0]["id"], dtTemp.Rows[0]["State"], dtTemp.Rows[0]["Read"], dtTemp.Rows[0]["Time"], dtTemp.Rows[0]["Counter_id"], dtTemp.Rows[0]["Address"], dtTemp.Rows[0]["Serial"], dtTemp.Rows[0]["Message"] });
                                    }
                                    else
                                        this.ShowCounterMessages(LastCounter);
                                }
                            }
                        }
                ));
            }
            catch (Exception ex)
            {
                // Reached only for failures while parsing or queuing. Errors inside the queued
                // delegate do not get here.
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }



            return;
        }
        /// <summary>
        /// Adds a task event to the running list or the results list of the tasks pane. Which list
        /// is used depends on the event's status, and the event is added only if it fits the
        /// current task view.
        /// </summary>
        public void OnNewTaskNotification(String Notification)
        {
            XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlElement xmlCounterMessageNotification;
            try
            {
                xmlDoc.LoadXml(Notification.Remove(Notification.Length - 1));
                xmlCounterMessageNotification = xmlDoc.DocumentElement;
                // All five attributes must exist and parse. The queued delegate reads only id and
                // Status, and fetches everything else about the event from TaskEvent.
                int id = int.Parse(xmlCounterMessageNotification.Attributes["id"].Value);
                DateTime dt = DateTime.Parse(xmlCounterMessageNotification.Attributes["time"].Value);
                String Text = xmlCounterMessageNotification.Attributes["text"].Value;
                int Task = int.Parse(xmlCounterMessageNotification.Attributes["task"].Value);
                int Status = int.Parse(xmlCounterMessageNotification.Attributes["status"].Value);

                this.Dispatcher.BeginInvoke(
                        new System.Windows.Forms.MethodInvoker(() =>
                        {
                            // Every exception in the UI work is caught here and discarded. A
                            // missing TaskEvent row makes Rows[0] throw, so that notification
                            // simply produces no change.
                            try
                            {
                                // ShowType 3 shows every task event, so no target filter is
                                // applied.
                                if (TasksPane.ShowType.SelectedIndex == 3)
                                {
                                    // A status of 0 sends the event to RunningList. Any other
                                    // status sends it to ResultsList. Every branch below follows
                                    // the same split.
                                    if (Status == 0)
                                    {
                                        DataTable Temp = (DataTable)TasksPane.RunningList.DataContext;
                                        if (Temp == null)
                                        {
                                            this.ShowAllTasks();
                                            return;
                                        }
                                        // An event whose id is already in the list is skipped. A
                                        // repeated notification therefore never adds a duplicate
                                        // row.
                                        for (int i = 0; i < Temp.Rows.Count; i++)
                                        {
                                            if (Temp.Rows[i]["id"].ToString() == id.ToString()) return;
                                        }
                                        // Returns nine columns: id, Time, Activation, TargetType,
                                        // AccountPoint, AccountPointGroup, Comment, MeasureName,
                                        // Text. Five of them come from the event's Task row.
                                        // AccountPoint holds the serial of the counter at the
                                        // event's account point, not the account point id.
                                        DataTable dtTemp = db.Query("SELECT\r\n" +
        "	\"id\",\r\n" +
        "	\"Time\",\r\n" +
        "	(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
        "	(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
        "	(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
        "	(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
        "	(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
        "	(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
        "	\"Text\"\r\n" +
        "FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                        // The columns are copied by index, so the bound table must
                                        // use the same nine-column order. Every branch below uses
                                        // this layout.
                                        Temp.Rows.Add(new object[] { dtTemp.Rows[0][0], 
                                                                     dtTemp.Rows[0][1],
                                                                     dtTemp.Rows[0][2],
                                                                     dtTemp.Rows[0][3],
                                                                     dtTemp.Rows[0][4],
                                                                     dtTemp.Rows[0][5],
                                                                     dtTemp.Rows[0][6],
                                                                     dtTemp.Rows[0][7],
                                                                     dtTemp.Rows[0][8]
                                        });
                                    }
                                    else
                                    {
                                        // Same handling as the running branch, but for non-zero
                                        // status. A missing table triggers a full ShowAllTasks
                                        // reload, and duplicates are skipped.
                                        DataTable Temp = (DataTable)TasksPane.ResultsList.DataContext;
                                        if (Temp == null)
                                        {
                                            this.ShowAllTasks();
                                            return;
                                        }
                                        for (int i = 0; i < Temp.Rows.Count; i++)
                                        {
                                            if (Temp.Rows[i]["id"].ToString() == id.ToString()) return;
                                        }
                                        DataTable dtTemp = db.Query("SELECT\r\n" +
        "	\"id\",\r\n" +
        "	\"Time\",\r\n" +
        "	(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
        "	(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
        "	(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
        "	(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
        "	(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
        "	(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
        "	\"Text\"\r\n" +
        "FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                        Temp.Rows.Add(new object[] { dtTemp.Rows[0][0], 
                                                                     dtTemp.Rows[0][1],
                                                                     dtTemp.Rows[0][2],
                                                                     dtTemp.Rows[0][3],
                                                                     dtTemp.Rows[0][4],
                                                                     dtTemp.Rows[0][5],
                                                                     dtTemp.Rows[0][6],
                                                                     dtTemp.Rows[0][7],
                                                                     dtTemp.Rows[0][8]
                                        });
                                    }
                                }
                                // ShowType 2 lists the tasks of one meter. The event is fetched
                                // first and then checked against the selected meter.
                                if (TasksPane.ShowType.SelectedIndex == 2)
                                {
                                    DataTable dtTemp = db.Query("SELECT\r\n" +
        "	\"id\",\r\n" +
        "	\"Time\",\r\n" +
        "	(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
        "	(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
        "	(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
        "	(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
        "	(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
        "	(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
        "	\"Text\"\r\n" +
        "FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                    // The raw AccountPoint_id is queried separately, because the
                                    // AccountPoint column of dtTemp holds a serial. A null or
                                    // empty result throws here and is discarded by the catch.
                                    DataTable Temp = db.Query("SELECT \"AccountPoint_id\" FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                    String AccountPoint_id = Temp.Rows[0][0].ToString();
                                    // The event is kept only when the messages pane's LastChoosen
                                    // is 1 and the event's account point equals LastCounter. Both
                                    // sides are compared as strings.
                                    if ((MessagesPane.LastChoosen == 1) && (LastCounter.ToString() == AccountPoint_id))
                                    {
                                        if (Status == 0)
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.RunningList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowCountersTasks(LastCounter);
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            // Added to RunningList after the duplicate check. If
                                            // no table is bound, ShowCountersTasks(LastCounter)
                                            // rebuilds the list instead.
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                        else
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.ResultsList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowCountersTasks(LastCounter);
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                    }
                                }
                                // ShowType 1 lists the tasks of the group LastGroup. The event is
                                // kept only if its account point is a direct element of that
                                // group.
                                if (TasksPane.ShowType.SelectedIndex == 1)
                                {
                                    DataTable dtTemp = db.Query("SELECT\r\n" +
        "	\"id\",\r\n" +
        "	\"Time\",\r\n" +
        "	(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
        "	(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
        "	(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
        "	(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
        "	(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
        "	(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
        "	\"Text\"\r\n" +
        "FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                    DataTable Temp = db.Query("SELECT \"AccountPoint_id\" FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                    String AccountPoint_id = Temp.Rows[0][0].ToString();
                                    // This looks for an Element of Type 1 whose Object_id is the
                                    // event's account point and which is linked to LastGroup
                                    // through Group_Element. Subgroups of LastGroup are not
                                    // searched.
                                    Temp = db.Query("select \"Object_id\" from \"Element\" where \"id\" in (select \"Element_id\" from \"Group_Element\" where \"Group_id\"=" + LastGroup + ") and \"Type\"=1 AND \"Object_id\"=" + AccountPoint_id);
                                    // No matching element means the account point is outside the
                                    // selected group, and the event is ignored.
                                    if (Temp == null) return;
                                    if (Temp.Rows.Count == 0) return;
                                    {
                                        if (Status == 0)
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.RunningList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowGroupTasks(LastGroup);
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                        else
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.ResultsList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowGroupTasks(LastGroup);
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                    }
                                }
                                // ShowType 0 lists the global tasks. The event is fetched first so
                                // that its task's TargetType can be checked.
                                if (TasksPane.ShowType.SelectedIndex == 0)
                                {
                                    DataTable dtTemp = db.Query("SELECT\r\n" +
        "	\"id\",\r\n" +
        "	\"Time\",\r\n" +
        "	(SELECT \"Activation\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Activation\",\r\n" +
        "	(SELECT \"TargetType\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"TargetType\",\r\n" +
        "	(SELECT \"Serial\" FROM \"Counter\" WHERE \"AccountPoint\"=\"TaskEvent\".\"AccountPoint_id\") AS \"AccountPoint\",\r\n" +
        "	(SELECT \"AccountPointGroup\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"AccountPointGroup\",\r\n" +
        "	(SELECT \"Comment\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"Comment\",\r\n" +
        "	(SELECT \"MeasureName\" FROM \"Task\" WHERE \"id\"=\"TaskEvent\".\"Task\") AS \"MeasureName\",\r\n" +
        "	\"Text\"\r\n" +
        "FROM \"TaskEvent\" WHERE \"id\"=" + id);
                                    // Only events whose task TargetType reads "2" belong in this
                                    // view. The comparison is on the string form, and any other
                                    // value, including an empty one, is ignored.
                                    if (dtTemp.Rows[0]["TargetType"].ToString() != "2") return;
{
                                        // Same running/results split and duplicate check as the
                                        // other views. When no table is bound, ShowGlobalTasks
                                        // rebuilds the list instead.
                                        if (Status == 0)
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.RunningList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowGlobalTasks();
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                        else
                                        {
                                            DataTable dtTasksList = (DataTable)TasksPane.ResultsList.DataContext;
                                            if (dtTasksList == null)
                                            {
                                                this.ShowGlobalTasks();
                                                return;
                                            }
                                            for (int i = 0; i < dtTasksList.Rows.Count; i++)
                                            {
                                                if (dtTasksList.Rows[i]["id"].ToString() == id.ToString()) return;
                                            }
                                            dtTasksList.Rows.Add(new object[] {dtTemp.Rows[0][0], 
                                                                         dtTemp.Rows[0][1],
                                                                         dtTemp.Rows[0][2],
                                                                         dtTemp.Rows[0][3],
                                                                         dtTemp.Rows[0][4],
                                                                         dtTemp.Rows[0][5],
                                                                         dtTemp.Rows[0][6],
                                                                         dtTemp.Rows[0][7],
                                                                         dtTemp.Rows[0][8]
                                        });
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                ));
            }
            catch (Exception ex)
            {
                // The same message box as in the other handlers. It is shown only when the
                // notification cannot be parsed or queued.
                MessageBox.Show("Ошибка интерпретации нотификации", "Получение списка устройств");
            }
            return;
        }
    }
}
