/*
 * Code-behind of the Resample user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SA01
{
    public partial class Resample : UserControl
    {
        public Resample()
        {
            InitializeComponent();
        }
    }
}
