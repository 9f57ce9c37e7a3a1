/*
 * Prompts for a new file name. The text box starts with the old name, textBox_TextChanged copies
 * each edit into NewFilename, and OK closes the dialog with a true result.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace MediaManager
{
    /// <summary>
    /// Interaction logic for RenameDialog.xaml
    /// </summary>
    public partial class RenameDialog : Window
    {
        private string newFilename;
        private string oldFilename;
        /// <summary>
        /// oldFilename is still null here, so the box starts empty, and setting OldFilename later
        /// does not refill it.
        /// </summary>
        public RenameDialog()
        {
            InitializeComponent();
            textBox.Text = oldFilename;
            textBox.Focus();
        }
        public RenameDialog(string oldFilename)
        {
            InitializeComponent();
            this.oldFilename = oldFilename;
            textBox.Text = oldFilename;
            textBox.Focus();
        }

        private void textBox_TextChanged(object sender, RoutedEventArgs e)
        {
            newFilename = textBox.Text;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        public string OldFilename
        {
            get { return oldFilename; }
            set { oldFilename = value; }
        }
        public string NewFilename
        {
            get { return newFilename; }
        }
    }
}
