using System.Windows.Controls;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for AdvancedControlsView.xaml
    /// </summary>
    public partial class AdvancedControlsView : UserControl
    {
        public AdvancedControlsView()
        {
            InitializeComponent();
        }
    }
}
