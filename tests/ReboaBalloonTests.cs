/*
 * Drives a ReboaBalloon wired to a VISTCommunication, LLEAPIntegration and ToolState against
 * PluginTestBase's manikin and session log. Tests write the balloon pressure and tracker depth
 * variables, then check the logged zone and occlusion messages and the resulting vitals. The
 * constructor puts the variables into udvs before SetupParameters receives them. It also declares
 * two offline tools, reboa_7F and coda_10F, on different portals.
 */
using DallaVel;
using LaerdalSimulatorAPI;
using Xunit;

namespace Tests
{
    public class ReboaBalloonTests : PluginTestBase
    {
        readonly StringVariable pressure = new StringVariable("balloonPressureLeftFemoral", "0.0");
        readonly ToolState toolState;

        public ReboaBalloonTests()
        {
            udvs.Add(pressure);
            udvs.Add(new StringVariable("t1InsertDepth", "300"));
            udvs.Add(new StringVariable("t5InsertDepth", "0.0"));
            VISTCommunication vist = new VISTCommunication();
            LLEAPIntegration lleap = new LLEAPIntegration(vist, manikin);
            toolState = new ToolState(vist);
            toolState.AddOfflineTools("[{\"id\":\"reboa_7F\",\"portal\":\"portal_1\"},{\"id\":\"coda_10F\",\"portal\":\"portal_0\",\"tracker\":0}]");
            new ReboaBalloon(manikin, lleap, vist, toolState).SetupParameters(udvs);
        }

        /// <summary>Heart rate, systolic and diastolic in the session.</summary>
        static int[] Vitals()
        {
            return new[] { Vital("Laerdal.Response.Ecg.HeartRate_bpm"), Vital("Laerdal.Response.BloodPressure.Systolic_mmHg"), Vital("Laerdal.Response.BloodPressure.Diastolic_mmHg") };
        }

        /// <summary>
        /// Writes the named variable and returns the log right afterwards; callers rely on the
        /// change being logged by the time the write returns.
        /// </summary>
        string Depth(string tracker, string value)
        {
            ((StringVariable)udvs.Find(v => v.Name == tracker)).Value = value;
            return SessionLog;
        }

        [Fact]
        public void ReboaZonesAndOcclusionChangeTheVitalsAndUnwindOnNone()
        {
            Assert.True(toolState.SelectTool(5, "reboa_7F"));
            Assert.Contains("REBOA entered zone 1", Depth("t5InsertDepth", "470"));
            pressure.Value = "1.0";
            Assert.Contains("Event: Custom.Event.AortaOccluded", SessionLog);
            Assert.Contains("Adding bp: 15/10, and hr: -10", SessionLog);
            // These are the 80, 120, 80 baseline shifted by the logged -10 heart rate and +15/+10
            // pressure.
            Assert.Equal(new[] { 70, 135, 90 }, Vitals());

            pressure.Value = "3.5";
            Assert.Contains("REBOA occlusion went from 90->100%", SessionLog);
            // 3.5 raised occlusion to 100%, 3.2 keeps it there, and only 3.0 drops it back to 90%,
            // so stepping down needs a lower pressure than stepping up.
            pressure.Value = "3.2";
            Assert.DoesNotContain("100->90%", SessionLog);
            pressure.Value = "3.0";
            Assert.Contains("REBOA occlusion went from 100->90%", SessionLog);
            Assert.Equal(140, Vital("Laerdal.Response.BloodPressure.Systolic_mmHg"));

            Assert.True(toolState.SelectTool(5, "none"));
            Assert.Contains("Event: Custom.Event.AortaNotOccluded", SessionLog);
            // Choosing none undoes every shift and returns the vitals to the baseline.
            Assert.Equal(new[] { 80, 120, 80 }, Vitals());
            // No handler is left on the removed tracker to read its cleared UDV.
            Depth("t5InsertDepth", "100");
        }

        [Fact]
        public void CodaIsJudgedByCodaThresholdsFromItsFirstReading()
        {
            // Tracker 1's depth variable already reads 300, so selecting the coda logs zone 3
            // without any depth change.
            Assert.True(toolState.SelectTool(1, "coda_10F"));
            Assert.Contains("REBOA entered zone 3", SessionLog);
            pressure.Value = "1.0";
            // The 1.0 that occluded the REBOA does nothing for the coda, and 1.9 jumps straight
            // from 0 to 75%, so each tool is judged by its own pressure thresholds.
            Assert.DoesNotContain("AortaOccluded", SessionLog);
            pressure.Value = "1.9";
            Assert.Contains("REBOA occlusion went from 0->75%", SessionLog);
            Assert.Equal(70, Vital("Laerdal.Response.Ecg.HeartRate_bpm"));
        }
    }
}
