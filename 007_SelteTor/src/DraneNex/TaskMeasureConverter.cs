/*
 * Maps a task measure or command name to the Russian caption shown in the UI. The match is on the
 * value's exact, case-sensitive text, so "voltage" or any unlisted name gets "Неизвестно".
 * ConvertBack returns null, so bindings that use this converter only work one way.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace DraneNex
{
    public class TaskMeasureConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            string s = (string)value.ToString();

            switch (s)
            {
                case "Current":
                    return "Ток";

                // In the energy names, the third letter picks active (A) or reactive (R) energy,
                // and the last letter picks consumed (C) or delivered (T), as the captions show.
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

                // PowerAC and PowerRC, like the profile pair, have only the consumed (C) form
                // here.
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
            }

            return "Неизвестно";
        }



        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
