/*
 * Lets the user pick a device and a firmware from lists the caller supplies, with the target and
 * source elements the caller passes already selected. Language texts are applied first, then the
 * lists are bound and preselected. On each selection change, the main window fills one detail list
 * for the chosen firmware and for the device judged against it. OK keeps both choices and closes
 * the dialog only when both are set.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace MediaManager.Dialog
{
    /// <summary>
    /// Chooses the device to upgrade and the firmware to upgrade it with, showing what is known of
    /// both. On OK both are chosen and returned in xmDev and xmFW.
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        public XmlElement xmDev;
        public XmlElement xmFW;

        public UpgradeWindow(Window wParent, string strLanguageIni, XmlNodeList devsList, XmlNodeList sysUpgradeList, XmlElement xmSource, XmlElement xmTarget)
        {
            InitializeComponent();
            this.Owner = wParent;
            this.Icon = wParent.Icon;
            if (File.Exists(strLanguageIni))
            {
                Locale(wParent, strLanguageIni);
            }
            // The lists are bound before the selections are set, because WPF ignores a
            // SelectedItem that is not among the items; a preselected element outside these lists
            // leaves that box empty.
            comboBoxDevice.ItemsSource = devsList;
            comboBoxFirmware.ItemsSource = sysUpgradeList;
            comboBoxDevice.SelectedItem = xmTarget;
            comboBoxFirmware.SelectedItem = xmSource;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainWindow mainWin = Owner as MainWindow;
            // If the owner is not a MainWindow, the detail list is left as it was.
            if (mainWin == null)
            {
                return;
            }
            // Both calls fill this one collection in turn: the firmware details first, then the
            // device details for that firmware. Either selection may still be null here.
            Details dInfos = new Details();
            mainWin.GetUpgradeFirmwareInfos(comboBoxFirmware.SelectedItem as XmlElement, ref dInfos);
            mainWin.GetUpgradeDeviceInfos(comboBoxFirmware.SelectedItem as XmlElement, comboBoxDevice.SelectedItem as XmlElement, ref dInfos);
            // A new collection on each change replaces the shown details instead of adding to
            // them.
            listViewInfo.ItemsSource = dInfos;
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            xmDev = comboBoxDevice.SelectedItem as XmlElement;
            xmFW = comboBoxFirmware.SelectedItem as XmlElement;
            // Both a device and a firmware are needed, otherwise the dialog stays open.
            if (xmDev == null || xmFW == null)
            {
                return;
            }
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        void Locale(Window wParent, string strLanguageIni)
        {
            MainWindow mainWin = wParent as MainWindow;
            XmlDocument doc = new XmlDocument();
            doc.Load(strLanguageIni);
            XmlNodeList nodes = doc.SelectNodes("/LanguageSetting/Window[@ID=\"UpgradeWindow\"]/Variable");
            foreach (XmlNode node in nodes)
            {
                mainWin.LocaleVariableNode(this, node, null);
            }
            XmlElement xmWindow = doc.SelectSingleNode("/LanguageSetting/Window[@ID=\"UpgradeWindow\"]") as XmlElement;
            // A missing UpgradeWindow section or an empty Title falls back to the owner's title.
            Title = (xmWindow == null) ? "" : xmWindow.GetAttribute("Title");
            if (string.IsNullOrEmpty(Title))
            {
                Title = wParent.Title;
            }
        }
    }
}
