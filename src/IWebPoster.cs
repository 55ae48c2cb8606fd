/*
 * Sends blobs or JSON strings to endpoints, and pings a host to collect its response headers.
 */
namespace Xamarin.InsightsCore
{
	using System.Collections.Generic;

	internal interface IWebPoster
	{
		void WebPostBlob(string host, string apikey, ApiBlob blob);

		void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip);

		IDictionary<string, string> TestPing(string host);
	}
}
