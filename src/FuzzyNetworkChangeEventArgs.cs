/*
 * Event payload for a network change, pairing the coarse FuzzyNetworkState with a detail string.
 */
using System;

using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore.Resources.TrackStrings;

namespace Xamarin.InsightsCore
{
	class FuzzyNetworkChangeEventArgs : EventArgs
	{
		public readonly FuzzyNetworkState State;
		public readonly string DetailedNetworkType;

		public FuzzyNetworkChangeEventArgs (FuzzyNetworkState state)
		{
			State = state;

			// Derives the detail from the state: Unlimited maps to the Wi-Fi status, Limited to
			// cellular, Expensive to roaming, and any other value, such as None, to unknown.
			switch (state) {
			case FuzzyNetworkState.Unlimited:
				DetailedNetworkType = NetworkChange.StatusWifi;
				break;

			case FuzzyNetworkState.Limited:
				DetailedNetworkType = NetworkChange.StatusCellular;
				break;

			case FuzzyNetworkState.Expensive:
				DetailedNetworkType = NetworkChange.StatusRoaming;
				break;

			default:
				DetailedNetworkType = NetworkChange.StatusUnknown;
				break;
			}
		}

		/// <summary>
		/// Lets a caller supply its own detail string, which is stored as given and need not match
		/// the state.
		/// </summary>
		public FuzzyNetworkChangeEventArgs (FuzzyNetworkState state, string detailedNetworkType)
		{
			State = state;
			DetailedNetworkType = detailedNetworkType;
		}
	}
}
