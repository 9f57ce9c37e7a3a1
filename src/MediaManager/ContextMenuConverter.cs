using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Xml;

namespace MediaManager
{
    /// <summary>
    /// Builds the context menus of the tree and the lists. Without a parameter it turns a tree
    /// node into the ContextMenu resource its ContextMenuResource names. With "TreeViewCM",
    /// "ListViewCM" or "UpgradeCM" it gives the targets offered in that submenu, as detached
    /// copies of tree nodes; each copy stays the Header of its menu item, and
    /// MediaManagerDatabase.ReverseContextMenu finds the node again when the item is clicked.
    /// </summary>
    public class ContextMenuConverter : IValueConverter
    {
        public Window wParent;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            XmlElement xmSource = value as XmlElement;
            MainWindow mainWin = wParent as MainWindow;
            if (xmSource == null || mainWin == null)
            {
                return null;
            }
            string strMenu = parameter as string;
            if (string.IsNullOrEmpty(strMenu))
            {
                string strResource = xmSource.GetAttribute("ContextMenuResource");
                if (string.IsNullOrEmpty(strResource))
                {
                    return null;
                }
                return mainWin.TryFindResource(strResource);
            }
            // A tree node offers what its own menu attribute lists. A list row is a Media of the
            // media database, not a tree node, so its menu starts from the node the list shows:
            // sending offers the targets that take the row's type, upgrading the devices marked
            // for it.
            string strCondition = xmSource.GetAttribute(strMenu);
            if ("TreeViewCM" != strMenu)
            {
                strCondition = ("UpgradeCM" == strMenu) ? bool.TrueString : xmSource.GetAttribute("Type");
                xmSource = mainWin.treeView.SelectedItem as XmlElement;
            }
            Details dMenu = new Details();
            if (xmSource == null || string.IsNullOrEmpty(strCondition))
            {
                return dMenu;
            }
            mainWin.m_MediaManagerDatabase.GetContextMenu(strMenu, strCondition, xmSource, ref dMenu);
            return dMenu;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
