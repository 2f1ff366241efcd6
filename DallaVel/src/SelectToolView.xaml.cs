using System.Windows.Controls;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for SelectToolView.xaml
    /// </summary>
    public partial class SelectToolView : UserControl
    {
        public SelectToolView()
        {
            InitializeComponent();
        }
    }
}
