/*
 * Payload pairing a tracked event's identifier with its key-value data.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	class PortableTrackEventArgs : EventArgs
	{
		public string ID;
        public IDictionary<string, string> Data;

		public PortableTrackEventArgs (string id, IDictionary<string, string> data)
		{
			this.ID = id;
			this.Data = data;
		}
	}
}
