/*
 * A collection of XML elements that notifies on changes, plus a CurrentMaster element kept without
 * notification.
 */
using System.Collections.ObjectModel;
using System.Xml.XPath;
using System.Xml;

namespace MediaManager
{
    public class Details : ObservableCollection<XmlElement>
    {
        private XmlElement m_CurrentMaster;
        public XmlElement CurrentMaster
        {
            get { return m_CurrentMaster; }
            set { m_CurrentMaster = value; }
        }
    }
}
