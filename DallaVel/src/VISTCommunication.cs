using System;
using System.Collections.Generic;
using System.Linq;
using RSI_client;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Timers;

namespace DallaVel
{
    /**
     * Class that handles all communication with Vist (simulator software for Evdarel).
     */
    class VISTCommunication
    {
        public static readonly string LaerdalRSIPrefix="laerdal.";
        public static readonly string LaerdalRSIDevice="device";
        public static readonly string LaerdalRSIBalloonPressure = "balloonPressureLeftFemoral";

        private RSIClient rsiClient = null;
        private int vistEventCount = 0;
        private int vistTick = 0;
		private int oldVISTtick = 0;
        /// <summary>
        /// One-second checks in a row where the heartbeat was accepted. Reset to 0 by any failed
        /// check and by Connect.
        /// </summary>
        public int TicksSinceConnected = 0;
        private System.Timers.Timer timerConnectionsVistTick;
        /// <summary>
        /// Consecutive checks in which VISTtick did not increase.
        /// </summary>
        private int lostConnection = 0;

        public event VistTick VistTickEvent;
        public delegate void VistTick(bool connected);

        public bool IsConnected
        {
            get { return rsiClient != null && !rsiClient.lostConnection(); }
        }

        public VISTCommunication()
		{
            // Registered before Connect, because Connect only subscribes the keys present when it
            // runs.
            AddPropertyChangedObserver("VISTtick", delegate(RSIClient.Property obj)
            {
                vistTick = Convert.ToInt32(obj.value);
            });

			timerConnectionsVistTick = new System.Timers.Timer();
			// Elapsed runs on a thread-pool thread, so VistTickEvent handlers are not called on
			// the UI thread.
			timerConnectionsVistTick.Interval = 1000;
			timerConnectionsVistTick.Elapsed += TimerConnectionsVistTick_Elapsed;
			timerConnectionsVistTick.Start();
		}

		/**
		 * Function that is called by a timer, will check if the vist tick has increased and if connection is enabled and send
		 * info out on the event.
		 */
		private void TimerConnectionsVistTick_Elapsed(object sender, ElapsedEventArgs e)
        {
			if (IsConnected && vistTick > 0)
			{
				// A stalled tick is tolerated while lostConnection < 4. Stalled checks 1 to 4
				// still report connected, and the fifth falls through to disconnected, about four
				// seconds.
				if (vistTick > oldVISTtick || lostConnection < 4)
				{
					if (vistTick <= oldVISTtick)
					{
						lostConnection++;
					} else {
						lostConnection = 0;
					}
					oldVISTtick = vistTick;
                    TicksSinceConnected++;
					if (VistTickEvent != null)
					{
						VistTickEvent(true);
					}
					return;
				}
			}
			// Drops the client, so IsConnected stays false until Connect is called again.
			if (IsConnected && TicksSinceConnected != 0)
			{
				rsiClient = null;
			}
            // Also reached while no heartbeat has arrived yet (vistTick is 0), so listeners get
            // false every second until one does.
            TicksSinceConnected = 0;
            if (VistTickEvent != null)
            {
                VistTickEvent(false);
            }
        }

		/**
		 * Connects the plugin to Vist simulator.
		 */
		public void Connect(string server, int port)
		{
            // Replaces any existing client. Observers added after this call are only subscribed on
            // the next Connect. The heartbeat is judged afresh, as the new trainer's tick may start
            // from zero.
            vistTick = 0;
            oldVISTtick = 0;
            lostConnection = 0;
            TicksSinceConnected = 0;
            rsiClient = new RSIClient(
  server,
  port,
  null,
  this.OnPropertyChanged,
  this.OnError,
  true);

            //Add property callbacks for the properties that are registered
            foreach (string property in this.propertyChangedCallbacks.Keys)
            {
                rsiClient.ObserveProperty(property, this.OnPropertyChanged);
            }
		}

        private Dictionary<string, Action<RSIClient.Property>> propertyChangedCallbacks = new Dictionary<string, Action<RSIClient.Property>>();

		/**
		 * Observe change of a property, eg. VISTtick
		 */
        public void AddPropertyChangedObserver(string property, Action<RSIClient.Property> action)
        {
            // A later registration for the same property replaces the earlier action.
            this.propertyChangedCallbacks[property] = action;
            
        }

		/**
         * Set a property to RSI
         */
        public void SetProperty(string property, object value)
        {
            // Without a client the write is dropped without error.
            if (rsiClient != null)
            {
                rsiClient.SetProperty(property, value, null);
            }
        }

		/**
		 * Get a propety from RSI
		 */
        public void GetProperty(string property, Action<RSIClient.Property> action)
        {
            if (rsiClient != null)
            {
                rsiClient.GetProperty(property, action);
            }
        }

		/**
		 * Send an event to Vist
		 */
        public void SendEventToVist(string vistEventName)
        {
            // Ensure the event is fired by varying the value
            string valueToSet = vistEventName + "?" + vistEventCount;
            // The counter is per instance and grows after every send, e.g. "x?0" then "x?1" for
            // two sends of "x".
            SetProperty("laerdal.catchEvent", valueToSet);
            vistEventCount++;
        }

		/**
		 * Function that is called when a property observed changes. If we have a callback for the property, call it.
		 */
        private void OnPropertyChanged(RSIClient.Property property)
        {
            // Changes for properties without a registered callback are ignored.
            if (propertyChangedCallbacks.TryGetValue(property.property, out Action<RSIClient.Property> callee))
                {
                    callee(property);
                }
        }

		/**
		 * Function that is called on errors from RSI. Errors are ignored currently.
		 */
        private void OnError(String msg)
        {
        }

		/**
		 * Check if a process is running.
		 */
        public static bool isVistRunning()
        {
            // A found mutex or denied access both count as running. Only a mutex that cannot be
            // opened means not running.
            bool running = false;

            System.Threading.Mutex m = null;
            try
            {
                m = System.Threading.Mutex.OpenExisting("EvdarelSimAppMutex");
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                running = false;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Unauthorized access: {0}", e.Message);
                running = true;
            }

            if (m != null)
            {
                running = true;
                m.Close();
            }

            return running;
        }
    }
}
