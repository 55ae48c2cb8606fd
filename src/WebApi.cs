/*
 * Queues each outgoing report as an ApiBlob in the current Journal while holding journalLock. Each
 * Submit method wraps its input in an envelope (exception, crash blob, identity, track or device
 * info) and passes it to CacheApi. CacheApi counts in-flight calls in queuedBlobs, swaps in a new
 * journal when the current one has grown large, and enqueues the blob. Save waits for that counter
 * to reach zero and then writes the journal to disk. TakeJournal hands the current journal to the
 * caller and starts a fresh one.
 */
using System;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Threading;
using System.Collections;
using Xamarin.InsightsCore.States;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	internal class JournalDidNotFlush : Exception
	{
		public JournalDidNotFlush(string message, Exception exception) : base(message, exception)
		{
		}
	}

	internal class WebApi
	{
		readonly string apiKey;
		readonly object journalLock = new object ();
		Journal journal;

		internal string JournalName {
			get { return journal.JournalName; }
		}
		/// <summary>
		/// Counts CacheApi calls that have started and not yet ended; Save spins
		/// until it reaches zero.
		/// </summary>
		volatile int queuedBlobs = 0;

		/// <summary>
		/// Attached to crash, crash blob and track envelopes; identity envelopes carry the uid
		/// passed in instead.
		/// </summary>
		public string LinkedIdentity = "";

		public WebApi (string ApiKey)
		{
			apiKey = ApiKey;

			journal = new Journal (apiKey);
		}

		public Journal TakeJournal ()
		{
			lock (journalLock) {
				var journal = this.journal;
				this.journal = new Journal (apiKey);
				return journal;
			}
		}

		public void AddBlobsToCache(IEnumerable<ApiBlob> blobs)
		{
			foreach (var blob in blobs)
				this.journal.Enqueue (blob);
		}

		public void SubmitDeviceInfo(DeviceInfo deviceInfo)
		{
			Device.PlatformServices.LogDebug (deviceInfo.ToString());

			CacheApi (Api.Device, deviceInfo.ApiRevision, deviceInfo);
		}

		public void SubmitException(Exception exception, Insights.Severity warningLevel, string Source = "")
		{
			if (Source == Strings.UnhandledExceptionNote) {
				Device.PlatformServices.LogWarning ("Unhandled exception: " + exception.ToString());
			}

			var rawException = RawException.GetRawException (LinkedIdentity, exception, warningLevel);
			rawException.Source = Source;
			
			CacheApi (Api.Crash, rawException.ApiRevision, rawException);
		}

		/// <summary>
		/// The returned task is a continuation that starts Save once any rotated journal has
		/// closed. It completes when Save has been started, not when its disk write ends.
		/// </summary>
		public Task SubmitExceptionAndSave(Exception exception, Insights.Severity warningLevel, string Source = "")
		{
			if (Source == Strings.UnhandledExceptionNote) {
				Device.PlatformServices.LogWarning ("Unhandled exception: " + exception.ToString());
			}

			var rawException = RawException.GetRawException (LinkedIdentity, exception, warningLevel);
			rawException.Source = Source;
			
			return CacheApi (Api.Crash, rawException.ApiRevision, rawException).ContinueWith (task => Save ());
		}

		public void SubmitCrashBlob(byte[] blob, string type)
		{
			var crashBlob = new CrashBlob (LinkedIdentity, blob, type);

			CacheApi (Api.CrashBlob, crashBlob.ApiRevision, crashBlob);
		}

		public void SubmitIdentifyInformation(string uid, string key, string value)
		{
			SubmitIdentifyInformation (uid, new Dictionary<string, string> {
				{ key, value },
			});
		}

		public void SubmitIdentifyInformation(string uid, IDictionary<string, string> data)
		{
			var identity = new Identity (uid, data);

			CacheApi (Api.Identity, identity.ApiRevision, identity);
		}

		public void SubmitTrackInformation(string trackIdentifier, IDictionary<string, string> trackTable)
		{
			var track = new Track (LinkedIdentity, trackIdentifier, trackTable);

			CacheApi (Api.Track, track.ApiRevision, track);
		}

		public Task Save()
		{
			return Task.Factory.StartNew (() => {
				while (this.queuedBlobs > 0);
				// If the lock is held, for example by CacheApi or TakeJournal, this save is
				// skipped rather than waited for.
				if (Monitor.TryEnter (journalLock)) {
					try {
						IOWriter.WriteDiskImage (journal.JournalName, journal.JsonRepresentation);
					} finally {
						Monitor.Exit (journalLock);
					}
				}
			});
		}

		public Task CacheApi(string endpoint, int apiRevision, Envelope payload)
		{
			Interlocked.Increment (ref queuedBlobs);

			var deferredSave = Utilities.GetCompletedTask ();

			try {
				lock (journalLock) {
					// Rotation needs all three conditions: the journal was not stamped in this same
					// second, it holds entries, and its estimated size is at least Numbers.MaxJournalSize
					// (256 KiB). The old journal is then closed on a background task, which the caller gets
					// back.
					if (journal.Timestamp != Utilities.GetUnixTimestamp () && journal.Count > 0
					    && journal.ApproximateJournalSizeInBytes >= Numbers.MaxJournalSize) {
						var oldJournal = journal;
						journal = new Journal (apiKey);
						deferredSave = Task.Factory.StartNew (() => oldJournal.Close ());
					}

					var blob = new ApiBlob (endpoint, payload);

					if (payload is RawException)
						blob.LazyCacheDataString ();

					this.journal.Enqueue (blob);

					return deferredSave;
				}
			} finally {
				Interlocked.Decrement (ref queuedBlobs);
			}
		}
	}
}
