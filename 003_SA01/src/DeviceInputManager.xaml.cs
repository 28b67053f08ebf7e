/*
 * Code-behind of a user control; the constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace SA01
{
    public partial class DeviceInputManager : UserControl
    {
        public DeviceInputManager()
        {
            InitializeComponent();
        }
    }
}
