/*
 * Turns a group id into its full group path for display. It reads the group's name, then keeps
 * looking up that group's Relation=0 parent in Group_Group and puts the parent's name in front
 * with ", ". It stops at the first group that has no such parent. Empty input and "0" give an
 * empty string, and an id with no Group row gives a fixed error text. The db field must be set
 * before the first Convert call.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Data;


namespace DraneNex
{
    public class GroupNameConverter : IValueConverter
    {
        public ReportGenerator.PGDB db;

        public object Convert(object value, Type targetType, 
                              object parameter, CultureInfo culture)
        {
            string s = (string)value.ToString();

            if(s == "")
                return "";

            if (s == "0")
                return "";

            int val = int.Parse((string)value.ToString());

            DataTable dt = db.Query("SELECT \"Name\" FROM \"Group\" WHERE \"id\"=" + s);

            if (dt.Rows.Count == 0)
                return "не верный идентификатор";


            string groupName = dt.Rows[0][0].ToString();
            // Example: group 7 "Flat 3" has parent 5 "House 1", and 5 has parent 2 "Street", which
            // has no parent. The result is "Street, House 1, Flat 3".
            dt = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + val + " and \"Relation\"=0");
            while (dt.Rows.Count != 0)
            {
                groupName = dt.Rows[0]["Name"].ToString() + ", " + groupName;
                val = int.Parse(dt.Rows[0]["SuperGroup_id"].ToString());
                dt = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + val + " and \"Relation\"=0");
            }

            return groupName;
        }


        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
