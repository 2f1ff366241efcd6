/*
 * Binds the advanced settings to two sources: the LLEAP user defined variables that hold the
 * balloon pressure and its from-UI flag, and the VIST connection, which receives the selected
 * window. SetupParameters has to run before either balloon property is set, because the setters
 * use the variables without a null check, while the getters fall back to false and 0. Licence
 * refresh and the prototype switch go through Container, which has to be assigned before those
 * members are used.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using LaerdalSimulatorAPI;

namespace DallaVel
{
    /// <summary>
    /// Advanced controls: the log window, asking the licences again, the prototype package, the
    /// balloon pressure set from the UI, and the window the trainer shows.
    /// </summary>
    class AdvancedControlsViewModel : PropertyChangedBase
    {
        public ContainerViewModel Container { get; set; }
        VISTCommunication vistCommunication;
        LLEAPIntegration lleapIntegration;
        IUserDefinedVariableString balloonPressure;
        IUserDefinedVariableString balloonPressureIsSetFromUI;
        bool showLog;
        string licenseStatus;

        public AdvancedControlsViewModel(VISTCommunication vistCommunication, LLEAPIntegration lleapIntegration)
        {
            this.vistCommunication = vistCommunication;
            this.lleapIntegration = lleapIntegration;
        }

        public void OnSelectedWindowChanged(string window)
        {
            // The window name is passed on unchanged as the laerdal.selectedWindow property.
            vistCommunication.SetProperty("laerdal.selectedWindow", window);
        }

        public void SetupParameters(List<IUserDefinedVariable> udvs)
        {
            List<string> missingUDVs = new List<string>();
            lleapIntegration.SubscribeToUDV(udvs, LLEAPComConstants.BallonPressureLFName, missingUDVs, out balloonPressure);
            lleapIntegration.SubscribeToUDV(udvs, LLEAPComConstants.BallonPressureLFFromUIName, missingUDVs, out balloonPressureIsSetFromUI);
            // SubscribeToUDV can leave a variable null when the scenario lacks it, so handlers are
            // attached only to the variables that were found; each change raises the matching
            // bound property so the UI reads it again through its getter.
            if (balloonPressure != null)
            {
                balloonPressure.StringValueChanged += (sender, args) => NotifyPropertyChanged(() => BalloonPressure);
            }
            if (balloonPressureIsSetFromUI != null)
            {
                balloonPressureIsSetFromUI.StringValueChanged += (sender, args) => NotifyPropertyChanged(() => BalloonPressureIsSetFromUI);
            }
        }

        /// <summary>
        /// The log window is shown while this is true.
        /// </summary>
        public bool ShowLog
        {
            get { return showLog; }
            set
            {
                showLog = value;
                NotifyPropertyChanged(() => ShowLog);
            }
        }

        public bool BalloonPressureIsSetFromUI
        {
            // Reads true only when the stored text equals TRUESTR exactly; any other text, or a
            // missing variable, reads false.
            get { return balloonPressureIsSetFromUI != null && balloonPressureIsSetFromUI.Value == LLEAPComConstants.TRUESTR; }
            // Throws NullReferenceException if the variable was not found in SetupParameters.
            set { balloonPressureIsSetFromUI.Value = value ? LLEAPComConstants.TRUESTR : LLEAPComConstants.FALSESTR; }
        }

        public double BalloonPressure
        {
            // Parsed with the invariant culture, so "1.5" means one and a half on any locale; text
            // that does not parse throws FormatException.
            get { return balloonPressure == null ? 0 : double.Parse(balloonPressure.Value, CultureInfo.InvariantCulture); }
            // Written with the invariant culture so the getter's parse round-trips: 1.5 is stored
            // as "1.5", never "1,5".
            set { balloonPressure.Value = value.ToString(CultureInfo.InvariantCulture); }
        }

        public string LicenseStatus
        {
            get { return licenseStatus; }
        }

        public ICommand UpdateLicenses
        {
            get
            {
                // A new RelayCommand is built on every read of the property.
                return new RelayCommand(param =>
                {
                    LicenseQueryResult res = Container.updateLicenses();
                    // There is no setter, so the field is filled here and the change is raised by
                    // hand.
                    licenseStatus = res.InfoShort + ": " + res.Info;
                    NotifyPropertyChanged(() => LicenseStatus);
                });
            }
        }

        /// <summary>
        /// Switching the package sets the case list up again for the current scenario.
        /// </summary>
        public bool UsePrototype
        {
            get { return VistPackageInfo.Instance().getUsePrototype(); }
            set
            {
                VistPackageInfo.Instance().setUsePrototype(value);
                // The case list is rebuilt after the flag is stored, so it is built for the newly
                // chosen package.
                Container.caseSelectorModel.SetupParameters(Container.getScenario());
                NotifyPropertyChanged(() => UsePrototype);
            }
        }
    }
}
