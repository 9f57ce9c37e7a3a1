using System.Windows.Controls;

namespace MediaManager
{
    /// <summary>
    /// A column that SortableListView can sort by. SortPropertyName has the form "type,attribute",
    /// for example "int,Track", as XmlNodeComparer reads it.
    /// </summary>
    public class SortableGridViewColumn : GridViewColumn
    {
        private string m_strSortPropertyName;
        private bool m_bIsDefaultSortColumn;

        public string SortPropertyName
        {
            get { return m_strSortPropertyName; }
            set { m_strSortPropertyName = value; }
        }

        public bool IsDefaultSortColumn
        {
            get { return m_bIsDefaultSortColumn; }
            set { m_bIsDefaultSortColumn = value; }
        }
    }
}
