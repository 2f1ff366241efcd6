/*
 * Turns typed method calls into JSON-RPC 2.0 requests sent as netstrings and routes the JSON
 * replies back to the matching callbacks. Each request's id is its position in the callback list
 * plus one, so a reply with id k calls the callback at index k-1, while id 0 marks a server
 * notification about probe data or a changed property. Replies are handled either on the socket's
 * receive callback, when the client is built asynchronous, or when the caller invokes
 * pollMessages. Typed callbacks are wrapped so the loosely deserialized result is serialized again
 * and read back as the requested type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Linq;

namespace RSI_client
{
    public class RSIClient
    {
        /// <summary>
        /// JavaScriptSerializer writes public fields and properties, so a serialized Probe carries
        /// probe, sampleRate, actualSampleRate and maxSampleRate; the private fields only back
        /// those properties.
        /// </summary>
        public class Probe
        {
            public string probe;
            int sr, asr, msr;
            public Probe(string probe, int samplerate)
            {
                this.probe = probe;
                this.sampleRate = samplerate;
            }
            public Probe() { }
            public int sampleRate { get { return sr; } set { sr = value; } }
            public int actualSampleRate { get { return asr; } set { asr = value; } }
            public int maxSampleRate { get { return msr; } set { msr = value; } }
        }
        public class Property
        {
            public string property;
            public string value;
            public bool isMutable;
            public string type;
            public Property(string property, string value, bool isMutable, string type)
            {
                this.property = property;
                this.value = value;
                this.isMutable = isMutable;
                this.type = type;
            }
            public Property(string property, string type)
            {
                this.property = property;
                this.type = type;
            }
            public Property() { }

        }

        /// <summary>
        /// Used to read every incoming message, replies and notifications alike; a message without
        /// an id leaves id at 0, which processMessages treats as a notification.
        /// </summary>
        public class Result<T>
        {
            public T result;
            public string jsonrpc;
            /// <summary>
            /// A string, or a JSON-RPC 2.0 error object, which errorCB gets as its JSON text.
            /// </summary>
            public object error;
            public int id;
            public Result()
            {

            }
        }
        public class ListAPIResult
        {
            public List<Property> properties;
            public List<Probe> probes;
            public ListAPIResult() { }
        }

        public class Method<T>
        {
            public string jsonrpc;
            public string method;
            public T @params;
            public int id;
            public Method(string method, int id)
            {
                this.id = id;
                this.method = method;
                this.jsonrpc = "2.0";
            }
            public Method(string method, T param, int id)
            {
                this.id = id;
                this.method = method;
                this.@params = param;
                this.jsonrpc = "2.0";
            }
            public Method() { }
        }
        public class Probedata
        {
            public string probe;

            public List<double> data;

            public Probedata()
            {

            }
        }
        private JavaScriptSerializer serializer;
        private NetstringSocket socket;

        /// <summary>
        /// Holds one callback per sent request, indexed by id minus one; entries are never removed,
        /// and null entries keep the positions of calls made without a callback.
        /// </summary>
        private List<Action<object>> cbs = new List<Action<object>>();
        private Action<List<Probedata>> onProbeData;
        private Action<Property> onPropertyChanged;
        private Action<string> errorCB;

        /// <summary>
        /// With asynchronous false no receive loop starts, so replies wait until pollMessages is
        /// called. Null handlers are replaced by doNothingCallback so they can be invoked without
        /// checks.
        /// </summary>
        public RSIClient(string server, int port, Action<List<Probedata>> onProbeData = null, Action<Property> onPropertyChanged = null, Action<string> errorCB = null, bool asynchronous = true)
        {
            serializer = new JavaScriptSerializer();
            this.onProbeData = onProbeData ?? doNothingCallback;
            this.onPropertyChanged = onPropertyChanged ?? doNothingCallback;
            this.errorCB = errorCB ?? doNothingCallback;
            if(asynchronous)
            {
                this.socket = new NetstringSocket(server, port, processMessages);
            }
            else
            {
                this.socket = new NetstringSocket(server, port, null);
            }
        }



        /// <summary>
        /// Takes object, so its method group converts to each of the three handler delegate types.
        /// </summary>
        static private void doNothingCallback(object o)
        {

        }


        void call<T>(string method, T param, Action<object> cb = null)
        {
            // One call at a time, so calls from several threads each get their own id.
            lock (cbs)
            {
                // Example: with three callbacks already stored, the new request gets id 4 and its
                // callback lands at index 3, exactly where processMessages looks for id 4; adding
                // and sending under one lock keeps that pairing.
                Method<T> m = new Method<T>(method, param, cbs.Count() + 1);
                string serialized = serializer.Serialize(m);
                cbs.Add(cb);
                socket.sendMessage(serialized);
            }
        }

        public bool lostConnection()
        {
            // False while no socket exists; true once the socket reports it is no longer
            // connected, for instance after receiveMessage saw the peer close and closed ours.
            return socket != null && socket.isConnected() == false;
        }

        public void pollMessages()
        {
            // Handles whatever frames readMessages returns; an empty list does nothing.
            processMessages(socket.readMessages());
        }

        void processMessages(List<string> msgs)
        {
            foreach (string message in msgs)
            {
                try
                {
                    Result<object> result = serializer.Deserialize<Result<object>>(message);
                    // A message counts as an error only when it has an error and no result;
                    // errorCB gets the error as is if it is a string, otherwise its JSON text.
                    if (result.result == null && result.error != null)
                    {
                        errorCB(result.error as string ?? serializer.Serialize(result.error));
                    }
                    else if (result.id == 0)
                    {
                        // The message is parsed again to read the method name, then a third time
                        // with the params type that name needs; other method names are ignored.
                        Method<object> m = serializer.Deserialize<Method<object>>(message);
                        if (m.method == "onProbeData")
                        {
                            List<Probedata> data = serializer.Deserialize<Method<List<Probedata>>>(message).@params;
                            onProbeData(data);
                        }
                        else if (m.method == "onPropertyChanged")
                        {
                            Property p = serializer.Deserialize<Method<Property>>(message).@params;
                            onPropertyChanged(p);
                        }
                    }
                    else
                    {
                        // The callback receives result.result in its loosely deserialized form;
                        // convCB is what turns it into a typed value.
                        if (cbs[result.id - 1] != null)
                        {
                            cbs[result.id - 1](result.result);
                        }
                    }
                }
                catch (ArgumentException e)
                {

                }
            }
        }

        /// <summary>
        /// Serializes the value, such as the dictionaries and lists the deserializer produces, back
        /// to JSON and deserializes it as T, so a reply object with matching keys fills a Property
        /// or Probe. A null callback stays null, so its reply is skipped.
        /// </summary>
        Action<object> convCB<T>(Action<T> cb)
        {
            if (cb == null) return null;
            return (o) =>
            {
                string serialized = serializer.Serialize(o);
                T value = serializer.Deserialize<T>(serialized);
                cb(value);
            };
        }

        public void ConnectProbe(Probe p, Action<Probe> cb = null)
        {
            call("connectProbe", p, convCB(cb));
        }
        public void DisconnectProbe(Probe p)
        {
            // Passes no callback, but the request still takes an id and a null slot in cbs.
            call("disconnectProbe", p);
        }
        public void GetProperty(string property, Action<Property> cb = null)
        {

            // The params go out as a JSON object with a single property key.
            Dictionary<string, object> @params = new Dictionary<string, object> { { "property", property } };
            call("getProperty", @params, convCB(cb));
        }
        public void SetProperty(string property, object value, Action<Property> cb = null)
        {

            Dictionary<string, object> @params = new Dictionary<string, object> { { "property", property }, { "value", value } };
            call("setProperty", @params, convCB(cb));
        }
        public void listAPI(Action<ListAPIResult> cb = null)
        {
            // The explicit type argument is needed because null alone gives no T to infer; params
            // is sent as null.
            call<object>("listApi", null, convCB(cb));
        }
        public void ObserveProperty(string property, Action<Property> cb = null)
        {

            Dictionary<string, object> @params = new Dictionary<string, object> { { "property", property } };
            call("observeProperty", @params, convCB(cb));
        }
        public void unObserveProperty(string property)
        {

            Dictionary<string, object> @params = new Dictionary<string, object> { { "property", property } };
            call("unobserveProperty", @params);
        }
    }
}
