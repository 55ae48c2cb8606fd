using System;

using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
	class FuzzyNetworkChangeEventArgs : EventArgs
	{
		public readonly FuzzyNetworkState State;
		public readonly string DetailedNetworkType;

		public FuzzyNetworkChangeEventArgs (FuzzyNetworkState state)
		{
			State = state;

			switch (state) {
			case FuzzyNetworkState.Unlimited:
				DetailedNetworkType = "wifi";
				break;

			case FuzzyNetworkState.Limited:
				DetailedNetworkType = "cellular";
				break;

			case FuzzyNetworkState.Expensive:
				DetailedNetworkType = "roaming";
				break;

			default:
				DetailedNetworkType = "unavailable";
				break;
			}
		}

		public FuzzyNetworkChangeEventArgs (FuzzyNetworkState state, string detailedNetworkType)
		{
			State = state;
			DetailedNetworkType = detailedNetworkType;
		}
	}
}
