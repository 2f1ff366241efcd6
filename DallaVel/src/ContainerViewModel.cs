/*
 * Acts as the top-level view model. It redirects console output to a log window, connects to the
 * manikin, and builds the VIST communication, tool, series, scenario and tracker objects, along
 * with every view and its view model. The View property exposes whichever UserControl is current,
 * and view-model events and SetAsActiveView swap it and raise a notification. VIST ticks and
 * tracker heartbeats drive the connection colours, texts and Can* button flags, while the Start,
 * Connect and Exit commands move those flags through launching, connecting and exiting.
 * SetupParameters must run once the manikin's user defined variables are ready, before licences
 * and the case list can be used.
 */
using LaerdalSimulatorAPI;
using DallaVel.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DallaVel
{
    class ContainerViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Names the screens SetAsActiveView can switch to; each member maps to one view built in
        /// the constructor.
        /// </summary>
        public enum AvailableViews
        {
            MainView,
            SelectTool,
            SelectAccess,
            SelectSerie,
            AdvancedControls,
            RadiationSafety
        }

        /// <summary>
        /// Returned by View; it starts as the main view and is replaced by the select handlers and
        /// by SetAsActiveView.
        /// </summary>
        private UserControl currentView;

        private MainViewModel mainViewModel;
        private MainView mainView;
        private SelectToolView selectToolView;
        private SelectToolViewModel selectToolViewModel;
        private SelectSerieView selectSerieView;
        private SelectSerieViewModel selectSerieViewModel;
        private SelectAccessView selectAccessView;
        private SelectAccessViewModel selectAccessViewModel;
        private AdvancedControlsView advancedControlsView;
        private AdvancedControlsViewModel advancedControlsViewModel;
        private RadiationSafetyView radiationSafetyView;
        private RadiationSafetyViewModel radiationSafetyViewModel;

        private VISTCommunication vistCommunication;
        private LLEAPIntegration lleapIntegration;
        private ToolState toolState;
        private SeriesState seriesState;
        private Scenario scenario;
        private TrackerServer trackerServer;
        private LoggerWindow logWindow;

        /// <summary>
        /// Filled once in the constructor by copying the manikin's collection into a list, then
        /// reused by SetupParameters and OnRestartPlugin.
        /// </summary>
        private List<IUserDefinedVariable> udvs;
        private IManikin manikin;

        /// <summary>
        /// Last tracker server state seen by OnHeartbeat, used so the connection is only logged
        /// when it flips.
        /// </summary>
        private bool prevConnected = false;

        public UserControl View
        {
            get { return currentView; }
        }

        public object AdvancedControlsViewMod
        {
            get { return advancedControlsViewModel; }
        }

        public CaseSelectorModel caseSelectorModel { get; set; }

        public object RadiationSafetyViewMod
        {
            get { return radiationSafetyViewModel; }
        }

        /// <summary>
        /// The Can* flags are plain auto-properties, so a change reaches the UI only through the
        /// NotifyPropertyChanged calls that follow each update below.
        /// </summary>
        public bool CanConnectVist { get; set; }

        public bool CanExitVist { get; set; }

        public bool CanStartVist { get; set; }

        public SolidColorBrush VistConnectionColor { get; set; }
        public string VistConnectionText { get; set; }

        // Trackers and heartbeat stuff (for progress bar)
        public double HeartbeatPhase { get; set; }
        /// <summary>
        /// Red, gold or green as chosen in OnHeartbeat; it starts red.
        /// </summary>
        public SolidColorBrush TrackersConnected { get; set; }
        public string TrackersConnectionText { get; set; }

        public ContainerViewModel()
        {
            // Setup console redirection
            logWindow = new LoggerWindow();
            // Logging is wired up first so that every later Console.WriteLine in the constructor,
            // including the manikin and tracker messages, goes to the logger.
            Logger.Instance().clear();
            Logger.Instance().setLogWindow(logWindow);
            Console.SetOut(Logger.Instance());
            Console.SetError(Logger.Instance());

            // Connect to manikin
            Console.WriteLine("Looking for manikin...");
            // The manikin is created and initialized before any object that takes it in its
            // constructor.
            manikin = Tools.CreateManikin();
            manikin.Initialize();
            Console.WriteLine("Found and initialized manikin");

            // Setup some flags for the button in the UI
            CanStartVist = true;
            CanConnectVist = false;
            CanExitVist = false;

            // Setup communication to VIST
            vistCommunication = new VISTCommunication();

            lleapIntegration = new LLEAPIntegration(vistCommunication, manikin);
            // OnRestartPlugin reruns the udv-dependent setup whenever the integration raises this
            // event.
            lleapIntegration.RestartPluginEvent += OnRestartPlugin;

            toolState = new ToolState(vistCommunication);
            seriesState = new SeriesState(vistCommunication);

            // Setup scenatio handler
            scenario = new Scenario(manikin, lleapIntegration, vistCommunication, toolState);
            // The balloon gets the same manikin, integration, communication and tool state as the
            // scenario and is attached to it, so setup code reaches it through
            // scenario.TheReboaBalloon.
            scenario.TheReboaBalloon = new ReboaBalloon(manikin, lleapIntegration, vistCommunication, toolState);

            // Setup views
            selectAccessView = new SelectAccessView();
            // The access view model is built before the main view model because it is passed into
            // that view model's constructor.
            selectAccessViewModel = new SelectAccessViewModel(vistCommunication, toolState);
            selectAccessView.DataContext = selectAccessViewModel;

            // Setup the main view
            mainView = new MainView();
            mainViewModel = new MainViewModel(vistCommunication, lleapIntegration, toolState, seriesState, selectAccessViewModel);
            mainViewModel.Container = this;
            mainView.DataContext = mainViewModel;
            mainViewModel.SelectToolOnDeviceEvent += OnSelectToolOnDevice;
            mainViewModel.SelectSerieEvent += OnSelectSerie;
            mainViewModel.SelectAccessEvent += OnSelectAccess;
            // Every tick from the communication object recomputes the button flags and the VIST
            // indicator in OnVistTick.
            vistCommunication.VistTickEvent += OnVistTick;

            caseSelectorModel = new CaseSelectorModel();

            // Setup advanced view
            advancedControlsView = new AdvancedControlsView();
            advancedControlsViewModel = new AdvancedControlsViewModel(vistCommunication, lleapIntegration);
            advancedControlsView.DataContext = advancedControlsViewModel;
            advancedControlsViewModel.Container = this;

            // Log Logger Window
            logWindow.DataContext = advancedControlsViewModel;

            // Prepare trackerserver
            trackerServer = new TrackerServer(manikin, lleapIntegration, vistCommunication);
            trackerServer.HeartbeatEvent += OnHeartbeat;
            // Tracking data raised by the tool state is forwarded straight to the tracker server.
            toolState.SendTrackingDataToVistEvent += trackerServer.SendTrackingDataToVist;
            Console.WriteLine("Set up tracker server");

            // Setup select serie view
            selectToolView = new SelectToolView();
            // Only the select-tool view is created here; its view model is built per device in
            // OnSelectToolOnDevice.
            selectSerieView = new SelectSerieView();
            selectSerieViewModel = new SelectSerieViewModel(lleapIntegration, seriesState);
            selectSerieView.DataContext = selectSerieViewModel;

            // Set the current view
            currentView = mainView;

            //Setup Radiation Safety View
            radiationSafetyView = new RadiationSafetyView();
            radiationSafetyViewModel = new RadiationSafetyViewModel(vistCommunication);
            radiationSafetyView.DataContext = radiationSafetyViewModel;
            // The advanced controls view model must already exist here, because this routes the
            // radiation safety window selection to it.
            radiationSafetyViewModel.SelectVisibleWindowEvent += advancedControlsViewModel.OnSelectedWindowChanged;

            // Set the current view
            currentView = mainView;

            // Get user defined variables
            IEnumerable<IUserDefinedVariable> udvCollection = null;
            try
            {
                // A failure while reading or copying the variables is logged and rethrown as
                // ConstructorException, so the constructor does not complete.
                udvCollection = manikin.GetUserDefinedVariables();

                // Convert to a list for ease of use
                udvs = new List<IUserDefinedVariable>(udvCollection);
            }
            catch (Exception e)
            {
                Logger.Instance().error("Unable to read user defined variables from manikin", e);
                throw new ConstructorException("Unable to read user defined variables from manikin. Please restart plugin.");
            }
            Console.WriteLine("Connected to manikins userdefined variables");

            // Default view for vist connection and tracker connection
            VistConnectionColor = Brushes.Red;
            // Both indicators start red until the first VIST tick or heartbeat arrives.
            VistConnectionText = "VIST ✗";
            TrackersConnected = Brushes.Red;
            TrackersConnectionText = "Trackers ✗";
        }

        public Scenario getScenario()
        {
            return scenario;
        }

        /// <summary>
        /// Called on each VIST tick
        /// </summary>
        /// <param name="connected"></param>
        public void OnVistTick(bool connected)
        {
            // The three flags follow from two inputs. If VIST isn't running, only Start is
            // enabled. If it runs but isn't connected, only Connect is enabled. If it runs and is
            // connected, only Exit is enabled.
            CanStartVist = !VISTCommunication.isVistRunning();
            CanConnectVist = !connected && !CanStartVist;
            CanExitVist = connected && !CanStartVist;

            NotifyPropertyChanged(() => CanConnectVist);
            NotifyPropertyChanged(() => CanExitVist);
            NotifyPropertyChanged(() => CanStartVist);

            VistConnectionColor = connected ? Brushes.Green : Brushes.Red;
            VistConnectionText = connected ? "VIST ✓" : "VIST ✗";

            NotifyPropertyChanged(() => VistConnectionColor);
            NotifyPropertyChanged(() => VistConnectionText);
        }

        /// <summary>
        /// Invoked on a heartbeat, used to update progress bar and status message
        /// </summary>
        /// <param name="heartbeatPhase"></param>
        /// <param name="connected"></param>
        /// <param name="isFatal"></param>
        /// <param name="message"></param>
        public void OnHeartbeat(bool heartbeatPhase, bool connected, bool isFatal, string message)
        {
            // Only indicate when the status changes
            if (connected != prevConnected)
            {
            Console.WriteLine("Connected to trackerserver: " + connected);

            }
            // This stores the server state before the message check below can force connected to
            // false, so the log line tracks only the server link.
            prevConnected = connected;

            TrackersConnectionText = connected ? "Trackers ✓" : "Trackers ✗";

            // If the server connected, but the trackers are not
            if (message != "" && message != "USB Devices Ok") {
                // Any message other than empty or "USB Devices Ok" marks the trackers as down even
                // when the server is connected. For example, the message X gives the text
                // "Trackers: X ✗" and a gold brush, or a red one if isFatal is set.
                connected = false;
                TrackersConnectionText = "Trackers: " + message + " ✗";
            }

            // Together these checks leave exactly one brush: red for a fatal disconnect, gold for
            // a non-fatal one, green when connected.
            if (!connected && isFatal)
            {
                TrackersConnected = Brushes.Red;
            }

            if (!connected && !isFatal)
            {
                TrackersConnected = Brushes.Gold;
            }

            if (connected)
            {
                TrackersConnected = Brushes.Green;
                // While connected, the progress value alternates between 1 and 0 with the
                // heartbeat phase; otherwise it stays at 0.
                HeartbeatPhase = heartbeatPhase ? 1 : 0;
            }
            else
            {
                HeartbeatPhase = 0;
            }

            NotifyPropertyChanged(() => HeartbeatPhase);
            NotifyPropertyChanged(() => TrackersConnected);
            NotifyPropertyChanged(() => TrackersConnectionText);
        }

        public ICommand StartVist
        {
            // The parameter is cast directly, so it must be a boxed int holding the case list
            // index. A new RelayCommand is built on each read.
            get { return new RelayCommand(param => startVistLicenseImpl((int)param)); }
        }

        public LicenseQueryResult updateLicenses()
        {
            LicenseQueryResult res = LicenseManager.Instance().updateLicenses(scenario);

            // If the udvs have changed, the available cases might also change
            if (res.Result == true)
            {
                // The case list is only rebuilt when the licence update reports success.
                caseSelectorModel.SetupParameters(scenario);
            }

            return res;
        }

        public bool hasMoreThanOneCase()
        {
            // Two or more cases give true; zero or one case gives false.
            return caseSelectorModel.getNrOfCases() > 1;
        }

        private void startVistLicenseImpl(int caseListIndex)
        {
            DateTime now = DateTime.Now;

            string casePath = "C:/EvdarelData/Packages/" + VistPackageInfo.Instance().getPackageName();
            // The log folder nests a per-day folder and a per-minute folder, so a start at 14:05
            // writes under that day's folder in 14_05, and two starts in the same minute share
            // that folder.
            string logFolder = casePath + "/log/" + now.ToString("yyyy-MM-dd") + "/" + now.ToString("HH_mm");

            // The launcher receives admin, the case id for the selected index, and then the
            // --logFolder and --outputFolder values, all joined with single spaces.
            String arguments =
                    "admin " + caseSelectorModel.caseIdFromIndex(caseListIndex) + " " +
                    "--logFolder " + logFolder + " " +
                    "--outputFolder " + casePath;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(VistPackageInfo.Instance().getPackageLocation() + "\\bin\\Launcher.exe", arguments) // >>
                                                {
                                                    WorkingDirectory = VistPackageInfo.Instance().getPackageLocation(),
                                                    UseShellExecute = false
                                                };
                Logger.Instance().info("Starting Vist using: " + VistPackageInfo.Instance().getPackageLocation() + "\\bin\\Launcher.exe " + arguments);
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Logger.Instance().error("Failed to start VIST", e);
                // A failed start is logged and rethrown, so the button flags below keep their
                // previous values.
                throw e;
            }

            // The flags switch to connect only after Process.Start returns without throwing.
            CanStartVist = false;
            CanConnectVist = true;

            NotifyPropertyChanged(() => CanConnectVist);
            NotifyPropertyChanged(() => CanStartVist);
        }

        public ICommand ConnectVist
        {
            get { return new RelayCommand(param => ConnectToVIST()); }
        }

        private void ConnectToVIST()
        {
            try
            {
                // Setup VIST communication
                vistCommunication.Connect("localhost", 8081);

                // Set properties initially
                toolState.PostToolSelectionToVIST(mainViewModel.Portals);

                // Each property reply is passed through Dispatcher.Invoke, so the tool and series
                // state are updated on the UI thread.
                vistCommunication.GetProperty("laerdal.availableTools", (RSI_client.RSIClient.Property prop) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        toolState.ReadToolsFromJSON(prop.value);
                    }));

                });

                vistCommunication.GetProperty("laerdal.availableSeries", (RSI_client.RSIClient.Property prop) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        seriesState.ReadSeriesFromJSON(prop.value);
                    }));
                });

                VistConnectionColor = Brushes.Green;
                VistConnectionText = "VIST ✓";

                NotifyPropertyChanged(() => VistConnectionColor);
                NotifyPropertyChanged(() => VistConnectionText);

                // The current LLEAP pause state is pushed to VIST once on connect.
                vistCommunication.SetProperty("lleapIsPaused", lleapIntegration.pauseEvent.Value);

                vistCommunication.GetProperty("laerdal.VISTHasPrePlacedTools", (RSI_client.RSIClient.Property prop) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        toolState.PrePlaceToolsOnStart(prop.value);
                    }));

                });
            }
            catch (Exception e)
            {
                // A failure is logged and rethrown, so the flag updates below run only when every
                // call above succeeded.
                Logger.Instance().error("Could not connect to vist", e);
                throw e;
            }

            // Setup buttons for connect/start/exit
            CanConnectVist = false;
            CanExitVist = true;

            NotifyPropertyChanged(() => CanConnectVist);
            NotifyPropertyChanged(() => CanExitVist);
        }

        public ICommand ExitVist
        {
            get { return new RelayCommand(param => ExitVistImpl()); }
        }

        private void ExitVistImpl()
        {
            // The flags change right after the exit event is sent, without waiting for VIST to
            // stop; the next OnVistTick recomputes them from isVistRunning.
            vistCommunication.SendEventToVist("exitVist");

            // Setup buttons for connect/start/exit
            CanStartVist = true;
            CanExitVist = false;
            CanConnectVist = false;

            NotifyPropertyChanged(() => CanConnectVist);
            NotifyPropertyChanged(() => CanExitVist);
            NotifyPropertyChanged(() => CanStartVist);
            
        }

        private void OnRestartPlugin()
        {
            // Reruns the udv setup for the scenario, tracker server and balloon using the list
            // read in the constructor. It skips the version check, view models and licences that
            // SetupParameters also handles.
            scenario.SetupParameters(udvs);
            trackerServer.SetupParameters(udvs);
            scenario.TheReboaBalloon.SetupParameters(udvs);
        }

        private void OnSelectToolOnDevice(int deviceIndex)
        {
            // A fresh view model is built for each device index, while the single view instance is
            // reused.
            selectToolViewModel = new SelectToolViewModel(deviceIndex, lleapIntegration, toolState);
            selectToolViewModel.Container = this;
            selectToolView.DataContext = selectToolViewModel;
            currentView = selectToolView;
            NotifyPropertyChanged(() => View);
        }

        private void OnSelectSerie()
        {
            // The serie and access view models are reused; only their Container is assigned again
            // before the view switches.
            selectSerieViewModel.Container = this;
            currentView = selectSerieView;
            NotifyPropertyChanged(() => View);
        }

        private void OnSelectAccess()
        {
            selectAccessViewModel.Container = this;
            currentView = selectAccessView;
            NotifyPropertyChanged(() => View);
        }

        public void SetAsActiveView(AvailableViews view)
        {
            // A value outside the enum leaves the current view unchanged, but the change
            // notification is still raised.
            switch (view)
            {
                case AvailableViews.MainView:
                    currentView = mainView;
                    break;
                case AvailableViews.SelectTool:
                    currentView = selectToolView;
                    break;
                case AvailableViews.SelectSerie:
                    currentView = selectSerieView;
                    break;
                case AvailableViews.SelectAccess:
                    currentView = selectAccessView;
                    break;
                case AvailableViews.AdvancedControls:
                    currentView = advancedControlsView;
                    break;
                case AvailableViews.RadiationSafety:
                    currentView = radiationSafetyView;
                    break;
            }

            NotifyPropertyChanged(() => View);
        }

        /// <summary>
        /// Sets up the plugin once the user defined variables are ready.
        /// </summary>
        /// <returns>False if the udvs are not Evdarel specific, otherwise true</returns>
        /// <exception cref="SetupParametersException">
        /// If the scenario is not compatible with this version of the plugin, or if the licences are invalid
        /// </exception>
        public bool SetupParameters()
        {
            // Update the http flags (before exiting the function to be able to use the exit vist button)
            if (VISTCommunication.isVistRunning())
            {
                // These flags are set before the checks below, but their notifications are raised
                // only once both checks pass. When VIST isn't running, the flags keep their
                // values.
                CanConnectVist = true;
                CanExitVist = false;
                CanStartVist = false;
            }

            // Make sure we have the correct scenario
            if(!scenario.isScenarioVersionOk(udvs))
            {
                throw new SetupParametersException("Incompaitble scenario", "The chosen scenario is not compatible with this version of the plugin");
            }
            
            // Check for Evdarel specific udvs
            if (!scenario.isEvdarelScenario(udvs))
            {
                return false;
            }

            NotifyPropertyChanged(() => CanConnectVist);
            NotifyPropertyChanged(() => CanExitVist);
            NotifyPropertyChanged(() => CanStartVist);

            // Setup once udvs are ready
            mainViewModel.SetupParameters();
            lleapIntegration.SetupParameters();
            scenario.SetupParameters(udvs);
            trackerServer.SetupParameters(udvs);
            scenario.TheReboaBalloon.SetupParameters(udvs);
            radiationSafetyViewModel.SetUpParameters();
            advancedControlsViewModel.SetupParameters(udvs);

            // Must setup before updating licences
            LicenseManager.Instance().setup(scenario);

            // Update the available licenses to Vist (on setup parameters all licenses should be invalid)
            LicenseQueryResult res = LicenseManager.Instance().updateLicenses(scenario);

            // Update the caselist
            caseSelectorModel.SetupParameters(scenario);

            // Show a notification if the licences are invalid
            if (!res.Result)
            {
                throw new SetupParametersException(res.InfoShort, res.Info);
            }

            return true;
        }

        /// <summary>
        /// Prepare to close vist plugin before the event log window client is closed.
        /// </summary>
        public void PrepareToClose()
        {
            // Closes the log window that the constructor made the console's output target.
            logWindow.Close();
        }
    }
}
