/*
 * Connects a LLEAP scenario to the VIST simulator. SetupParameters routes each "laerdal.sendEvent"
 * property change into handleEventFromVIST, registers the vital-sign parameters, binds the Evdarel
 * state UDVs with the "laerdal." prefix, passes any offline tools to the shared ToolState, and
 * stores the module id and optional exercise id. ForceSpecificCase, getSpecificCaseId and
 * getModuleId only return what SetupParameters stored, so before it runs they give false, null and
 * "". isEvdarelScenario and isScenarioVersionOk only inspect the UDV list and change no state.
 */
using System;
using System.Collections.Generic;
using LaerdalSimulatorAPI;
using RSI_client;

namespace DallaVel
{
    class Scenario
    {
        private IManikin manikin;
        private LLEAPIntegration lleapIntegration;
        private VISTCommunication vistCommunication;
        private ToolState toolState;
        /// <summary>
        /// If the scenario has no UDV with this name, isEvdarelScenario returns false and
        /// SetupParameters throws.
        /// </summary>
        private const string VISTMODULEUDVNAME = "VISTModuleId";
        private const string VISTCASEUDVNAME = "VISTExerciseId";
        private string VISTModule = "";
        private string VISTExerciseId;
        /// <summary>
        /// Set only to true, and only in SetupParameters. Once an exercise UDV has been seen, the
        /// specific case stays forced on later calls.
        /// </summary>
        private bool UseSpecificCase = false;
        private IUserDefinedVariableBool EvdarelStateVF = null;
        private IUserDefinedVariableBool EvdarelStateSpasmLM = null;
        private IUserDefinedVariableInteger EvdarelStateAddSpasm = null;
        private IUserDefinedVariableBool EvdarelStateTreatSpasms = null;
        private IUserDefinedVariableString EvdarelStateThrombosis = null;
        private IUserDefinedVariableString EvdarelStateDissection = null;
        private IUserDefinedVariableString EvdarelStatePerforation = null;
        private IUserDefinedVariableString EvdarelStateNoReflow = null;
        private IUserDefinedVariableString VISTofflineTools = null;
        public ReboaBalloon TheReboaBalloon;


        public Scenario(IManikin manikin, LLEAPIntegration lleapIntegration, VISTCommunication vistCommunication, ToolState toolState)
        {
            this.manikin = manikin;
            this.lleapIntegration = lleapIntegration;
            this.vistCommunication = vistCommunication;
            this.toolState = toolState;
			// Stays empty until SetupParameters reads VISTModuleId, so getModuleId returns ""
			// before that.
			VISTModule = "";
        }

		/// <summary>
		/// The message is '?'-separated. "Log?text?correct|wrong" becomes a session comment with
		/// that correctness. Any other message triggers a custom event for each field except the
		/// last, so "A?B?" fires A and B.
		/// </summary>
		public void handleEventFromVIST(string vistEvent)
		{
			string[] vistEvents = vistEvent.Split('?');

			// 0 --> Event/Log/???
			// 1 --> Name of event
			// 2 --> correct / wrong correctness if supplied
			if (string.IsNullOrEmpty(vistEvents[0]))
			{
				// An empty message, or one that starts with '?' such as "?X", does nothing.
				return;
			}
			// The log text must be non-empty. Any third field other than "wrong" or "correct" is
			// logged as NotApplicable.
			if (vistEvents[0] == "Log" && vistEvents.Length > 1 && !string.IsNullOrEmpty(vistEvents[1]))
			{
				SessionLog.CorrectnessEnum correctness;
				// Matching is exact and case-sensitive, so "Wrong" or "CORRECT" is logged as
				// NotApplicable.
				if (vistEvents.Length > 2 && !string.IsNullOrEmpty(vistEvents[2]) && vistEvents[2] == "wrong")
				{
					correctness = SessionLog.CorrectnessEnum.False;
				}
				else if (vistEvents.Length > 2 && !string.IsNullOrEmpty(vistEvents[2]) && vistEvents[2] == "correct")
				{
					correctness = SessionLog.CorrectnessEnum.True;
				}
				else
				{
					correctness = SessionLog.CorrectnessEnum.NotApplicable;
				}
				manikin.AddComment(vistEvents[1], correctness);
				return;
			}

			// A message with no '?' has only one field, so this loop triggers nothing. A "Log"
			// message with empty text, such as "Log?", fails the check above, reaches this loop
			// and triggers Custom.Event.Log.
			for (int i = 0; i < (vistEvents.Length - 1); i++)
			{
				// A failing trigger for an event the scenario does not define is swallowed, so the
				// remaining events still fire.
				try
				{
					manikin.TriggerEvent("Custom.Event." + vistEvents[i]);

				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Returns false only when t1InsertDepth exists and is not a Double; a missing UDV counts
		/// as OK.
		/// </summary>
		public bool isScenarioVersionOk(List<IUserDefinedVariable> udvs)
		{
			IUserDefinedVariable dataVersion = udvs.Find(v => v.Name == "t1InsertDepth");
			if (dataVersion != null && dataVersion.Type != UserDefinedVariableTypeEnum.Double)
			{
				return false;
			}
			return true;
		}
        /// <summary>
        /// Returns true when a UDV named VISTModuleId is present, whatever its value. In
        /// SetupParameters the same missing UDV throws instead of returning false.
        /// </summary>
        public bool isEvdarelScenario(List<IUserDefinedVariable> udvs)
        {
            var udv = udvs.Find(v => v.Name == VISTMODULEUDVNAME);
            if (udv == null)
            {
                return false;
            }
            return true;
        }

        public void SetupParameters(List<IUserDefinedVariable> udvs)
        {
            // This observer is registered before the VISTModuleId check, so it stays registered
            // even when SetupParameters later throws. Each registration here is added again if
            // SetupParameters is called again.
            vistCommunication.AddPropertyChangedObserver("laerdal.sendEvent", delegate (RSIClient.Property obj)
            {
                handleEventFromVIST(obj.value);
            });
            // Each of these parameters is registered under the same name on both sides.
            lleapIntegration.AddSimpleParameterValue<int>("Laerdal.Response.Ecg.HeartRate_bpm", "Laerdal.Response.Ecg.HeartRate_bpm", x => int.Parse(x), true);
            lleapIntegration.AddSimpleParameterValue<int>("Laerdal.Response.Respiration.RR_BreathsPerMinute", "Laerdal.Response.Respiration.RR_BreathsPerMinute", x => int.Parse(x), true);
            lleapIntegration.AddSimpleParameterValue<int>("Laerdal.Response.BloodPressure.Systolic_mmHg", "Laerdal.Response.BloodPressure.Systolic_mmHg", x => int.Parse(x), true);
            lleapIntegration.AddSimpleParameterValue<int>("Laerdal.Response.BloodPressure.Diastolic_mmHg", "Laerdal.Response.BloodPressure.Diastolic_mmHg", x => int.Parse(x), true);
            // Unlike the vitals, EventCountUpdated is registered under two different names, and
            // its value is passed through as text with no conversion.
            lleapIntegration.AddSimpleParameterValue<string>("EventCountUpdated", "laerdal.EventCountUpdated", x => x, true);

            List<String> missingUDVs = new List<String>();

            // All eight state UDVs use the same binding arguments, and each one writes to the same
            // missingUDVs list.
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableBool>(udvs, "EvdarelStateVF", "", "laerdal.", missingUDVs, out EvdarelStateVF, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableBool>(udvs, "EvdarelStateSpasmLM", "", "laerdal.", missingUDVs, out EvdarelStateSpasmLM, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableInteger>(udvs, "EvdarelStateAddSpasm", "", "laerdal.", missingUDVs, out EvdarelStateAddSpasm, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableBool>(udvs, "EvdarelStateTreatSpasms", "", "laerdal.", missingUDVs, out EvdarelStateTreatSpasms, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableString>(udvs, "EvdarelStateThrombosis", "", "laerdal.", missingUDVs, out EvdarelStateThrombosis, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableString>(udvs, "EvdarelStateDissection", "", "laerdal.", missingUDVs, out EvdarelStateDissection, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableString>(udvs, "EvdarelStatePerforation", "", "laerdal.", missingUDVs, out EvdarelStatePerforation, true, false);
            lleapIntegration.SubscribeAndBindUDV<IUserDefinedVariableString>(udvs, "EvdarelStateNoReflow", "", "laerdal.", missingUDVs, out EvdarelStateNoReflow, true, false);

            IUserDefinedVariable VISTofflineToolsUdv = udvs.Find(v => v.Name == "VISTofflineTools");
            if (VISTofflineToolsUdv != null)
            {
                VISTofflineTools = VISTofflineToolsUdv as IUserDefinedVariableString;
                // Offline tools are registered, and then the tool list is read from an empty JSON
                // array.
                toolState.AddOfflineTools(VISTofflineTools.Value);
                toolState.ReadToolsFromJSON("[]");
            }
            // Cleared before the lookup, so a call that throws below leaves getModuleId returning
            // "" and not a module from an earlier call.
            VISTModule = "";
            IUserDefinedVariable udv = udvs.Find(v => v.Name == VISTMODULEUDVNAME);
            if (udv == null)
            {
                // VISTModuleId is required, while VISTExerciseId is optional. When the exercise ID
                // is present, that specific case is forced.
                throw new SetupParametersException("Missing UDV named VISTModuleId in scenario.", "Scenario not constructed properly");
            }
            else
            {
                VISTModule = udv.StringValue;
            }
            IUserDefinedVariable exerciseUDV = udvs.Find(v => v.Name == VISTCASEUDVNAME);
            if (exerciseUDV != null)
            {
                // VISTExerciseId keeps its earlier value if a later call finds no exercise UDV,
                // and UseSpecificCase also stays true.
                UseSpecificCase = true;
                VISTExerciseId = exerciseUDV.StringValue;
            }

            Console.WriteLine("Connected to scenario udvs");
        }
        public bool ForceSpecificCase()
        {
            return UseSpecificCase;
        }
        public string getSpecificCaseId()
        {
            return VISTExerciseId;
        }
        public string getModuleId()
        {
            return VISTModule;
        }
    }
}
