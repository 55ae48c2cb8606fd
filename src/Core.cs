using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.Resources;
using Xamarin.InsightsCore.States;
using System.Collections;
using TrackStrings = Xamarin.InsightsCore.Resources.TrackStrings;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// The binding interface between the Insights framework, and the shared core functionality
	/// </summary>
	internal class Core
	{
		// Main API handle
		internal WebApi WebApi;

		// Queue and startup-crash window, in milliseconds
		const int queueWaitTime = 5000;

		private readonly long startupTime;
		public string UserIdentity
		{
			get { return this.userIdentity; }
			set
			{
				this.userIdentity = value;
				this.WebApi.LinkedIdentity = this.userIdentity;
			}
		}
		volatile string userIdentity = "";


		// API key; used in dynamic URI
		volatile string apiKey;

		// Flags
		volatile bool disableCollection;
		volatile bool disableDataCommunication;
		volatile bool silentDisable;

		volatile bool clientDebugMode;
		private bool ClientDebugMode
		{
			get { return this.clientDebugMode; }
			set
			{
				if (value)
				{
					this.silentDisable = true;
					this.disableCollection = true;
					this.disableDataCommunication = true;
					this.DisableExceptionCatching = true;
				}
				this.clientDebugMode = value;
			}
		}

		// NetworkState instance variable
		volatile INetworkAvailability networkAvailability;

		// CommunicationWorker variable
		volatile CommunicationWorker communicationWorker;

		// bool to guard against multiple communications at once
		bool communicationQueued;
		object communicationWorkerLock = new Object();
		Task communicationTask;


		public Core()
		{
			startupTime = Utilities.GetMillisecondsSinceEpoch();

			this.DisableExceptionCatching = false;
			this.disableDataCommunication = false;
			this.silentDisable = false;
			this.disableCollection = false;
		}

		#region Flags
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="Xamarin.Insights"/> forces data communication.
		/// </summary>
		/// <value><c>true</c> if force data communication; otherwise, <c>false</c>.</value>
		public bool ForceDataCommunication
		{
			get { return !this.ClientDebugMode && this.networkAvailability.ForceCommunication; }
			set
			{
				if (this.ClientDebugMode)
					return;

				this.networkAvailability.ForceCommunication = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="Xamarin.Insights"/> disables analytics.
		/// </summary>
		/// <value><c>true</c> if disable analytics; otherwise, <c>false</c>.</value>
		public bool DisableCollection
		{
			get { return this.disableCollection; }
			set
			{
				this.disableCollection = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:Xamarin.Insights"/> disable data communication.
		/// </summary>
		/// <value><c>true</c> if disable data communication; otherwise, <c>false</c>.</value>
		public bool DisableDataCommunication
		{
			get { return this.disableDataCommunication; }
			set
			{
				this.disableDataCommunication = value;
				if (this.ClientDebugMode)
					return;

				this.networkAvailability.IsActive = !value;

				if (!value)
					this.GetLatestJournalAndQueueCommunication();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this Insights instance should be 
		/// exception catching. By default it is false (exception catching active).
		/// </summary>
		/// <value><c>true</c> if disable exception catching; otherwise, <c>false</c>.</value>
		public bool DisableExceptionCatching { get; set; }

		private bool DoChecks()
		{
			if (this.WebApi == null)
			{
				throw new InsightsIsNotInitialized();
			}
			return (this.silentDisable || this.DisableCollection);
		}

		private void HandleInternalException(object source, PortableUnhandledExceptionEventArgs arguments)
		{
			var exception = arguments.Exception;

			if (this.DoChecks())
				return;

			this.silentDisable = arguments.DisableInsights;

			Xamarin.InsightsCore.Device.PlatformServices.LogDebug("Internal Exception Detected: " + exception);
			this.WebApi.SubmitExceptionAndSave(exception,
			                                   Insights.Severity.Error,
			                                   Strings.UnhandledExceptionNote)
			    .Wait();
		}
		#endregion

		/// <summary>
		/// The primary initialization method.
		/// </summary>
		/// <param name="clientApiKey">Client apikey.</param>
		public void Initialize(string clientApiKey)
		{
			if (string.IsNullOrWhiteSpace(clientApiKey))
			{
				throw new InvalidInitialization("ApiKey is empty");
			}

			IWebPoster webPoster;
			INetworkAvailability networkAvailability;
			if (clientApiKey == Insights.DebugModeKey)
			{
				webPoster = new DebugModeWebPoster();
				networkAvailability = new DebugNetworkAvailability();
			}
			else
			{
				webPoster = Device.PlatformServices.CreateWebPoster();
				networkAvailability = new NetworkAvailability(webPoster);
			}

			Initialize(clientApiKey, new WebApi(clientApiKey), networkAvailability, webPoster);
		}

		/// <summary>
		/// Gets the resource identifier.
		/// 
		/// Shortened and de-duplicated hard-coded xam[Pending...] strings.
		/// </summary>
		/// <returns>The resource identifier.</returns>
		/// <param name="baseId">Base identifier.</param>
		/// <param name="apiKey">API key.</param>
		/// <param name="suffix">Suffix.</param>
		internal static string GetResourceId(string baseId, string apiKey, string suffix = ".hash")
		{
			return $"{baseId}-{apiKey}{suffix}";
		}

		/// <summary>
		/// An overload of the primary Initialize method, this one
		/// takes dependency injectable items.
		/// 
		/// Designed as such for unit testing.
		/// </summary>
		/// <param name="apikey">Apikey.</param>
		/// <param name="webApi">Web API.</param>
		/// <param name="NetworkAvailability">Network availability.</param>
		/// <param name="webPoster">Web poster.</param>
		public void Initialize(string apikey, 
			WebApi webApi, 
			INetworkAvailability NetworkAvailability,
			IWebPoster webPoster)
		{
			if (this.WebApi != null)
				return;

			this.apiKey = apikey;

			this.WebApi = webApi;
			this.networkAvailability = NetworkAvailability;
			this.communicationWorker = new CommunicationWorker(
				apikey,
				this.networkAvailability,
				webPoster
			);

			this.ClientDebugMode = this.apiKey == Insights.DebugModeKey;

			// Don't do anything else if it's debug mode.
			if (this.ClientDebugMode)
				return;

			SetupUnhandledExceptionHandlers();

			this.SetupPlatformServices();

			this.Track(TrackStrings.AppState.Key, TrackStrings.AppState.Status, TrackStrings.AppState.Started);

			MessageBus.AddListener(MessageBusEvent.SendDeviceInfo,
				(name, data) => DeviceInfoCheck());

			Utilities.Delay(queueWaitTime)
				.ContinueWith(task => this.DeviceInfoCheck());

			this.CheckForPendingCrashReports();
		}

		private void CheckForPendingCrashReports()
		{
			string[] directoryListing = Xamarin.InsightsCore.Device.platformServices.GetDirectoryListing();
			bool crashFileFound = false;
			bool startupCrashFileFound = false;

			// Cache calls use API key
			String xamPendingCrash = GetResourceId(Strings.PendingCrashReportsFileName, this.apiKey, ".note");
			String xamStartupCrash = GetResourceId(Strings.PendingStartupCrashReportsFileName, this.apiKey, ".note");

			foreach (var curpath in directoryListing)
			{
				if (curpath.EndsWith(xamPendingCrash))
				{
					crashFileFound = true;
				}
				if (curpath.EndsWith(xamStartupCrash))
				{
					startupCrashFileFound = true;
				}
			}

			if (crashFileFound || startupCrashFileFound)
			{
				Insights.InvokeHasPendingCrashReport(startupCrashFileFound);
			}

			if (crashFileFound)
			{
				Xamarin.InsightsCore.Device.platformServices.DeleteFile(xamPendingCrash);
			}

			if (startupCrashFileFound)
			{
				Xamarin.InsightsCore.Device.PlatformServices.DeleteFile(xamStartupCrash);
			}
		}

		/// <summary>
		/// Setup handlers for unhandled exceptions
		/// </summary>
		private void SetupUnhandledExceptionHandlers()
		{
			// Setup listeners for unhandled exceptions in platform and mono
			Device.PlatformServices.InternalException += this.HandleInternalException;
			Device.PlatformServices.UnhandledException += this.PlatformServicesOnUnhandledException;
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += this.TaskSchedulerOnUnobservedTaskException;
		}

		/// <summary>
		/// Setup the native platform 
		/// </summary>
		private void SetupPlatformServices()
		{
			Device.PlatformServices.BackgroundStateChange += (object sender, BackgroundedChangedEventArgs change) => this.OnBackgroundStateChange(change.IsBackgrounded);
			Device.PlatformServices.Terminating += (object source, EventArgs args) => this.OnTerminating();
			Device.PlatformServices.NewCrashBlob += this.OnNewCrashBlob;
			Device.PlatformServices.NetworkChanged += this.OnNetworkChanged;
			Device.PlatformServices.TrackEvent += this.PlatformServicesOnTrackEvent;

			// Tell the platform that we're ready to do stuff
			Device.PlatformServices.Ready();
		}

		private void PlatformServicesOnTrackEvent(object sender, PortableTrackEventArgs portableTrackEventArgs)
		{
			this.Track(portableTrackEventArgs.ID, portableTrackEventArgs.Data);
		}

		private void OnNetworkChanged(object sender, FuzzyNetworkChangeEventArgs fuzzyNetworkChangeEventArgs)
		{
			FuzzyNetworkState fuzzyNetworkState = fuzzyNetworkChangeEventArgs.State;
			networkAvailability.NetworkState = fuzzyNetworkState;

			string generalStatus;
			switch(fuzzyNetworkState)
			{
				case FuzzyNetworkState.Unlimited:
					generalStatus = TrackStrings.NetworkChange.StatusWifi;
					break;

				case FuzzyNetworkState.Limited:
					generalStatus = TrackStrings.NetworkChange.StatusCellular;
					break;

				case FuzzyNetworkState.Expensive:
					generalStatus = TrackStrings.NetworkChange.StatusRoaming;
					break;

				default:
					generalStatus = TrackStrings.NetworkChange.StatusUnknown;
					break;
			}

			var data = new Dictionary<string, string>()
			{
				{TrackStrings.NetworkChange.Status, generalStatus},
				{TrackStrings.NetworkChange.DetailedStatus, fuzzyNetworkChangeEventArgs.DetailedNetworkType},
			};

			this.Track(TrackStrings.NetworkChange.Key, data);
			this.GetLatestJournalAndQueueCommunication();
		}

		/// <summary>
		/// Raised when the Device transports a new Blob to a crash.
		/// </summary>
		/// <param name="source">Source.</param>
		/// <param name="args">Arguments.</param>
		private void OnNewCrashBlob(object source, PortableCrashBlobEventArgs args)
		{
			if (this.DoChecks())
			{
				return;
			}
			try
			{
				this.WebApi.SubmitCrashBlob(args.Blob, args.BlobType);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}

		/// <summary>
		/// Gets the latest journal and queues communication.
		/// </summary>
		/// <returns>Bool indicating success</returns>
		/// <param name="queueTime">Queue time, -1 = default wait time</param>
		private Task GetLatestJournalAndQueueCommunication(int queueTime = -1)
		{
			// Don't attempt communication if network communication is disabled
			// Or if one is already attempting to be sent
			if (this.disableDataCommunication 
				|| this.communicationWorker.IsBusy
				|| communicationQueued
			)
			{
				lock (this.communicationWorkerLock)
				{
					// if it's null we will eventually run this code again but soon.
					return this.communicationTask ?? Utilities.GetCompletedTask();
				}
			}

			lock (this.communicationWorkerLock)
			{
				if (this.communicationQueued)
					return this.communicationTask ?? Utilities.GetCompletedTask();
				this.communicationQueued = true;
			}
			// Note that this is  the 'fresh' entry; i.e. the one we know to be valid
			this.communicationTask =
				Utilities.Delay(queueTime < 0 ? queueWaitTime : queueTime)
					
					// get the journal
					.ContinueWith(task => 
					{
						Task<CommunicationWorker.CommunicationResult> commTask =
							this.communicationWorker.QueueCommunication(this.WebApi.TakeJournal());

						var result = commTask.Result;
						if (result.Exception != null)
						{
							Device.PlatformServices.LogDebug("Could not post to webapi: " + result.Exception.Message);
							// Kept on disk, where the next communication sends it as an old journal.
							result.QueuedJournal.Close();
						}
					})

					// unlock it otherwise only hte first communication attempt will ever be attempted per session
					.ContinueWith(task =>
					{
						lock (this.communicationWorkerLock)
						{
							this.communicationQueued = false;
							this.communicationTask = null; // this is important!!!
						}
					});
			return this.communicationTask;
		}

		private Task GetLatestJournalAndBeginCommunication()
		{
			return this.GetLatestJournalAndQueueCommunication(0);
		}

		#region Public API

		/// <summary>
		/// Identify the specified uid.
		/// </summary>
		/// <param name="uid">Uid.</param>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		public void Identify(string uid, string key, string value)
		{
			Identify(uid, new Dictionary<string, string> { { key, value } });
		}

		/// <summary>
		/// Identify the specified uid.
		/// </summary>
		/// <param name="uid">Uid.</param>
		/// <param name="data">Data.</param>
		public void Identify(string uid, IDictionary<string, string> data)
		{
			if (this.DoChecks())
			{
				return;
			}


			if (string.IsNullOrWhiteSpace(uid))
			{
				Device.PlatformServices.LogWarning("Identify called with null identifier");
				return;
			}

			this.UserIdentity = uid;

			this.WebApi.SubmitIdentifyInformation(uid, data);
			this.GetLatestJournalAndQueueCommunication();
		}

		/// <summary>
		/// Sanatize the optional information table used when Track is called.
		/// 
		/// This removes reserved keywords.
		/// </summary>
		/// <param name="data">Data.</param>
		public void SanatizeTrackData(ref IDictionary<string, string> data)
		{
			// Remove reserved keywords.
			foreach (var key in Strings.ReservedTrackKeywords)
			{
				data.Remove(key);
			}
		}

		private void Track(string uid, string key, string value)
		{
			Track(uid, new Dictionary<string, string> { { key, value } });
		}

		/// <summary>
		/// Track the specified uid and optional table.
		/// </summary>
		/// <param name="uid">Uid.</param>
		/// <param name="table">Table.</param>
		public void Track(string uid, IDictionary<string, string> table = null)
		{
			if (DoChecks())
			{
				return;
			}

			if (String.IsNullOrWhiteSpace(uid))
			{
				Device.PlatformServices.LogWarning("Track called with null identifier");
				return;
			}
			this.WebApi.SubmitTrackInformation(uid, table);
			this.GetLatestJournalAndQueueCommunication();
		}

		#region TrackTime methods
		/// <summary>
		/// Add tracking data to Insights with the specified uid and optional table, which will include duration
		/// as a key.
		/// </summary>
		/// <returns>TrackHandle, which includes a Dispose() method useful for `using`.</returns>
		/// <param name="uid">Uid.</param>
		/// <param name="table">Table.</param>
		public ITrackHandle TrackTime(string uid, IDictionary<string, string> table = null)
		{
			if (this.DoChecks())
			{
				return new TrackHandle(uid, table, null);
			}

			if (String.IsNullOrWhiteSpace(uid))
			{
				Device.PlatformServices.LogWarning("Track called with null identifier");
			}

			return new TrackHandle(uid, table, (source, args) =>
		    {
		        if (String.IsNullOrWhiteSpace(uid))
		        {
		            // Don't work with null uids.
		            return;
		        }
		        this.WebApi.SubmitTrackInformation(args.Uid, args.Table);
		        this.GetLatestJournalAndQueueCommunication();
		    });
		}
		#endregion
		/// <summary>
		/// Attempts to send pending crash reports, even if we're not connected to a WiFi network.
		/// </summary>
		/// <returns>Task for use with ContinueWith</returns>
		public Task PurgePendingCrashReports()
		{
			return Task.Factory.StartNew(() =>
			{
				try
				{
					this.communicationWorker.SendOldJournals(this.WebApi.JournalName);
				}
				catch (Exception) { }
			});
		}

		/// <summary>
		/// Attempts to send all pending data right away.
		/// </summary>
		/// <returns>Task for use with ContinueWith</returns>
		public Task PurgeAllPendingData()
		{
			return this.GetLatestJournalAndBeginCommunication();
		}

		/// <summary>
		/// Sends an exception report
		/// </summary>
		public void SubmitException(Exception exception = null, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (this.DoChecks())
			{
				return;
			}

			if (exception == null)
				return;

			try
			{
				this.WebApi.SubmitException(exception, warningLevel, Strings.HandledExceptionNote);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}

			this.GetLatestJournalAndQueueCommunication();
		}

		/// <summary>
		/// Allows the overloading of Submit exception, with an optional dictionary of extra data
		/// </summary>
		/// <param name="exception">Exception.</param>
		/// <param name="extraData">Extra data.</param>
		/// <param name="warningLevel">Warning level.</param>
		public void SubmitException(Exception exception, IDictionary extraData, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (this.DoChecks())
			{
				return;
			}

			if (exception == null)
			{
				return;
			}

			if (extraData != null)
			{
				foreach (DictionaryEntry pair in extraData)
				{
					exception.Data[pair.Key] = pair.Value;
				}
			}

			try
			{
				this.SubmitException(exception, warningLevel);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}
		/// <summary>
		/// Allows the overloading of Submit exception, with a single key and value of extra data
		/// </summary>
		/// <param name="exception">Exception.</param>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		/// <param name="warningLevel">Warning level.</param>
		public void SubmitException(Exception exception, string key, string value, Insights.Severity warningLevel = Insights.Severity.Warning)
		{
			if (this.DoChecks())
			{
				return;
			}

			if (exception == null)
				return;

			exception.Data[key] = value;
			try
			{
				this.SubmitException(exception, warningLevel);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}

		/// <summary>
		/// Emit a crash that wraps a generic blob.
		/// </summary>
		/// <param name="blob">A <c>byte[]</c> of data to be included as an attachment.</param>
		/// <param name="type">The type of a blob; currently one of: 'minidump', 'xaml', or 'data'.</param>
		public void ReportCrashBlob(byte[] blob, string type)
		{
			if (this.DoChecks())
			{
				return;
			}

			try {
				this.WebApi.SubmitCrashBlob(blob, type);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}
		}
		#endregion

		#region Event Listeners and Handlers

		/// <summary>
		/// Handler to be called for the PlatformServices BackgroundStateChange event.
		/// 
		/// Is an internal method.
		/// </summary>
		/// <param name="backgroundState">Background state.</param>
		private void OnBackgroundStateChange(bool backgroundState)
		{
			try
			{
				string status = backgroundState ? TrackStrings.AppState.Backgrounded : TrackStrings.AppState.Resumed;
				this.Track(TrackStrings.AppState.Key, TrackStrings.AppState.Status, status);
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}

			this.WebApi.Save();
			this.GetLatestJournalAndQueueCommunication();
		}

		/// <summary>
		/// Raises the Terminating event.
		/// </summary>
		private void OnTerminating()
		{
			if (this.DoChecks())
			{
				return;
			}

			try
			{
				this.Track(TrackStrings.AppState.Key, TrackStrings.AppState.Status, TrackStrings.AppState.Terminated);
				this.WebApi.Save().Wait();
			}
			catch (Exception ex)
			{
				Device.PlatformServices.EmitInternalException(ex, false);
			}

			this.GetLatestJournalAndQueueCommunication(0);
		}

		// Once a day, we send up DeviceInfo
		private void DeviceInfoCheck()
		{
			// Need to check/use silentDisable first
			if (this.DoChecks())
			{
				return;
			}

			this.WebApi.SubmitDeviceInfo(
				new DeviceInfo(this.UserIdentity,
				               Device.PlatformServices.GetDeviceInfoDataBlocking()));

			this.GetLatestJournalAndQueueCommunication();

		}
		#endregion

		/// <summary>
		/// Save this instance's Journal
		/// </summary>
		/// <returns>The save.</returns>
		internal Task Save()
		{
			return WebApi.Save();
		}

		/// <summary>
		/// Called when an unhandled exception happens
		/// </summary>
		internal void OnUnhandledException(Exception exception)
		{
			if (this.DoChecks())
			{
				return;
			}

			// If we're purposefully not catching exceptions, then
			//don't store the information for later processing and crash/etc.
			if (DisableExceptionCatching)
				return;

			bool startupCrash = Utilities.GetMillisecondsSinceEpoch() - this.startupTime < queueWaitTime;

			string resourceId = startupCrash ? Strings.PendingStartupCrashReportsFileName : Strings.PendingCrashReportsFileName;

			// signal to next load we had a crash
			IOWriter.WriteDiskImage(GetResourceId(resourceId, this.apiKey, ".note"), "");

			// track the event
			this.Track(TrackStrings.AppState.Key, TrackStrings.AppState.Status, TrackStrings.AppState.Crashed);
			this.WebApi.SubmitException(exception, Insights.Severity.Error, Strings.UnhandledExceptionNote);
			this.WebApi.Save().Wait();
		}

		private void PlatformServicesOnUnhandledException(object sender, PortableUnhandledExceptionEventArgs portableUnhandledExceptionEventArgs)
		{
			if (this.DoChecks())
			{
				return;
			}
			// only do unhandled crash once per launch, we don't know the state of the app when we crash
			Device.PlatformServices.UnhandledException -= this.PlatformServicesOnUnhandledException;

			OnUnhandledException(portableUnhandledExceptionEventArgs.Exception);
		}

		private void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
		{
			if (this.DoChecks())
			{
				return;
			}
			// only do unhandled crash once per launch, we don't know the state of the app when we crash
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= this.TaskSchedulerOnUnobservedTaskException;
			OnUnhandledException(unobservedTaskExceptionEventArgs.Exception);
		}
	}
}
