/*
 * Keys and values for built-in tracked events: app lifecycle, durations, network changes, view
 * changes and startup timing. Each struct's Key names the event, and its other constants name
 * fields or values.
 */
namespace Xamarin.InsightsCore.Resources.TrackStrings
{
	internal struct AppState
	{
		public const string Key = "X-App-State";
		public const string Status = "status";
		public const string Terminated = "Terminated";
		public const string Started = "Started";
		public const string Resumed = "Resumed";
		/// <summary>
		/// The constant is named Backgrounded but its value is "Background".
		/// </summary>
		public const string Backgrounded = "Background";
		public const string Crashed = "Crashed";
	}

	internal struct TrackTime
	{
		public const string Key = "X-Xamarin-Duration";
	}

	internal struct NetworkChange
	{
		public const string Key = "X-Network-Change";
		public const string Status = "genericStatus";
		public const string StatusWifi = "wifi";
		public const string StatusCellular = "cellular";
		public const string StatusRoaming = "roaming";
		/// <summary>
		/// An unknown network status is reported as "unavailable", not "unknown".
		/// </summary>
		public const string StatusUnknown = "unavailable";
		public const string StatusWired = "wired";
		public const string DetailedStatus = "detailedStatus";
	}

	internal struct UIChanged
	{
		public const string Key = "X-UIView-Changed";
		public const string Title = "viewTitle";
		public const string Handle = "viewHandle";
		public const string NibName = "nibName";
	}

	internal struct StartupTiming
	{
		public const string Key = "X-Startup-Timing";
		/// <summary>
		/// Shares its string with TrackTime.Key, so startup time is stored under the same duration
		/// field as timed tracks.
		/// </summary>
		public const string EstimatedStartupTime = "X-Xamarin-Duration";
	}
}
