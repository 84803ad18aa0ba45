/*
 * Text box that selects all its text when it gains keyboard focus or is double-clicked. A first
 * click only focuses the box without placing the caret, so the selection made on focus is kept.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfFramework.Controls
{
    class TextBoxEx : TextBox
    {
        static TextBoxEx()
        {
        }

        public TextBoxEx()
        {
            // Registered with handledEventsToo set, so these handlers run even after the base
            // TextBox has handled the event.
            AddHandler(PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(PreviewMouseLeftButtonDown), true);
            AddHandler(GotKeyboardFocusEvent,
                new RoutedEventHandler(SelectAllText), true);
            AddHandler(MouseDoubleClickEvent,
                new RoutedEventHandler(SelectAllText), true);
        }

        static void PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dependencyObject = e.OriginalSource as UIElement;
            while (dependencyObject != null && (dependencyObject is TextBox == false))
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);

            if (dependencyObject != null)
            {
                var textBox = (TextBox)dependencyObject;
                // Marking the click handled keeps it from placing the caret and clearing the
                // selection.
                if (textBox.IsKeyboardFocusWithin == false)
                {
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        static void SelectAllText(object sender, RoutedEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }
    }
}
