using System;
using System.Windows;
using DallaVel;
using LaerdalSimulatorAPI;

// The host's part, in short: a session with a scenario, the plug-in created in it and its content
// shown in a window. Usage: Host.exe [VISTModuleId] (laerdal unless given).
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Session session = Session.Current;
        session.Variables.Add(new StringVariable("VISTModuleId", args.Length > 0 ? args[0] : "laerdal"));
        session.Parameter<int>("Laerdal.Response.Ecg.HeartRate_bpm").Value = 80;
        session.Parameter<int>("Laerdal.Response.Respiration.RR_BreathsPerMinute").Value = 16;
        session.Parameter<int>("Laerdal.Response.BloodPressure.Systolic_mmHg").Value = 120;
        session.Parameter<int>("Laerdal.Response.BloodPressure.Diastolic_mmHg").Value = 80;

        Application app = new Application();
        Plugin plugin = new Plugin();
        plugin.Create();
        Window window = new Window { Title = plugin.DisplayName, Content = plugin.Content, Width = 900, Height = 700 };
        window.Loaded += (sender, e) => plugin.SetupParameters();
        window.Closed += (sender, e) => plugin.PrepareToClose();
        app.Run(window);
    }
}
