/*
 * Event payload carrying whether the app is now backgrounded (true) or foregrounded (false).
 */
using System;
namespace Xamarin.InsightsCore
{
	class BackgroundedChangedEventArgs : EventArgs
	{
		public bool IsBackgrounded;

		public BackgroundedChangedEventArgs (bool isBackgrounded)
		{
			IsBackgrounded = isBackgrounded;
		}
	}
}
