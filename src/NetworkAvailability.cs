/*
 * Decides whether the SDK may talk to the server, combining a manual off switch, the last ping
 * result, a force flag and a fuzzy network state. All state is static, so every instance shares
 * it, and the first non-null poster given to any instance is the one kept. TestCommunication pings
 * the API host, records whether the reply holds the pong header, and broadcasts SendDeviceInfo and
 * NetworkActive over MessageBus when the reply or result calls for it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	class NetworkAvailability : INetworkAvailability
	{
		private static IWebPoster clientPoster;
		private static volatile object clientPosterLock = new object();

		private static IWebPoster ClientPoster
		{
			get { return clientPoster; }
			// Set-once with a double check: after a poster is stored, later assignments are
			// ignored.
			set
			{
				if (clientPoster != null)
				{
					return;
				}

				lock (clientPosterLock)
				{
					if (clientPoster == null)
					{
						clientPoster = value;
					}
				}
			}
		}

		public NetworkAvailability(IWebPoster clientPoster)
		{
			lock (lockObj)
			{
				ClientPoster = clientPoster;

				int lastCommTimeForTest = 0;

				int.TryParse(lastCommTimeForTest.ToString(), out lastCommTimeForTest);
				if (LastCommunicationTime < lastCommTimeForTest)
					LastCommunicationTime = lastCommTimeForTest;
			}
		}

		// Static properties are only set by one thread
		private static volatile FuzzyNetworkState networkState = FuzzyNetworkState.Unlimited;
		public FuzzyNetworkState NetworkState
		{
			get { return networkState; }
			set
			{
				networkState = value;
			}
		}

		private static volatile bool forceCommunication = false;
		public bool ForceCommunication
		{
			get { return forceCommunication; }
			set
			{
				forceCommunication = value;
			}
		}

		private static volatile bool testCommunicationResult = false;

		private static volatile int lastCommunicationTime = 0;
		public int LastCommunicationTime
		{
			get { return lastCommunicationTime; }
			set
			{
				lock (lockObj)
				{
					lastCommunicationTime = value;
				}
			}
		}

		private static object lockObj = new object();
		private static bool isActiveOverride = false;
		/// <summary>
		/// Checks in order: manual override, failed ping, force flag, then state, where Unlimited
		/// and Limited count as active and any other state does not. Setting false sets the
		/// override; setting true clears it.
		/// </summary>
		public bool IsActive
		{
			get
			{
				lock (lockObj)
				{
					if (isActiveOverride)
						return false;

					if (!testCommunicationResult)
						return false;

					if (ForceCommunication)
						return true;

					switch (NetworkState)
					{
						case FuzzyNetworkState.Unlimited:
                        return true;

                        case FuzzyNetworkState.Limited:
                        return true;

                        default:
                        return false;
					}
				}
			}

			set
			{
				isActiveOverride = !value;
			}
		}

		public string IsActiveReason
		{
			get
			{
				if (isActiveOverride)
					return "Network state is disabled manually";

                if (!testCommunicationResult) {
                    return "Network state is disabled. Can not ping webapi";
                }

				if (ForceCommunication)
					return "Network state is force enabled";

				switch (NetworkState)
				{
					case FuzzyNetworkState.Unlimited:
						return "Network state is enabled.";

					case FuzzyNetworkState.Limited:
						return "Network state is enabled: on cellular networking.";

					default:
						return "Network state is disabled: " + NetworkState;
				}
			}
		}

		/// <summary>
		/// If another thread is already pinging, this waits for the lock and returns the current
		/// IsActive without pinging again. A ping that throws marks communication failed before the
		/// exception propagates.
		/// </summary>
		public bool TestCommunication(string apiHost)
		{
			if (Monitor.TryEnter(lockObj))
			{
				IDictionary<string, string> headers = null;
				try
				{
					headers = ClientPoster.TestPing(apiHost);
					testCommunicationResult = headers.ContainsKey(Strings.PingOkayReply);
				}
				catch (Exception)
				{
					testCommunicationResult = false;
					throw;
				}
				finally
				{
					Monitor.Exit(lockObj);
				}

				if (headers != null && headers.ContainsKey(Strings.PingRequestDeviceInfoReply))
					MessageBus.FireEvent(MessageBusEvent.SendDeviceInfo);

                if(IsActive)
                    MessageBus.FireEvent(MessageBusEvent.NetworkActive);

				return IsActive;
			}
			else
				lock (lockObj)
					return IsActive;
		}
	}
}
