/*
 * Envelope at API revision 4 wrapping a DeviceInfoData record of hardware, OS, network and locale
 * details, plus the small Drive and DeviceResolution types it uses. Most fields carry a
 * JsonFieldType category; ApplicationID, PlatformID and OS carry none.
 */
using System;
using Xamarin.InsightsCore.Attributes;

namespace Xamarin.InsightsCore.Json
{
	internal class DeviceInfo : Envelope
	{
		public DeviceInfoData DeviceInfoData;

		DeviceInfo(string linkedIdentity) : base(4, linkedIdentity)
		{
		}

		public DeviceInfo(string linkedIdentity, DeviceInfoData data) : base(4, linkedIdentity)
		{
			DeviceInfoData = data;
		}
	}

	internal class DeviceResolution
	{
		/// <summary>
		/// Defaults are 600 wide by 800 high, and ToString puts width first, so an untouched
		/// instance prints 600x800.
		/// </summary>
		public float Height = 800;
		public float Width = 600;

		public override string ToString()
		{
			return Width + "x" + Height;
		}
	}

	internal class DeviceInfoData
	{
		public string ApplicationID;
		public string PlatformID;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)] public Drive[] Drives;
		[JsonFieldType(Insights.CollectionTypes.Jailbroken)] public bool Jailbroken;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)] public string Manufacturer;
		[JsonFieldType(Insights.CollectionTypes.NetworkInfo)]public string MobileOperator;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public string Model;
		public string OS;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public DeviceResolution PhysicalSize;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public DeviceResolution Resolution;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public long TotalMemory;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public int CpuCount;
		[JsonFieldType(Insights.CollectionTypes.Locale)] public string Locale;
		[JsonFieldType(Insights.CollectionTypes.HardwareInfo)]public string Version;

		/// <summary>
		/// Serializes this record alone, without the envelope fields that DeviceInfo adds.
		/// </summary>
		internal string GetRepresentation()
		{
			return TinyJson.Serialize(this, 0, TinyJson.JsonOptions.None);
		}
	}

	internal class Drive{
		public string Name;
		public long Size;
	}
}
