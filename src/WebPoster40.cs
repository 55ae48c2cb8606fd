/*
 * Posts JSON to the service using WebRequest and pings hosts. WebPostString builds a POST request
 * and drops GZip to None when the platform cannot compress. It sets the matching content type,
 * then blocks on Submit. Submit runs on a task: it writes the body through WriteStringToStream,
 * waits for that to finish, then waits for the response. TestPing sends a bodiless GET through the
 * same path and returns the response headers, or an empty dictionary on web failures.
 */
namespace Xamarin.InsightsCore
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Threading.Tasks;
	using Xamarin.InsightsCore.States;

	internal class WebPoster40 : IWebPoster
	{
		public void WebPostBlob(string host, string apiKey, ApiBlob blob)
		{
			// The URL is the host followed by the blob's path for the key, and the data goes out
			// with the default GZip compression.
			WebPostString(host + blob.GetApiPath(apiKey), blob.DataString);
		}

		static Task<WebResponse> Submit(WebRequest request, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			return Task.Factory.StartNew(() =>
			{
				// An empty body skips opening the request stream entirely, which is how TestPing's
				// GET is sent.
				if (json.Length > 0)
				{
					var getRequeststreamTask = Task.Factory.FromAsync(
						request.BeginGetRequestStream,
						result =>
						{
							using (var requestStream = request.EndGetRequestStream(result))
							{
								WriteStringToStream(requestStream, json, compressionType);
							}
						}, TaskCreationOptions.None);
					// The body must be fully written and the stream closed before the response is
					// requested.
					getRequeststreamTask.Wait();
				}

				var getResponseTask = Task.Factory.FromAsync<WebResponse>(
					request.BeginGetResponse,
					response => request.EndGetResponse(response), TaskCreationOptions.None);

				getResponseTask.Wait();
				return getResponseTask.Result;
			});
		}

		public void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip)
		{
			var request = WebRequest.Create(endpoint) as HttpWebRequest;
			request.Method = "POST";
			// Downgrading here keeps the content type consistent with the bytes
			// WriteStringToStream actually writes.
			if (!Device.PlatformServices.IsCompressedStreamSupported())
				compressionType = WebPosterCompression.None;

			switch (compressionType)
			{
				case WebPosterCompression.None:
					request.ContentType = "application/json";
					break;
				case WebPosterCompression.GZip:
					request.ContentType = "application/x-gzip";
					break;
			}

			var submitTask = Submit(request, json, compressionType);
			// Blocks until the response arrives; failures surface as an AggregateException from
			// Wait, and the response is disposed once its headers are logged.
			submitTask.Wait();
			using (var response = submitTask.Result)
				Device.PlatformServices.LogDebug("response headers: " + response.Headers);
		}

		public IDictionary<string, string> TestPing(string host)
		{
			Device.PlatformServices.LogDebug("Trying ping: " + host + "/ping");
			try
			{
				var request = WebRequest.Create(host + "/ping") as HttpWebRequest;
				if (request == null)
				{
					return new Dictionary<string, string>();
				}
				request.Method = "GET";
				var submitTask = Submit(request, "", WebPosterCompression.None);
				submitTask.Wait();
				var ret = new Dictionary<string, string>();
				using (var response = submitTask.Result)
				{
					var headers = response.Headers;
					foreach (var key in headers.AllKeys)
					{
						ret[key] = headers[key];
					}
				}
				return ret;
			}
			catch (WebException)
			{
				return new Dictionary<string, string>();
			}
			catch (AggregateException e) when (e.GetBaseException() is WebException)
			{
				return new Dictionary<string, string>();
			}
		}

		static void WriteStringToStream(Stream stream, string content, WebPosterCompression compressionType)
		{
			switch (compressionType)
			{
				case WebPosterCompression.None:
					var bytes = new UTF8Encoding().GetBytes(content);
					stream.Write(bytes, 0, bytes.Length);
					stream.Flush();
					break;
				case WebPosterCompression.GZip:
					var data = Encoding.UTF8.GetBytes(content);
					// The wrapper is disposed before the underlying stream is flushed, and
					// Submit's using block closes the underlying stream afterwards.
					using (var wrappingStream = Device.PlatformServices.GetCompressedStream(stream, CompressionMode.Compress))
					{
						wrappingStream.Write(data, 0, data.Length);
					}

					stream.Flush();
					break;
				default:
					throw new Exception("Unknown compressionType: " + compressionType);
			}
		}
	}
}
