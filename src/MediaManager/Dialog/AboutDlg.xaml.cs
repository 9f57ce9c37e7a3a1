/*
 * Fills the About box from its owner window: the owner's icon and title, the running assembly's
 * version and, when that file exists, an icon image. When the language file exists, Locale then
 * applies the texts of its AboutDlg section through MainWindow.LocaleVariableNode and sets the
 * window title.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;

namespace MediaManager.Dialog
{
    /// <summary>
    /// Shows the program's title, its version and its icon.
    /// </summary>
    public partial class AboutDlg : Window
    {
        public AboutDlg(Window wParent, string strLanguageIni, string strIconPath)
        {
            InitializeComponent();
            this.Owner = wParent;
            this.Icon = wParent.Icon;
            textProduct.Text = wParent.Title;
            textVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // When the icon file is missing, the image keeps whatever the markup gives it.
            if (File.Exists(strIconPath))
            {
                imageIcon.Source = BitmapFrame.Create(new Uri(strIconPath));
            }
            if (File.Exists(strLanguageIni))
            {
                Locale(wParent, strLanguageIni);
            }
        }

        void Locale(Window wParent, string strLanguageIni)
        {
            MainWindow mainWin = wParent as MainWindow;
            XmlDocument doc = new XmlDocument();
            doc.Load(strLanguageIni);
            XmlNodeList nodes = doc.SelectNodes("/LanguageSetting/Window[@ID=\"AboutDlg\"]/Variable");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleVariableNode(this, node, null);
            }
            XmlElement xmWindow = doc.SelectSingleNode("/LanguageSetting/Window[@ID=\"AboutDlg\"]") as XmlElement;
            // A language file with no AboutDlg window, or one whose Title is empty, gets the
            // owner's title in the next step.
            Title = (xmWindow == null) ? "" : xmWindow.GetAttribute("Title");
            if (string.IsNullOrEmpty(Title))
            {
                Title = wParent.Title;
            }
        }
    }
}
