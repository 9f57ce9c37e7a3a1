using System.Collections.Generic;
using System.Xml;

namespace MediaManager
{
    /// <summary>
    /// The Command elements queued together, run in order. XmHeader is the tree node the commands
    /// work on: the device scanned, the node media are copied to, the parent of deleted media.
    /// </summary>
    public class CommandList : List<XmlElement>
    {
        private XmlElement m_XmHeader;

        public XmlElement XmHeader
        {
            get { return m_XmHeader; }
            set { m_XmHeader = value; }
        }
    }
}
