/*
 * A ListView whose items are XML elements, sorted and filtered through the default collection view
 * of its ItemsSource. OnInitialized hooks header clicks and sorts once by the first sortable
 * column flagged as default. Each later header click either starts an ascending sort on a new
 * column or flips the direction on the same one, then swaps header templates looked up by the
 * three resource-key properties. Sort gives the view an XmlNodeComparer as its CustomSort and
 * records the direction that the next click toggles, while Filter installs a case-insensitive
 * substring predicate over all attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.ComponentModel;
using System.Xml;

namespace MediaManager
{
    public delegate string GetMusicAttribute(MusicFile msf);
    public enum TimeEnum
    {
        None,
        Hour,
        Day,
        Month,
        Year
    }
    public class SortableListView : ListView
    {
        
        #region Custom Properties

        /// <summary>
        /// Resource key of the DataTemplate put on a header sorted ascending; on a click an empty
        /// key clears the header template, while at initialization an empty key leaves it as it is.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderSortedAscendingTemplateProperty = DependencyProperty.Register("ColumnHeaderSortedAscendingTemplate",typeof(string),typeof(SortableListView),new UIPropertyMetadata(""));
       
        public string ColumnHeaderSortedAscendingTemplate
        {
            get { return (string)GetValue(ColumnHeaderSortedAscendingTemplateProperty); }
            set { SetValue(ColumnHeaderSortedAscendingTemplateProperty, value); }
        }

        /// <summary>
        /// Resource key of the DataTemplate for a header sorted descending; an empty key clears
        /// that header's template instead.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderSortedDescendingTemplateProperty = DependencyProperty.Register("ColumnHeaderSortedDescendingTemplate",typeof(string),typeof(SortableListView),new UIPropertyMetadata(""));
        
        public string ColumnHeaderSortedDescendingTemplate
        {
            get { return (string)GetValue(ColumnHeaderSortedDescendingTemplateProperty); }
            set { SetValue(ColumnHeaderSortedDescendingTemplateProperty, value); }
        }

        /// <summary>
        /// Resource key of the DataTemplate given to the header that just lost its sort; an empty
        /// key clears its template.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderNotSortedTemplateProperty = DependencyProperty
            .Register("ColumnHeaderNotSortedTemplate",typeof(string),typeof(SortableListView),new UIPropertyMetadata(""));
      
        public string ColumnHeaderNotSortedTemplate
        {
            get { return (string)GetValue(ColumnHeaderNotSortedTemplateProperty); }
            set { SetValue(ColumnHeaderNotSortedTemplateProperty, value); }
        }
        #endregion
       
        #region Private Fields
        
        /// <summary>
        /// The column last sorted on, either by default or by a click; its SortPropertyName decides
        /// whether the next click toggles direction or starts a new column.
        /// </summary>
        SortableGridViewColumn lastSortedOnColumn;
        /// <summary>
        /// Direction passed to the most recent Sort call; it starts as Ascending, the enum's
        /// default value, and the click handler flips it on a repeat click.
        /// </summary>
        ListSortDirection lastDirection;

        #endregion

        #region Overrides
        protected override void OnInitialized(EventArgs e)
        {
            // Header clicks arrive as ButtonBase.Click routed events bubbling up from each
            // GridViewColumnHeader, so this one handler on the list view catches clicks on every
            // column.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
            GridView gridView = this.View as GridView;
            if (gridView != null)
            {
                SortableGridViewColumn defaultSortColumn = null;
                // Keeps the first SortableGridViewColumn flagged IsDefaultSortColumn; sortable
                // columns without the flag reset the variable to null, so if none is flagged it
                // ends null and no initial sort is done.
                foreach (GridViewColumn c in gridView.Columns)
                {
                    defaultSortColumn = c as SortableGridViewColumn;
                    if (defaultSortColumn != null)
                    {
                        if (defaultSortColumn.IsDefaultSortColumn) break;
                        defaultSortColumn = null;
                    }
                }
                if (defaultSortColumn != null)
                {
                    lastSortedOnColumn = defaultSortColumn;
                    // Sort reads the default view of ItemsSource, so ItemsSource must already be
                    // set by the time initialization runs.
                    Sort(defaultSortColumn.SortPropertyName, ListSortDirection.Ascending);
                    if (!string.IsNullOrEmpty(ColumnHeaderSortedAscendingTemplate))
                        defaultSortColumn.HeaderTemplate = TryFindResource(ColumnHeaderSortedAscendingTemplate) as DataTemplate;
                    // Selects the first item in the freshly sorted order.
                    SelectedIndex = 0;
                }
            }
            base.OnInitialized(e);
        }

        #endregion

        #region Event Handlers
        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked != null)
            {
                // The padding header is the filler to the right of the last column, so clicks on
                // it are ignored.
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    SortableGridViewColumn sortableGridViewColumn = headerClicked.Column as SortableGridViewColumn;
                    // A column without a SortPropertyName is not sortable, so clicking it does
                    // nothing.
                    if (sortableGridViewColumn != null && !string.IsNullOrEmpty(sortableGridViewColumn.SortPropertyName))
                    {
                        ListSortDirection direction;
                        bool newSortColumn = false;

                        // A different column, matched by property name ignoring case, always
                        // starts ascending; repeated clicks on the same column flip the stored
                        // direction, giving Ascending, Descending, Ascending and so on.
                        if (lastSortedOnColumn == null || string.IsNullOrEmpty(lastSortedOnColumn.SortPropertyName) ||
                            !string.Equals(sortableGridViewColumn.SortPropertyName, lastSortedOnColumn.SortPropertyName
                                           , StringComparison.InvariantCultureIgnoreCase))
                        {
                            newSortColumn = true;
                            direction = ListSortDirection.Ascending;
                        }
                        else
                        {
                            if (lastDirection == ListSortDirection.Ascending)
                            {
                                direction = ListSortDirection.Descending;
                            }
                            else
                            {
                                direction = ListSortDirection.Ascending;
                            }
                        }
                        string sortBy = sortableGridViewColumn.SortPropertyName;
                        this.Sort(sortBy, direction);
                        // Only the clicked header gets a template for its new direction here; the
                        // previous column is handled below.
                        if (direction == ListSortDirection.Ascending)
                        {
                            if (!string.IsNullOrEmpty(ColumnHeaderSortedAscendingTemplate))
                                sortableGridViewColumn.HeaderTemplate = TryFindResource(ColumnHeaderSortedAscendingTemplate) as DataTemplate;
                            else
                                sortableGridViewColumn.HeaderTemplate = null;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(ColumnHeaderSortedDescendingTemplate))
                                sortableGridViewColumn.HeaderTemplate = TryFindResource(ColumnHeaderSortedDescendingTemplate) as DataTemplate;
                            else
                                sortableGridViewColumn.HeaderTemplate = null;
                        }

                        // The old header is reset only when the sort moved to another column; on a
                        // toggle the same header was just given its new template above.
                        if (newSortColumn && lastSortedOnColumn != null)
                        {
                            if (!string.IsNullOrEmpty(ColumnHeaderNotSortedTemplate))
                                lastSortedOnColumn.HeaderTemplate = TryFindResource(ColumnHeaderNotSortedTemplate) as DataTemplate;
                            else
                                lastSortedOnColumn.HeaderTemplate = null;
                        }
                        // Remembered so the next click can tell a repeat from a new column.
                        lastSortedOnColumn = sortableGridViewColumn;
                    }
                }
            }
        }
        #endregion

        #region Private Helpers

        #region Sort
        /// <summary>
        /// Stores the direction for the next toggle, replaces the view's CustomSort with a comparer
        /// on sortBy and calls Refresh to re-apply it. The default view must be a
        /// ListCollectionView for CustomSort to be set.
        /// </summary>
        void Sort(string sortBy, ListSortDirection direction)
        {
            lastDirection = direction;
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.ItemsSource);
            ListCollectionView lview = dataView as ListCollectionView;
            lview.CustomSort = new XmlNodeComparer(sortBy, direction);
            dataView.Refresh();
        }
        #endregion
        /// <summary>
        /// Keyword read by the filter predicate each time it runs; the predicate reads this field,
        /// so it always uses whatever Filter stored last.
        /// </summary>
        string m_strFilterKeyword = "";
        public void Filter(string strSearchkeyWord)
        {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.ItemsSource);
            
            m_strFilterKeyword = strSearchkeyWord;
            // A keyword shorter than two characters removes filtering and shows every item; for
            // example "a" shows all, while "ab" filters.
            if (strSearchkeyWord.Length < 2)
            {
                dataView.Filter = null;
                return;
            }
            
            // Shows an element when any of its attribute values contains the keyword, matched as a
            // substring.
            dataView.Filter = (object o) =>
            {
                XmlElement x = o as XmlElement;
                // Keyword and values are both upper-cased, so the match ignores case; "bea"
                // matches a value "Great Beats".
                string strSearch = m_strFilterKeyword.ToUpper();
                foreach (XmlAttribute xa in x.Attributes)
                {
                    string strName = xa.Name;
                    string strValue = x.GetAttribute(strName);
                    strValue = strValue.ToUpper();
                    if (strValue.IndexOf(strSearch) != -1)
                        return true;
                }

                // No attribute held the keyword, so the element is hidden.
                return false;
            };
        }

        #endregion



    }
    #region XmlNodeComparer
    /// <summary>
    /// Orders XML elements by one attribute, with the kind of comparison picked from a
    /// "type,attribute" spec.
    /// </summary>
    class XmlNodeComparer : Comparer<XmlElement>
    {
        string attributeToCompare;
        private ListSortDirection m_direction;

        /// <summary>
        /// Comparison kind, one of "string", "int" or "DateTime"; it stays null when the spec has
        /// no comma, so the switch in Compare matches nothing and two non-empty values compare
        /// equal.
        /// </summary>
        string m_strCompareType;
        public string AttributeToCompare
        {
            get { return attributeToCompare; }
            set 
            {
                // A spec "int,TrackNumber" yields compare type "int" and attribute "TrackNumber";
                // a spec with no comma is taken as the attribute name alone, and parts after a
                // second comma are ignored.
                string[] strParts = value.Split(new char[]{','});
                if(strParts.Length>1)
                {
                    m_strCompareType = strParts[0];
                    attributeToCompare = strParts[1];
                }else
                    attributeToCompare = value; 
            }
        }
        public ListSortDirection SortDirection
        {
            get { return m_direction; }
            set{m_direction = value;}
        }

        public XmlNodeComparer(string attributeToCompare, ListSortDirection direction) 
        {
            // Goes through the property setter so the spec is split into type and attribute.
            AttributeToCompare = attributeToCompare;
            m_direction = direction;
        }

        /// <summary>
        /// Ranks in three tiers before any direction is applied: elements lacking the attribute
        /// come first, then empty values, then non-empty values ordered by the compare type.
        /// </summary>
        public override int Compare(XmlElement x, XmlElement y)
        {
            int result = 0;
            try
            {
                if (!x.HasAttribute(attributeToCompare) || !y.HasAttribute(attributeToCompare))
                {
                    // HasAttribute becomes 1 or 0, so an element lacking the attribute against one
                    // that has it gives 0 - 1 = -1 and sorts first; two that lack it give 0.
                    result = Convert.ToInt32(x.HasAttribute(attributeToCompare)) - Convert.ToInt32(y.HasAttribute(attributeToCompare));
                }
                else if (string.IsNullOrEmpty(x.Attributes[attributeToCompare].Value)
                             || string.IsNullOrEmpty(y.Attributes[attributeToCompare].Value))
                {
                    // Same scheme for empty values: an empty value against a non-empty one gives 0
                    // - 1 = -1, so empty values sort first.
                    result = Convert.ToInt32(!string.IsNullOrEmpty(x.Attributes[attributeToCompare].Value))
                        - Convert.ToInt32(!string.IsNullOrEmpty(y.Attributes[attributeToCompare].Value));
                }
                else
                {
                    switch (m_strCompareType)
                    {
                        case "string":
                            // Uses the default string comparison, which is culture-sensitive and
                            // case-sensitive.
                            result = string.Compare(x.Attributes[attributeToCompare].Value, y.Attributes[attributeToCompare].Value);
                            break;

                        case "int":
                            // Compares numerically, so "9" sorts before "10". A string comparison
                            // would put it after. A value that is not a number, such as "Unknown
                            // Track", sorts before the numbers, as an empty one does.
                            long nX, nY;
                            bool bX = long.TryParse(x.Attributes[attributeToCompare].Value, out nX);
                            bool bY = long.TryParse(y.Attributes[attributeToCompare].Value, out nY);
                            result = (bX && bY) ? nX.CompareTo(nY) : Convert.ToInt32(bX) - Convert.ToInt32(bY);
                            break;

                        case "DateTime":
                            DateTime dtX, dtY;
                            bX = DateTime.TryParse(x.Attributes[attributeToCompare].Value, out dtX);
                            bY = DateTime.TryParse(y.Attributes[attributeToCompare].Value, out dtY);
                            // Dates are parsed with the current culture; a value that does not
                            // parse sorts before one that does.
                            result = (bX && bY) ? DateTime.Compare(dtX, dtY) : Convert.ToInt32(bX) - Convert.ToInt32(bY);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // The whole result is negated, so missing and empty values move to the end when
            // descending.
            if (ListSortDirection.Descending == this.SortDirection)
            {
                result *= -1;
            }
            return result;
        }
    }
    #endregion

}
