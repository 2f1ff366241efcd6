using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LaerdalSimulatorAPI;
using Xunit;

// The host's session and the console (its session log) are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A new session with starting vitals, its manikin, and the session log read from the console.
    /// </summary>
    public class PluginTestBase : IDisposable
    {
        internal readonly IManikin manikin;
        internal readonly List<IUserDefinedVariable> udvs;
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();

        public PluginTestBase()
        {
            Session session = Session.Start();
            session.Parameter<int>("Laerdal.Response.Ecg.HeartRate_bpm").Value = 80;
            session.Parameter<int>("Laerdal.Response.BloodPressure.Systolic_mmHg").Value = 120;
            session.Parameter<int>("Laerdal.Response.BloodPressure.Diastolic_mmHg").Value = 80;
            udvs = session.Variables;
            manikin = Tools.CreateManikin();
            manikin.Initialize();
            Console.SetOut(TextWriter.Synchronized(log));
        }

        public virtual void Dispose()
        {
            Console.SetOut(console);
        }

        internal string SessionLog
        {
            get { lock (Console.Out) return log.ToString(); }
        }

        /// <summary>Waits up to five seconds for the condition, which replies from other threads make true.</summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
        }

        internal void WaitForLog(string line)
        {
            WaitUntil(() => SessionLog.Contains(line));
            Assert.Contains(line, SessionLog);
        }

        internal static int Vital(string name)
        {
            return Session.Current.Parameter<int>(name).Value;
        }
    }
}
