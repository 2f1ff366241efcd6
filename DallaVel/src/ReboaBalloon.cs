/*
 * Models an occlusion balloon in the manikin's aorta: as the balloon goes in and fills, it logs
 * zone and occlusion changes and moves heart rate and blood pressure by fixed steps.
 * OnToolChanged, fed by ToolState, picks the tracker (t1 for CODA, t5 for REBOA) and subscribes to
 * that tracker's insertion depth variable. The pressure variable and the VIST occlusion property
 * feed the same update. All three routes end in UpdateReboaBalloonInflation, which walks the
 * shared zone and currentOcclusion state one step at a time. SetupParameters must run before any
 * tool event, since the vitals setters write to parameters that it fetches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.Script.Serialization;
using LaerdalSimulatorAPI;
using System.Linq;
using RSI_client;
using System.Globalization;


namespace DallaVel
{
    class ReboaBalloon
    {
        private IManikin manikin;
        private LLEAPIntegration lleapIntegration;
        private VISTCommunication vistCommunication;
        private ToolState toolState;
        /// <summary>
        /// Key into BALLOON_VALUES; setupReboaOnTracker sets it to CODA for the t1 depth variable
        /// and to REBOA otherwise.
        /// </summary>
        private string BalloonName = "REBOA";
        /// <summary>
        /// Holds t1 or t5 while a balloon is in use; removeReboa sets it to an empty string, and
        /// the update then returns at once.
        /// </summary>
        private string REBOATracker;
        private IUserDefinedVariableString REBOAPressure = null;
        /// <summary>
        /// Depth variable of the current tracker; null while no balloon is set up, which keeps the
        /// VIST observer from running updates.
        /// </summary>
        private IUserDefinedVariableString REBOAInsertion = null;
        /// <summary>
        /// Offline hysteresis on the way down: a REBOA reaches 75% at pressure 0.9 but drops back
        /// to 0% only below 0.7, so a reading wavering around 0.9 doesn't toggle the events.
        /// </summary>
        private const double FLIMMER_MARGIN = 0.2;

        /// <summary>
        /// Occlusion step in percent, one of 0, 75, 90 or 100; each rule in the update moves it by
        /// a single step.
        /// </summary>
        private int currentOcclusion = 0;
        private bool occluded = false;

        /// <summary>
        /// 0 before the first zone boundary, then 3, 2 and 1 as the insertion deepens.
        /// </summary>
        private int zone = 0;
        /// <summary>
        /// Per balloon: the occlusion thresholds that the pressure reading is compared with when
        /// VIST is offline, and the insertion depths where each zone begins.
        /// </summary>
        private Dictionary<String, Dictionary<String, Double>> BALLOON_VALUES = new Dictionary<String, Dictionary<String, Double>> {
                {
                    "REBOA", new Dictionary<String,Double>{
                        { "OCCLUSION_75", 0.9 },
                        { "OCCLUSION_90", 2.2 },
                        { "OCCLUSION_100", 3.3 },
                        { "ZONE_3_START", 340 },
                        { "ZONE_2_START", 380 },
                        { "ZONE_1_START", 460 }
                }
                },
                {
                    "CODA", new Dictionary<String,Double>{
                        { "OCCLUSION_75", 1.8 },
                        { "OCCLUSION_90", 2.1 },
                        { "OCCLUSION_100", 2.4 },
                        { "ZONE_3_START", 240 },
                        { "ZONE_2_START", 280 },
                        { "ZONE_1_START", 360 }
                    }
                }
            };

        /// <summary>
        /// Last parsed readings; each change handler gets only one of them, so the other one is
        /// taken from here.
        /// </summary>
        private float currentBalloonInsertion = 0.0f;
        private float currentBalloonPressure = 0.0f;
        private IParameterAppValue<int> hrParameter;
        protected int _hr;
        /// <summary>
        /// Setting writes straight through to the manikin parameter, so hrParameter must have been
        /// fetched in SetupParameters first; the ValueChanged handler there copies outside changes
        /// back into _hr, so += starts from the current value.
        /// </summary>
        public int Hr
        {
            get { return _hr; }
            set
            {
                _hr = value;
                hrParameter.Value = _hr;
            }
        }

        private IParameterAppValue<int> sysParameter;
        protected int _sys;
        /// <summary>
        /// Same write-through as Hr, for the systolic pressure.
        /// </summary>
        public int Sys
        {
            get { return _sys; }
            set
            {
                _sys = value;
                sysParameter.Value = _sys;
            }
        }

        private IParameterAppValue<int> diaParameter;
        protected int _dia;
        /// <summary>
        /// Same write-through as Hr, for the diastolic pressure.
        /// </summary>
        public int Dia
        {
            get { return _dia; }
            set
            {
                _dia = value;
                diaParameter.Value = _dia;
            }
        }
        /// <summary>
        /// Scenario variables kept from SetupParameters, so a tracker's depth variable can be
        /// subscribed to later.
        /// </summary>
        List<IUserDefinedVariable> udvs;
        /// <summary>
        /// Last occlusion percent from VIST; it stays -1 until the first value arrives, and
        /// connected updates return while it is -1.
        /// </summary>
        private int vistOcclusion = -1;

        public ReboaBalloon(IManikin manikin, LLEAPIntegration lleapIntegration, VISTCommunication vistCommunication, ToolState toolState)
        {
            this.manikin = manikin;
            this.lleapIntegration = lleapIntegration;
            this.vistCommunication = vistCommunication;
            this.toolState = toolState;
        }

        /// <summary>
        /// pressureVal is used only offline and occlusionLevel only when connected; -1 in either
        /// one means no reading for that mode.
        /// </summary>
        private void UpdateReboaBalloonInflation(double pressureVal, double insertion, int occlusionLevel = -1)
        {
            if (REBOATracker == "")
                return;

            bool isConnected = vistCommunication.IsConnected;
            // Offline, a -1 pressure comes from the VIST observer and is ignored; connected, an
            // event is ignored while there is no occlusion value yet or fewer than 2 ticks have
            // passed since connecting.
            if ((!isConnected && pressureVal == -1) || (isConnected && occlusionLevel == -1) || (isConnected && vistCommunication.TicksSinceConnected < 2))
                return;  // Avoid reacting to events from VIST, before we can!

            int syschange = 0;
            int diachange = 0;
            int hrchange = 0;

            // The zone checks run in order, so one reading can cross several boundaries: a REBOA
            // at 470 starting in zone 0 goes to 3 (at or above 340), then 2 (at or above 380),
            // then 1 (at or above 460) in one call, logging each step.
            if (zone == 0 && insertion >= BALLOON_VALUES[BalloonName]["ZONE_3_START"])
            {
                manikin.AddComment("REBOA entered zone 3", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 3;
            }
            if (zone == 3 && insertion >= BALLOON_VALUES[BalloonName]["ZONE_2_START"])
            {
                manikin.AddComment("REBOA entered zone 2", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 2;
            }
            if (zone == 2 && insertion >= BALLOON_VALUES[BalloonName]["ZONE_1_START"])
            {
                manikin.AddComment("REBOA entered zone 1", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 1;
                // Zone 1 adds 5 systolic and 10 diastolic while the aorta is occluded; the
                // occlusion rules below add or remove the same bonus when occlusion starts or ends
                // inside zone 1.
                if (currentOcclusion != 0)
                {
                    syschange += 5;
                    diachange += 10;
                }
            }
            // Leaving works back the same way: from zone 1 at depth 300, the checks step to 2,
            // then 3, then 0.
            if (zone == 1 && insertion < BALLOON_VALUES[BalloonName]["ZONE_1_START"])
            {
                manikin.AddComment("REBOA went out of zone 1", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 2;
                if (currentOcclusion != 0)
                {
                    syschange -= 5;
                    diachange -= 10;
                }
            }
            if (zone == 2 && insertion < BALLOON_VALUES[BalloonName]["ZONE_2_START"])
            {
                manikin.AddComment("REBOA went out of zone 2", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 3;
            }
            // Reaching zone 0 forces the pressure and the occlusion to 0, so the rules below
            // unwind any occlusion; if the zone was already 0 and the depth is still short of zone
            // 3, nothing else happens.
            if (zone == 3 && insertion < BALLOON_VALUES[BalloonName]["ZONE_3_START"])
            {
                manikin.AddComment("REBOA went out of zone 3", SessionLog.CorrectnessEnum.NotApplicable);
                zone = 0;
                pressureVal = 0;
                occlusionLevel = 0;
            }
            else if (zone == 0)
            {
                return;
            }

            // Upward steps use the pressure thresholds offline and VIST's percent when connected.
            // Each needs the step before it, and because they run in order they chain: an offline
            // REBOA jumping from 0 to pressure 3.5 goes to 75, 90 and 100 in one call, for
            // systolic +20 and heart rate -20.
            if ((!isConnected && (pressureVal >= BALLOON_VALUES[BalloonName]["OCCLUSION_75"] && currentOcclusion == 0))
                || (isConnected && (occlusionLevel >= 75 && currentOcclusion == 0)))
            {
                manikin.TriggerEvent("Custom.Event.AortaOccluded");
                manikin.AddComment("REBOA occlusion went from 0->75%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 75;
                syschange += 10;
                hrchange -= 10;
                if (zone == 1)
                {
                    syschange += 5;
                    diachange += 10;
                }
            }
            if ((!isConnected && (pressureVal >= BALLOON_VALUES[BalloonName]["OCCLUSION_90"] && currentOcclusion == 75))
                || (isConnected && (occlusionLevel >= 90 && currentOcclusion == 75)))
            {
                manikin.AddComment("REBOA occlusion went from 75->90%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 90;
                syschange += 5;
                hrchange -= 5;
            }
            if ((!isConnected && (pressureVal >= BALLOON_VALUES[BalloonName]["OCCLUSION_100"] && currentOcclusion == 90))
                || (isConnected && (occlusionLevel >= 100 && currentOcclusion == 90)))
            {
                manikin.AddComment("REBOA occlusion went from 90->100%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 100;
                syschange += 5;
                hrchange -= 5;
            }
            // Downward steps use thresholds lowered by FLIMMER_MARGIN when offline, and they
            // always fire once the zone is 0. From 100 at pressure 1.5: below 3.1 gives 90, below
            // 2.0 gives 75, and 1.5 is not below 0.7, so it stays at 75, for systolic -10 and
            // heart rate +10.
            if ((!isConnected && (pressureVal < BALLOON_VALUES[BalloonName]["OCCLUSION_100"] - FLIMMER_MARGIN && currentOcclusion == 100))
                || (isConnected && (occlusionLevel < 100 && currentOcclusion == 100))
                || (currentOcclusion == 100 && zone == 0))
            {
                manikin.AddComment("REBOA occlusion went from 100->90%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 90;
                syschange -= 5;
                hrchange += 5;
            }
            if ((!isConnected && (pressureVal < BALLOON_VALUES[BalloonName]["OCCLUSION_90"] - FLIMMER_MARGIN && currentOcclusion == 90))
                || (isConnected && (occlusionLevel < 90 && currentOcclusion == 90))
                || (currentOcclusion == 90 && zone == 0))
            {
                manikin.AddComment("REBOA occlusion went from 90->75%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 75;
                syschange -= 5;
                hrchange += 5;
            }
            // The last step down also removes the zone 1 bonus if the balloon is still in zone 1.
            if ((!isConnected && (pressureVal < BALLOON_VALUES[BalloonName]["OCCLUSION_75"] - FLIMMER_MARGIN && currentOcclusion == 75))
                || (isConnected && (occlusionLevel < 75 && currentOcclusion == 75))
                || (currentOcclusion == 75 && zone == 0))
            {
                manikin.TriggerEvent("Custom.Event.AortaNotOccluded");
                manikin.AddComment("REBOA occlusion went from 75->0%", SessionLog.CorrectnessEnum.NotApplicable);
                currentOcclusion = 0;
                syschange -= 10;
                hrchange += 10;
                if (zone == 1)
                {
                    syschange -= 5;
                    diachange -= 10;
                }
            }

            // The summed changes are applied once each, and every one writes through to its
            // parameter.
            if (syschange != 0)
            {
                Sys += syschange;
            }
            if (hrchange != 0)
            {
                Hr += hrchange;
            }
            if (diachange != 0)
            {
                Dia += diachange;
            }

            // Logs the change, for example "Adding bp: 20/0, and hr: -20", followed by the
            // resulting values.
            if (hrchange != 0 || syschange != 0 || diachange != 0)
            {
                manikin.AddComment("Adding bp: " + syschange + "/" + diachange + ", and hr: " + hrchange, SessionLog.CorrectnessEnum.NotApplicable);
            }
            if (hrchange != 0 || syschange != 0 || diachange != 0)
            {
                manikin.AddComment("Resulting bp: " + Sys + "/" + Dia + ", and hr: " + Hr, SessionLog.CorrectnessEnum.NotApplicable);
            }
        }

        /// <summary>
        /// Subscribes to the depth variable named by trackerUdv and runs one update with the
        /// current readings, so a balloon that is already inside takes its zone at once.
        /// </summary>
        private void setupReboaOnTracker(string trackerUdv)
        {
            // Set first, so the first reading below is judged by this balloon's thresholds.
            BalloonName = (trackerUdv == LLEAPComConstants.t1InsertDepthName()) ? "CODA" : "REBOA";

            // Takes the handler off any earlier tracker first, so switching trackers leaves a
            // single subscription.
            removeInsertionHandler();
            lleapIntegration.SubscribeToUDV<IUserDefinedVariableString>(udvs, trackerUdv, new List<String>(), out REBOAInsertion);
            if (REBOAInsertion != null)
            {
                // The variables must hold numbers in invariant format, with a dot as the decimal
                // sign; anything else makes float.Parse throw.
                currentBalloonInsertion = float.Parse(REBOAInsertion.Value, CultureInfo.InvariantCulture);
                if (REBOAPressure != null)
                {
                    currentBalloonPressure = float.Parse(REBOAPressure.Value, CultureInfo.InvariantCulture);
                }
                // The one handler follows the current tracker; removeInsertionHandler takes it off
                // again before the tracker changes or is removed.
                REBOAInsertion.StringValueChanged += onInsertionChanged;
                this.UpdateReboaBalloonInflation(currentBalloonPressure, currentBalloonInsertion, vistOcclusion);
            }
        }

        private void onInsertionChanged(object sender, PropertyChangedEventArgs args)
        {
            currentBalloonInsertion = float.Parse(REBOAInsertion.Value, CultureInfo.InvariantCulture);
            this.UpdateReboaBalloonInflation(currentBalloonPressure, currentBalloonInsertion, vistOcclusion);
        }

        private void removeInsertionHandler()
        {
            if (REBOAInsertion != null)
            {
                REBOAInsertion.StringValueChanged -= onInsertionChanged;
            }
        }
        /// <summary>
        /// Updating with insertion 0 drives the zone to 0 and unwinds any occlusion before the
        /// tracker is cleared. The pressure and occlusion of 0 avoid the -1 early returns, offline
        /// and connected.
        /// </summary>
        private void removeReboa()
        {
            currentBalloonInsertion = 0.0f;
            this.UpdateReboaBalloonInflation(0, 0, 0);
            REBOATracker = "";
            removeInsertionHandler();
            REBOAInsertion = null;
        }

        /// <summary>
        /// Portal 1 puts a CODA tool on tracker t1 and portal 5 puts a REBOA tool on t5. Any other
        /// tool on those portals removes the balloon only if that portal's tracker is the active
        /// one, and other portals are ignored. The Contains checks are case-sensitive.
        /// </summary>
        public void OnToolChanged(string toolId, int portal)
        {
            switch (portal)
            {
                case 1:
                    {
                        if (toolId.Contains("coda"))
                        {
                            REBOATracker = "t1";
                            setupReboaOnTracker(LLEAPComConstants.t1InsertDepthName());
                        }
                        else
                        {
                            if (REBOATracker == "t1")
                            {
                                removeReboa();
                            }
                        }
                        break;
                    }
                case 5:
                    {
                        if (toolId.Contains("reboa"))
                        {
                            REBOATracker = "t5";
                            setupReboaOnTracker(LLEAPComConstants.t5InsertDepthName());
                        }
                        else
                        {
                            if (REBOATracker == "t5")
                            {
                                removeReboa();
                            }

                        };
                        break;
                    }


            }
        }

        /// <summary>
        /// Order matters here: the parameters must be fetched before Hr, Sys and Dia are set. If
        /// the pressure variable is missing, the method logs and returns after everything else is
        /// set up, so pressure changes never reach the update.
        /// </summary>
        public void SetupParameters(List<IUserDefinedVariable> us)
        {
            udvs = us;
            List<String> missingUDVs = new List<String>();

            toolState.UpdateReboaToolEvent += OnToolChanged;

            hrParameter = manikin.GetParameterAppValue<int>("Laerdal.Response.Ecg.HeartRate_bpm");
            // Reads the baseline from the manikin; the handler keeps the mirror field in step with
            // outside changes.
            Hr = hrParameter.Value;
            hrParameter.ValueChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                Hr = hrParameter.Value;
            };

            sysParameter = manikin.GetParameterAppValue<int>("Laerdal.Response.BloodPressure.Systolic_mmHg");
            Sys = sysParameter.Value;
            sysParameter.ValueChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                Sys = sysParameter.Value;
            };

            diaParameter = manikin.GetParameterAppValue<int>("Laerdal.Response.BloodPressure.Diastolic_mmHg");
            Dia = diaParameter.Value;
            diaParameter.ValueChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                Dia = diaParameter.Value;
            };

            // Connected updates pass -1 as the pressure and read the insertion fresh from the
            // variable; nothing runs until a tracker is set up.
            vistCommunication.AddPropertyChangedObserver("laerdal.EvdarelReboaOcclusion", delegate (RSIClient.Property obj)
            {
                vistOcclusion = Convert.ToInt32(obj.value);
                if (REBOAInsertion != null)
                {
                    this.UpdateReboaBalloonInflation(-1, float.Parse(REBOAInsertion.Value, CultureInfo.InvariantCulture), Convert.ToInt32(obj.value));
                }
            });

            // Fetches the current occlusion once without running an update, so the value is ready
            // for the next insertion or pressure change.
            vistCommunication.GetProperty("laerdal.EvdarelReboaOcclusion", delegate (RSIClient.Property obj)
             {
                 vistOcclusion = Convert.ToInt32(obj.value);
             });

            lleapIntegration.SubscribeToUDV<IUserDefinedVariableString>(udvs, LLEAPComConstants.BallonPressureLFName, missingUDVs, out REBOAPressure);
            if (REBOAPressure == null)
            {
                Logger.Instance().error("ReboaPressure UDV not existing");
                return;
            }
            currentBalloonPressure = float.Parse(REBOAPressure.Value, CultureInfo.InvariantCulture);
            REBOAPressure.StringValueChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                currentBalloonPressure = float.Parse(REBOAPressure.Value, CultureInfo.InvariantCulture);
                this.UpdateReboaBalloonInflation(currentBalloonPressure, currentBalloonInsertion, vistOcclusion);
            };
        }
    }
}
