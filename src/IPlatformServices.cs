/*
 * Abstracts the host platform for the reporting core. It raises events for unhandled and internal
 * exceptions, backgrounding, termination, crash blobs, network changes and tracking. It supplies
 * device and app state both as tasks and blocking calls, and file streams and listings. It also
 * provides compression, web posters, stopwatches, hashing, timestamps and logging.
 */
namespace Xamarin.InsightsCore
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Threading.Tasks;
	using Xamarin.InsightsCore.Json;
	using States;

	internal delegate void WebPostBlobWithCallbackCallback(string returnValue);

	/// <summary>
	/// Chooses the request body encoding for IWebPoster.WebPostString.
	/// </summary>
	internal enum WebPosterCompression
	{
		None,
		GZip
	}

	internal interface IPlatformServices
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

		event EventHandler<PortableUnhandledExceptionEventArgs> InternalException;

		event EventHandler<BackgroundedChangedEventArgs> BackgroundStateChange;

		event EventHandler<EventArgs> Terminating;

		event EventHandler<PortableCrashBlobEventArgs> NewCrashBlob;

		event EventHandler<FuzzyNetworkChangeEventArgs> NetworkChanged;

		event EventHandler<PortableTrackEventArgs> TrackEvent;

		void Ready();

		void InjectMockEventEmitter(IMockUnhandledExceptionEventEmitter eventEmitter);

		string GetDeviceId();

		bool IsBackgrounded();

		IExceptionProcessor GetExceptionProcessor();

		Task<AppState> GetAppState();

		Task<DeviceState> GetDeviceState();

		Task<DeviceInfoData> GetDeviceInfoData();

		DeviceInfoData GetDeviceInfoDataBlocking();

		Task<Stream> GetFileReadStream(string id);

		Task<Stream> GetFileWriteStream(string id);

		Stream GetFileWriteStreamBlocking(string id);

		string[] GetDirectoryListing();

		void DeleteFile(string filename);

		AppState GetAppStateBlocking();

		DeviceState GetDeviceStateBlocking();

		Assembly[] GetAssemblies();

		string GetAppVersion();

		string GetAppExtraVersion();

		void LogDebug(string message);

		void LogWarning(string message);

		/// <summary>
		/// WebPoster40 checks this before every post and sends plain JSON when it returns false,
		/// even if GZip was requested.
		/// </summary>
		bool IsCompressedStreamSupported();

		/// <summary>
		/// WebPoster40 wraps the request stream with this and disposes the wrapper before flushing
		/// the underlying stream.
		/// </summary>
		Stream GetCompressedStream(Stream stream, CompressionMode compressionMode);

		IWebPoster	CreateWebPoster();

		IStopwatch GetStopwatch();

		string GenerateHash(string input);

		void EmitInternalException(Exception exception, bool disableInsights = false);

		long GetMilliSecondsSinceEpoch();

		string SystemLogs();
	}
}
