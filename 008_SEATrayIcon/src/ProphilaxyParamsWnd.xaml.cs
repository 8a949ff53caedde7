/*
 * Shows and edits the maintenance schedule kept in prophilaxy.cfg, the three-line file the main
 * window's timer also reads: ticks of the last maintenance, period in days and a lock value.
 * Loading fills the labels and the period box. OK re-reads the file and writes it back with only
 * the period replaced.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SEATrayIcon
{
    /// <summary>
    /// Логика взаимодействия для ProphilaxyParamsWnd.xaml
    /// </summary>
    public partial class ProphilaxyParamsWnd : Window
    {
        public ProphilaxyParamsWnd()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DateTime LastProphilaxyDate = DateTime.Now;
            int ProphilaxyPeriod = 90;
            int ProphilaxyLock = 0;
            DateTime NextProphilaxyDate = DateTime.Now;
            // The file is opened by relative name in the current directory; a missing file or a
            // bad line throws out of this handler.
            TextReader tr_pr = new StreamReader("prophilaxy.cfg");
            string s;
            s = tr_pr.ReadLine();
            long i = long.Parse(s);
            LastProphilaxyDate = new DateTime(i);
            s = tr_pr.ReadLine();
            ProphilaxyPeriod = int.Parse(s);
            // E.g. a period of 90 puts the next date 90 days after the stored one, even when the
            // lock is 0.
            NextProphilaxyDate = LastProphilaxyDate.AddDays(ProphilaxyPeriod);
            s = tr_pr.ReadLine();
            ProphilaxyLock = int.Parse(s);
            // Lock 0 means never done, 1 shows the stored date and 2 means in progress; other
            // values leave the label unchanged.
            switch (ProphilaxyLock)
            {
                case 0: LastProphilaxyDateLbl.Content = "Дата последней профилактики: не проводилась"; break;
                case 1: LastProphilaxyDateLbl.Content = "Дата последней профилактики: " + LastProphilaxyDate.ToString(); break;
                case 2: LastProphilaxyDateLbl.Content = "Дата последней профилактики: в процессе"; break;
            }
            NextProphilaxyDateLbl.Content = "Дата следующей профилактики: " + NextProphilaxyDate.ToString();
            ProphilaxyDaysEdt.Text = ProphilaxyPeriod.ToString();
            if (ProphilaxyLock == 0)
            {
                ProphilaxyPassedLbl.Content = "Не проводилась никогда";
            }
            else
            {
                ProphilaxyPassedLbl.Content = "Не проводилась " + (DateTime.Now - LastProphilaxyDate).Days + " дней";
            }
            tr_pr.Close();
        }

        private void OKBtn_Click(object sender, RoutedEventArgs e)
        {
            DateTime LastProphilaxyDate = DateTime.Now;
            int ProphilaxyPeriod = 90;
            int ProphilaxyLock = 0;
            DateTime NextProphilaxyDate = DateTime.Now;
            // Re-reading keeps the stored date and lock, so only the period changes.
            TextReader tr_pr = new StreamReader("prophilaxy.cfg");
            string s;
            s = tr_pr.ReadLine();
            long i = long.Parse(s);
            LastProphilaxyDate = new DateTime(i);
            s = tr_pr.ReadLine();
            ProphilaxyPeriod = int.Parse(s);
            NextProphilaxyDate = LastProphilaxyDate.AddDays(ProphilaxyPeriod);
            s = tr_pr.ReadLine();
            ProphilaxyLock = int.Parse(s);
            tr_pr.Close();
            try
            {
                // A non-numeric entry shows the parser's message and returns before the file is
                // touched.
                ProphilaxyPeriod = int.Parse(ProphilaxyDaysEdt.Text);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message);
                return;
            }
            TextWriter tw_pr = new StreamWriter("prophilaxy.cfg", false);
            tw_pr.WriteLine(LastProphilaxyDate.Ticks.ToString());
            tw_pr.WriteLine(ProphilaxyPeriod.ToString());
            tw_pr.WriteLine(ProphilaxyLock.ToString());
            tw_pr.Close();
            // Setting DialogResult closes the modal dialog.
            this.DialogResult = true;
        }
    }
}
