/*
 * Snapshot of device conditions such as battery, charging, orientation, free space and memory use;
 * each field is tagged with one of the OSInfo, NetworkInfo or HardwareInfo categories that
 * JsonFieldType records.
 */
using System.Xml.Serialization;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	internal class DeviceState
	{
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public float BatteryLevel;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public bool Charging;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public string DeviceOrientation;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public long FreeSpace;
		[JsonFieldType(Insights.CollectionTypes.OSInfo)] public long MemoryUse;
		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)]  public string MobileOperator;
		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)] public string NetworkState;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)] public long TotalMemory;
	}
}
