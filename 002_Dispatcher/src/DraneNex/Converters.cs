/*
 * WPF value converters that turn raw database or device values into display text or icon URIs for
 * data-bound views. Each reads value.ToString() and then does one of three things: it maps the
 * value through a fixed switch, it reformats it, or, in the two group converters, it queries the
 * Group and Group_Group tables through the PGDB held in a public db field. For those two, db has
 * to be assigned before binding. Group paths are built by following Relation=0 rows from
 * SubGroup_id up to SuperGroup_id, and nothing converts back.
 */
using System;
using System.Linq;
using System.Windows.Data;
using ReportGenerator;
using System.Data;

namespace DraneNex
{
    [ValueConversion(typeof(String), typeof(String))]
    public class MyAddressConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Must be set before the first Convert call; it is used without a null check to run the
        /// ancestry query.
        /// </summary>
        public PGDB db;

        public MyAddressConverter()
        {
            
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string avlstr = value.ToString();

            // The text is expected to hold an id, then '(' and a suffix: "12 (abc)" gives idstr
            // "12 " and otherstr "(abc)", with the parenthesis kept as part of the suffix.
            int j = avlstr.IndexOf("(");
            string idstr = avlstr.Substring(0, j);
            string otherstr = avlstr.Substring(j, avlstr.Length - j);

            long id;
            // Text whose prefix is not a whole number, such as "x (abc)", is shown unchanged and
            // no query runs.
            if (!long.TryParse(idstr.Trim(), out id)) return avlstr;

            // Nested subqueries climb the hierarchy one level per layer. The innermost layer takes
            // the group's own Name as Name0 and its Relation=0 parent id as L0, and each outer
            // layer resolves the previous parent's name and looks up the next parent, reaching at
            // most four ancestors. Columns come back ordered from the highest ancestor (Name4)
            // down to the group itself (Name0), and missing levels are NULL.
            DataTable dt = db.Query("select " +
		"(select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\"," +
		"\"Name3\"," +
		"\"Name2\"," +
		"\"Name1\"," +
		"\"Name0\"" +
	"from" +
	"(" +
	"select " +
		"(select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\"," +
		"\"Name2\"," +
		"\"Name1\"," +
		"\"Name0\"," +
		"(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"" +
	"from" +
		"(" +
		"select " +
			"(select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\"," +
			"\"Name1\"," +
			"\"Name0\"," +
			"(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"" +
		"from" +
			"(" +
			"select" +
				"(select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\"," +
				"\"Name0\"," +
				"(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"" +
			"from" +
				"(" +
				"select" +
					"\"Name\" as \"Name0\"," +
					"(select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"" +
				"from" +
					"\"Group\"" +
				"where" +
					"\"id\"=" + id +
				") as \"LQ0\"" +
			") as \"LQ2\"" +
		") as \"LQ3\"" +
	") as \"LQ4\"");

            string retstr = "";
            
            // Row 0 is read directly, so the id must exist in Group. NULL columns become empty
            // strings through DBNull.ToString and are skipped together with their separator.
            string groupStr = dt.Rows[0][0].ToString();
            if (groupStr != "") retstr += groupStr + ", ";
            
            groupStr = dt.Rows[0][1].ToString();
            if (groupStr != "") retstr += groupStr + ", ";

            groupStr = dt.Rows[0][2].ToString();
            if (groupStr != "") retstr += groupStr + ", ";

            groupStr = dt.Rows[0][3].ToString();
            if (groupStr != "") retstr += groupStr + ", ";

            groupStr = dt.Rows[0][4].ToString();
            // The last name gets no trailing separator: with Name4 and Name3 NULL, Name2
            // "Building", Name1 "Floor" and Name0 "Room", the result is "Building, Floor, Room".
            if (groupStr != "") retstr += groupStr;

            // A suffix of two characters or fewer, such as an empty "()", is dropped; "(abc)"
            // makes the result "Building, Floor, Room (abc)".
            if (otherstr.Length > 2) retstr += " " + otherstr;
            
            return retstr;
        }

        /// <summary>
        /// Returns null, which makes the binding one-way; every converter in this file does the
        /// same.
        /// </summary>
        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(String), typeof(String))]
    public class MyEmptyMeasureConverter : System.Windows.Data.IValueConverter
    {

        public MyEmptyMeasureConverter()
        {

        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // "-1" is checked before parsing so that it shows as blank instead of falling into the
            // near-zero rule below.
            string retstr = value.ToString();
            if (retstr == "-1") return "";
            try
            {
                // Parsed with the current culture. Any value below 0.00001, negatives included,
                // shows as "0.0", so "0.000001" and "-3" both give "0.0". Text that fails to parse
                // is returned as it is, because the exception is swallowed.
                float f = float.Parse(retstr);
                if (f < 0.00001) return "0.0";
            }
            catch (Exception)
            { }

            return retstr;
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(String), typeof(String))]
    public class MyDateConverter : System.Windows.Data.IValueConverter
    {
        public MyDateConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string retstr = value.ToString();
            // An empty string, which is also what a DBNull value yields, stays empty. Any other
            // text must parse as a date under the current culture, or DateTime.Parse throws.
            if (retstr == "") return "";

            DateTime tmp = DateTime.Parse(retstr);

            // Produces day.month.year hours:minutes:seconds with zero padding and a 24-hour clock,
            // whatever the culture argument says.
            retstr = string.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}",
                                    tmp.Day, tmp.Month, tmp.Year, tmp.Hour, tmp.Minute, tmp.Second);

            return retstr;
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(String), typeof(String))]
    public class DeviceTypeConverter : System.Windows.Data.IValueConverter
    {
        public DeviceTypeConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The code is matched as exact text, so "07" or " 7" gets the default label. "6" maps
            // to an empty string, and unlisted codes such as "8" or anything from "52" to "100"
            // also get the default label.
            string tmpstr = value.ToString();
            switch (tmpstr)
            {
                case "0":
                    return "Не определенно";
                case "1":
                    return "Мираж T4";
                case "2":
                    return "Мираж С4";
                case "3":
                    return "Мираж M8";
                case "4":
                    return "Мираж GSM-S (ВЭРС24)";
                case "5":
                    return "Мираж GSM-T (ВЭРС1)";
                case "6":
                    return "";
                case "7":
                    return "Панель КП-08";
                case "9":
                    return "СТМ";
                case "10":
                    return "СМКУ";
                case "11":
                    return "Мираж УСПД";
                case "12":
                    return "ОТК";
                case "13":
                    return "DTMF Reciever";
                case "14":
                    return "Панель КП-08-1";
                case "15":
                    return "Панель КП-08-2";
                case "16":
                    return "Линейный концентратор";
                case "17":
                    return "Система \"Сибирь-100\"";
                case "18":
                    return "Сотовый терминал CDMA (Flying)";
                case "19":
                    return "Сотовый терминал GSM (TR800)";
                case "20":
                    return "Сотовый терминал GSM (SIM300)";
                case "21":
                    return "Радио-модуль";
                case "22":
                    return "Конвертор протоколов \"Стрелец\"";
                case "23":
                    return "Система телемеханики \"Водозабор\"";
                case "24":
                    return "Мираж-CDMA-M8";
                case "25":
                    return "Мираж-HDD";
                case "26":
                    return "Сотовый терминал GSM (TM2)";
                case "27":
                    return "Мираж-SD-01";
                case "28":
                    return "Отладочная плата ARM";
                case "29":
                    return "СТМ (модуль ОЕМ)";
                case "30":
                    return "Ethernet (модуль ОЕМ)";
                case "31":
                    return "Сотовый терминал Sibir-CDMA (WM6615)";
                case "32":
                    return "Мираж-GSM-A4";
                case "33":
                    return "СМКУ-02 (Универсал)";
                case "34":
                    return "Light Device";
                case "35":
                    return "СМКУ-02 (Профессионал)";
                case "36":
                    return "СТМ-02 (пультовая часть)";
                case "37":
                    return "Мираж-GSM-M8-02";
                case "38":
                    return "Мираж-GSM-M4-02";
                case "39":
                    return "Мираж-KD-01";
                case "40":
                    return "Мираж-CDMA-M8-02";
                case "41":
                    return "Мираж-CDMA-M4-02";
                case "42":
                    return "Сибирь \"Терминал GSM (Wismo218)\"";
                case "43":
                    return "Мираж-GSM-T4-02";
                case "44":
                    return "Мираж-CDMA-T4-02";
                case "45":
                    return "Транскодер";
                case "46":
                    return "Мираж-GSM-M4-03";
                case "47":
                    return "Мираж-KTS-01";
                case "48":
                    return "Мираж-GSM-A4-03";
                case "49":
                    return "Мираж-КД-02";
                case "50":
                    return "Мираж-SD-02";
                case "51":
                    return "Мираж-GSM-M8-03";
                case "101":
                    return "Мираж-GSM-L4";

                default:
                    return "Неизвестно";
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(String), typeof(String))]
    public class TaskActivationConverter : System.Windows.Data.IValueConverter
    {
        public TaskActivationConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string tmpstr = value.ToString();
            // Only "0", "1" and "2" have labels; anything else gets the default.
            switch (tmpstr)
            {
                case "0":
                    return "Немедленно";
                case "1":
                    return "При подключении";
                case "2":
                    return "По времени";

                default:
                    return "Неизвестно";
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class TaskTargetConverter : System.Windows.Data.IValueConverter
    {
        public TaskTargetConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string tmpstr = value.ToString();
            // Codes ten apart share a label: "0" and "10" read the same, and likewise 1/11 and
            // 2/12, so the added ten never shows in the cell.
            switch (tmpstr)
            {
                case "0": case "10":
                    return "Индивидуальное";
                case "1": case "11":
                    return "Групповое";
                case "2": case "12":
                    return "Глобальное";

                default:
                    return "Неизвестно";
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class TaskMeasureConverter : System.Windows.Data.IValueConverter
    {
        public TaskMeasureConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string tmpstr = value.ToString();
            // Matching is exact and case-sensitive, so "current" gets the default label. The keys
            // include measurement names as well as command names such as UpdateFirmware and
            // Restart.
            switch (tmpstr)
            {
                case "Current":
                    return "Ток";
                case "EnergyAC":
                    return "Активная энергия потребленная";
                case "EnergyAT":
                    return "Активная энергия отданная";
                case "EnergyRC":
                    return "Реактивная энергия потребленная";
                case "EnergyRT":
                    return "Реактивная энергия отданная";
                case "Frequency":
                    return "Частота";
                case "PowerAC":
                    return "Активная мощность";
                case "PowerRC":
                    return "Реактивная мощность";
                case "ProfileAC":
                    return "Профиль активной нагрузки";
                case "ProfileRC":
                    return "Профиль реактивной нагрузки";
                case "Voltage":
                    return "Напряжение";
                case "UpdateFirmware":
                    return "Обновление ПО";
                case "Restart":
                    return "Рестарт";
                case "ReadConfig":
                    return "Чтение конфигурации";
                case "WriteConfig":
                    return "Запись конфигурации";
                case "ReadCRUCables":
                    return "Чтение конфигурации ПКП и шлейфов";
                default:
                    return "Неизвестно";
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class GroupNameConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Must be assigned before binding; every non-empty, non-zero value runs at least two
        /// queries through it.
        /// </summary>
        public PGDB db;

        public GroupNameConverter()
        {
        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string tmpstr = value.ToString();

            // Empty text and id 0 both mean no group, so the cell is left blank and the database
            // is not touched.
            if (tmpstr == "") return "";
            if (tmpstr == "0") return "";

            // Throws on non-numeric text before any query is built, so only whole numbers reach
            // the SQL below.
            int tmpN = int.Parse(tmpstr);

            DataTable dt = db.Query("SELECT \"Name\" FROM \"Group\" WHERE \"id\"=" + tmpstr);
            // An id with no Group row is shown as an error text instead of throwing.
            if (dt.Rows.Count == 0) return "не верный идентификатор";
            string retstr = dt.Rows[0][0].ToString();

            // Fetches the Relation=0 parent of the current group together with that parent's name
            // in a single query.
            DataTable dtP = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" " +
                                    "from \"Group_Group\" where \"SubGroup_id\"=" + tmpN + " and \"Relation\"=0");
            // Each pass prepends the parent's name and moves up to that parent, with no depth
            // limit, unlike MyAddressConverter. The loop stops when a group has no Relation=0
            // parent row, and only the first row is followed if there are several. Room (7) under
            // Floor under Building gives "Building, Floor, Room".
            while (dtP.Rows.Count != 0)
            {
                retstr = dtP.Rows[0]["Name"].ToString() + ", " + retstr;
                tmpN = int.Parse(dtP.Rows[0]["SuperGroup_id"].ToString());
                dtP = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" " +
                                    "from \"Group_Group\" where \"SubGroup_id\"=" + tmpN + " and \"Relation\"=0");
            }
            return retstr;
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class MyStateConverter : System.Windows.Data.IValueConverter
    {
           /// <summary>
           /// Each converter instance builds these Uri objects once and returns the same objects on
           /// every call.
           /// </summary>
           Uri Unknown = new Uri("/Resources/Unknown.ico", UriKind.RelativeOrAbsolute);
           Uri Offline = new Uri("/Resources/Offline.ico", UriKind.RelativeOrAbsolute);
           Uri OfflineError = new Uri("/Resources/OfflineError.ico", UriKind.RelativeOrAbsolute);
           Uri Online = new Uri("/Resources/Online.ico", UriKind.RelativeOrAbsolute);
           Uri OnlineError = new Uri("/Resources/OnlineError.ico", UriKind.RelativeOrAbsolute);

        public MyStateConverter()
        {

        }

        // Convert from the source object to the target object
        public object Convert(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {

            string retstr = value.ToString();
            // Codes 0–3 and 16–19 form two parallel sets. 1 gives the plain offline icon and 16/17
            // the plain online icon, while 2/3 and 18/19 give the matching error icons. 0 and any
            // unlisted code fall back to the unknown icon.
            switch (retstr )
            {
                case "0":
                    return Unknown;
                case "1":
                    return Offline;
                case "2":
                    return OfflineError;
                case "3":
                    return OfflineError;
                case "16":
                    return Online;
                case "17":
                    return Online;
                case "18":
                    return OnlineError;
                case "19":
                    return OnlineError;
                default:
                    return Unknown;
            }
        }

        public object ConvertBack(
            object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
