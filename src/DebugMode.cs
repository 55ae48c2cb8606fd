/*
 * Supplies no-op debug versions of the stopwatch, web poster and exception processor;
 * Core.Initialize picks the web poster, with DebugNetworkAvailability, when the API key equals
 * Insights.DebugModeKey, so no data leaves the device.
 */
using System;
using Xamarin.InsightsCore.Json;
using System.Collections.Generic;
using System.Collections;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	internal class DebugModeStopWatch : IStopwatch
	{
		public void Start()
		{
		}

		public void Stop()
		{
		}

		public void Restart()
		{
		}

		public long ElapsedMilliseconds
		{
			// Always zero, so any duration timed with this stopwatch reads as 0 ms.
			get { return 0; }
		}
	}

	// Emulates a webposter in debug mode
	internal class DebugModeWebPoster : IWebPoster
	{
		// public so that tests can set them appropriately
		public bool ShouldReturnPingTrue;
		public bool ShouldReturnNewDeviceInfoRequest;

		public DebugModeWebPoster()
		{
			this.ShouldReturnPingTrue = false;
			this.ShouldReturnNewDeviceInfoRequest = false;
		}

		/// <summary>
		/// Discards the payload, so CommunicationWorker.SendData completes without sending
		/// anything.
		/// </summary>
		public void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
		}

		/// <summary>
		/// Each flag that is set adds its reply key with an empty value; with both false the
		/// headers are empty.
		/// </summary>
		public IDictionary<string, string> TestPing(string host)
		{
			var headers = new Dictionary<string, string>();
			if (ShouldReturnPingTrue)
			{
				headers[Strings.PingOkayReply] = "";
			}
			if (ShouldReturnNewDeviceInfoRequest)
			{
				headers[Strings.PingRequestDeviceInfoReply] = "";
			}
			return headers;
		}

		public void WebPostBlob(string host, string apikey, ApiBlob blob)
		{
		}

		/// <summary>
		/// Webs the post string with callback.
		/// </summary>
		/// <param name="endpoint">Endpoint.</param>
		/// <param name="message">Message.</param>
		/// <param name="callback">Callback.</param>
		public void WebPostStringWithCallback(string endpoint, string message, WebPostBlobWithCallbackCallback callback)
		{
		}
	}

	internal class DebugModeExceptionProcessor : IExceptionProcessor
	{
		public string GetStackTrace(Exception exception)
		{
			// Taken straight from the exception, so it is null for an exception that was never
			// thrown.
			return exception.StackTrace;
		}

		public IDictionary GatherExtraDataForException(Exception exception)
		{
			return null;
		}

		public IEnumerable<Log> GatherLogs()
		{
			return new List<Log>();
		}
	}
}
