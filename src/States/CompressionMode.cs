/*
 * Direction passed to GetCompressedStream; WebPoster40 uses only Compress.
 */
namespace Xamarin.InsightsCore.States
{
	internal enum CompressionMode
	{
		Compress,
		Decompress
	}
}
