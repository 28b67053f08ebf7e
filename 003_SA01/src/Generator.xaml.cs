using System.Windows;
using System.Windows.Controls;


namespace SA01
{
    /// <summary>
    /// Interaction logic for Generator.xaml
    /// </summary>
    public partial class Generator : UserControl
    {
        // Constructor
        public Generator()
        {
            // InitializeComponent loads the XAML layout; named elements are null before it runs.
            InitializeComponent();
        }
    }
    
}
