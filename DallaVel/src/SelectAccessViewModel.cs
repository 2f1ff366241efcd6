/*
 * Offers four fixed access sites as selectable categories. Choosing one sends laerdal.AccessState
 * to the trainer and returns to the main view, but only while no tracked device holds a tool.
 * UpdateSelectedAccess mirrors the access the trainer reports back into the Selected flags.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DallaVel
{
    /// <summary>
    /// Lets the user pick the access the trainer uses, while no tool is in on any device.
    /// </summary>
    class SelectAccessViewModel : PropertyChangedBase
    {
        public ContainerViewModel Container { get; set; }
        VISTCommunication vistCommunication;
        ToolState toolState;

        public ObservableCollection<Category> Accesses { get; } = new ObservableCollection<Category>(
            new[] { "right femoral", "left femoral", "right radial", "left radial" }.Select(a => new Category { Description = a }));

        public SelectAccessViewModel(VISTCommunication vistCommunication, ToolState toolState)
        {
            this.vistCommunication = vistCommunication;
            this.toolState = toolState;
        }

        /// <summary>
        /// Marks the access the trainer reports and hands it back.
        /// </summary>
        public string UpdateSelectedAccess(string value)
        {
            foreach (Category access in Accesses)
            {
                // At most one entry ends up marked; a value matching no description, or null,
                // clears them all.
                access.Selected = access.Description == value;
            }
            return value;
        }

        public ICommand SwitchView
        {
            get
            {
                return new RelayCommand(param =>
                {
                    Container.SetAsActiveView(ContainerViewModel.AvailableViews.MainView);
                });
            }
        }

        public ICommand AccessSelected
        {
            get
            {
                // The CanExecute check asks ToolState about every index in
                // TrackerServer.DeviceIndices, so a tool on any one device disables the choice.
                return new RelayCommand(param =>
                {
                    // A parameter that is not a string is sent as null.
                    vistCommunication.SetProperty("laerdal.AccessState", param as string);
                    SwitchView.Execute(null);
                },
                param => !toolState.HasToolOnDeviceIndex(TrackerServer.DeviceIndices.ToList()));
            }
        }
    }
}
