/*
 * WPF value converters and a header adorner turn raw bound values into display text, icons or a
 * sort arrow. Most converters match the value's string form against fixed codes and return a
 * fallback text for anything unmatched. MyAddressConverter and GroupNameConverter instead query a
 * PGDB to build a parent-first chain of group names from Group_Group rows with Relation=0. Every
 * converter's ConvertBack returns null, so bindings through them work one way only. Each Convert
 * calls ToString on the value, so a null value throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ReportGenerator;
using System.Data;

namespace RenvaTec
{
	/// <summary>
	/// Возвращает имя группы и перед ним вышестоящие
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class MyAddressConverter : IValueConverter
	{
		/// <summary>
		/// Not set by the constructor; the caller must assign it before the first Convert, or the
		/// query call throws.
		/// </summary>
		public PGDB db;

		public MyAddressConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// The value is expected as a group id followed by a parenthesised address. For example
			// "12 (A B)" splits into "12 " and "(A B)".
			string stringValue = ((value)).ToString();
			int spaceIndex = stringValue.IndexOf("(");
			// If the text has no "(", IndexOf returns -1 and Substring throws.
			string groupId = stringValue.Substring(0, spaceIndex);
			string addr = stringValue.Substring(spaceIndex, stringValue.Length - spaceIndex);
			long groupIdValue;
			// Trim removes the space before "(". Non-numeric id text yields an empty string
			// without querying.
			if (!long.TryParse(groupId.Trim(), out groupIdValue))
				return "";
			// Nested subqueries climb up to four levels of Group_Group above the group. Name0 is
			// the group itself and Name4 is the highest ancestor. Every level filters on
			// Relation=0.
			string sQuery = "select ";
			sQuery = sQuery + " (select \"Name\" from \"Group\" where \"id\"=\"L3\") as \"Name4\",";
			sQuery = sQuery + " \"Name3\",";
			sQuery = sQuery + " \"Name2\",";
			sQuery = sQuery + " \"Name1\",";
			sQuery = sQuery + " \"Name0\"";
			sQuery = sQuery + " from";
			sQuery = sQuery + " (";
			sQuery = sQuery + " select ";
			sQuery = sQuery + "  (select \"Name\" from \"Group\" where \"id\"=\"L2\") as \"Name3\", ";
			sQuery = sQuery + "  \"Name2\",";
			sQuery = sQuery + "  \"Name1\",";
			sQuery = sQuery + "  \"Name0\",";
			sQuery = sQuery + "  (select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L2\" and \"Relation\"=0) as \"L3\"";
			sQuery = sQuery + " from ";
			sQuery = sQuery + " (";
			sQuery = sQuery + " select ";
			sQuery = sQuery + "  (select \"Name\" from \"Group\" where \"id\"=\"L1\") as \"Name2\", ";
			sQuery = sQuery + "  \"Name1\",";
			sQuery = sQuery + "  \"Name0\",";
			sQuery = sQuery + "  (select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L1\" and \"Relation\"=0) as \"L2\"";
			sQuery = sQuery + "  from";
			sQuery = sQuery + " (";
			sQuery = sQuery + "  select";
			sQuery = sQuery + "   (select \"Name\" from \"Group\" where \"id\"=\"L0\") AS \"Name1\",";
			sQuery = sQuery + "   \"Name0\",";
			sQuery = sQuery + "   (select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"L0\" and \"Relation\"=0) as \"L1\"";
			sQuery = sQuery + "  from";
			sQuery = sQuery + "  (";
			sQuery = sQuery + "  select";
			sQuery = sQuery + "   \"Name\" as \"Name0\",";
			sQuery = sQuery + "   (select \"SuperGroup_id\" from \"Group_Group\" where \"SubGroup_id\"=\"id\" and \"Relation\"=0) as \"L0\"";
			sQuery = sQuery + "  from";
			sQuery = sQuery + "   \"Group\"";
			sQuery = sQuery + "  where";
			// Only the parsed long is placed into the query text.
			sQuery = sQuery + "   \"id\"=" + groupIdValue;
			sQuery = sQuery + "  ) as \"LQ0\"";
			sQuery = sQuery + " ) as \"LQ2\"";
			sQuery = sQuery + " ) as \"LQ3\"";
			sQuery = sQuery + " ) as \"LQ4\"";
			// The query returns one row when the group exists; a missing group gives no rows and
			// Rows[0] throws.
			DataTable retTable = db.Query(sQuery);
			String ret = "";
			// Columns run from the highest ancestor (Name4) down to the group itself (Name0).
			// Missing levels come back as DBNull, whose ToString is "", so they are skipped. A
			// group C under B under A yields "A, B, C".
			String s = ((retTable).Rows[0][0]).ToString();
			if (s != "")
				ret += s + ", ";
			s = ((retTable).Rows[0][1]).ToString();
			if (s != "")
				ret += s + ", ";
			s = ((retTable).Rows[0][2]).ToString();
			if (s != "")
				ret += s + ", ";
			s = ((retTable).Rows[0][3]).ToString();
			if (s != "")
				ret += s + ", ";
			s = ((retTable).Rows[0][4]).ToString();
			if (s != "")
				ret += s;
			// The address keeps its parentheses, and a length test above 2 drops an empty "()".
			if (addr.Length > 2)
				ret += " " + addr;
			return ret;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Скрывает пустые значения измерений
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class MyEmptyMeasureConverter : IValueConverter
	{
		public MyEmptyMeasureConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			// A value of "-1" marks an absent measurement and is shown blank.
			string stringValue = ((value)).ToString();
			if (stringValue == "-1")
				return "";
			try
			{
				// float.Parse uses the current thread culture, not the culture argument. Any value
				// below 0.00001, including negatives such as "-3", displays as "0.0".
				float f = float.Parse(stringValue);
				if (f < 0.00001)
					return "0.0";
			}
			catch (Exception)
			{
			}
			// Unparseable text lands here unchanged, for example "abc" returns "abc".
			return stringValue;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Форматирует дату и время
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class MyDateConverter : IValueConverter
	{
		public MyDateConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();
			if (stringValue == "")
				return "";
			// DateTime.Parse uses the current culture and throws on text it cannot read; only the
			// empty string is handled before it.
			DateTime dateTime = DateTime.Parse(stringValue);
			// Produces day.month.year hours:minutes:seconds with zero padding, so day 5 and month
			// 3 become "05.03", and the hour is on a 24-hour clock.
			string formatedDate = String.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}", dateTime.Day, dateTime.Month, dateTime.Year, dateTime.Hour, dateTime.Minute, dateTime.Second);
			return formatedDate;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
	/// <summary>
	/// SortAdorner
	/// </summary>
	public class SortAdorner : System.Windows.Documents.Adorner
	{
		/// <summary>
		/// A 10 by 5 triangle pointing down, drawn for ascending order.
		/// </summary>
		private static readonly System.Windows.Media.Geometry _AscGeometry =
				System.Windows.Media.Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

		/// <summary>
		/// The same triangle pointing up, drawn for descending order.
		/// </summary>
		private static readonly System.Windows.Media.Geometry _DescGeometry =
				System.Windows.Media.Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

		/// <summary>
		/// Fixed at construction; a new adorner is needed to show a different direction.
		/// </summary>
		public System.ComponentModel.ListSortDirection Direction
		{
			get;
			private set;
		}

		public SortAdorner(System.Windows.UIElement element, System.ComponentModel.ListSortDirection dir) : base(element)
		{
			Direction = dir;
		}

		protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			System.Windows.Size size = AdornedElement.RenderSize;
			// Elements narrower than 20 units get no arrow, so it never covers most of a narrow
			// header.
			if (size.Width < 20)
				return;

			// Places the 10-wide arrow 5 units from the right edge and centres it vertically. A
			// 100 by 25 header gives an offset of (85, 10).
			drawingContext.PushTransform(
				new System.Windows.Media.TranslateTransform(AdornedElement.RenderSize.Width - 15,
														   (AdornedElement.RenderSize.Height - 5) / 2));

			drawingContext.DrawGeometry(System.Windows.Media.Brushes.Black, null,
									   Direction == System.ComponentModel.ListSortDirection.Ascending ?
			_AscGeometry : _DescGeometry);

			// Pop removes the translation pushed above so later drawing is not shifted.
			drawingContext.Pop();
		}
	}
	/// <summary>
	/// Преобразует тип устройства
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class DeviceTypeConverter : IValueConverter
	{
		public DeviceTypeConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();

			// Matching is on exact strings, so "01" or " 1" fall through to the unknown text. Code
			// "6" deliberately yields an empty string, while 8 and the numbers from 52 to 100 have
			// no entry.
			switch (stringValue)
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
			}
			return "Неизвестно";
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Преобразует активацию задания
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class TaskActivationConverter : IValueConverter
	{
		public TaskActivationConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();

			// Only the codes 0, 1 and 2 have labels; any other value gives the unknown text.
			switch (stringValue)
			{
				case "0":
					return "Немедленно";
				case "1":
					return "При подключении";
				case "2":
					return "По времени";
			}
			return "Неизвестно";
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Преобразует цель задания
	/// </summary>
	public class TaskTargetConverter : IValueConverter
	{
		public TaskTargetConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();

			// Same three-code pattern as TaskActivationConverter, with its own labels.
			switch (stringValue)
			{
				case "0":
					return "Индивидуальное";
				case "1":
					return "Групповое";
				case "2":
					return "Глобальное";
			}
			return "Неизвестно";
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
	/// <summary>
	/// Преобразует измерение задания
	/// </summary>
	public class TaskMeasureConverter : IValueConverter
	{
		public TaskMeasureConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();

			// Keys are case-sensitive measurement names; for example "current" does not match
			// "Current" and gives the unknown text.
			switch (stringValue)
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
			}
			return "Неизвестно";
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Возвращает имя группы и перед ним вышестоящие
	/// </summary>
	public class GroupNameConverter : IValueConverter
	{
		/// <summary>
		/// Must be assigned before Convert runs; the constructor leaves it null.
		/// </summary>
		public PGDB db;

		public GroupNameConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();
			// Empty text and id 0 both mean no group and produce an empty string without any
			// query.
			if (stringValue == "")
				return "";
			if (stringValue == "0")
				return "";
			// int.Parse throws on non-numeric text before any query is built.
			int index = int.Parse(stringValue);
			DataTable retTable = db.Query("SELECT \"Name\" FROM \"Group\" WHERE \"id\"=" + stringValue);
			// An id with no Group row returns an error text instead of throwing.
			if (retTable.Rows.Count == 0)
				return "не верный идентификатор";
			string ret = ((retTable).Rows[0][0]).ToString();
			// Fetches the Relation=0 parent of the current group together with that parent's name.
			retTable = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + index + " and \"Relation\"=0");
			// Each pass prepends the parent's name and moves up to it, stopping when a group has
			// no parent row. Unlike MyAddressConverter there is no depth limit, and only the first
			// parent row is followed. C under B under A gives "B, C" and then "A, B, C".
			while (retTable.Rows.Count != 0)
			{
				ret = retTable.Rows[0]["Name"].ToString() + ", " + ret;
				index = int.Parse(retTable.Rows[0]["SuperGroup_id"].ToString());
				retTable = db.Query("select \"SuperGroup_id\", (select \"Name\" from \"Group\" where \"id\"=\"Group_Group\".\"SuperGroup_id\") as  \"Name\" from \"Group_Group\" where \"SubGroup_id\"=" + index + " and \"Relation\"=0");
			}
			return ret;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// Возвращает иконку состояния в объектах опроса
	/// </summary>
	public class MyStateConverter : System.Windows.Data.IValueConverter
	{
		/// <summary>
		/// URIs are created per converter instance and resolved by whatever consumes them, such as
		/// an Image source.
		/// </summary>
		private Uri Unknown = new Uri("/Resources/Unknown.ico", UriKind.RelativeOrAbsolute);
		private Uri Offline = new Uri("/Resources/Offline.ico", UriKind.RelativeOrAbsolute);
		private Uri OfflineError = new Uri("/Resources/OfflineError.ico", UriKind.RelativeOrAbsolute);
		private Uri Online = new Uri("/Resources/Online.ico", UriKind.RelativeOrAbsolute);
		private Uri OnlineError = new Uri("/Resources/OnlineError.ico", UriKind.RelativeOrAbsolute);

		public MyStateConverter()
		{
		}

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			string stringValue = ((value)).ToString();

			// Codes 2 and 3 share the offline-error icon, 16 and 17 the online icon, and 18 and 19
			// the online-error icon. Code 0 and any other value get the unknown icon.
			switch (stringValue)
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
			}
			return Unknown;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
