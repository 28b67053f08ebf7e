using System.Windows.Controls;

namespace SA01
{
    public class ClickSelectTextBox : TextBox
    {
    }
}
