using System;

namespace RenvaTec {
    
    public partial class MainWindow : System.Windows.Window, SLibDLLLib.ISLIBEventLogger, System.Windows.Markup.IComponentConnector {

        /// <summary>
        /// Fills CountersList with the account points of controller ControllerId. Each row shows
        /// its counter's state, serial and model, plus the latest EnergyAC reading dated on or
        /// before the chosen day. Returns false if the lookup query fails or the controller does
        /// not exist.
        /// </summary>
        public bool ShowControllerCounters(int ControllerId)
        {
            System.DateTime date;
            // With no date picked, the calendar's DisplayDate is used instead.
            if (CountersList.ResultsDate.SelectedDate != null)
                date = (System.DateTime)CountersList.ResultsDate.SelectedDate;
            else
                date = CountersList.ResultsDate.DisplayDate;
            // Month and day are not zero-padded, so month 3, day 5 gives 'YYYY-3-5', quotes
            // included. The literal is spliced into the SQL as DATE('YYYY-3-5').
            string sdate = "'" + date.Year + "-" + date.Month + "-" + date.Day + "'";
            // This is used only to check that the controller exists and to read its Serial for the
            // heading.
            System.Data.DataTable id_table = db.Query("select * from \"Controller\" where \"id\"=" + ControllerId);
            if (id_table == null)
            {
                System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
                return false;
            }
            // An unknown id clears the list, so the previous selection's rows are not left on
            // screen.
            if (id_table.Rows.Count == 0)
            {
                CountersList.CountersList.DataContext = null;
                CountersList.ShowName.Content = "Ни чего не выбрано";
                return false;
            }
            // Sum, T1 to T5 and Date are separate subqueries with the same filter and order, so
            // all of them read the newest EnergyAC row on or before sdate. An account point with
            // no such row shows nulls. State, Serial and Model are scalar subqueries, and
            // PostgreSQL rejects the whole query if an account point has more than one Counter
            // row. Address walks Relation=0 parents up from Address_id and joins at most five
            // Group names, outermost first. ARRAY_TO_STRING drops null levels, so a shallower
            // address just gives a shorter string.
            CountersList.CountersList.DataContext = db.Query("select  \"Comment\", (select \"State\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"State\", \"AccountPoint\".\"id\",\r\n(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
            "(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t(select \"Name" +
            "\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select \"Name\" f" +
            "rom \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select \"Name\" fro" +
            "m \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"Name\" as \"Na" +
            "me0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n\t\t\t\t) as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
            "(select \"Model\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Model\"," +
            "\r\n(select \"Sum\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Sum\",\r\n(select \"T1\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T1\",\r\n" +
            "(select \"T2\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T2\",\r\n(select \"T3\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T3\",\r\n" +
            "(select \"T4\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T4\",\r\n(select \"T5\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T5\",\r\n" +
            "(select \"Date\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Date\",\r\n(select \"Serial\" from \"Controller\" where \"AccountPoint\".\"Controller_id\"=\"Controller\".\"id\") as \"Controller\"\r\n" +
            "from \"AccountPoint\" where \"Controller_id\"=" + ControllerId);
            // The heading shows the controller's Serial.
            CountersList.ShowName.Content = "Группа: " + id_table.Rows[0]["Serial"];
            return true;
        }

        /// <summary>
        /// Same columns as ShowControllerCounters, limited to account points that have no Element
        /// row of Type 1. Element rows carry objects into Group_Element: Type 1 is matched against
        /// AccountPoint ids here, and Type 0 against Consumer ids in ShowGroupConsumers. Always
        /// returns true.
        /// </summary>
        public bool ShowNoGroupCounters()
        {
            System.DateTime date;
            if (CountersList.ResultsDate.SelectedDate != null)
                date = (System.DateTime)CountersList.ResultsDate.SelectedDate;
            else
                date = CountersList.ResultsDate.DisplayDate;
            // Built the same way as in ShowControllerCounters, with no zero padding.
            string sdate = "'" + date.Year + "-" + date.Month + "-" + date.Day + "'";
            CountersList.CountersList.DataContext = db.Query("select  \"Comment\", (select \"State\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"State\", \"AccountPoint\".\"id\",\r\n" +
            "\t\t(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
            "(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t" +
            "(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select " +
            "\"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(selec" +
            "t \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"" +
            "Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n\t\t\t\t)" +
            " as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
            "\t\t(select \"Model\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Model\",\r\n\t\t(select \"Sum\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Sum\",\r\n" +
            "\t\t(select \"T1\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T1\",\r\n\t\t(select \"T2\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T2\",\r\n" +
            "\t\t(select \"T3\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T3\",\r\n\t\t(select \"T4\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T4\",\r\n" +
            "\t\t(select \"T5\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T5\",\r\n\t\t(select \"Date\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Date\",\r\n" +
            "\t\t(select \"Serial\" from \"Controller\" where \"AccountPoint\".\"Controller_id\"=\"Controller\".\"id\") as \"Controller\"\r\n" +
            "\tfrom \"AccountPoint\" where not exists (select * from \"Element\" where \"Object_id\"=\"AccountPoint\".\"id\" and \"Type\"=1)");
            CountersList.ShowName.Content = "Не входящие в группы";
            return true;
        }

        /// <summary>
        /// Same columns for every account point, with no filter. Always returns true.
        /// </summary>
        public bool ShowAllCounters() {
            System.DateTime date;
            if (CountersList.ResultsDate.SelectedDate != null)
                date = (System.DateTime)CountersList.ResultsDate.SelectedDate;
            else
                date = CountersList.ResultsDate.DisplayDate;
            string sdate = "'" + date.Year + "-" + date.Month + "-" + date.Day + "'";
            CountersList.CountersList.DataContext = db.Query("select  \"Comment\", (select \"State\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"State\", \"AccountPoint\".\"id\",\r\n" +
            "\t\t(select \"Name\" from \"Consumer\" where \"Consumer\".\"id\"=\"AccountPoint\".\"Consumer_id\") as \"Consumer\"," +
            "(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t(\r\n\tselect \r\n\t\t" +
            "(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t\t(select " +
            "\"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(selec" +
            "t \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t\"" +
            "Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"AccountPoint\".\"Address_id\"\r\n\t\t\t\t)" +
            " as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", (select \"Serial\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Serial\",\r\n" +
            "\t\t(select \"Model\" from \"Counter\" where \"Counter\".\"AccountPoint\"=\"AccountPoint\".\"id\") as \"Model\",\r\n\t\t(select \"Sum\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Sum\",\r\n" +
            "\t\t(select \"T1\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T1\",\r\n\t\t(select \"T2\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T2\",\r\n" +
            "\t\t(select \"T3\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T3\",\r\n\t\t(select \"T4\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T4\",\r\n" +
            "\t\t(select \"T5\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"T5\",\r\n\t\t(select \"Date\" from \"EnergyAC\" where \"EnergyAC\".\"AccountPoint\"=\"AccountPoint\".\"id\" and DATE(\"Date\")<=DATE(" + sdate + ") order by \"Date\" desc limit 1 offset 0) as \"Date\",\r\n" +
            "\t\t(select \"Serial\" from \"Controller\" where \"AccountPoint\".\"Controller_id\"=\"Controller\".\"id\") as \"Controller\"\r\n" +
            "\tfrom \"AccountPoint\"");
            CountersList.ShowName.Content = "Все счетчики";
            return true;
        }

        /// <summary>
        /// Shows the consumers of group GroupId in ConsumersList, with the group's full path as the
        /// heading. Membership is found one way for Category_id 1 and another for every other
        /// category. Returns false if the group lookup fails or the group does not exist.
        /// </summary>
        public bool ShowGroupConsumers(int GroupId)
        {
            System.Data.DataTable data = db.Query("select * from \"Group\" where \"id\"=" + GroupId);
            if (data == null)
            {
                System.Windows.MessageBox.Show("Ошибка обращения к базе данных");
                return false;
            }
            // An unknown group clears the list, so the previous group's consumers are not left on
            // screen.
            if (data.Rows.Count == 0)
            {
                ConsumersList.ConsumersList.DataContext = null;
                ConsumersList.ShowName.Content = "Ни чего не выбрано";
                return false;
            }
            // Category 1 matches consumers by address: Address_id is either the group itself or
            // any group with a Group_Group link to it. That link may have any Relation, so deeper
            // subgroups count as well as direct children.
            if (data.Rows[0]["Category_id"].ToString() == "1")
            {
                ConsumersList.ConsumersList.DataContext = db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t" +
                "(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t" +
                "\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select" +
                " \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t" +
                "\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t" +
                ") as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\" where (exists (select * from \"Group_Group\" where \"SuperGroup_id\"=" + GroupId + " and \"SubGroup_id\"=\"Address_id\")) or \"Address_id\"=" + GroupId + "");

                // The path is built by climbing direct (Relation=0) parents, one query per level,
                // and prepending each name. For example, C under B under A gives "A, B, C". Unlike
                // the Address column, this has no five-level limit; the loop stops only at a group
                // with no direct parent.
                string full_name = data.Rows[0]["Name"].ToString();
                int parent_id = GroupId;
                System.Data.DataTable parent_start = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent_id + " and \"Relation\"=0");
                while (parent_start.Rows.Count != 0)
                {
                    full_name = parent_start.Rows[0]["Name"].ToString() + ", " + full_name;
                    parent_id = Int32.Parse(parent_start.Rows[0]["SuperGroup_id"].ToString());
                    parent_start = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent_id + " and \"Relation\"=0");
                }
                ConsumersList.ShowName.Content = "Группа: " + full_name;
                return true;
            }
            // Consumers are matched through their Type 0 Element rows in Group_Element for this
            // group, whatever the Relation.
            if (data.Rows[0]["Category_id"].ToString() == "2") //Абоненты в группу входят как объекты
            {
                ConsumersList.ConsumersList.DataContext = db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t" +
                "(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t" +
                "\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select" +
                " \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t" +
                "\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t" +
                ") as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\" where \"id\" in(select \"Object_id\" from \"Element\" WHERE \"Type\"=0 AND \"id\" in (select \"Element_id\" from \"Group_Element\" WHERE \"Group_id\"=" + GroupId + "))");

                // Same path walk as in the category 1 branch.
                string full_name = data.Rows[0]["Name"].ToString();
                int parent_id = GroupId;
                System.Data.DataTable parent_start = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent_id + " and \"Relation\"=0");
                while (parent_start.Rows.Count != 0)
                {
                    full_name = parent_start.Rows[0]["Name"].ToString() + ", " + full_name;
                    parent_id = Int32.Parse(parent_start.Rows[0]["SuperGroup_id"].ToString());
                    parent_start = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + parent_id + " and \"Relation\"=0");
                }
                ConsumersList.ShowName.Content = "Группа: " + full_name;
                return true;
            }
            // Every other category selects the same consumers as the category 2 query, written as
            // EXISTS.
            ConsumersList.ConsumersList.DataContext = db.Query("select \"id\",\"Name\",(select ARRAY_TO_STRING(ARRAY[\"Name4\", \"Name3\", \"Name2\", \"Name1\", \"Name0\"],', ') from\r\n(\r\nselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",\r\n\t\t\"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\"\r\n\tfrom\r\n\t" +
                "(\r\n\tselect \r\n\t\t(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\",\r\n\t\t\"Name2\",\r\n\t\t\"Name1\",\r\n\t\t\"Name0\",\r\n\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"\r\n\tfrom\r\n\t\t(\r\n\t\tselect \r\n\t\t" +
                "\t(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\",\r\n\t\t\t\"Name1\",\r\n\t\t\t\"Name0\",\r\n\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"\r\n\t\tfrom\r\n\t\t\t(\r\n\t\t\tselect\r\n\t\t\t\t(select" +
                " \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",\r\n\t\t\t\t\"Name0\",\r\n\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"\r\n\t\t\tfrom\r\n\t\t\t\t(\r\n\t\t\t\tselect\r\n\t\t\t\t\t" +
                "\"Name\" as \"Name0\",\r\n\t\t\t\t\t(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"\r\n\t\t\t\tfrom\r\n\t\t\t\t\t\"Group\"\r\n\t\t\t\twhere\r\n\t\t\t\t\t\"id\"= \"Address_id\"\r\n\t\t\t\t" +
                ") as \"LQ0\"\r\n\t\t\t) as \"LQ2\"\r\n\t\t) as \"LQ3\"\r\n\t) as \"LQ4\"\r\n) as \"LQ5\"\r\n) as \"Address\", \"Account\", \"Contact\", \"Phone\", \"mail\", \"fax\" from \"Consumer\" where exists (select * from \"Group_Element\" where \"Group_id\"=" + GroupId + " AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"=\"Consumer\".\"id\" AND \"Type\"=0))");
            // Same path walk again, so all three branches build the heading the same way.
            string fullname = data.Rows[0]["Name"].ToString();
            int prt = GroupId;
            System.Data.DataTable parent = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + prt + " and \"Relation\"=0");
            while (parent.Rows.Count != 0)
            {
                fullname = parent.Rows[0]["Name"].ToString() + ", " + fullname;
                prt = Int32.Parse(parent.Rows[0]["SuperGroup_id"].ToString());
                parent = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + prt + " and \"Relation\"=0");
            }
            ConsumersList.ShowName.Content = "Группа: " + fullname;
            return true;
        }
    }
}
