using System.IO;
using System.Text;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;
using Xunit;

namespace Xamarin.Tests
{
	public class RuleTests
	{
		[Fact]
		public void ThePlatformsCompressedStreamRoundTripsThroughGzip()
		{
			var platform = new PlatformServices(null);
			var text = "[{\"Endpoint\": \"track\"}] é";
			var packed = new MemoryStream();
			using (var gzip = platform.GetCompressedStream(packed, CompressionMode.Compress))
				gzip.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));

			Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { packed.ToArray()[0], packed.ToArray()[1] });
			var unpacked = platform.GetCompressedStream(new MemoryStream(packed.ToArray()), CompressionMode.Decompress);
			Assert.Equal(text, new StreamReader(unpacked, Encoding.UTF8).ReadToEnd());
		}
	
		// The first commit's debug-mode poster answers pings as its flags say.
		[Fact]
		public void TheNetworkIsActiveAfterAPongOnAnAllowedOrForcedNetwork()
		{
			var poster = new DebugModeWebPoster();
			var network = new NetworkAvailability(poster);
			var asked = 0;
			MessageBus.AddListener(MessageBusEvent.SendDeviceInfo, (name, data) => asked++);

			Assert.False(network.TestCommunication("host"));
			Assert.Equal("Network state is disabled. Can not ping webapi", network.IsActiveReason);
			poster.ShouldReturnPingTrue = poster.ShouldReturnNewDeviceInfoRequest = true;
			Assert.True(network.TestCommunication("host"));
			Assert.Equal(1, asked);

			network.NetworkState = FuzzyNetworkState.Expensive;
			Assert.False(network.IsActive);
			network.ForceCommunication = true;
			Assert.True(network.IsActive);
			network.IsActive = false;
			Assert.False(network.IsActive);
			Assert.Equal("Network state is disabled manually", network.IsActiveReason);
		}
	}
}
