/*
 * Lists firmware records from the database and adds or removes firmware on the server through
 * RMIServer. Adding asks for a file and a comment, opens a transfer to get a cookie, then a worker
 * thread streams the file in 1 KB packets while a modal progress window shows the percentage and
 * offers cancel. Each outcome is logged through Main.UserEvent. In SelectMode the window returns
 * the chosen record's id in Selected_id with DialogResult true. The caller must set RMIServer, db,
 * Main and MyUserId before showing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace SelteTor.Dialogs
{
    using System;
    
    
    /// <summary>
    /// FirmwareBrowserWnd
    /// </summary>
    public partial class FirmwareBrowserWnd : System.Windows.Window
    {
        
        /// <summary>
        /// When false the Select button is hidden and double-click does nothing.
        /// </summary>
        public bool SelectMode = false;
        /// <summary>
        /// Id of the last selected or deleted record; in SelectMode it is the dialog's result.
        /// </summary>
        public uint Selected_id = 0;
        public ActivityMonitor01.ServerRMIDefs RMIServer;
        public ReportGenerator.PGDB db;
        public int MyUserId;
        public int MyUserRoleId;
        public MainWindow Main;

        public FirmwareBrowserWnd()
        {
            this.InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectMode == false) FWSelectBtn.Visibility = Visibility.Hidden;
            Refresh();
        }

        private void FWAddBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = "sbin";
            dlg.Title = "Выберите файл с образом ПО";            

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SelteTor.Dialogs.SimpleInputWnd inp = new SelteTor.Dialogs.SimpleInputWnd();
                inp.WindowName = "Введите коментарий к ПО";
                inp.ParamName = "Коментарий";
                inp.Text = "";
                inp.Owner = this;
                // Cancelling the comment prompt aborts before anything is sent, and the list is
                // not refreshed.
                if ((inp.ShowDialog() != true)) return;

                UInt32 FileCookie = 0;

                FileInfo fi = new FileInfo(dlg.FileName);
                // A nonzero return from the server means failure; on success FileCookie identifies
                // this transfer in later calls.
                if (RMIServer.BeginFirmwareTransfer(dlg.SafeFileName, inp.Text, (UInt32)fi.Length, ref FileCookie) != 0)
                {
                    MessageBox.Show("Ошибка на сервере, возможно такое ПО уже установлено или существует ПО с тем же именем файла, который в данный момент открыт", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Main.UserEvent(MyUserId, "Установка ПО");

                SelteTor.Dialogs.SimpleProgressWnd ProgressDlg = new SelteTor.Dialogs.SimpleProgressWnd();
                ProgressDlg.WindowTitle = "Установка ПО";
                ProgressDlg.SetStageName("Передача файла на сервер");
                ProgressDlg.SetProgress(0);

                // The worker starts before ProgressDlg.ShowDialog blocks this thread, and the 1.5
                // s pause comes before the first packet is sent.
                System.Threading.Thread th = new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(1500);

                    UInt32 PacketSize = 1024;

                    UInt32 pos = 0;
                    // Packets of 1 KB, the last one partial: a 2,500-byte file gives 3 chunks, as
                    // many as the loop sends.
                    UInt32 NumberOfChunks = (UInt32)((fi.Length + PacketSize - 1) / PacketSize);

                    FileStream fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read);
                    int curPos=0;

                    while (pos < fi.Length)
                    {
                        UInt32 rd = PacketSize;
                        // The last packet is shortened to the remaining bytes: for 2,500 bytes the
                        // reads are 1024, 1024 and 452.
                        if (fi.Length - pos < rd) rd = (UInt32)(fi.Length - pos);

                        Byte[] barray = new Byte[(int)PacketSize];
                        fs.Read(barray, 0, (int)rd);
                        // Each call sends the packet index curPos, not a byte offset, with the
                        // total chunk count.
                        if (RMIServer.FirmwareTransfer(FileCookie, (UInt32)curPos, NumberOfChunks, barray) != 0)
                        {
                            MessageBox.Show("Ошибка передачи файла ПО", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            ProgressDlg.CloseProgress();
                            Main.UserEvent(MyUserId, "Ошибка установка ПО");
                            return;
                        }
                        pos=pos+rd;
                        // Percent is packet index over the chunk count.
                        ProgressDlg.SetProgress((int)(100*curPos/NumberOfChunks));
                        // Cancel is checked only after a packet is sent, so at least one packet
                        // goes out before a cancel takes effect.
                        if (ProgressDlg.IsCanceled)
                        {
                            if (RMIServer.CancelFirmwareTransfer(FileCookie) != 0)
                            {
                                MessageBox.Show("Ошибка при отмене передачи файла", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            ProgressDlg.CloseProgress();
                            Main.UserEvent(MyUserId, "Отмена установка ПО");
                            return;
                        }
                        ++curPos;
                    }
                    
                    // The server finishes the transfer only after every packet; a nonzero result
                    // here is reported as a damaged file.
                    if (RMIServer.EndFirmwareTransfer(FileCookie) != 0)
                    {
                        MessageBox.Show("Ошибка передачи файла ПО, возможно файл поврежден", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        ProgressDlg.CloseProgress();
                        Main.UserEvent(MyUserId, "Ошибка установка ПО");
                        return;
                    }
                    ProgressDlg.CloseProgress();
                    Main.UserEvent(MyUserId, "Установлено ПО");
                }
                );
                th.Start();
                ProgressDlg.Owner = this;
                ProgressDlg.ShowDialog();
            }

            // Runs after the modal progress window closes, and also when the file dialog was
            // cancelled, so the list reflects any installed firmware.
            this.Refresh();                     
        }


        public void Refresh()
        {
            // Version is built in SQL as Major.Minor.Letter(Base); the result table becomes the
            // list's DataContext.
            FWList.DataContext = db.Query(@"SELECT id, ""MajorVersion""||'.'||""MinorVersion""||'.'||""Letter""||'('||""Base""||')' as ""Version"", ""FileName"", ""UserName"", ""Date"", ""UnitType"", ""Comment"", ""BuildDate"" FROM ""Firmware"";");
            UpdateButtons();
        }

        public void UpdateButtons()
        {
            // Select and Delete are enabled only while a row is selected.
            if (FWList.SelectedItem == null)
            {
                FWSelectBtn.IsEnabled = false;
                FWDelBtn.IsEnabled = false;
            }
            else
            {
                FWSelectBtn.IsEnabled = true;
                FWDelBtn.IsEnabled = true;
            }
        }

        private void FWList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void FWList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SelectMode) FWSelectBtn_Click(null, null);
        }

        private void FWDelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (FWList.SelectedItem == null) return;
            // Selected_id is overwritten here too, so a delete also changes the value a caller may
            // read later.
            Selected_id = UInt32.Parse(((System.Data.DataRowView)FWList.SelectedItem).Row["id"].ToString());
            if (RMIServer.RemoveFirmware(Selected_id) != 0)
            {
                MessageBox.Show("Ошибка при удалении ПО", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Main.UserEvent(MyUserId, "Удаление ПО");
            Refresh();
        }

        private void FWSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (FWList.SelectedItem == null) return;
            Selected_id = UInt32.Parse(((System.Data.DataRowView)FWList.SelectedItem).Row["id"].ToString());
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            this.DialogResult = true;
        }
    }
}
