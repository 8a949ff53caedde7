/*
 * Fills the CountersList grid with one row per account point, for either a selected group or a
 * single consumer, and sets the heading label above it. Both methods read the reporting day from
 * the ResultsDate picker, run one large query through db.Query and bind the returned DataTable
 * directly to the grid's DataContext. Each row combines several sources: the account point's
 * counter state, serial and model, its consumer's name, a comma-joined address, its controller's
 * serial, and the newest EnergyAC reading dated on or before the chosen day. Group display picks
 * one of three membership rules from the group's Category_id. It then walks Relation=0 parent
 * links upward to build the full group path for the heading.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Data;
using Npgsql;
using ReportGenerator;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Sockets;
using SLibDLLLib;



namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, ISLIBEventLogger
    {
        /// <summary>
        /// Returns true once the grid and heading are filled, and false when the group lookup
        /// returns null or finds no row. Category_id 1 selects account points by address, 2 selects
        /// them through consumer elements, and any other value selects them through account point
        /// elements. Every branch then builds the heading by the same upward walk.
        /// </summary>
        public bool ShowGroupCounters(int GroupId)
        {
            // The picked day takes priority. With nothing picked, the day the calendar is
            // currently showing is used instead, so the query always has a date to compare
            // against.
            DateTime cTime;
            if (CountersList.ResultsDate.SelectedDate == null) cTime = CountersList.ResultsDate.DisplayDate;
            else cTime = (DateTime)CountersList.ResultsDate.SelectedDate;
            // Builds a quoted SQL literal in year-month-day order with no zero padding, so month 3
            // and day 7 end in "-3-7". The query wraps it in DATE() and compares against
            // DATE("Date"), so readings at any time of day on the chosen day still count.
            String searchDate = "'" + cTime.Year + "-" + cTime.Month + "-" + cTime.Day + "'";
            // Only the first returned row is read later, for its Name and Category_id.
            DataTable Result=db.Query("select * from \"Group\" where \"id\"="+GroupId);
            // A null table is treated as a failed database call. The method returns before
            // touching DataContext, so the grid keeps whatever it showed before.
            if (Result == null) { MessageBox.Show("Ошибка обращения к базе данных"); return false; }
            // An unknown group id clears the grid and shows a placeholder heading, so rows from an
            // earlier selection are not left on screen.
            if (Result.Rows.Count == 0) 
            {
                CountersList.CountersList.DataContext = null;
                CountersList.ShowName.Content = "Ни чего не выбрано";
                return false;
            };
            // Category_id is compared as text, which works whatever numeric type the column has.
            // For this category, the list holds account points whose Address_id is this group, or
            // any group linked directly under it in Group_Group as a SubGroup. That membership
            // test looks one link deep and does not filter on Relation. Each Counter and
            // Controller subquery is scalar, so PostgreSQL needs at most one matching row per
            // account point. Each EnergyAC subquery takes the latest reading up to searchDate; if
            // none exists, those columns are null.
            if (Result.Rows[0]["Category_id"].ToString() == "1")
            {
                // The Address column climbs from the point's address group through up to five
                // levels of Group_Group parents. Every step requires Relation=0.
                // ARRAY_TO_STRING drops NULL names, so a chain
                // that is only two groups deep gives "Parent, Group" rather than empty slots.
                // Names above the fifth level are cut off.
                CountersList.CountersList.DataContext = db.Query(@"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
	(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
	(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
	(select ""Sum"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Sum"",
	(select ""T1"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T1"",
	(select ""T2"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T2"",
	(select ""T3"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T3"",
	(select ""T4"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T4"",
	(select ""T5"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T5"",
	(select ""Date"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Date"",
	(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where (exists (select * from ""Group_Group"" where ""SuperGroup_id""=" + GroupId + @" and ""SubGroup_id""=""Address_id"")) or ""Address_id""="+GroupId);

                // The heading path starts with this group's own name and grows leftwards, one
                // parent at a time.
                String name = Result.Rows[0]["Name"].ToString();
                int curId = GroupId;
                // Looks up the Relation=0 parent of curId together with that parent's name. Only
                // the first returned row is followed, even if several match.
                DataTable parent = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId + @" and ""Relation""=0");
                // The walk stops at a group with no Relation=0 parent, so the heading reads root
                // first. For example, parents A then B above group C give "A, B, C". Unlike the
                // Address column, this walk has no five-level limit.
                while (parent.Rows.Count != 0) 
                {
                    name = parent.Rows[0]["Name"].ToString() + ", " + name;
                    // SuperGroup_id is taken as an object, converted to text and parsed. The query
                    // that follows then climbs one level further from that id.
                    curId = int.Parse(parent.Rows[0]["SuperGroup_id"].ToString());
                    // This query text matches the one before the loop, so the two must be changed
                    // together.
                    parent = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as  ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId + @" and ""Relation""=0");
                }; 
                // The finished path is shown with the same prefix in all three branches.
                CountersList.ShowName.Content = "Группа: "+name;
                return true;
            };
            // Consumer groups: Group_Element links this group to Element rows. Elements with Type
            // 0 hold a consumer id in Object_id, and every account point belonging to those
            // consumers is listed. The columns and the date rule are the same as in the address
            // branch.
            if (Result.Rows[0]["Category_id"].ToString() == "2")
            {
                CountersList.CountersList.DataContext = db.Query(@"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
(select ""Sum"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Sum"",
(select ""T1"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T1"",
(select ""T2"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T2"",
(select ""T3"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T3"",
(select ""T4"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T4"",
(select ""T5"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T5"",
(select ""Date"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id""  and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Date"",
(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where ""Consumer_id"" in(
select ""Object_id"" from ""Element"" WHERE ""Type""=0 AND ""id"" in (select ""Element_id"" from ""Group_Element"" WHERE ""Group_id""="+GroupId+@")
);");
                // This is the same upward walk as in the address branch. A change to the heading
                // format has to be made in all three copies in this method.
                String name = Result.Rows[0]["Name"].ToString();
                int curId = GroupId;
                DataTable parent = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId + @" and ""Relation""=0");
                while (parent.Rows.Count != 0)
                {
                    // Each parent's name is prepended with a comma and a space, the same separator
                    // the Address column uses.
                    name = parent.Rows[0]["Name"].ToString() + ", " + name;
                    curId = int.Parse(parent.Rows[0]["SuperGroup_id"].ToString());
                    parent = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as  ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId + @" and ""Relation""=0");
                };
                CountersList.ShowName.Content = "Группа: " + name;
                return true;
            };
            // Any other Category_id lands here, because the two earlier branches have already
            // returned. The account points are members themselves: a point is listed when an
            // Element of Type 1 has its id as Object_id and that element appears in Group_Element
            // for this group.
            CountersList.CountersList.DataContext = db.Query(@"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
	(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
	(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
	(select ""Sum"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""Sum"",
	(select ""T1"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""T1"",
	(select ""T2"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""T2"",
	(select ""T3"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""T3"",
	(select ""T4"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""T4"",
	(select ""T5"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""T5"",
	(select ""Date"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @")  order by ""Date"" desc limit 1 offset 0) as ""Date"",
	(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where exists (select * from ""Group_Element"" where ""Group_id""="+GroupId+" AND \"Element_id\" IN (SELECT \"id\" FROM \"Element\" WHERE \"Object_id\"=\"AccountPoint\".\"id\" AND \"Type\"=1))");

            // C# would reject reusing the names name, curId and parent here, because those names
            // are already declared in nested blocks of the same method; hence the 1 suffix.
            String name1 = Result.Rows[0]["Name"].ToString();
            int curId1 = GroupId;
            DataTable parent1 = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId1 + @" and ""Relation""=0");
            // Walks Relation=0 parents up to a group that has none, exactly as the two branches
            // above do.
            while (parent1.Rows.Count != 0)
            {
                name1 = parent1.Rows[0]["Name"].ToString() + ", " + name1;
                curId1 = int.Parse(parent1.Rows[0]["SuperGroup_id"].ToString());
                // Climbs one more level from the parent just found. This query text must stay in
                // step with the one before the loop.
                parent1 = db.Query(@"select ""SuperGroup_id"", (select ""Name"" from ""Group"" where ""id""=""Group_Group"".""SuperGroup_id"") as  ""Name"" from ""Group_Group"" where ""SubGroup_id""=" + curId1 + @" and ""Relation""=0");
            };
            CountersList.ShowName.Content = "Группа: " + name1;
            return true;
        }

        /// <summary>
        /// Lists every account point whose Consumer_id equals ConsumerId, with the same columns and
        /// date rule as ShowGroupCounters. Returns false when the consumer lookup returns null or
        /// finds no row, and true otherwise.
        /// </summary>
        public bool ShowConsumerCounters(int ConsumerId)
        {
            // Only the Name of the first row is used later, for the heading.
            DataTable Result = db.Query("select * from \"Consumer\" where \"id\"=" + ConsumerId);
            if (Result == null) { MessageBox.Show("Ошибка обращения к базе данных"); return false; }
            // An unknown consumer clears the grid and shows the same placeholder heading that
            // ShowGroupCounters uses.
            if (Result.Rows.Count == 0)
            {
                CountersList.CountersList.DataContext = null;
                CountersList.ShowName.Content = "Ни чего не выбрано";
                return false;
            };
            // Here the date is read after the lookup checks, the reverse of ShowGroupCounters. The
            // picker is only read, never changed, so the order does not affect the outcome.
            DateTime cTime;
            if (CountersList.ResultsDate.SelectedDate == null) cTime = CountersList.ResultsDate.DisplayDate;
            else cTime = (DateTime)CountersList.ResultsDate.SelectedDate;
            // Same unpadded year-month-day literal as in ShowGroupCounters, compared by day only.
            String searchDate = "'" + cTime.Year + "-" + cTime.Month + "-" + cTime.Day + "'";
            // The consumer filter is a direct column match, so no Group_Group or Group_Element
            // link is consulted. The Consumer column in every row therefore repeats this
            // consumer's name. Address, counter, controller and EnergyAC columns are built exactly
            // as in the group queries.
            CountersList.CountersList.DataContext = db.Query(@"select  ""Comment"", (select ""State"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""State"", ""AccountPoint"".""id"",
(select ""Name"" from ""Consumer"" where ""Consumer"".""id""=""AccountPoint"".""Consumer_id"") as ""Consumer"",(select ARRAY_TO_STRING(ARRAY[""Name4"", ""Name3"", ""Name2"", ""Name1"", ""Name0""],', ') from
(
select 
		(select ""Name"" from ""Group"" where ""id""=""L3"") as ""Name4"",
		""Name3"",
		""Name2"",
		""Name1"",
		""Name0""
	from
	(
	select 
		(select ""Name"" from ""Group"" where ""id""=""L2"") as ""Name3"",
		""Name2"",
		""Name1"",
		""Name0"",
		(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L2"" and ""Relation""=0) as ""L3""
	from
		(
		select 
			(select ""Name"" from ""Group"" where ""id""=""L1"") as ""Name2"",
			""Name1"",
			""Name0"",
			(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L1"" and ""Relation""=0) as ""L2""
		from
			(
			select
				(select ""Name"" from ""Group"" where ""id""=""L0"") AS ""Name1"",
				""Name0"",
				(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""L0"" and ""Relation""=0) as ""L1""
			from
				(
				select
					""Name"" as ""Name0"",
					(select ""SuperGroup_id"" from ""Group_Group"" where ""SubGroup_id""=""id"" and ""Relation""=0) as ""L0""
				from
					""Group""
				where
					""id""= ""AccountPoint"".""Address_id""
				) as ""LQ0""
			) as ""LQ2""
		) as ""LQ3""
	) as ""LQ4""
) as ""LQ5""
) as ""Address"", (select ""Serial"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Serial"",
(select ""Model"" from ""Counter"" where ""Counter"".""AccountPoint""=""AccountPoint"".""id"") as ""Model"",
(select ""Sum"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Sum"",
(select ""T1"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T1"",
(select ""T2"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T2"",
(select ""T3"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T3"",
(select ""T4"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T4"",
(select ""T5"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""T5"",
(select ""Date"" from ""EnergyAC"" where ""EnergyAC"".""AccountPoint""=""AccountPoint"".""id"" and DATE(""Date"")<=DATE(" + searchDate + @") order by ""Date"" desc limit 1 offset 0) as ""Date"",
(select ""Serial"" from ""Controller"" where ""AccountPoint"".""Controller_id""=""Controller"".""id"") as ""Controller""
from ""AccountPoint"" where ""Consumer_id""=" + ConsumerId);
            // The heading uses the consumer's own name with the same prefix as the group headings
            // and no parent path. String concatenation turns the DataRow value into text.
            CountersList.ShowName.Content = "Группа: " + Result.Rows[0]["Name"];
            return true;
        }
    }
}
