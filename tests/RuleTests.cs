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
	}
}
