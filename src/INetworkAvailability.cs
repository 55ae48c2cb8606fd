/*
 * Describes the network state, whether communication is forced or active and why, the last
 * communication time, and a reachability test against an API host.
 */
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	internal interface INetworkAvailability
	{
		FuzzyNetworkState NetworkState { get; set; }

		bool ForceCommunication { get; set; }

		bool IsActive { get; set; }

		string IsActiveReason { get; }

		int LastCommunicationTime { get; set; }

		bool TestCommunication(string apiHost);
	}

}
