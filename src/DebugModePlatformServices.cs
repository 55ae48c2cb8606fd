/*
 * Platform services that Insights.Initialize installs when the API key equals
 * Insights.DebugModeKey. They do no real device, file or network work. File writes go to
 * Stream.Null, the directory listing is empty, compression is reported as unsupported, and debug
 * and warning logs are discarded, so IOWriter and the rest of the core run without touching
 * storage. In place of platform ones, the class hands out the debug-mode exception processor, web
 * poster and stopwatch. Its private On* helpers raise the declared events by copying the delegate
 * to a local before the null check.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using System.IO;

using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    sealed class DebugModePlatformServices : IPlatformServices
	{
		public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

		public event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;

		public event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;

		public event EventHandler<EventArgs> Terminating;

		public event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;

		public event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;

		public event EventHandler<PortableTrackEventArgs> TrackEvent;

		public void Ready ()
		{
		}

		public void InjectMockEventEmitter (IMockUnhandledExceptionEventEmitter eventEmitter)
		{
			throw new NotImplementedException ();
		}

		public Assembly[] GetAssemblies ()
		{
			throw new NotImplementedException ();
		}

		string IPlatformServices.GetDeviceId ()
		{
			throw new NotImplementedException ();
		}

		/// <summary>
		/// Always false, so Insights.IsSuspended reads false in debug mode.
		/// </summary>
		public bool IsBackgrounded ()
		{
			return false;
		}

        public IExceptionProcessor GetExceptionProcessor() 
        {
            return new DebugModeExceptionProcessor();
        }

		public Task<AppState> GetAppState ()
		{
			throw new NotImplementedException ();
		}

		public Task<DeviceState> GetDeviceState ()
		{
			throw new NotImplementedException ();
		}

		public Task<Stream> GetFileWriteStream (string id)
		{
			throw new NotImplementedException ();
		}

		/// <summary>
		/// Stream.Null accepts every write and SetLength call and discards them, so
		/// IOWriter.WriteDiskImage finishes without producing a file.
		/// </summary>
		public Stream GetFileWriteStreamBlocking (string id)
		{
			return Stream.Null;
		}

		/// <summary>
		/// An empty array means no journal or crash files are ever found to replay.
		/// </summary>
		public string[] GetDirectoryListing ()
		{
			return new string[0];
		}

		public void DeleteFile (string filename)
		{
			throw new NotImplementedException ();
		}

		public AppState GetAppStateBlocking ()
		{
			throw new NotImplementedException ();
		}

		public DeviceState GetDeviceStateBlocking ()
		{
			throw new NotImplementedException ();
		}

		public string GetAppVersion ()
		{
			throw new NotImplementedException ();
		}

		public Task<DeviceInfoData> GetDeviceInfoData ()
		{
			throw new NotImplementedException ();
		}

		public DeviceInfoData GetDeviceInfoDataBlocking ()
		{
			throw new NotImplementedException ();
		}

		public Task<Stream> GetFileReadStream (string id)
		{
			throw new NotImplementedException ();
		}

		public void LogDebug (string message)
		{
		}

		public void LogWarning (string message)
		{
		}

		/// <summary>
		/// Returning false makes IOWriter write and read plain UTF-8 without a compression wrapper.
		/// </summary>
		public bool IsCompressedStreamSupported ()
		{
			return false;
		}

		public Stream GetCompressedStream (Stream stream, CompressionMode compressionMode)
		{
			throw new NotImplementedException ();
		}

		public IWebPoster CreateWebPoster ()
		{
            return new DebugModeWebPoster();
		}

		public IStopwatch GetStopwatch ()
		{
            return new DebugModeStopWatch();
		}

		public string GenerateHash (string input)
		{
			throw new NotImplementedException ();
		}

		/// <summary>
		/// Internal failures, such as the IOException that IOWriter catches, are dropped here
		/// instead of being raised as InternalException.
		/// </summary>
		public void EmitInternalException (Exception exception, bool disableInsights = false)
		{
		}

		/// <summary>
		/// Counts milliseconds since the Unix epoch, so an instant one second past the epoch gives
		/// 1000.
		/// </summary>
		public long GetMilliSecondsSinceEpoch ()
		{
			return (long)(DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalMilliseconds;
		}

		public string SystemLogs ()
		{
			return "";
		}

		public Task<string> GetDeviceId()
		{
			throw new NotImplementedException();
		}

		public void OnUnhandledException(object sender, PortableUnhandledExceptionEventArgs args){
		}

		void OnBackgroundStateChange (BackgroundedChangedEventArgs e)
		{
			// Copying the delegate to a local keeps a handler removed on another thread, between
			// the null check and the call, from leaving a null to invoke.
			var handler = BackgroundStateChange;

			if (handler != null)
				handler (this, e);
		}

		void OnTerminating (EventArgs e)
		{
			var handler = Terminating;

			if (handler != null)
				handler (this, e);
		}

		void OnUnhandledException (PortableUnhandledExceptionEventArgs e)
		{
			var handler = UnhandledException;

			if (handler != null)
				handler (this, e);
		}

		void OnInternalException (PortableUnhandledExceptionEventArgs e)
		{
			var handler = InternalException;

			if (handler != null)
				handler (this, e);
		}

		void OnNetworkChanged (FuzzyNetworkChangeEventArgs e)
		{
			var handler = NetworkChanged;

			if (handler != null)
				handler (this, e);
		}

		void OnNewCrashBlob (PortableCrashBlobEventArgs e)
		{
			var handler = NewCrashBlob;

			if (handler != null)
				handler (this, e);
		}

		void OnTrackEvent (PortableTrackEventArgs e)
		{
			var handler = TrackEvent;

			if (handler != null)
				handler (this, e);
		}

        public string GetAppExtraVersion()
        {
            return "";
        }
    }
}
