/*
 * A confirmation dialog for deleting a file. The constructor takes its owner and icon from the
 * parent window and, if the language XML file exists, localizes the dialog through the parent
 * MainWindow and adds the file name to the prompt. OK sets DialogResult to true, and IsDeleteBoth
 * reports the checkbox choice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;

namespace MediaManager
{
    /// <summary>
    /// AskForDeleteDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class AskForDeleteDlg : Window
    {
        public AskForDeleteDlg(Window wParent, string strPath, string strLanguageIni)
        {
            InitializeComponent();

            Owner   = wParent;
            if (File.Exists(strLanguageIni))
            {
                this.Locale(wParent, strPath, strLanguageIni);
            }
            this.Icon   = wParent.Icon;
        }
 
        public string ConfirmMessage = "Are you sure to delete ";

        public bool IsDeleteBoth()
        {
            // IsChecked is a nullable bool, so .Value requires the checkbox to hold true or false,
            // not null.
            return DeleteBoth.IsChecked.Value;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Locale(Window wParent, string strPath, string strLanguageIni)
        {
            // This needs wParent to be a MainWindow; otherwise mainWin is null and the loop fails
            // on the first Variable node.
            MainWindow  mainWin = wParent as MainWindow;

            XmlDocument xl      = new XmlDocument();
            xl.Load(strLanguageIni);

            XmlNodeList xnl = xl.SelectNodes("/LanguageSetting/Window[@ID=\"AskForDeleteDlg\"]/Variable");

            foreach (XmlNode xn in xnl)
            {
                mainWin.LocaleVariableNode(this, xn, null);
            }

            // The name is added after localization, so "C:\a\b.mp3" appends "b.mp3 ?" to the
            // prompt.
            DeleteLocation.Text  += Path.GetFileName(strPath) + " ?";

            XmlNode xnWindow = xl.SelectSingleNode("/LanguageSetting/Window[@ID=\"AskForDeleteDlg\"]");
            Title = (xnWindow as XmlElement).GetAttribute("Title");
            // If the Title attribute is missing or empty, the parent window's title is used.
            if (string.IsNullOrEmpty(Title))
            {
                Title = wParent.Title;
            }
        }
    }
}
