/*
 * Exercises RSIClient end to end over loopback TCP. xUnit builds a new instance of this class for
 * each test, so the constructor starts a VistRsiServer.Server and Dispose stops it, giving each
 * test its own server. Tests build clients against that server, drive set, get, observe, listAPI
 * and probe calls, and turn callbacks into blocking results through Await. Two tests use
 * AnsweringOnce instead, a one-shot raw socket listener that feeds hand-written replies: an error
 * object and a message cut short.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RSI_client;
using Xunit;

namespace Tests
{
    /// <summary>The library's jobs, through RSIClient over loopback against the trainer's stand-in.</summary>
    public class RSIClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server take any free port, which Client reads back through server.Port
        /// once the constructor has started it.
        /// </summary>
        readonly VistRsiServer.Server server = new VistRsiServer.Server(0);

        public RSIClientTests()
        {
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// Every argument but host and port is passed straight through, so tests name only the
        /// callbacks they watch. Asynchronous defaults to true, the mode in which answers arrive
        /// without calling pollMessages.
        /// </summary>
        RSIClient Client(Action<List<RSIClient.Probedata>> onProbeData = null, Action<RSIClient.Property> onPropertyChanged = null, Action<string> errorCB = null, bool asynchronous = true)
        {
            return new RSIClient("localhost", server.Port, onProbeData, onPropertyChanged, errorCB, asynchronous);
        }

        /// <summary>Waits for the value a callback hands on, or fails after five seconds.</summary>
        internal static T Await<T>(Action<Action<T>> start)
        {
            T result = default(T);
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The callback stores the value before setting the event, so a Wait that returns true
            // sees it. If the callback never fires, the assert throws and default(T) is never
            // handed back.
            start(v => { result = v; done.Set(); });
            Assert.True(done.Wait(5000), "no answer within five seconds");
            return result;
        }

        [Fact]
        public void SetThenGetReadsTheValueBack()
        {
            RSIClient client = Client();
            // The bool comes back as the string "True", the form Property.value holds.
            RSIClient.Property set = Await<RSIClient.Property>(cb => client.SetProperty("laerdal.showBeam", true, cb));
            Assert.Equal("True", set.value);
            RSIClient.Property got = Await<RSIClient.Property>(cb => client.GetProperty("laerdal.showBeam", cb));
            Assert.Equal("laerdal.showBeam", got.property);
            Assert.Equal("True", got.value);

            // Gets made from two threads at once each come back to their own callback.
            Await<RSIClient.Property>(cb => client.SetProperty("laerdal.patientRotation", 90, cb));
            // Two threads each issue 200 gets for different properties without waiting. 400
            // answers with none naming the other thread's property shows that each reply reached
            // the callback of its own request.
            int answered = 0, wrong = 0;
            Parallel.For(0, 2, k =>
            {
                string property = k == 0 ? "laerdal.showBeam" : "laerdal.patientRotation";
                for (int i = 0; i < 200; i++)
                    client.GetProperty(property, p => { Interlocked.Increment(ref answered); if (p.property != property) Interlocked.Increment(ref wrong); });
            });
            // The result of WaitUntil is not checked, so the Assert.Equal after it is what fails
            // if fewer than 400 answers arrived.
            PluginTestBase.WaitUntil(() => answered == 400);
            Assert.Equal(400, answered);
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void ObservedChangesArriveUntilUnobserved()
        {
            List<string> seen = new List<string>();
            // The lock guards seen because the change callback may run on another thread while the
            // test reads the list.
            RSIClient watcher = Client(onPropertyChanged: p => { lock (seen) seen.Add(p.property + "=" + p.value); });
            RSIClient writer = Client();
            // This set happens before observing, so it must not show up in seen.
            Await<RSIClient.Property>(cb => writer.SetProperty("laerdal.patientRotation", -170, cb));
            Await<RSIClient.Property>(cb => watcher.ObserveProperty("laerdal.patientRotation", cb));
            Await<RSIClient.Property>(cb => writer.SetProperty("laerdal.patientRotation", -160, cb));
            // Setting -160 twice yields only one entry in seen, so a set that leaves the value
            // unchanged is not reported as a change.
            Await<RSIClient.Property>(cb => writer.SetProperty("laerdal.patientRotation", -160, cb));
            watcher.unObserveProperty("laerdal.patientRotation");
            // unObserveProperty takes no callback, so this get serves as an awaited round trip
            // after it. The final get gives any stray -150 change the same chance to arrive before
            // seen is checked.
            Await<RSIClient.Property>(cb => watcher.GetProperty("laerdal.patientRotation", cb));
            Await<RSIClient.Property>(cb => writer.SetProperty("laerdal.patientRotation", -150, cb));
            Await<RSIClient.Property>(cb => watcher.GetProperty("laerdal.patientRotation", cb));
            lock (seen) Assert.Equal(new[] { "laerdal.patientRotation=-160" }, seen);
        }

        [Fact]
        public void ListApiNamesPropertiesAndTheirProbes()
        {
            RSIClient client = Client();
            Await<RSIClient.Property>(cb => client.SetProperty("laerdal.patientDose", "PSD:\n1.0 mSv/h", cb));
            Await<RSIClient.Property>(cb => client.SetProperty("laerdal.rateRadiationScaleMax", 1500, cb));
            RSIClient.ListAPIResult api = Await<RSIClient.ListAPIResult>(cb => client.listAPI(cb));
            // A string property such as patientDose is listed with its type but is never offered
            // as a probe, while the numeric scale maximum appears among the probes with a positive
            // maxSampleRate.
            Assert.Contains(api.properties, p => p.property == "laerdal.patientDose" && p.type == "string");
            Assert.Contains(api.probes, p => p.probe == "laerdal.rateRadiationScaleMax" && p.maxSampleRate > 0);
            Assert.DoesNotContain(api.probes, p => p.probe == "laerdal.patientDose");
        }

        [Fact]
        public void ProbeStreamsSamplesUntilDisconnected()
        {
            int samples = 0;
            List<double> data = new List<double>();
            // Each batch bumps samples and appends the first entry's data; both sit under one lock
            // because the callback and the checks run concurrently.
            RSIClient client = Client(onProbeData: d => { lock (data) { samples++; data.AddRange(d[0].data); } });
            Await<RSIClient.Property>(cb => client.SetProperty("t5InsertDepth", 372.5, cb));
            RSIClient.Probe probe = new RSIClient.Probe("t5InsertDepth", 1000);
            RSIClient.Probe connected = Await<RSIClient.Probe>(cb => client.ConnectProbe(probe, cb));
            Assert.True(connected.actualSampleRate <= 100);
            Thread.Sleep(300);
            client.DisconnectProbe(probe);
            Thread.Sleep(300);
            // The count is taken 300 ms after disconnecting, so batches already under way have
            // landed, and it must stay the same over the next 300 ms.
            int afterStop;
            lock (data) afterStop = samples;
            Thread.Sleep(300);
            lock (data)
            {
                Assert.True(samples > 1);
                Assert.Equal(afterStop, samples);
                // Every sample equals the 372.5 set before connecting, so the probe reports the
                // property's current value.
                Assert.All(data, v => Assert.Equal(372.5, v));
            }
        }

        /// <summary>
        /// A server that reads the first request, answers it with these bytes and closes half a
        /// second later, once the client's send has returned (Mono marks a socket connected again
        /// when a send returns); gives its port.
        /// </summary>
        static int AnsweringOnce(string reply)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Only one connection is accepted before the listener stops, so each call serves a
            // single client. The background flag keeps the thread from holding the test process
            // open.
            new Thread(() =>
            {
                using (Socket peer = listener.AcceptSocket())
                {
                    // The request is read into a scratch buffer and ignored; the same reply is
                    // sent whatever was asked.
                    peer.Receive(new byte[4096]);
                    peer.Send(Encoding.ASCII.GetBytes(reply));
                    Thread.Sleep(500);
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ErrorReplyGoesToErrorCallbackOnly()
        {
            bool answered = false;
            RSIClient client = null;
            // The client is built inside start so that its errorCB is Await's callback. The
            // server's error for an unknown name must reach errorCB, and the get's own callback
            // must never run.
            string error = Await<string>(cb => { client = Client(errorCB: cb); client.GetProperty("no.such.property", p => answered = true); });
            Assert.Contains("no.such.property", error);
            Assert.False(answered);

            string reply = "{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":-32601,\"message\":\"Method not found\"}}";
            // The reply is framed as its length, a colon, the JSON and a comma, which works
            // because the ASCII string length equals its byte count. A JSON-RPC error object from
            // the server must surface its message through errorCB.
            int port = AnsweringOnce(reply.Length + ":" + reply + ",");
            error = Await<string>(cb => new RSIClient("localhost", port, errorCB: cb).GetProperty("laerdal.showBeam", p => answered = true));
            Assert.Contains("Method not found", error);
            Assert.False(answered);
        }

        [Fact]
        public void SynchronousClientReadsOnlyWhenPolled()
        {
            RSIClient.Property got = null;
            RSIClient client = Client(asynchronous: false);
            // With asynchronous false, nothing is read during the half-second sleep. got stays
            // null until pollMessages dispatches the waiting reply on the test thread.
            client.SetProperty("laerdal.AccessState", "left radial");
            client.GetProperty("laerdal.AccessState", p => got = p);
            Thread.Sleep(500);
            Assert.Null(got);
            client.pollMessages();
            Assert.Equal("left radial", got.value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerGoingAwayIsReportedAsLostConnection(bool asynchronous)
        {
            RSIClient.Property set = null;
            RSIClient client = Client(asynchronous: asynchronous);
            // A synchronous client reads only when polled, so it polls while it waits.
            void WaitFor(Func<bool> done)
            {
                // WaitFor gives up after 50 rounds of 100 ms, about five seconds, without failing;
                // the asserts after each call decide the outcome.
                for (int i = 0; i < 50 && !done(); i++)
                {
                    Thread.Sleep(100);
                    if (!asynchronous) client.pollMessages();
                }
            }
            client.SetProperty("laerdal.selectedWindow", "radiation", p => set = p);
            WaitFor(() => set != null);
            Assert.False(client.lostConnection());
            server.Stop();
            // In synchronous mode the client learns of the closed server only through the
            // pollMessages calls that WaitFor makes.
            WaitFor(client.lostConnection);
            Assert.True(client.lostConnection());
        }

        [Fact]
        public void ServerClosingInsideAMessageIsALostConnection()
        {
            // The frame announces 40 bytes but carries far fewer before the peer closes, so the
            // client hits end of stream partway through a message.
            RSIClient client = new RSIClient("localhost", AnsweringOnce("40:{\"jsonrpc\":\"2.0\","));
            client.GetProperty("laerdal.showBeam");
            PluginTestBase.WaitUntil(client.lostConnection);
            Assert.True(client.lostConnection());
        }
    }
}
