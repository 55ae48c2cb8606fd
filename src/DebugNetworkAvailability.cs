/*
 * Network availability driven only by the public disableCommunication flag. When the flag is false
 * it reports an unlimited, active network and every connection test succeeds; when true it reports
 * None and inactive. The setters of NetworkState and IsActive ignore their values.
 */
using Xamarin.InsightsCore.States;
namespace Xamarin.InsightsCore
{
	class DebugNetworkAvailability : INetworkAvailability
	{
		public bool disableCommunication;

		public FuzzyNetworkState NetworkState { 
			get{ 
				return disableCommunication ? FuzzyNetworkState.None : FuzzyNetworkState.Unlimited; 
			}
			set{
			}
		}

		public bool ForceCommunication {
			get;
			set;
		}

		public bool IsActive {
			get {
				return !disableCommunication;
			}
			set {
			}
		}

		public string IsActiveReason {
			get {
				return "DebugModeActive";
			}
		}

		public int LastCommunicationTime { get; set; }

		public bool TestCommunication(string apiHost)
		{
			return !disableCommunication;
		}
	}
}
