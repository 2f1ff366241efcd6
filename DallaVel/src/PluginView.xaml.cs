using System.Windows;
using System.Windows.Controls;
using System.Timers;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for PluginView.xaml
    /// </summary>
    public partial class PluginView : UserControl
    {
        public PluginView()
        {
            // Builds the named controls declared in the matching XAML.
            InitializeComponent();
        }
    }
}
