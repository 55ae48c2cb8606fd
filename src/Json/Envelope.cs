/*
 * Base for outgoing messages, stamping each with device ID, app and client versions, a millisecond
 * timestamp and a sequence number within that millisecond.
 */
using System.Xml.Serialization;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	internal class Envelope
	{
		static readonly object syncRoot = new object();

		[JsonIgnore] public readonly int ApiRevision;
		public readonly string AppVersion;
		public readonly string AppExtraVersion;
		public readonly string ClientVersion;
		public readonly string DeviceId;
		public readonly long Timestamp;
		public readonly long InTimestampOrder;
		public readonly string LinkedIdentity;

		static long globalCounter;
		static long lastRecordedTimestamp;

		Envelope(string uniqueDeviceId, int apiRevision, string linkedIdentity)
		{
			LinkedIdentity = linkedIdentity;
			DeviceId = uniqueDeviceId;
			ApiRevision = apiRevision;

			Timestamp = Utilities.GetMillisecondsSinceEpoch();
			
			// The static lock makes the reset-or-increment step atomic across threads, so
			// envelopes created in one millisecond get 0, 1, 2 and the next millisecond starts
			// again at 0. The counter compares only with the last seen millisecond, so a clock
			// returning to an earlier value also resets it.
			lock (syncRoot)
			{
				// reset the timestamp counter for each new tick. will also reset on app restart
				if (Timestamp != lastRecordedTimestamp)
				{
					System.Threading.Interlocked.Exchange(ref globalCounter, 0);
					System.Threading.Interlocked.Exchange(ref lastRecordedTimestamp, Timestamp);
				}

				InTimestampOrder = globalCounter;
				System.Threading.Interlocked.Increment(ref globalCounter);
			}

			ClientVersion = "1.10.0";
			AppVersion = Device.PlatformServices.GetAppVersion();
			AppExtraVersion = Device.PlatformServices.GetAppExtraVersion();
		}

		protected Envelope(int apiRevision, string linkedIdentity) : this(Device.Id, apiRevision, linkedIdentity)
		{

		}

		public override string ToString()
		{
			return TinyJson.Serialize(this, 16, TinyJson.JsonOptions.None);
		}
	}
}
