/*
 * Collects a podcast URL from the user and, when a language XML file exists, localizes the dialog
 * from it. OnOk stores the textbox text in strUrl and closes with a true result only when it is
 * non-empty, while OnCancel closes with false. Locale passes the Variable and then the Resource
 * nodes of the AddPodcastDlg window entry to MainWindow helpers, then sets the title.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace MediaManager.Dialog
{
    /// <summary>
    /// AddPodcastDlg.xaml 的交互逻辑
    /// </summary>
    public partial class AddPodcastDlg : Window
    {
        /// <summary>
        /// Filled in by OnOk; callers read it after ShowDialog returns true.
        /// </summary>
        public string strUrl;

        public AddPodcastDlg(Window wParent, string strLanguageIni)
        {
            InitializeComponent();
            this.Icon = wParent.Icon;
            this.Owner = wParent;

            if (File.Exists(strLanguageIni))
            {
                Locale(wParent, strLanguageIni);
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            strUrl = this.textboxUrl.Text;
            // A URL made only of spaces still passes this check.
            if (string.IsNullOrEmpty(strUrl))
            {
                MessageBox.Show("Url can not be empty");
                return;
            }

            // Setting DialogResult closes the dialog.
            this.DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        void Locale(Window wParent, string strLanguageIni)
        {
            var mainWin = wParent as MainWindow;

            // Load xml
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(strLanguageIni);

            var nodes = xmlDoc.SelectNodes("/LanguageSetting/Window[@ID=\"AddPodcastDlg\"]/Variable");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleVariableNode(this, node, null);
            }

            // Resource nodes are applied after all Variable nodes.
            nodes = xmlDoc.SelectNodes("/LanguageSetting/Window[@ID=\"AddPodcastDlg\"]/Resource");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleResource(this, node, null);
            }

            {// Title
                var node = xmlDoc.SelectSingleNode("/LanguageSetting/Window[@ID=\"AddPodcastDlg\"]");
                this.Title = (node as XmlElement).GetAttribute("Title");

                // An absent Title attribute gives an empty string, so the parent's title is used.
                if (string.IsNullOrEmpty(this.Title))
                {
                    this.Title = wParent.Title;
                }
            }
        }
    }
}
