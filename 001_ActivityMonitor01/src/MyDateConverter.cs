using System;
using System.Windows.Data;
using System.Globalization;

namespace ActivityMonitor01
{
	/// <summary>
	/// Converts a date string from device data into a "dd.MM.yyyy HH:mm:ss" display string; only
	/// one-way, ConvertBack returns null.
	/// </summary>
	[ValueConversion(typeof(string), typeof(string))]
	public class MyDateConverter : IValueConverter
	{
		public MyDateConverter()
		{
		}

		public object Convert(object value, Type targetType, object parameter,
			  System.Globalization.CultureInfo culture)
		{
			string dateString = value.ToString();
			if (dateString == "") return "";
			// Adds 1969 years to the parsed date, then converts it from UTC to local time,
			// daylight saving included. A null value throws here.
			DateTime date = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(DateTime.Parse(dateString).AddYears(1969), DateTimeKind.Utc), TimeZoneInfo.Local);
			
			string str = String.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}:{5:D2}",date.Day,date.Month,date.Year,date.Hour,date.Minute,date.Second);
			return str;
		}

		public object ConvertBack(object value, Type targetType,
		  object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
