/*
 * The calls are issued one after another without waiting for their replies; every result arrives
 * through a callback and is printed when it comes. The sleeps only give the watched property and
 * the probe time to produce output before they are stopped.
 */
using System;
using System.Threading;
using RSI_client;

// Connects to an RSI property server, lists its API, sets and reads a property, watches VISTtick,
// streams a probe for a moment and shows the error for a property that doesn't exist.
class Program
{
    static void Main(string[] args)
    {
        string host = args.Length > 0 ? args[0] : "localhost";
        // A port argument that is not a number throws FormatException before anything connects.
        int port = args.Length > 1 ? int.Parse(args[1]) : 8081;

        RSIClient client = new RSIClient(host, port,
            data => data.ForEach(d => Console.WriteLine("probe " + d.probe + ": " + string.Join(", ", d.data))),
            p => Console.WriteLine("changed " + p.property + " = " + p.value),
            error => Console.WriteLine("error: " + error));

        client.SetProperty("laerdal.patientRotation", 90, p => Console.WriteLine("set " + p.property + " = " + p.value + " (" + p.type + ")"));
        client.GetProperty("laerdal.patientRotation", p => Console.WriteLine("got " + p.property + " = " + p.value));
        client.listAPI(api =>
        {
            api.properties.ForEach(p => Console.WriteLine("property " + p.property + " (" + p.type + ")"));
            api.probes.ForEach(p => Console.WriteLine("probe " + p.probe + ", at most " + p.maxSampleRate + " Hz"));
        });
        // No callback is given, so this failing call shows up only through the error handler
        // passed to the constructor.
        client.GetProperty("no.such.property");

        client.ObserveProperty("VISTtick");
        Thread.Sleep(3000);
        client.unObserveProperty("VISTtick");

        // The probe asks for 5 samples per second; the connect callback prints the rate the server
        // actually grants.
        RSIClient.Probe probe = new RSIClient.Probe("laerdal.patientRotation", 5);
        client.ConnectProbe(probe, p => Console.WriteLine("probe " + p.probe + " connected at " + p.actualSampleRate + " Hz"));
        Thread.Sleep(1000);
        client.DisconnectProbe(probe);
        // A short pause before the connection check, after the last request.
        Thread.Sleep(200);
        Console.WriteLine(client.lostConnection() ? "connection lost" : "still connected");
    }
}
