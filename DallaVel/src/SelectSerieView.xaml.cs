using System.Windows;
using System.Windows.Controls;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for SelectSerieView.xaml
    /// </summary>
    public partial class SelectSerieView : UserControl
    {
        public SelectSerieView()
        {
            // Builds the series grid declared in the matching XAML.
            InitializeComponent();
        }
    }
}
