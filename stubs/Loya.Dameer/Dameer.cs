// Заглушка: стоит вместо элемента Loya.Dameer.Dameer (поле выбора даты и времени) из сторонней сборки Loya.Dameer,
// которой нет в доступных источниках пакетов. Только то, что вызывает RenvaTec (AddEnargyValueWnd): Value (DateTime?).
// Дата выбирается календарём, время вводится как ЧЧ:мм:сс.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Loya.Dameer
{
    public class Dameer : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime?), typeof(Dameer),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private readonly DatePicker DatePart = new DatePicker();
        private readonly TextBox TimePart = new TextBox { Width = 64, Margin = new Thickness(2, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        private bool Updating;

        public Dameer()
        {
            DockPanel Panel = new DockPanel();
            DockPanel.SetDock(TimePart, Dock.Right);
            Panel.Children.Add(TimePart);
            Panel.Children.Add(DatePart);
            Content = Panel;
            DatePart.SelectedDateChanged += (s, e) => ReadParts();
            TimePart.LostFocus += (s, e) => ReadParts();
        }

        /// <summary>
        /// Выбранные дата и время; null, если дата не выбрана.
        /// </summary>
        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Dameer)d).ShowValue();
        }

        private void ShowValue()
        {
            if (Updating) return;
            Updating = true;
            DatePart.SelectedDate = Value.HasValue ? Value.Value.Date : (DateTime?)null;
            TimePart.Text = Value.HasValue ? Value.Value.ToString("HH:mm:ss") : "";
            Updating = false;
        }

        // Собирает значение из календаря и поля времени; неверно введённое время заменяется прежним.
        private void ReadParts()
        {
            if (Updating) return;
            TimeSpan Time;
            if (!TimeSpan.TryParse(TimePart.Text, CultureInfo.CurrentCulture, out Time) || Time < TimeSpan.Zero || Time.Days > 0)
                Time = Value.HasValue ? Value.Value.TimeOfDay : TimeSpan.Zero;
            Value = DatePart.SelectedDate.HasValue ? DatePart.SelectedDate.Value.Date + Time : (DateTime?)null;
            ShowValue();
        }
    }
}
