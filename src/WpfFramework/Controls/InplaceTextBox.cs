/*
 * A text box that is read-only until StartEditor unlocks it, and only when EditorEnable is true.
 * Enter or losing keyboard focus writes the text to the bound source, while Escape reloads it from
 * the source. Whether an edit is open is read from IsReadOnly alone, so no other state is kept.
 */
using System.Windows;
using System.Windows.Input;

namespace WpfFramework.Controls
{
    /// <summary>
    /// A text box that stays read-only until StartEditor is called; Enter, Esc or the loss of
    /// keyboard focus ends the edit.
    /// </summary>
    class InplaceTextBox : TextBoxEx
    {
        public static readonly DependencyProperty EditorEnableProperty = DependencyProperty.Register(
            nameof(EditorEnable), typeof(bool), typeof(InplaceTextBox), new PropertyMetadata(true));

        public InplaceTextBox()
        {
            IsReadOnly = true;
        }

        public bool EditorEnable
        {
            get => (bool)GetValue(EditorEnableProperty);
            set => SetValue(EditorEnableProperty, value);
        }

        public bool IsEditing => IsReadOnly == false;

        public void StartEditor()
        {
            if (EditorEnable)
            {
                IsReadOnly = false;
                SelectAll();
            }
        }

        private void EndEditor(bool commit)
        {
            // Read-only is set first, so IsEditing is false before the binding runs and a later
            // focus loss commits nothing more.
            IsReadOnly = true;
            var binding = GetBindingExpression(TextProperty);
            if (commit)
            {
                binding?.UpdateSource();
            }
            else
            {
                // Escape reloads the text from the source; with no binding on Text, the typed text
                // stays.
                binding?.UpdateTarget();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsEditing && (e.Key == Key.Enter || e.Key == Key.Escape))
            {
                EndEditor(e.Key == Key.Enter);
                // Handled stops Enter and Escape from reaching the base handler.
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (IsEditing)
            {
                EndEditor(true);
            }
        }
    }
}
