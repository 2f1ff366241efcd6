/*
 * Code-behind for a control whose buttons start, connect and exit VIST through commands on its
 * ContainerViewModel DataContext. Starting refreshes case and license data, lets the user pick a
 * case in CaseSelectorView when there is more than one, checks the chosen case's license and runs
 * StartVist with that index. Failures are shown in message boxes and not passed on.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DallaVel
{
  /// <summary>
  /// Interaction logic for ContainerView.xaml
  /// </summary>
  public partial class ContainerView : UserControl
  {
    public ContainerView()
    {
      InitializeComponent();
    }

    public void showErrorMessage(SetupParametersException spe) 
    {
      MessageBox.Show(spe.Message, spe.ShortMessage(), System.Windows.MessageBoxButton.OK);
    }
    
    private void StartVist_Click(object sender, RoutedEventArgs e)
    {

      // Index 0 is used when there is at most one case and no dialog is shown.
      int selectedCaseIndex = 0;
      ContainerViewModel viewModel = (ContainerViewModel)this.DataContext;
      if (!viewModel.caseSelectorModel.updateCaseCollectionData())
      {
        MessageBox.Show("Update license info failed", "License info missing", System.Windows.MessageBoxButton.OK);
        return;
      }
      if (viewModel.hasMoreThanOneCase())
      {
        CaseSelectorView caseSelectWindow = new CaseSelectorView();
        caseSelectWindow.DataContext = viewModel.caseSelectorModel;
        // Cancel or closing the dialog aborts the start.
        if (caseSelectWindow.ShowDialog().Value == true)
        {
          // May be -1 if Select is pressed with no row chosen; the licence check refuses it.
          selectedCaseIndex = caseSelectWindow.getSelectedIndex();
        }
        else 
        { return; }
      }

      if (!viewModel.caseSelectorModel.licenseForCase(selectedCaseIndex))
      {
        MessageBox.Show("No valid license for this case, ", "Missing license", System.Windows.MessageBoxButton.OK);
        return;
      }
      // Exceptions from the command are caught and shown so a failed start does not escape the
      // click handler.
      try
      { viewModel.StartVist.Execute(selectedCaseIndex); }
      catch (Exception ex)
      { MessageBox.Show(ex.Message, "ERROR: could not execute VIST", System.Windows.MessageBoxButton.OK); }
    }

    private void ExitVist_Click(object sender, RoutedEventArgs e)
    {
      // ExitVist runs only after the user confirms with Yes.
      if (MessageBoxResult.Yes == MessageBox.Show("Are you sure you want to exit VIST", "Really exit?", System.Windows.MessageBoxButton.YesNo))
      { ((ContainerViewModel)this.DataContext).ExitVist.Execute(null); }
    }

    private void ConnectVist_Click(object sender, RoutedEventArgs e)
    {
      ContainerViewModel viewModel = (ContainerViewModel)this.DataContext;

      try
      { viewModel.ConnectVist.Execute(null); }
      catch (Exception ex)
      { MessageBox.Show(ex.Message, "ERROR: could not connect VIST", System.Windows.MessageBoxButton.OK); }
    }
  }
}
