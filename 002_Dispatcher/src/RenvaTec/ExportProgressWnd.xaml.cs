/*
 * Progress window for a conversion run on another thread. The worker reports through SetValue,
 * SetError and SetOK, each of which is marshalled onto the window's UI thread, and the window
 * records cancel requests in IsCanceled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RenvaTec
{
    /// <summary>
    /// ExportProgressWnd.xaml
    /// </summary>
    public partial class ExportProgressWnd : Window
    {
        public bool IsCanceled;

        public ExportProgressWnd()
        {
            InitializeComponent();

            IsCanceled = false;

            Progress.Minimum = 0.0;
            Progress.Maximum = 100.0;
            Progress.Value = 0.0;

            Percent.Text = "0 %";

            label1.Content = "Выполнение ...";
        }

        /// <summary>
        /// Only records the request and disables the button; the window stays open and no work is
        /// stopped here.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            IsCanceled = true;
            CancelBtn.IsEnabled = false;
            label1.Content = "Отмена ...";
        }

        public void SetValue(int intPercent)
        {
            // Invoke runs synchronously, so the caller waits. The 0–100 range clamps the bar while
            // the text shows the raw number, so 150 gives a full bar and "150 %".
            this.Dispatcher.Invoke(
                    new System.Windows.Forms.MethodInvoker(
                        delegate()
                {
                    Progress.Value = (double)intPercent;
                    Percent.Text = intPercent.ToString() + " %";
                }
                       ));
        }

        public void SetError(string ErrorStr)
        {
            // Closes with DialogResult true just like SetOK, and the calling thread stays blocked
            // until the message box is dismissed.
            this.Dispatcher.Invoke(
                    new System.Windows.Forms.MethodInvoker(
                        delegate()
                        {
                            label1.Content = "Ошибка";
                            MessageBox.Show("Ошибка при выполнении конвертации: " + ErrorStr);

                            this.DialogResult = true;
                        }
                       ));
        }

        public void SetOK()
        {
            this.Dispatcher.Invoke(
                    new System.Windows.Forms.MethodInvoker(
                        delegate()
                {
                    this.DialogResult = true;
                }
                       ));
        }
    }
}
