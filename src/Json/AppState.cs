/*
 * Snapshot of app state that RawException carries, each field tagged with the OSInfo collection
 * category.
 */
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	internal class AppState
	{
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public bool Backgrounded;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public long MemoryUse;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public string Orientation;
	}
}
