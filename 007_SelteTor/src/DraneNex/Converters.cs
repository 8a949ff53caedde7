/*
 * WPF one-way value converters that turn raw database values into display text. A group id becomes
 * a comma-separated chain of group names, a measurement string is blanked or clamped, a date
 * string is reformatted, and a numeric device type code becomes a name. Each Convert works on
 * value.ToString(), so a null value throws before any conversion happens. Every ConvertBack
 * returns null, so these converters only suit bindings that never write back. MyAddressConverter
 * alone needs outside state: its db field must be assigned before the first conversion.
 */
using System;
using System.Windows.Data;
using System.Data;
using ReportGenerator;

namespace DraneNex
{
    [ValueConversion(typeof(string), typeof(string))]    
    public class MyAddressConverter : IValueConverter
    {
        public PGDB db;
        public MyAddressConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is expected as a numeric group id followed by '(' and a suffix. Without
            // '(', IndexOf gives -1 and Substring throws; a non-numeric prefix makes int.Parse
            // throw.
            string temp = value.ToString();
            int k = temp.IndexOf("(");
            string id = temp.Substring(0, k);
            // cmpId keeps the '(' itself, so "15(ab)" splits into id "15" and cmpId "(ab)".
            string cmpId = temp.Substring(k, temp.Length - k);

            // The nested selects climb Group_Group links with Relation 0 from the group up through
            // at most four ancestors. They produce one row whose columns run from the highest
            // ancestor (Name4) down to the group itself (Name0). A missing ancestor yields NULL
            // for its level and every level above it. The id goes into the SQL text as a parsed
            // int.
            DataTable dt = db.Query(@"select 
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
					    ""id""=" + int.Parse(id) + @"
				    ) as ""LQ0""
			    ) as ""LQ2""
		    ) as ""LQ3""
	    ) as ""LQ4""");

            string res = "";

            // Null columns come back as DBNull, whose ToString is empty, so missing levels are
            // skipped. For example, a group Room under Building under City gives NULL, NULL, City,
            // Building, Room and the result "City, Building, Room". Rows[0] requires that the
            // group id exists.
            string tempDt = dt.Rows[0][0].ToString();
            if (tempDt != "") res += tempDt + ", ";
            tempDt = dt.Rows[0][1].ToString();
            if (tempDt != "") res += tempDt + ", ";
            tempDt = dt.Rows[0][2].ToString();
            if (tempDt != "") res += tempDt + ", ";
            tempDt = dt.Rows[0][3].ToString();
            if (tempDt != "") res += tempDt + ", ";
            tempDt = dt.Rows[0][4].ToString();
            // Name0 is the last part, so it gets no trailing separator.
            if (tempDt != "") res += tempDt; 
            
            // A suffix of two characters or fewer, such as "()", is dropped; "(ab)" is appended
            // after a space.
            if (cmpId.Length > 2) res += " " + cmpId;
            return res;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class MyEmptyMeasureConverter : IValueConverter
    {
        public MyEmptyMeasureConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string temp = value.ToString();
            // The sentinel -1 is compared as exact text and shows as blank; "-1.0" does not match
            // and falls through to the clamp below.
            if (temp == "-1")
                return "";
            try
            {
                // float.Parse uses the current thread culture, not the culture argument. Any value
                // below 0.00001, negatives such as -0.5 included, displays as "0.0".
                float res = float.Parse(temp);
                if (res < 0.00001)
                    return "0.0";
            }
            catch (Exception)
            {
            }
            // Text that fails to parse, and any value at or above the threshold, is returned as
            // given rather than reformatted, so "3.20" stays "3.20".
            return temp;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class MyDateConverter : IValueConverter
    {
        public MyDateConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string temp = value.ToString();
            // Empty text shows as blank; any other text that DateTime.Parse cannot read throws.
            if (temp == "")
                return "";                
            DateTime dt = DateTime.Parse(temp);
            // Day-first, zero-padded, 24-hour form: day 5, month 3, time 9:07:03 becomes
            // "05.03.<four-digit year> 09:07:03".
            string res = string.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}",
                    dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second);
            return res;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class DeviceTypeConverter : IValueConverter
    {
        public DeviceTypeConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string temp = value.ToString();
            // Matching is on the exact string, so " 7" or "07" fall to the default. Code 6 maps to
            // an empty name. Codes absent from the list, such as 8 or 52 to 100, get the fallback
            // label.
            switch (temp)
            {
                case "0": return "Не определенно";
                case "1": return "Мираж T4";
                case "2": return "Мираж С4";
                case "3": return "Мираж M8";
                case "4": return "Мираж GSM-S (ВЭРС24)";
                case "5": return "Мираж GSM-T (ВЭРС1)";
                case "6": return "";
                case "7": return "Панель КП-08";
                case "9": return "СТМ";
                case "10": return "СМКУ";
                case "11": return "Мираж УСПД";
                case "12": return "ОТК";
                case "13": return "DTMF Reciever";
                case "14": return "Панель КП-08-1";
                case "15": return "Панель КП-08-2";
                case "16": return "Линейный концентратор";
                case "17": return "Система \"Сибирь-100\"";
                case "18": return "Сотовый терминал CDMA (Flying)";
                case "19": return "Сотовый терминал GSM (TR800)";
                case "20": return "Сотовый терминал GSM (SIM300)";
                case "21": return "Радио-модуль";
                case "22": return "Конвертор протоколов \"Стрелец\"";
                case "23": return "Система телемеханики \"Водозабор\"";
                case "24": return "Мираж-CDMA-M8";
                case "25": return "Мираж-HDD";
                case "26": return "Сотовый терминал GSM (TM2)";
                case "27": return "Мираж-SD-01";
                case "28": return "Отладочная плата ARM";
                case "29": return "СТМ (модуль ОЕМ)";
                case "30": return "Ethernet (модуль ОЕМ)";
                case "31": return "Сотовый терминал Sibir-CDMA (WM6615)";
                case "32": return "Мираж-GSM-A4";
                case "33": return "СМКУ-02 (Универсал)";
                case "34": return "Light Device";
                case "35": return "СМКУ-02 (Профессионал)";
                case "36": return "СТМ-02 (пультовая часть)";
                case "37": return "Мираж-GSM-M8-02";
                case "38": return "Мираж-GSM-M4-02";
                case "39": return "Мираж-KD-01";
                case "40": return "Мираж-CDMA-M8-02";
                case "41": return "Мираж-CDMA-M4-02";
                case "42": return "Сибирь \"Терминал GSM (Wismo218)\"";
                case "43": return "Мираж-GSM-T4-02";
                case "44": return "Мираж-CDMA-T4-02";
                case "45": return "Транскодер";
                case "46": return "Мираж-GSM-M4-03";
                case "47": return "Мираж-KTS-01";                
                case "48": return "Мираж-GSM-A4-03";
                case "49": return "Мираж-КД-02";
                case "50": return "Мираж-SD-02";
                case "51": return "Мираж-GSM-M8-03";
                case "101": return "Мираж-GSM-L4";
                default: return "Неизвестно";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
