using System.Windows.Controls;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for RadiationSafetyView.xaml
    /// </summary>
    public partial class RadiationSafetyView : UserControl
    {
        public RadiationSafetyView()
        {
            InitializeComponent();
        }
    }
}
