using System.Windows.Controls;
using System.Windows.Input;

namespace SA01
{
    /// <summary>
    /// A text box whose first click selects all of its text, so a typed number replaces it.
    /// </summary>
    public class ClickSelectTextBox : TextBox
    {
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!IsKeyboardFocusWithin)
            {
                // The click would place the caret and drop the selection; focusing is enough.
                Focus();
                e.Handled = true;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            SelectAll();
        }
    }
}
