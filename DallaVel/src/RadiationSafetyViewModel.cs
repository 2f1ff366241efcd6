/*
 * Keeps the radiation safety panel in step with a simulator link. UI toggles and command buttons
 * send named "laerdal.*" properties through setRSIProperty. Observers registered in
 * SetUpParameters turn reported text back into the bound properties and raise change
 * notifications. The scale-maximum buttons only send a request; the shown maxima change when the
 * simulator reports the new value back. SetUpParameters has to run after construction before any
 * simulator update reaches the view, while the constructor itself already sends the initial
 * feature flags.
 */
using System;
using System.Windows.Input;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using System.Windows.Media.Imaging;

namespace DallaVel
{
    /*
     * ViewModel for the radiation safety view. 
     */
    class RadiationSafetyViewModel : PropertyChangedBase
    {
        /// <summary>
        /// The one channel used both to send values and to register observers; it is set at the
        /// start of the constructor and never replaced.
        /// </summary>
        private VISTCommunication vistCommunication;

        /// <summary>
        /// Loaded in the constructor and used by key for the operator image and both detail
        /// windows, so replacing it changes what those windows look up.
        /// </summary>
        public ResourceDictionary ImageResources { get; set; }

        private BitmapImage _image;

        /// <summary>
        /// Raised by the RadiationVisible command with either "serie" or "radiation".
        /// </summary>
        public delegate void SelectVisibleWindow(string window);
        public event SelectVisibleWindow SelectVisibleWindowEvent;

        public ContainerViewModel Container { get; set; }
        /// <summary>
        /// Dose texts start as "0.0000 mSv/h" and are then replaced verbatim by whatever the
        /// simulator sends; nothing here parses them as numbers.
        /// </summary>
        public string OperatorEyeDose { get; set; }
        public string OperatorThyroidDose { get; set; }
        public string OperatorGonadDose { get; set; }

        public string PatientDose { get; set; }


        /// <summary>
        /// Setting this auto-property raises no notification; the observer that writes it notifies
        /// explicitly.
        /// </summary>
        public bool RadiationViewVisible { get; set; }

        /// <summary>
        /// These start at 3000 and 1400 and are the base each step command adds to or subtracts
        /// from, so the steps follow the last value the simulator reported.
        /// </summary>
        public int CumulativeMaxDose { get; set; }
        public int RateMaxDose { get; set; }

        public BitmapImage OperatorImage
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                NotifyPropertyChanged(() => OperatorImage);
            }
        }


        /// <summary>
        /// Queried from the license manager on every read and never cached, so licenseUpdated only
        /// needs to raise notifications.
        /// </summary>
        public bool HasLicense
        {
            get
            {
                return LicenseManager.Instance().hasLicenseForRadiationSafety();
            }
        }

        public bool LicenseMissing
        {
            get
            {
                return !HasLicense;
            }
        }

        /// <summary>
        /// Backing fields for the four flags whose setters also forward the new value to the
        /// simulator.
        /// </summary>
        bool cumulativeHeatmap;
        bool radiationSafetyFeaturesEnabled;
        bool radiationMetricsInFluoro;
        bool showBeam;

        /// <summary>
        /// The StepBack and StepForward commands never set this directly; it changes only when the
        /// simulator reports operatorSteppedBack.
        /// </summary>
        public bool SteppedBack { get; set; }

        /// <summary>
        /// The Check commands send whatever value these hold when the command runs. The observers
        /// below set them without sending anything back.
        /// </summary>
        public bool LeadGlasses { get; set; }
        public bool ThyroidShield { get; set; }
        public bool LeadApron { get; set; }

        public bool CumulativeHeatmap
        {
            get
            {
                return cumulativeHeatmap;
            }
            set
            {
                cumulativeHeatmap = value;

                // Each setter pushes the value to the simulator before notifying the UI, so a
                // value echoed back by an observer is sent to the simulator again.
                setRSIProperty("laerdal.cumulativeHeatmap", value);

                NotifyPropertyChanged(() => CumulativeHeatmap);
            }
        }

        public bool RadiationSafetyFeaturesEnabled
        {
            get
            {
                return radiationSafetyFeaturesEnabled;
            }
            set
            {
                radiationSafetyFeaturesEnabled = value;

                setRSIProperty("laerdal.radiationSafetyFeaturesEnabled", value);

                NotifyPropertyChanged(() => RadiationSafetyFeaturesEnabled);

                // Turning the features off also turns fluoro metrics off and sends that to the
                // simulator as well.
                if (!RadiationSafetyFeaturesEnabled)
                {
                    RadiationMetricsInFluoro = false;
                    NotifyPropertyChanged(() => RadiationMetricsInFluoro);
                }
            }
        }

        public bool RadiationMetricsInFluoro
        {
            get
            {
                return radiationMetricsInFluoro;
            }
            set
            {
                radiationMetricsInFluoro = value;

                setRSIProperty("laerdal.radiationMetricsInFluoro", value);

                NotifyPropertyChanged(() => RadiationMetricsInFluoro);
            }
        }

        public bool ShowBeam
        {
            get
            {
                return showBeam;
            }
            set
            {
                showBeam = value;

                setRSIProperty("laerdal.showBeam", value);

                NotifyPropertyChanged(() => ShowBeam);
            }
        }

        /// <summary>
        /// vistCommunication has to be assigned first, because the feature-flag setters further
        /// down call setRSIProperty, which dereferences it.
        /// </summary>
        public RadiationSafetyViewModel(VISTCommunication vistCommunication)
        {
            this.vistCommunication = vistCommunication;

            RadiationViewVisible = false;

            OperatorEyeDose = "0.0000 mSv/h";
            OperatorThyroidDose = "0.0000 mSv/h";
            OperatorGonadDose = "0.0000 mSv/h";

            PatientDose = "0.0 mSv/h";

            // Both defaults lie inside the ranges the step commands clamp to, 1000 to 9000 and 100
            // to 2000.
            CumulativeMaxDose = 3000;
            RateMaxDose = 1400;

            // These setters already send their values to the simulator during construction.
            RadiationSafetyFeaturesEnabled = true;
            RadiationMetricsInFluoro = true;
            ShowBeam = true;

            ImageResources = new ResourceDictionary();
            // A relative pack URI into the named component assembly; the keys used below must
            // exist in that dictionary.
            ImageResources.Source = new Uri("/Plugin_Evdarel;component/Images.xaml", UriKind.RelativeOrAbsolute);

            // The image resources must be loaded before the image can be looked up by key.
            OperatorImage = (BitmapImage)ImageResources["radiation_operator"];

            SteppedBack = false;
            NotifyPropertyChanged(() => SteppedBack);

            // licenseUpdated re-raises HasLicense and LicenseMissing so bindings read the license
            // manager again.
            LicenseManager.Instance().LicenseUpdatedEvent += licenseUpdated;
        }

        /// <summary>
        /// Every get builds a new RelayCommand whose lambda reads RadiationViewVisible when it
        /// runs, not when the command is created.
        /// </summary>
        public ICommand RadiationVisible {
            get
            {
                return new RelayCommand(
                    param => {
                        string window = "serie";
                        if (RadiationViewVisible) window = "radiation";
                        // Passes the window name matching the current visibility flag; throws if
                        // no handler is subscribed.
                        SelectVisibleWindowEvent(window);
                    }
                    );
            }
        }

        /// <summary>
        /// Sends the string "true" rather than a bool. SteppedBack updates only when the simulator
        /// replies, and the observer compares that reply with "True".
        /// </summary>
        public ICommand StepBack
        {
            get
            {
                return new RelayCommand(
                    param => this.setRSIProperty("laerdal.operatorSteppedBack", "true")
                );
            }
        }

        public ICommand StepForward
        {
            get
            {
                return new RelayCommand(
                    param => this.setRSIProperty("laerdal.operatorSteppedBack", "false")
                );
            }
        }

        /// <summary>
        /// Sends the current LeadGlasses value; CheckShield and CheckApron do the same with
        /// ThyroidShield and LeadApron.
        /// </summary>
        public ICommand CheckGlasses
        {
            get
            {
                return new RelayCommand(
                    param => setRSIProperty("laerdal.operatorGlasses", this.LeadGlasses)
                );
            }
        }

        public ICommand CheckShield
        {
            get
            {
                return new RelayCommand(
                    param => setRSIProperty("laerdal.operatorShield", this.ThyroidShield)
                    );
            }
        }

        public ICommand CheckApron
        {
            get
            {
                return new RelayCommand(
                    param => setRSIProperty("laerdal.operatorApron", this.LeadApron)
                );
            }
        }
        
        /// <summary>
        /// Rotation is in degrees and is not wrapped or limited: ten steps left from -180 gives
        /// -80.
        /// </summary>
        int patientRotation = -180;

        /// <summary>
        /// The setter neither notifies nor sends anything. Only the rotate commands and the
        /// patientRotation observer raise PatientRot.
        /// </summary>
        public int PatientRot
        {
            get
            {
                return patientRotation;
            }
            set
            {
                patientRotation = value;
            }
        }

        /// <summary>
        /// Right subtracts 10, so -180 becomes -190. The local value is shown first and then sent.
        /// When the simulator echoes the same number, the observer sees no change and raises no
        /// second notification.
        /// </summary>
        public ICommand RotatePatientRight
        {
            get {
                return new RelayCommand(
                   param => {
                       patientRotation -= 10;
                       NotifyPropertyChanged(() => PatientRot);
                       setRSIProperty("laerdal.patientRotation", patientRotation);
                   });
            }
        }

        public ICommand RotatePatientLeft
        {
            get
            {
                return new RelayCommand(
                   param => {
                       patientRotation += 10;
                       NotifyPropertyChanged(() => PatientRot);
                       setRSIProperty("laerdal.patientRotation", patientRotation);
                   });
            }
        }

        /// <summary>
        /// Each click opens another window; no window is reused or tracked.
        /// </summary>
        public ICommand ShowPatientDoseDetails
        {
            get
            {
                return new RelayCommand(
                    param => openPatientDetails()
                );
            }
        }

        public ICommand ShowOperatorDoseDetails
        {
            get
            {
                return new RelayCommand(
                    param => openOperatorDetails()
                );
            }
        }

        /// <summary>
        /// Both bounds are inclusive: clamp(500, 1000, 9000) gives 1000, clamp(9500, 1000, 9000)
        /// gives 9000, and clamp(4000, 1000, 9000) gives 4000.
        /// </summary>
        private int clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        public ICommand AddAccumulatedScaleMax
        {
            get
            {
                return new RelayCommand(
                    param => {
                        // Steps by 1000 within 1000 to 9000: 9000 stays 9000, and 3000 becomes
                        // 4000. Only the request is sent; CumulativeMaxDose changes when the
                        // simulator reports accumulatedRadiationScaleMax back.
                        int newMax = clamp(CumulativeMaxDose + 1000, 1000, 9000);
                        // All four scale buttons share the property name laerdal.maxScale and put
                        // the scale name and value into one string, for example
                        // "patientAccumulatedRadiationScaleMaxChanged?4000".
                        setRSIProperty("laerdal.maxScale", "patientAccumulatedRadiationScaleMaxChanged?" + newMax);
                    }
                );
            }
        }

        public ICommand SubAccumulatedScaleMax
        {
            get
            {
                return new RelayCommand(
                    param => {
                        // The lower bound holds here: 1000 stays 1000, and 3000 becomes 2000.
                        int newMax = clamp(CumulativeMaxDose - 1000, 1000, 9000);
                        setRSIProperty("laerdal.maxScale", "patientAccumulatedRadiationScaleMaxChanged?" + newMax);
                    }
                );
            }
        }

        public ICommand AddRateScaleMax
        {
            get
            {
                return new RelayCommand(
                    param => {
                        // Steps by 100 within 100 to 2000, for example 1400 becomes 1500;
                        // RateMaxDose updates only when the simulator echoes
                        // rateRadiationScaleMax.
                        int newMax = clamp(RateMaxDose + 100, 100, 2000);
                        setRSIProperty("laerdal.maxScale", "patientRateRadiationScaleMaxChanged?" + newMax);
                    }
                );
            }
        }

        public ICommand SubRateScaleMax
        {
            get
            {
                return new RelayCommand(
                    param => {
                        // 100 stays 100, and 1400 becomes 1300; the request is sent even when
                        // clamping leaves the value unchanged.
                        int newMax = clamp(RateMaxDose - 100, 100, 2000);
                        setRSIProperty("laerdal.maxScale", "patientRateRadiationScaleMaxChanged?" + newMax);
                    }
                );
            }
        }

        /// <summary>
        /// Subscribed to the license manager's update event in the constructor, and carries no
        /// payload of its own.
        /// </summary>
        public void licenseUpdated()
        {
            NotifyPropertyChanged(() => HasLicense);
            NotifyPropertyChanged(() => LicenseMissing);
        }

        /// <summary>
        /// Registers one observer per simulator property name. Each observer converts the text
        /// value and notifies the UI. Every boolean is read by comparing with "True", so "true" or
        /// "1" read as false.
        /// </summary>
        public void SetUpParameters() {
            vistCommunication.AddPropertyChangedObserver("laerdal.operatorRadiationDose", prop => {
                // The value must hold exactly three semicolon-separated parts, in the order eye,
                // thyroid, gonad; anything else is ignored.
                var doses = prop.value.Split(';');
                if (doses.Length != 3) return;

                OperatorEyeDose = doses[0];
                OperatorThyroidDose = doses[1];
                OperatorGonadDose = doses[2];

                NotifyPropertyChanged(() => OperatorEyeDose);
                NotifyPropertyChanged(() => OperatorThyroidDose);
                NotifyPropertyChanged(() => OperatorGonadDose);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.patientRotation", prop => {
                // int.Parse throws on a non-numeric value. The UI is notified only when the
                // rotation actually changes.
                if (patientRotation != int.Parse(prop.value))
                {
                    patientRotation = int.Parse(prop.value);
                    NotifyPropertyChanged(() => PatientRot);
                }
            });

            // This flag decides which window name the RadiationVisible command passes on.
            vistCommunication.AddPropertyChangedObserver("laerdal.radiationViewVisible", prop => {
                // Only the exact string "True" counts as true; any other value gives false.
                RadiationViewVisible = (prop.value == "True");
                NotifyPropertyChanged(() => RadiationViewVisible);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.patientDose", prop =>
            {
                // Strips the "PSD:" heading line so only the dose text is shown.
                PatientDose = prop.value.Replace("PSD:\n", "");
                NotifyPropertyChanged(() => PatientDose);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.operatorSteppedBack", prop =>
            {
                // The commands send "true" or "false", but only a report of exactly "True" sets
                // this.
                SteppedBack = (prop.value == "True");
                NotifyPropertyChanged(() => SteppedBack);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.cumulativeHeatmap", prop =>
            {
                CumulativeHeatmap = (prop.value == "True");
                NotifyPropertyChanged(() => CumulativeHeatmap);
            });

            // Because this assigns through the setter, a reported false also forces
            // RadiationMetricsInFluoro to false and sends that to the simulator.
            vistCommunication.AddPropertyChangedObserver("laerdal.radiationSafetyFeaturesEnabled", prop =>
            {
                RadiationSafetyFeaturesEnabled = (prop.value == "True");
                NotifyPropertyChanged(() => RadiationSafetyFeaturesEnabled);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.radiationMetricsInFluoro", prop =>
            {
                RadiationMetricsInFluoro = (prop.value == "True");
                NotifyPropertyChanged(() => RadiationMetricsInFluoro);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.showBeam", prop =>
            {
                ShowBeam = (prop.value == "True");
                NotifyPropertyChanged(() => ShowBeam);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.accumulatedRadiationScaleMax", prop =>
            {
                // Parsing throws on a non-integer value, and the value is taken without the 1000
                // to 9000 clamp used by the buttons.
                CumulativeMaxDose = int.Parse(prop.value);
                NotifyPropertyChanged(() => CumulativeMaxDose);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.rateRadiationScaleMax", prop =>
            {
                // Like CumulativeMaxDose, this takes the reported integer without the 100 to 2000
                // clamp, and int.Parse throws on non-numeric text.
                RateMaxDose = int.Parse(prop.value);
                NotifyPropertyChanged(() => RateMaxDose);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.operatorGlasses", prop =>
            {
                // Assigned as plain auto-properties, so unlike the four feature flags nothing is
                // sent back to the simulator.
                LeadGlasses = prop.value == "True";
                NotifyPropertyChanged(() => LeadGlasses);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.operatorShield", prop =>
            {
                ThyroidShield = prop.value == "True";
                NotifyPropertyChanged(() => ThyroidShield);
            });

            vistCommunication.AddPropertyChangedObserver("laerdal.operatorApron", prop =>
            {
                LeadApron = prop.value == "True";
                NotifyPropertyChanged(() => LeadApron);
            });
        }

        /// <summary>
        /// Builds a non-modal window sized 1030 by 700 around a 1000-wide image of the
        /// skin_dose_effect resource; Show returns at once.
        /// </summary>
        private void openPatientDetails()
        {
            Window details = new Window();
            details.Width = 1030;
            details.Height = 700;
            details.Title = "Patient skin dose information";

            BitmapImage info = (BitmapImage)ImageResources["skin_dose_effect"];
            Image image = new Image();
            image.Source = info;
            image.Width = 1000;
            details.Content = image;
            details.Show();
        }

        /// <summary>
        /// Same layout as the patient window, but 655 high and showing the operator_dose resource.
        /// </summary>
        private void openOperatorDetails()
        {
            Window details = new Window();
            details.Width = 1030;
            details.Height = 655;
            details.Title = "Operator dose information";

            BitmapImage info = (BitmapImage)ImageResources["operator_dose"];
            Image image = new Image();
            image.Source = info;
            image.Width = 1000;
            details.Content = image;
            details.Show();
        }

        /// <summary>
        /// Every outgoing value passes through here as an object, so bools, ints and strings reach
        /// SetProperty without any conversion.
        /// </summary>
        private void setRSIProperty(String name, Object value)
        {
            vistCommunication.SetProperty(name, value);
        }
    }
   
}
