/*
 * Times one tracked action from construction until Stop or Dispose. It then hands the identifier
 * and data, including the measured duration, to an optional finished event, at most once.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Resources.TrackStrings;

namespace Xamarin.InsightsCore
{
    class TrackAlreadyFired : System.Exception
    {
        public TrackAlreadyFired ()
            : base ()
        {
        }
    }
    class TrackHandleReadyEventArgs : EventArgs
    {
        public readonly string Uid;
        public readonly IDictionary<string, string> Table;
        public TrackHandleReadyEventArgs (string uid, IDictionary<string, string> table)
            : base ()
        {
            Uid = uid;
            Table = table;
        }
    }
    class TrackHandle : ITrackHandle
    {
		/// <summary>
		/// Set by the first Stop; after that, Start and Stop throw TrackAlreadyFired.
		/// </summary>
		bool finished;

        IDictionary<string, string> dataStore;

		readonly TrackHandleReadyEvent finishedEvent;
		readonly string identifier;
		readonly IStopwatch timer;

        /// <summary>
        /// A null dataStore becomes an empty dictionary, and timing starts at once.
        /// </summary>
        public TrackHandle (string identifier, IDictionary<string, string> dataStore = null, TrackHandleReadyEvent finishedEvent = null)
            : base ()
        {
            this.identifier = identifier;
            this.dataStore = dataStore ?? new Dictionary<string, string> ();
            this.finishedEvent = finishedEvent;

            this.finished = false;
			timer = Device.PlatformServices.GetStopwatch ();
            Start ();
        }

        #region IDisposable implementation
        /// <summary>
        /// Dispose ends the track, so a using block fires it; disposing after an explicit Stop
        /// throws TrackAlreadyFired.
        /// </summary>
        public void Dispose ()
        {
            Stop ();
        }
        #endregion

        #region ITrackHandle implementation
        public void Start ()
        {
			if (finished)
				throw new TrackAlreadyFired();
				
			timer.Restart ();
        }

        /// <summary>
        /// Stops the clock and passes the data by ref to Device.Core for sanitizing, which lets
        /// that call replace the dictionary. It then records the elapsed milliseconds under
        /// X-Xamarin-Duration before firing the event. Exceptions thrown by the handler are
        /// swallowed.
        /// </summary>
        public void Stop ()
        {
			timer.Stop ();
			Device.Core.SanatizeTrackData (ref dataStore);
			dataStore [TrackTime.Key] = timer.ElapsedMilliseconds.ToString();

			if (finished)
				throw new TrackAlreadyFired();

			finished = true;

			if (finishedEvent == null)
				return;

			try {
				finishedEvent (this, new TrackHandleReadyEventArgs (identifier, dataStore));
			} catch (Exception) {
			}
        }

        public IDictionary<string, string> Data {
            get {
                return dataStore;
            }
        }
        #endregion
    }
}
