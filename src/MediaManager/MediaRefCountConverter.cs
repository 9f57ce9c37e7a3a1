using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Xml;

namespace MediaManager
{
    /// <summary>
    /// Shows beside a tree node how many media it holds, such as "(12)", counting each media once
    /// however many references to it the node has. Nodes without media show nothing.
    /// </summary>
    public class MediaRefCountConverter : IValueConverter
    {
        public Window wParent;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            XmlElement xmNode = value as XmlElement;
            MainWindow mainWin = wParent as MainWindow;
            if (xmNode == null || mainWin == null || mainWin.m_MediaManagerDatabase == null)
            {
                return "";
            }
            int nCount = mainWin.m_MediaManagerDatabase.GetMedias(xmNode, null).Count;
            if (nCount == 0)
            {
                return "";
            }
            return string.Format("({0})", nCount);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
