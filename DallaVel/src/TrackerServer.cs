/*
 * Relays tracker readings from simulator user defined variables (UDVs) to VIST and watches a
 * companion app's heartbeat UDV. SetupParameters must run before SendTrackingDataToVist: it
 * creates missing UDVs with defaults, builds one Tracker per DeviceIndices entry and binds each
 * tracker's depth, roll and tool-size variables. A one-second timer, started in the constructor,
 * counts ticks without a heartbeat toggle and raises HeartbeatEvent with connection state, a
 * critical flag and the app's status text.
 */
using System;
using System.Collections.Generic;

namespace DallaVel
{
  class TrackerServer
  {
    /// <summary>
    /// Order of the trackers array; SendTrackingDataToVist only finds trackers whose index is
    /// listed here.
    /// </summary>
    public static readonly int[] DeviceIndices = new int[] { LLEAPComConstants.OUTER_TRACKER_ID, LLEAPComConstants.MIDDLE_TRACKER_ID, LLEAPComConstants.INNER_TRACKER_ID, LLEAPComConstants.SINGLE_TRACKER_ID };
    /// <summary>
    /// Five unchanged ticks in a row, about five seconds at the 1000 ms interval, exceed this and
    /// count as disconnected.
    /// </summary>
    private const int HEARTBEAT_THRESHOLD = 4;

    LaerdalSimulatorAPI.IManikin manikin;
    VISTCommunication vistCommunication;
    LLEAPIntegration lleapIntegration;

    public event Heartbeat HeartbeatEvent;
    public delegate void Heartbeat(bool heartbeatPhase, bool connected, bool errSeverity, string message);

    LaerdalSimulatorAPI.IUserDefinedVariableString balloonPressureLeftFemoral;
    LaerdalSimulatorAPI.IUserDefinedVariableString balloonPressureLeftFemoralIsSetFromUI;

    LaerdalSimulatorAPI.IUserDefinedVariableString SDKAppStatus;
    LaerdalSimulatorAPI.IUserDefinedVariableString SDKAppHeartbeat;

    System.Timers.Timer timerConnectionsHeartbeat;

    bool sdkAppOldHeartbeat = true;
    /// <summary>
    /// Expected to toggle between beats; volatile because the UDV change callback writes it while
    /// the timer thread reads it.
    /// </summary>
    volatile bool sdkAppCurrentHeartbeat = true;


    int sdkAppHeartbeatFailureCounter;
    const bool requireSDKApp = true;

    /// <summary>
    /// Bound UDVs for one tracker plus its name prefixes: "t{index}" for the UDVs and a VIST prefix
    /// ending in the index.
    /// </summary>
    class Tracker
    {
      public LaerdalSimulatorAPI.IUserDefinedVariableString insertDepth;
      public LaerdalSimulatorAPI.IUserDefinedVariableString roll;
      public LaerdalSimulatorAPI.IUserDefinedVariableString minToolSize;
      public LaerdalSimulatorAPI.IUserDefinedVariableString maxToolSize;
      public string udvPrefix;
      public string vistPrefix;
      public int index;
      public Tracker(int index)
      {
        this.index = index;
        this.udvPrefix = "t" + index;
        this.vistPrefix = VISTCommunication.LaerdalRSIPrefix + VISTCommunication.LaerdalRSIDevice + index;
      }
    }
    Tracker[] trackers;
    public TrackerServer(LaerdalSimulatorAPI.IManikin manikin, LLEAPIntegration lleapIntegration, VISTCommunication vistCommunication)
    {
      this.manikin = manikin;
      this.lleapIntegration = lleapIntegration;
      this.vistCommunication = vistCommunication;
      this.timerConnectionsHeartbeat = new System.Timers.Timer();
      timerConnectionsHeartbeat.Interval = 1000; // ms;
      timerConnectionsHeartbeat.Elapsed += timerConnectionsHeartbeat_Elapsed;
      // Ticks start before SetupParameters, so early ones report "App status UDV not found" and
      // already count as missed beats.
      this.timerConnectionsHeartbeat.Start();
    }

    String getStatusMessage()
    {
      if (SDKAppStatus == null)
        return "App status UDV not found";
      else
        return SDKAppStatus.Value;
    }

    private void timerConnectionsHeartbeat_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      // An unchanged value counts as a missed beat and any change resets the count; with no
      // toggles the count reaches 5 on the fifth tick.
      if (sdkAppCurrentHeartbeat == sdkAppOldHeartbeat)
      {
        sdkAppHeartbeatFailureCounter++;
      }
      else
      {
        sdkAppHeartbeatFailureCounter = 0;
      }

      sdkAppOldHeartbeat = sdkAppCurrentHeartbeat;

      bool criticalError = false;
      string message = getStatusMessage();

      // Status text containing "tracker" in any case is critical, as is a lost heartbeat.
      criticalError = message.ToLower().Contains("tracker");
      if (sdkAppHeartbeatFailureCounter > HEARTBEAT_THRESHOLD)
      {
        criticalError = true;
      }

      HeartbeatEvent(sdkAppCurrentHeartbeat, (sdkAppHeartbeatFailureCounter <= HEARTBEAT_THRESHOLD), criticalError, message);
    }

    public void HeartBeatUpdated(string value)
    {
      // Boolean.Parse accepts only true or false, ignoring case and surrounding whitespace; other
      // text throws in the change callback.
      sdkAppCurrentHeartbeat = Boolean.Parse(value);
    }

    public void SetupParameters(List<LaerdalSimulatorAPI.IUserDefinedVariable> udvs)
    {

      try
      {
        // Ensures each required UDV exists, with the shown default when created; an
        // IncompatibleScenarioException becomes a SetupParametersException so ContainerView can
        // show its short message as caption.
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.AppStatusUDVName, "NONE");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.HeartBeatUDVName, "false");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.TrackerServerVersion, "");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.BallonPressureLFName, "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.BallonPressureLFFromUIName, "false");



        // Depth and roll default to 0.0 for every tracker, while each tool-size range differs,
        // e.g. 0.2 to 1.4 for t1 and 1.5 to 8.0 for t3.
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t1InsertDepthName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t1RollName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t1MinToolSizeName(), "0.2");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t1MaxToolSizeName(), "1.4");

        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t2InsertDepthName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t2RollName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t2MinToolSizeName(), "1.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t2MaxToolSizeName(), "1.8");

        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t3InsertDepthName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t3RollName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t3MinToolSizeName(), "1.5");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t3MaxToolSizeName(), "8.0");

        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t5InsertDepthName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t5RollName(), "0.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t5MinToolSizeName(), "1.0");
        lleapIntegration.addUDVIfNotExisting(udvs, LLEAPComConstants.t5MaxToolSizeName(), "8.0");

      }

      catch (IncompatibleScenarioException e)
      {
        throw new SetupParametersException(e.Message, e.ShortMsg); 
      }

      var missingUDVs = new List<string>();
      // Rebuilt on each call, so every DeviceIndices entry gets a fresh Tracker with new bindings.
      trackers = new Tracker[DeviceIndices.Length];
      for (int i = 0; i < trackers.Length; i++)
      {
        trackers[i] = new Tracker(DeviceIndices[i]);
        SetupTracker(trackers[i], udvs, missingUDVs);
      }

      lleapIntegration.SubscribeAndBindUDV(udvs, LLEAPComConstants.BallonPressureLFName, "", VISTCommunication.LaerdalRSIPrefix, missingUDVs, out balloonPressureLeftFemoral, true, false);
      lleapIntegration.SubscribeToUDV<LaerdalSimulatorAPI.IUserDefinedVariableString>(udvs, LLEAPComConstants.BallonPressureLFFromUIName, missingUDVs, out balloonPressureLeftFemoralIsSetFromUI);

      lleapIntegration.SubscribeToUDV<LaerdalSimulatorAPI.IUserDefinedVariableString>(udvs, LLEAPComConstants.HeartBeatUDVName, missingUDVs, out SDKAppHeartbeat);
      lleapIntegration.SubscribeToUDV<LaerdalSimulatorAPI.IUserDefinedVariableString>(udvs, LLEAPComConstants.AppStatusUDVName, missingUDVs, out SDKAppStatus);
      // Without a heartbeat UDV no handler is attached, so the timer reports disconnected after
      // five ticks.
      if (SDKAppHeartbeat != null)
      {
        SDKAppHeartbeat.StringValueChanged += (sender, args) =>
        {
          HeartBeatUpdated(SDKAppHeartbeat.Value);
        };
      }

      Logger.Instance().info("Set up tracker server listener");
    }

    public void SendTrackingDataToVist(int deviceIndex)
    {
      // Requires SetupParameters to have run and deviceIndex to be in DeviceIndices; otherwise
      // tracker is null here.
      var tracker = Array.Find(trackers, t => t.index == deviceIndex);

      vistCommunication.SetProperty(tracker.vistPrefix + "InsertDepth", tracker.insertDepth.Value);
      vistCommunication.SetProperty(tracker.vistPrefix + "Roll", tracker.roll.Value);

      // The balloon pressure is shared, so it is sent whatever device was asked for.
      vistCommunication.SetProperty(VISTCommunication.LaerdalRSIPrefix + VISTCommunication.LaerdalRSIBalloonPressure, balloonPressureLeftFemoral.Value);
    }

    void SetupTracker(Tracker tracker, List<LaerdalSimulatorAPI.IUserDefinedVariable> udvs, List<string> missingUDVs)
    {
      lleapIntegration.SubscribeAndBindUDV(udvs, LLEAPComConstants.SMInsertDepthName, tracker.udvPrefix, tracker.vistPrefix, missingUDVs, out tracker.insertDepth, true, false);
      lleapIntegration.SubscribeAndBindUDV(udvs, LLEAPComConstants.SMRollName, tracker.udvPrefix, tracker.vistPrefix, missingUDVs, out tracker.roll, true, false);

      // Depth and roll use the flag pair of the balloon pressure binding; the tool-size limits use
      // the opposite pair.
      lleapIntegration.SubscribeAndBindUDV(udvs, LLEAPComConstants.SMMinToolSizeName, tracker.udvPrefix, tracker.vistPrefix, missingUDVs, out tracker.minToolSize, false, true);
      lleapIntegration.SubscribeAndBindUDV(udvs, LLEAPComConstants.SMMaxToolSizeName, tracker.udvPrefix, tracker.vistPrefix, missingUDVs, out tracker.maxToolSize, false, true);
    }
  }
}
