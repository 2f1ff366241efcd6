/*
 * Modal dialog for choosing a case in CaseListView; the caller checks the ShowDialog result, then
 * reads getSelectedIndex.
 */
using System.Windows;

namespace DallaVel
{
    /// <summary>
    /// Interaction logic for CaseSelectorView.xaml
    /// </summary>
    public partial class CaseSelectorView : Window
    {
        public CaseSelectorView()
        {
            InitializeComponent();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this value; true tells the caller to read the selected index.
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        internal int getSelectedIndex()
        {
          return CaseListView.SelectedIndex;
        }
    }
}
