/*
 * Presents one portal per tracked device, plus a separate placed-tool portal with device index 0,
 * and passes user actions on those portals to the tool state. The constructor builds the portals
 * and subscribes to tool-list and selected-tool changes. SetupParameters must be called afterwards
 * to register portal callbacks and the remote property observers. Those observers set the selected
 * series, the access and the placed tool, then raise change notifications so the view refreshes.
 * The Portals getter adds or removes the index-0 portal according to its visibility on every read.
 * Commands receive a Portal and either raise events for other views or pass its device index to
 * the tool state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows;

namespace DallaVel
{
    /*
     * ViewModel for main window. Handles states for bottmo and top tool portals.
     */
    class MainViewModel : PropertyChangedBase
    {
        private VISTCommunication vistCommunication;
        private LLEAPIntegration lleapIntegration;
        private ToolState toolState;
        private SeriesState seriesState;
        private SelectAccessViewModel selectAccessViewModel;
        /// <summary>
        /// Portal for device index 0, kept outside the portal list until it is visible; it is
        /// replaced when a placed tool is reported while no index-0 portal is in the list.
        /// </summary>
        private Portal placedTool;

        public delegate void SelectToolOnDevice(int deviceIndex);
        public delegate void SelectSerie();
        public delegate void SelectAccess();

        public ContainerViewModel Container { get; set; }

        public event SelectToolOnDevice SelectToolOnDeviceEvent;
        public event SelectSerie SelectSerieEvent;
        public event SelectAccess SelectAccessEvent;

        private ObservableCollection<Portal> portals;
        public ObservableCollection<Portal> Portals {
            get {
                
                // Every read reconciles the list: a visible placed tool is inserted at the front,
                // and a hidden one is removed. Single throws if more than one index-0 portal is
                // present.
                if (placedTool.IsVisible && !portals.Any(p => p.DeviceIndex == 0)) portals.Insert(0, placedTool);
                if (!placedTool.IsVisible && portals.Any(p => p.DeviceIndex == 0)) portals.Remove(portals.Where(p => p.DeviceIndex == 0).Single());
                return portals;
            }
        }

        public int nbrPortalsInFirstRow
        {
            get
            {
                // One more than the default of 3, matching the extra index-0 entry that Portals
                // puts at the front when the placed tool is visible.
                if (placedTool.IsVisible) return 4;
                else return 3;
            }
        }

        public Serie SelectedSerie { get; set; }
        public string SelectedAccess { get; set; }
        public bool PossibleToSelectAccess { get; set; } 
        public Dictionary<int,ObservableCollection<string>> PortalCategories { get; set; }

        public MainViewModel(VISTCommunication vistCommunication, LLEAPIntegration lleapIntegration, ToolState toolState, SeriesState seriesState, SelectAccessViewModel selectAccessViewModel) {
            this.vistCommunication = vistCommunication;
            this.lleapIntegration = lleapIntegration;
            this.toolState = toolState;
            this.toolState.ToolListChangedEvent += OnToolListChanged;
            this.toolState.SelectedToolChangedEvent += OnSelectedToolChanged; 
            this.seriesState = seriesState;
            this.selectAccessViewModel = selectAccessViewModel;

            // Access starts at this value and cannot be chosen until a non-empty access state
            // arrives from the remote side.
            this.SelectedAccess = "right femoral";
            this.PossibleToSelectAccess = false;
            
            // Add portals from device indices.
            portals = new ObservableCollection<Portal>();
            foreach(int deviceIndex in TrackerServer.DeviceIndices)
            {
                this.portals.Add(new Portal { DeviceIndex = deviceIndex, Tool = new Tool()});
            }
            // Starts with an empty Tool and is not added to the list here; the Portals getter adds
            // it once it becomes visible.
            this.placedTool = new Portal() { DeviceIndex = 0, Tool = new Tool() };

            PortalCategories = new Dictionary<int,ObservableCollection<string>>();
            // Placeholder series, the same kind the series observer falls back to when no series
            // matches.
            SelectedSerie = new Roadmap { SnapshotFilename = "none" };
        }

        private void OnSelectedToolChanged(Tool t, int deviceIndex)
        {
            // Looks the portal up through Portals, so index 0 is found only while the placed tool
            // is visible. Unknown indices are ignored. Otherwise the tool's id and category are
            // recorded per device index.
            Portal portal = Portals.FirstOrDefault(p => p.DeviceIndex == deviceIndex);
            if (portal == null) return;
            portal.Tool = t;
            toolState.SelectedToolIds[deviceIndex] = t.Id;
            toolState.SelectedCategories[deviceIndex] = t.Category;
        }

        /*
         * Called when another view (ready2cath, cath) has updated the list of available tools.
         * This function updates the state of the portals with the new possible categories.
         */
        private void OnToolListChanged()
        {
            //update tool lists with list os current tools for each device index
 
            foreach (int deviceIndex in TrackerServer.DeviceIndices)
            {
                // Example: tools with categories "A", "A", "" and null produce a list holding only
                // "A", because Distinct runs first and Where then drops null and empty values.
                var categories = new ObservableCollection<string>(toolState.GetToolsForDeviceIndex(deviceIndex).Select(t => t.Category).Distinct().Where(c => !string.IsNullOrEmpty(c)));
                PortalCategories[deviceIndex] = categories;
            }
            // Index 0 gets just the placed tool's category, or an empty list when that category is
            // null.
            PortalCategories[0] = new ObservableCollection<string>(placedTool.Tool.Category != null ? new string[] { placedTool.Tool.Category } : new string[] { });
            NotifyPropertyChanged(() => PortalCategories);
        }

        public void SetupParameters() {
            // Reading Portals here applies the visibility reconciliation before the callbacks are
            // attached.
            toolState.AddPortalStateChangedCallbacks(Portals);

            vistCommunication.AddPropertyChangedObserver("laerdal.selectedSerie", (RSI_client.RSIClient.Property prop) => {
                // Series are matched by snapshot filename; an unknown name falls back to a "none"
                // placeholder.
                Serie temp =  seriesState.AvailableSeries.FirstOrDefault(t => t.SnapshotFilename == prop.value);    
                if (temp == null)
                {
                    temp = new Roadmap();
                    temp.SnapshotFilename = "none";
                }
                SelectedSerie = temp;
                NotifyPropertyChanged(() => SelectedSerie);

            });

            
            vistCommunication.AddPropertyChangedObserver("laerdal.AccessState", (RSI_client.RSIClient.Property prop) => {

                // An empty value changes nothing, and nothing here resets PossibleToSelectAccess
                // to false once it is set.
                if (prop.value != "")
                {
                    PossibleToSelectAccess = true;
                    SelectedAccess = selectAccessViewModel.UpdateSelectedAccess(prop.value);
                    NotifyPropertyChanged(() => PossibleToSelectAccess);
                    NotifyPropertyChanged(() => SelectedAccess);
                }
            
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.VISTPlacedTool",(RSI_client.RSIClient.Property prop) => {

                Tool t = toolState.getToolFromAvailableTools(prop.value);
                // Tool ids that the tool state does not recognise are ignored and no notification
                // is raised.
                if (t == null)
                {
                    return;
                }
                //Update tooltip if placed tool exists
                if (portals.Any(p => p.DeviceIndex == 0))
                {

                    portals.Where(p => p.DeviceIndex == 0).Single().Tool = t;
                }
                //if no placed tool exists in the GUI, create it!
                else
                {
                    placedTool = new Portal() { DeviceIndex = 0, Tool = t };
                    // Both queries answer through callbacks, and Dispatcher.Invoke applies the
                    // flag changes on the UI thread. Example: "device0?x" splits into two parts
                    // whose first part is "device0", so the syringe is marked active. A value
                    // without exactly one '?' is ignored.
                    vistCommunication.GetProperty("laerdal.activeSyringeDeviceNameAndInjectionType", p => {
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            string[] split = p.value.Split('?');
                            if (split.Length == 2)
                            {
                                if (split[0] == "device0")
                                {
                                    placedTool.ActiveSyringe = true;
                                }
                            }
                        }), new object[] { });
                    });
                    vistCommunication.GetProperty("laerdal.inflationOnDevices", p => {
                        Application.Current.Dispatcher.Invoke(new Action(() => {
                            // Any value containing the text device0 marks the placed tool as
                            // inflated.
                            if (p.value.Contains("device0"))
                            {
                                placedTool.IsInflatedFromGui = true;
                            }
                        }), new object[] { });
                    });
                }
                
                // Notifying Portals makes the view read it again, which inserts the new
                // placed-tool portal if it is visible.
                NotifyPropertyChanged(() => Portals);
                NotifyPropertyChanged(() => nbrPortalsInFirstRow);
            });


            Console.WriteLine("Set up main view");
        }

        //Tool selection

        public ICommand ChangeTool {
            get {
                // Each read of the property builds a new command, which forwards the bound
                // parameter.
                return new RelayCommand(
                    param => this.ChangeToolImpl(param)
                    );
            }
        }

        private void ChangeToolImpl(Object param)
        {
            Portal p = param as Portal;
            // Subscribers receive the portal's device index and handle choosing the tool.
            SelectToolOnDeviceEvent(p.DeviceIndex);
        }

        //Serie selection
        public ICommand ChangeSerie
        {
            get
            {
                // Serie selection is left to subscribers of this event; nothing is passed.
                return new RelayCommand(param => SelectSerieEvent()
                    );
            }
        }

        //Access selection
        public ICommand ChangeAccess
        {
            get
            {
                // Access selection is likewise handled by subscribers to the event.
                return new RelayCommand(param => SelectAccessEvent()
                    );
            }
        }

        //Syringe state

        public ICommand SetAsActiveSyringe {
            get {
                return new RelayCommand(
                    param => this.SetAsActiveSyringeImpl(param)
                    );
            }
        }

        private void SetAsActiveSyringeImpl(Object param)
        {
            Portal p = param as Portal;
            // The local flag toggles, but the tool state is told "contrast" whichever way the flag
            // went.
            p.ActiveSyringe = !p.ActiveSyringe;
            toolState.SetSyringe(p.DeviceIndex, "contrast");
        }

        public ICommand SetAsActiveSlurry
        {
            get
            {
                return new RelayCommand(
                    param => this.SetAsActiveSlurryImpl(param)
                    );
            }
        }

        private void SetAsActiveSlurryImpl(Object param)
        {
            Portal p = param as Portal;
            // As with the syringe, the flag toggles while "gelatine_slurry" is always sent.
            p.ActiveSlurry = !p.ActiveSlurry;
            toolState.SetSyringe(p.DeviceIndex, "gelatine_slurry");
        }
        
        //Aspiration state
        public ICommand Aspirate {
            get {
                return new RelayCommand(
                    param => AspirateImpl(param)
                    );
            }
        }

        private void AspirateImpl(Object param) {
            Portal p = param as Portal;
            // The index-0 portal's Aspirating flag is left unchanged, but the tool state is still
            // asked to aspirate on device 0.
            if (p.DeviceIndex != 0) p.Aspirating = !p.Aspirating;
            toolState.Aspirate(p.DeviceIndex);
        }

        //Pace
        public ICommand Pace {
            get {
                return new RelayCommand(
                    param => PaceImpl(param)
                    );
            }
        }

        private void PaceImpl(Object param) {
            Portal p = param as Portal;
            // Toggles the pacing flag shown on the portal before informing the tool state.
            p.Pacing = !p.Pacing;
            toolState.Pace(p.DeviceIndex);
        }

        // Place
        public ICommand PlaceTool { 
            get {
                return new RelayCommand(
                    param => PlaceToolImpl(param)
                    );
            }
        }
        
        private void PlaceToolImpl(Object param) {
            Portal p = param as Portal;
            // Removing the placed tool needs a Yes in the confirmation box; other devices are
            // placed without a prompt.
            if (p.DeviceIndex == 0)
            {
                var messageBoxResult = MessageBox.Show("Do you want to remove the placed tool?", "Remove placed tool?", MessageBoxButton.YesNo);
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    toolState.PlaceTool(p.DeviceIndex);
                }
            }

            else
            {
                toolState.PlaceTool(p.DeviceIndex);
            }
        }

        //inflation
        public ICommand InflateBalloon {
            get {
                return new RelayCommand(
                    param => InflateBalloonImpl(param)
                    );
            }
        }

        private void InflateBalloonImpl(Object param)
        {
            Portal p = param as Portal;
            // No portal flag changes here; only the tool state receives the request.
            toolState.InflateBalloon(p.DeviceIndex);

        }

    }
}
