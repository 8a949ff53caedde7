/*
 * A progress dialog that worker code updates from other threads. Stage text and closing are queued
 * on the window's dispatcher without waiting, while SetProgress blocks the caller until the UI
 * thread has applied the value. Cancelling is cooperative: the button only sets IsCanceled, which
 * the worker has to poll.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace SelteTor.Dialogs
{
    /// <summary>
    /// Interaction logic for SimpleProgressWnd.xaml
    /// </summary>
    public partial class SimpleProgressWnd : Window
    {
        public bool IsCanceled = false;
        /// <summary>
        /// Read once, when the window loads, so it must be assigned before the window is shown.
        /// </summary>
        public string WindowTitle = "Прогрес";

        public SimpleProgressWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = WindowTitle;
        }

        public void SetStageName(string StageName)
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
            {
                ProgressStageNameLbl.Content = StageName;
            }));
        }

        public void SetProgress(int Percent)
        {
            // Invoke waits for the UI thread, so the calling thread cannot run ahead of the
            // displayed percentage.
            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                ProgressStageBar.Value = Percent;
                ProgressStagePercentLbl.Content = Percent.ToString() + " %";
                this.InvalidateVisual();
            }));
        }

        private void ProgressBtn_Click(object sender, RoutedEventArgs e)
        {
            IsCanceled = true;
            // The button stays disabled, so cancelling is one-way for this window instance.
            ProgressBtn.IsEnabled = false;
        }

        public void CloseProgress()
        {
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
            {
                // Setting DialogResult closes the window only when it was opened with ShowDialog;
                // WPF throws InvalidOperationException otherwise.
                this.DialogResult = true;
            }));
        }
    }
}
