using System;
using System.Windows;

namespace MediaManager
{
    /// <summary>
    /// Asks when the chosen store items are downloaded: now, or from a start time. TimeString is
    /// that time as "yyyy-MM-dd HH:mm:ss", the form the downloader is given.
    /// </summary>
    public partial class DownloadSettingDlg : Window
    {
        const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public string TimeString = "";

        public DownloadSettingDlg()
        {
            InitializeComponent();
            StartTime.Text = DateTime.Now.ToString(TIME_FORMAT);
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime startTime = DateTime.Now;
            // A start time that does not read as a date and time keeps the dialog open.
            if (DownloadAt.IsChecked == true && !DateTime.TryParse(StartTime.Text, out startTime))
            {
                MessageBox.Show("Invalid start time");
                return;
            }
            TimeString = startTime.ToString(TIME_FORMAT);
            DialogResult = true;
        }
    }
}
