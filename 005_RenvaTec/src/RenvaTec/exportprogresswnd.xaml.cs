/*
 * Shows conversion progress while another thread does the work and reports back through SetValue,
 * SetError and SetOK. Each of these methods uses Dispatcher.Invoke, so the calling thread blocks
 * until the UI thread has updated the window. Cancellation only sets IsCanceled. The worker must
 * poll that flag and then finish by calling SetOK or SetError.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec
{
    /// <summary>
    /// Interaction logic for exportProgressWnd.xaml
    /// </summary>
    public partial class ExportProgressWnd
    {
        //Индикация прогресса конвертации

        public bool IsCanceled; //Конвертация была отменена - значение

        public ExportProgressWnd()
        {
            this.InitializeComponent();
            IsCanceled = false;
            // The bar runs from 0 to 100, so SetValue takes a percentage. For example,
            // SetValue(42) fills the bar to 42 and shows "42 %".
            Progress.Minimum = 0;
            Progress.Maximum = 100;
            Progress.Value = 0;
            Percent.Text = "0 %";
            label1.Content = "Выполнение ...";
        }

        //Нажали кнопку отмена
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is stopped here. The button is disabled so that cancel can only be requested
            // once.
            IsCanceled = true;
            CancelBtn.IsEnabled = false;
            label1.Content = "Отмена ...";
        }

        //Текущее значение процента
        public void SetValue(int intPercent)
        {
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                          () =>
                          {
                              Progress.Value = intPercent;
                              Percent.Text = intPercent.ToString() + " %";
                          }), null);
        }

        //Произошла ошибка
        public void SetError(string ErrorStr)
        {
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                          () =>
                          {
                              label1.Content = "Ошибка";
                              MessageBox.Show("Ошибка при выполнении конвертации: " + ErrorStr);

                              // An error also closes the window with DialogResult true, the same
                              // as SetOK, so the caller cannot tell the two apart by the result.
                              // The message box appears before the window closes.
                              this.DialogResult = true;
                          }), null);
        }


        //Закончить работу в случае успешного результата
        public void SetOK()
        {
            Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(
                          () =>
                          {
                              this.DialogResult = true;
                          }), null);
        }
    }
}
