// Stand-in for the third-party split button Sheva.Windows.Controls.SplitButton, which has no
// package. It is a small working split button for a Menu bar: a click on its text raises Click,
// a click on its arrow opens its items as a drop-down menu. Header is the text shown. The clicks
// of its items reach only their own handlers, never the button's Click.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sheva.Windows.Controls
{
    public class SplitButton : MenuItem
    {
        private const double ARROW_WIDTH = 18;

        public SplitButton()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
            panel.AppendChild(text);
            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, " \u25BE");
            arrow.SetValue(TextBlock.WidthProperty, ARROW_WIDTH);
            arrow.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            panel.AppendChild(arrow);
            HeaderTemplate = new DataTemplate();
            HeaderTemplate.VisualTree = panel;
            // An item's MenuItem.Click bubbles up to the button and ends here, before the button's
            // own Click handler; only the click the button raises itself goes on.
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs e) { e.Handled = e.OriginalSource != this; }));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (Items.Count == 0 || e.GetPosition(this).X < ActualWidth - ARROW_WIDTH - Padding.Right)
            {
                RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, this));
                e.Handled = true;
                return;
            }
            base.OnMouseLeftButtonDown(e);
        }
    }
}
