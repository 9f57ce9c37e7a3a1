// Stand-in for the third-party WPF.JoshSmith.ServiceProviders.UI.ListViewDragDropManager, which
// has no package. Only its constructor is used: dragging a row of the managed ListView starts a
// drag whose data is the row's item; dropping such an item on the managed ListView moves it there
// when it is already in its list and inserts it otherwise, at the row it is dropped on.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPF.JoshSmith.ServiceProviders.UI
{
    public class ListViewDragDropManager<T> where T : class
    {
        private ListView m_ListView;
        private Point m_ptMouseDown;
        private T m_DragItem;

        public ListViewDragDropManager(ListView listView)
        {
            m_ListView = listView;
            m_ListView.AllowDrop = true;
            m_ListView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            m_ListView.PreviewMouseMove += OnPreviewMouseMove;
            m_ListView.DragOver += OnDragOver;
            m_ListView.Drop += OnDrop;
        }

        private static ListViewItem GetListViewItem(object source)
        {
            DependencyObject element = source as DependencyObject;
            while (element != null && !(element is ListViewItem))
            {
                element = (element is Visual) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return element as ListViewItem;
        }

        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem item = GetListViewItem(e.OriginalSource);
            m_DragItem = (item == null) ? null : item.Content as T;
            m_ptMouseDown = e.GetPosition(m_ListView);
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (m_DragItem == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            Vector distance = e.GetPosition(m_ListView) - m_ptMouseDown;
            if (System.Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance
                && System.Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            T item = m_DragItem;
            m_DragItem = null;
            // No drag adorner is drawn in this stub. The library shows a translucent copy of the
            // dragged row under the mouse by default, through its ShowDragAdorner property.
            DragDrop.DoDragDrop(m_ListView, new DataObject(typeof(T), item), DragDropEffects.Move | DragDropEffects.Copy);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(T)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            T item = e.Data.GetData(typeof(T)) as T;
            IList list = m_ListView.ItemsSource as IList;
            if (item == null || list == null)
            {
                return;
            }
            ListViewItem target = GetListViewItem(e.OriginalSource);
            int nIndex = (target == null) ? list.Count : m_ListView.ItemContainerGenerator.IndexFromContainer(target);
            int nOldIndex = list.IndexOf(item);
            if (nOldIndex >= 0)
            {
                list.RemoveAt(nOldIndex);
                if (nOldIndex < nIndex)
                {
                    nIndex--;
                }
            }
            list.Insert(System.Math.Min(System.Math.Max(nIndex, 0), list.Count), item);
            e.Handled = true;
        }
    }
}
