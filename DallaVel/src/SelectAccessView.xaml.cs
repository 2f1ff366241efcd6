using System.Windows;
using System.Windows.Controls;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for SelectAccessView.xaml
    /// </summary>
    public partial class SelectAccessView : UserControl
    {
        public SelectAccessView()
        {
            // Builds the access grid declared in the matching XAML.
            InitializeComponent();
        }
    }
}
