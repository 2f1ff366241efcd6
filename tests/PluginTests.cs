using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using DallaVel;
using LaerdalSimulatorAPI;
using RSI_client;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in's parts connected to the trainer's stand-in, as ContainerViewModel joins them.</summary>
    public class TrainerTests : PluginTestBase
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port; the real one is read back through
        /// server.Port once the server has started.
        /// </summary>
        readonly VistRsiServer.Server server = new VistRsiServer.Server(0);
        readonly RSIClient trainer;
        readonly VISTCommunication vist = new VISTCommunication();
        readonly Scenario scenario;
        readonly ToolState toolState;
        readonly SeriesState seriesState;
        readonly SelectAccessViewModel selectAccess;
        readonly MainViewModel main;

        public TrainerTests()
        {
            server.Start();
            trainer = new RSIClient("localhost", server.Port);
            // Gives the scenario a module id, without which SetupParameters throws, as
            // ScenarioWithoutModuleIsRefused shows.
            udvs.Add(new StringVariable("VISTModuleId", "laerdal"));
            // Every part shares the one vist, so a single Connect in a test links them all to the
            // server.
            LLEAPIntegration lleap = new LLEAPIntegration(vist, manikin);
            toolState = new ToolState(vist);
            seriesState = new SeriesState(vist);
            selectAccess = new SelectAccessViewModel(vist, toolState);
            scenario = new Scenario(manikin, lleap, vist, toolState);
            main = new MainViewModel(vist, lleap, toolState, seriesState, selectAccess);
        }

        public override void Dispose()
        {
            // The server is stopped first so its tick timer and connections end before the base
            // class tears down the session.
            server.Stop();
            base.Dispose();
        }

        /// <summary>The trainer's value of the property, once it has one (within five seconds).</summary>
        string TrainerValue(string property)
        {
            string value = null;
            // Asks up to 50 times, 100 ms apart, and stops at the first answer; if the property
            // never gets a value it returns null after about five seconds.
            for (int i = 0; i < 50 && value == null; i++)
            {
                trainer.GetProperty(property, p => value = p.value);
                Thread.Sleep(100);
            }
            return value;
        }

        void SetAtTrainer(string property, object value)
        {
            // Sets the value through the separate trainer client rather than vist.
            RSIClientTests.Await<RSIClient.Property>(cb => trainer.SetProperty(property, value, cb));
        }

        [Fact]
        public void TrainerEventsBecomeSessionCommentsAndEvents()
        {
            scenario.SetupParameters(udvs);
            vist.Connect("localhost", server.Port);
            // The three values sent differ from one another, and this matters because the server
            // notifies observers only when a value changes.
            SetAtTrainer("laerdal.sendEvent", "Log?Balloon in zone 1?correct");
            WaitForLog("Comment (True): Balloon in zone 1");
            SetAtTrainer("laerdal.sendEvent", "Log?Wire in the wrong branch?wrong");
            WaitForLog("Comment (False): Wire in the wrong branch");
            SetAtTrainer("laerdal.sendEvent", "Bleeding?Arrest?");
            WaitForLog("Event: Custom.Event.Arrest");
            // Only the Arrest line is waited for, so Bleeding must already be in the log by then.
            Assert.Contains("Event: Custom.Event.Bleeding", SessionLog);
        }

        [Fact]
        public void VitalChangedInTheSessionReachesTheTrainer()
        {
            scenario.SetupParameters(udvs);
            vist.Connect("localhost", server.Port);
            // The stub parameter starts at 0, so 95 is a real change and raises ValueChanged.
            Session.Current.Parameter<int>("Laerdal.Response.Ecg.HeartRate_bpm").Value = 95;
            Assert.Equal("95", TrainerValue("Laerdal.Response.Ecg.HeartRate_bpm"));
        }

        [Fact]
        public void ConnectedOnceVistTickRisesAndEventsCarryTheirCounter()
        {
            List<bool> ticks = new List<bool>();
            // The list is locked on both sides because ticks are reported from the connection's
            // threads, not from the test's thread.
            vist.VistTickEvent += connected => { lock (ticks) ticks.Add(connected); };
            vist.Connect("localhost", server.Port);
            WaitUntil(() => vist.IsConnected && vist.TicksSinceConnected > 0);
            lock (ticks) Assert.True(ticks.Last());
            // Sent twice: the trainer keeps only the latest value, and that value ending in ?1
            // shows the counter the second send carried.
            vist.SendEventToVist("exitVist");
            vist.SendEventToVist("exitVist");
            Thread.Sleep(300);
            Assert.Equal("exitVist?1", TrainerValue("laerdal.catchEvent"));
        }

        [Fact]
        public void TrainerDroppedAfterAStallIsConnectedAgain()
        {
            vist.Connect("localhost", server.Port);
            WaitUntil(() => vist.TicksSinceConnected > 0);
            // The tick reaches 1000, then stalls while a reply holds the client's receive thread.
            SetAtTrainer("VISTtick", 1000);
            ManualResetEventSlim stalled = new ManualResetEventSlim();
            vist.GetProperty("VISTtick", p => stalled.Wait());
            // Waits at most ten seconds for the tick count to fall back to 0.
            for (int i = 0; i < 10 && vist.TicksSinceConnected > 0; i++) Thread.Sleep(1000);
            Assert.False(vist.IsConnected);
            // Released only after the assertion, so the receive thread stays blocked until the
            // drop has been seen.
            stalled.Set();
            // The trainer goes on from its own, lower tick, as one started again.
            vist.Connect("localhost", server.Port);
            WaitUntil(() => vist.TicksSinceConnected > 0);
            Assert.True(vist.TicksSinceConnected > 0);
        }

        [Fact]
        public void ToolsMergeOfflineOnesAndRefuseWhatTheDeviceDoesNotOffer()
        {
            // Two offline tools: reboa_7F on portal_1, and a wire on portal_0 that the trainer's
            // list below also names.
            toolState.AddOfflineTools("[{\"id\":\"reboa_7F\",\"name\":\"offline\",\"portal\":\"portal_1\"},{\"id\":\"wire\",\"name\":\"offline\",\"portal\":\"portal_0\",\"tracker\":1}]");
            toolState.ReadToolsFromJSON("[{\"id\":\"wire\",\"name\":\"trainer\",\"portal\":\"portal_0\",\"tracker\":1}]");
            // Device 5 lists "none" before reboa_7F, while device 2 shows only the trainer's wire:
            // the trainer's entry takes the place of the offline one with the same id.
            Assert.Equal(new[] { "none", "reboa_7F" }, toolState.GetToolsForDeviceIndex(5).Select(t => t.Id));
            Assert.Equal(new[] { "trainer" }, toolState.GetToolsForDeviceIndex(2).Select(t => t.Name));
            // Text that does not parse leaves the merged list as it was.
            toolState.ReadToolsFromJSON("not json");
            Assert.Equal(2, toolState.GetToolsForDeviceIndex(5).Count);

            // A tool is refused on a device that does not offer it, and accepted on one that does,
            // even before any connection exists.
            Assert.False(toolState.SelectTool(2, "reboa_7F"));
            Assert.True(toolState.SelectTool(5, "reboa_7F"));
            Assert.False(toolState.SelectTool(0, "wire"));
            vist.Connect("localhost", server.Port);
            // Choosing "none" on device 0 is sent to the trainer as removePlacedTool?0.
            Assert.True(toolState.SelectTool(0, "none"));
            Thread.Sleep(300);
            Assert.Equal("removePlacedTool?0", TrainerValue("laerdal.catchEvent"));
        }

        [Fact]
        public void PortalActionsReachTheTrainerAndItsStateMarksThePortals()
        {
            main.SetupParameters();
            vist.Connect("localhost", server.Port);
            Portal wirePortal = main.Portals.First(p => p.DeviceIndex == 2);
            main.Aspirate.Execute(wirePortal);
            Assert.True(wirePortal.Aspirating);
            // The event names the portal's device and ends in 0.
            Assert.Equal("aspirate?device2?0", TrainerValue("laerdal.catchEvent"));

            // The trainer's text names the device and the injection type, separated by ?.
            SetAtTrainer("laerdal.activeSyringeDeviceNameAndInjectionType", "device3?gelatine_slurry");
            Portal sheathPortal = main.Portals.First(p => p.DeviceIndex == 3);
            WaitUntil(() => sheathPortal.ActiveSlurry);
            // Only device 3's portal is marked: it shows as slurry, not as syringe, and the wire
            // portal stays unmarked.
            Assert.False(sheathPortal.ActiveSyringe);
            Assert.False(wirePortal.ActiveSlurry);
        }

        [Fact]
        public void ChosenSerieComesBackAsTheSelectedSerie()
        {
            main.SetupParameters();
            vist.Connect("localhost", server.Port);
            seriesState.ReadSeriesFromJSON("[{\"snapshotFilename\":\"lao30.png\"},{\"snapshotFilename\":\"rao20.png\"}]");
            // Cut-off JSON is ignored, so the two series read before remain.
            seriesState.ReadSeriesFromJSON("[{\"snapshotFilename\":");
            Assert.Equal(2, seriesState.AvailableSeries.Count);
            seriesState.SelectSerie(seriesState.AvailableSeries[1]);
            // The selection travels to the trainer and back, so the test waits for it.
            WaitUntil(() => main.SelectedSerie.SnapshotFilename == "rao20.png");
            // The returned selection is the same object held in AvailableSeries, not a copy built
            // from the JSON.
            Assert.Same(seriesState.AvailableSeries[1], main.SelectedSerie);
        }

        [Fact]
        public void ReportedAccessIsMarkedAndCanBeChosenOnlyWithoutTools()
        {
            main.SetupParameters();
            vist.Connect("localhost", server.Port);
            SetAtTrainer("laerdal.AccessState", "left radial");
            // The access is set after selection is enabled, so the wait is for the access.
            WaitUntil(() => main.SelectedAccess == "left radial");
            Assert.True(main.PossibleToSelectAccess);
            // Exactly one access is marked, the one the trainer reported.
            Assert.Equal(new[] { "left radial" }, selectAccess.Accesses.Where(a => a.Selected).Select(a => a.Description));
            Assert.True(selectAccess.AccessSelected.CanExecute("right femoral"));

            toolState.ReadToolsFromJSON("[{\"id\":\"wire\",\"portal\":\"portal_0\",\"tracker\":1}]");
            SetAtTrainer("laerdal.VISTdevice2Tool", "wire");
            // The tool reaches device 2's portal only after the trainer reports it, so the test
            // waits before checking.
            WaitUntil(() => main.Portals.First(p => p.DeviceIndex == 2).Tool.Id == "wire");
            // With a tool in on device 2, choosing an access is disabled, through
            // SelectAccessViewModel's CanExecute check.
            Assert.False(selectAccess.AccessSelected.CanExecute("right femoral"));
        }
    }

    public class ScenarioRulesTests : PluginTestBase
    {
        readonly Scenario scenario;

        public ScenarioRulesTests()
        {
            VISTCommunication vist = new VISTCommunication();
            // Never connected: these tests check only what the scenario decides from the user
            // defined variables.
            scenario = new Scenario(manikin, new LLEAPIntegration(vist, manikin), vist, new ToolState(vist));
        }

        [Fact]
        public void ScenarioWithoutModuleIsRefused()
        {
            Assert.False(scenario.isEvdarelScenario(udvs));
            Assert.Throws<SetupParametersException>(() => scenario.SetupParameters(udvs));
        }

        [Fact]
        public void ScenarioVersionAndModuleChecks()
        {
            // With no t1InsertDepth variable the version passes; only a t1InsertDepth held as a
            // string fails it.
            Assert.True(scenario.isScenarioVersionOk(udvs));
            udvs.Add(new StringVariable("t1InsertDepth", "0.0"));
            Assert.False(scenario.isScenarioVersionOk(udvs));
            // Index 0 is the variable just added only because udvs starts empty.
            udvs[0] = new DoubleVariable("t1InsertDepth", 0);
            Assert.True(scenario.isScenarioVersionOk(udvs));

            udvs.Add(new StringVariable("VISTModuleId", "laerdal"));
            udvs.Add(new StringVariable("VISTExerciseId", "4"));
            Assert.True(scenario.isEvdarelScenario(udvs));
            scenario.SetupParameters(udvs);
            Assert.Equal("laerdal", scenario.getModuleId());
            Assert.True(scenario.ForceSpecificCase());
            // The exercise id "4" forces that specific case.
            Assert.Equal("4", scenario.getSpecificCaseId());
        }

        [Fact]
        public void LicenceCheckRefusesWithoutTheLauncher()
        {
            udvs.Add(new StringVariable("VISTModuleId", "laerdal"));
            scenario.SetupParameters(udvs);
            LicenseQueryResult result = LicenseManager.Instance().updateLicenses(scenario);
            // With no launcher to answer, the query fails and no licence is granted.
            Assert.False(result.Result);
            Assert.False(LicenseManager.Instance().hasLicenseForRadiationSafety());
            Assert.False(LicenseManager.Instance().hasLicenseForExercise(1));
        }

        [Fact]
        public void LauncherErrorKeepsItsOffset()
        {
            // JavaScriptSerializer fills ErrorResponse's members by matching the JSON field names.
            ErrorResponse error = new JavaScriptSerializer().Deserialize<ErrorResponse>("{\"error\":\"bad query\",\"error_file\":\"query.json\",\"error_offset\":17}");
            Assert.Equal(17, error.error_offset);
        }
    }

    public class BridgeRulesTests : PluginTestBase
    {
        [Fact]
        public void PropertyChangerWritesBackOnlyOnARealChange()
        {
            List<int> written = new List<int>();
            PropertyChanger<int> changer = new PropertyChanger<int>();
            changer.writeBack.Add(written.Add);
            changer.value = 5;
            changer.value = 5;
            changer.value = 6;
            // The second write of 5 makes no change, so only 5 and 6 are written back.
            Assert.Equal(new[] { 5, 6 }, written);
        }

        [Fact]
        public void TrackerAppHeartbeatToggledStaysConnectedAndStalledIsLostAndCritical()
        {
            VISTCommunication vist = new VISTCommunication();
            TrackerServer trackerServer = new TrackerServer(manikin, new LLEAPIntegration(vist, manikin), vist);
            List<Tuple<bool, bool>> beats = new List<Tuple<bool, bool>>();
            trackerServer.HeartbeatEvent += (phase, connected, critical, message) => { lock (beats) beats.Add(Tuple.Create(connected, critical)); };
            // Eight beats 500 ms apart, alternating "false" and "true", keep the heartbeat
            // changing for four seconds.
            for (int i = 0; i < 8; i++)
            {
                trackerServer.HeartBeatUpdated(i % 2 == 0 ? "false" : "true");
                Thread.Sleep(500);
            }
            lock (beats)
            {
                // While the value keeps changing, every report is connected and not critical.
                Assert.All(beats, b => Assert.Equal(Tuple.Create(true, false), b));
                beats.Clear();
            }
            // No beat for 6.5 seconds; by then the last report must be lost and critical.
            Thread.Sleep(6500);
            lock (beats) Assert.Equal(Tuple.Create(false, true), beats.Last());
        }

        [Fact]
        public void SessionIdChangeRestartsThePlugin()
        {
            int restarts = 0;
            LLEAPIntegration lleap = new LLEAPIntegration(new VISTCommunication(), manikin);
            lleap.RestartPluginEvent += () => restarts++;
            lleap.SetupParameters();
            // The stub parameter starts at 0 and raises ValueChanged inside this setter, so the
            // restart count can be checked at once, without waiting.
            Session.Current.Parameter<int>("simulationID").Value = 2;
            Assert.Equal(1, restarts);
        }
    }
}
