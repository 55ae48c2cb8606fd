using System;
using System.Threading.Tasks;
using Xamarin.InsightsCore.States;
using System.Text.RegularExpressions;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// A mini-queing and posting system for Xamarin.Insights journal retries.
	/// </summary>
	internal class CommunicationWorker
	{
		public struct CommunicationResult
		{
			/// <summary>
			/// Gets or sets the exception that might've occurred.
			/// 
			/// If null, then the result was a success by definition -
			/// i.e. no exception occurred.
			/// </summary>
			/// <value>The exception.</value>
			public Exception Exception;

			/// <summary>
			/// Gets or sets the queued journal. (The one that failed.)
			/// </summary>
			/// <value>The queued journal.</value>
			public Journal QueuedJournal;

			/// <summary>
			/// Create a failure CommunicationResult with the specified 
			/// exception and journal.
			/// </summary>
			/// <returns>The result.</returns>
			/// <param name="failure">Failure.</param>
			/// <param name="journal">Journal.</param>
			public static CommunicationResult Failure(Exception failure, Journal journal)
			{
				return new CommunicationResult() { Exception = failure, QueuedJournal = journal };
			}

			/// <summary>
			/// Create a success CommunicationResult.
			/// </summary>
			/// <returns>The result.</returns>
			public static CommunicationResult Success()
			{
				return new CommunicationResult();
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is busy.
		/// </summary>
		/// <value><c>true</c> if this instance is busy; otherwise, <c>false</c>.</value>
		public bool IsBusy
		{
			get
			{
				return this.communicationQueued;
			}
		}

		/// <summary>
		/// Retry queuing time, in milliseconds.
		/// </summary>
		const int queueWaitTime = 5000; // in milliseconds

		/// <summary>
		/// Matches a journal with no entries.
		/// </summary>
		private static readonly Regex emptyJournal = new Regex("^\\s*\\[?\\s*\\]?\\s*$");

		INetworkAvailability networkAvailability;
		IWebPoster webPoster;

		bool communicationQueued;

		// API key; used in dynamic URI
		string apiKey;

		// The server's base address; the environment variable INSIGHTS_API_HOST points it elsewhere.
		static readonly string apiHost = Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") ?? Strings.ApiHost;


		/// <summary>
		/// Initializes a new instance of the <see cref="CommunicationWorker"/> class.
		/// This feature-full constructor will create a default Network Availability object.
		/// </summary>
		/// <param name="apiKey">API key.</param>
		public CommunicationWorker(string apiKey) : this(
			 apiKey,
			new NetworkAvailability(Xamarin.InsightsCore.Device.PlatformServices.CreateWebPoster())
				 , Xamarin.InsightsCore.Device.platformServices.CreateWebPoster())
		{
			// Nothing more to do; is setup by delegation above.
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CommunicationWorker"/> class.
		/// This constructor is for dependency injecting in the network availability 
		/// mechanism.
		/// </summary>
		/// <param name="apiKey">API key.</param>
		/// <param name="networkAvailability">Network availability.</param>
		public CommunicationWorker(string apiKey, INetworkAvailability networkAvailability)
			: this(apiKey, networkAvailability, Xamarin.InsightsCore.Device.platformServices.CreateWebPoster())
		{
			// Nothing more to do; is setup by delegation above.
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CommunicationWorker"/> class.
		/// This constructor is for dependency injecting in the network availability 
		/// and webposter mechanisms.
		/// </summary>
		/// <param name="apiKey">API key.</param>
		/// <param name="networkAvailability">Network availability.</param>
		/// <param name="webPoster">Web poster.</param>
		public CommunicationWorker(
			string apiKey, 
			INetworkAvailability networkAvailability, 
			IWebPoster webPoster)
		{
			this.networkAvailability = networkAvailability;
			this.apiKey = apiKey;
			this.webPoster = webPoster;
		}

		/// <summary>
		/// Queues up some JournalEntries to upstream.
		/// 
		/// Only one journal may be queued for communication at a time;
		/// this Task will return a failing CommunicationResult if a journal
		/// is already queued.
		/// </summary>
		/// <returns>The communication.</returns>
		/// <param name="upstreamedData">Upstreamed data.</param>
		public Task<CommunicationResult> QueueCommunication(Journal upstreamedData)
		{
			if (this.communicationQueued)
			{
				return Utilities.GetCompletedTask(
					CommunicationResult.Failure(new Exception("Communication already queued."), upstreamedData));
			}

			this.communicationQueued = true;
			return Task.Factory.StartNew<CommunicationResult>(() =>
			{
				CommunicationResult result;
				try
				{
					result = this.AttemptCommunication(upstreamedData);
				}
				catch(Exception ex)
				{
					result = CommunicationResult.Failure(ex, upstreamedData);
				}

				this.communicationQueued = false;
				return result;
			});
		}

		/// <summary>
		/// Sends the POST to the server, but first ensured that 
		/// the data looks valid.
		/// </summary>
		/// <param name="data">Data.</param>
		private void SendData(string data)
		{
			if (
				string.IsNullOrWhiteSpace(data)
				|| emptyJournal.IsMatch(data)
			)
				return;

			string endpoint = $"{apiHost}/collected?apikey={apiKey}";

			webPoster.WebPostString(
				endpoint, data, WebPosterCompression.GZip);
		}

		/// <summary>
		/// Sends the old journals, if any are in cache.
		/// </summary>
		/// <returns><c>true</c>, if all complete old journals were sent, <c>false</c> otherwise.</returns>
		/// <param name="skipJournalFilename">Skip journal filename.</param>
		public bool SendOldJournals(string skipJournalFilename)
		{
			if (!this.networkAvailability.IsActive && !this.networkAvailability.TestCommunication(apiHost))
				return false;

			JournalFilenameMangler olderJournalFileName;
			while (
				(olderJournalFileName = JournalManager.GetOldestJournalFilenameFromConfigDirectory(this.apiKey)) != null)
			{
				if (System.IO.Path.GetFileName(olderJournalFileName.JournalName) != skipJournalFilename)
				{
					if (!this.networkAvailability.IsActive)
						return false;

					
					var journal = IOWriter.ReadDiskImage(olderJournalFileName.JournalName);
					Xamarin.InsightsCore.Device.PlatformServices.LogDebug($"sending data to insights: {olderJournalFileName.JournalName}");
					this.SendData(journal);
				}

				JournalManager.DeleteJournal(olderJournalFileName.JournalName);
			}

			return true;
		}

		/// <summary>
		/// Attempts to communicate the specified upstreamedData to the Insight WebApi.
		/// </summary>
		/// <returns>The communication.</returns>
		/// <param name="upstreamedData">Upstreamed data.</param>
		private CommunicationResult AttemptCommunication(Journal upstreamedData)
		{
			this.networkAvailability.TestCommunication(apiHost);

			if (
				!this.networkAvailability.IsActive
				|| !this.SendOldJournals(upstreamedData.JournalName)
				|| !this.networkAvailability.IsActive
			)
			{
				return CommunicationResult.Failure(
					new Exception(this.networkAvailability.IsActiveReason),
					upstreamedData);
			}


			try
			{
				Xamarin.InsightsCore.Device.PlatformServices.LogDebug($"sending data to insights: {upstreamedData.JournalName}");

				this.SendData(upstreamedData.JsonRepresentation);
			}
			catch (Exception e)
			{
				return CommunicationResult.Failure(e, upstreamedData);
			}

			return CommunicationResult.Success();
		}
	}
}
