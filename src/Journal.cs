/*
 * Keeps an ordered, lock-guarded queue of ApiBlob messages tied to one file name built from a
 * timestamp, an API key and a unique key. Enqueue, Dequeue and Clear take queueLock, mark the size
 * cache dirty and record the change time, and the size estimate and JSON form read the queue under
 * the same lock. WriteToDisk and Close save JsonRepresentation through IOWriter, and Close deletes
 * the file instead when the queue is empty. Journals are rebuilt from disk by parsing a file name
 * with JournalFilenameMangler and reading its blobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Resources;

namespace Xamarin.InsightsCore
{
	internal sealed class Journal : Queue<ApiBlob>
	{
		// A queue must be enqueued and dequeued in order for messages to have sequential order when sent to the server
		public event SavedEventHandler SavedJournal;

		public string JournalName;
		public int Timestamp;

		/// <summary>
		/// Estimates by endpoint rather than measuring: 5 KB per Crash, 512 KB per CrashBlob and 1
		/// KB otherwise. The sum is cached and recomputed only after a change sets dirty. Example:
		/// two Crash, one CrashBlob and three other blobs give 2*5120 + 524288 + 3*1024 = 537600.
		/// </summary>
		public int ApproximateJournalSizeInBytes
		{
			get
			{
				if (dirty)
				{
					lock (queueLock)
					{
						var newSize = 0;

						foreach (var blob in this)
						{
							switch (blob.Endpoint)
							{
								case Api.Crash:
									newSize = newSize + 1024 * 5; // 5k: we never guess higher than 5 for crashes
									break;

								case Api.CrashBlob:
									newSize = newSize + 1024 * 512; // we allow for 512kb of crash logs
									break;

								default:
									newSize = newSize + 1024; // 1k: every single other message will be smaller than this
									break;
							}
						}

						approximateJournalSizeCache = newSize;
						dirty = false;
					}
				}

				return approximateJournalSizeCache;
			}
		}

		/// <summary>
		/// Copies the queue under the lock, then sorts the copy outside it by Timestamp and, within
		/// one timestamp, by InTimestampOrder, so the JSON array follows creation order even when
		/// blobs were enqueued out of order.
		/// </summary>
		public string JsonRepresentation
		{
			get
			{
				ApiBlob[] internalOrder;
				lock (queueLock)
				{
					internalOrder = this.ToArray();
				}
				Array.Sort(internalOrder, delegate(ApiBlob a, ApiBlob b)
					{
						return a.Timestamp == b.Timestamp
							? a.InTimestampOrder < b.InTimestampOrder ? -1 : 1
							: a.Timestamp < b.Timestamp ? -1 : 1;
					});
				return TinyJson.Serialize(internalOrder, 0, TinyJson.JsonOptions.None);
			}
		}

		private void OnSavedJournal()
		{
			var handler = this.SavedJournal;
			if (handler != null)
			{
				handler(this);
			}
		}

		internal int lastJournalSaveTime;
		internal int lastUpdateTime;

		volatile bool dirty = true;
		readonly Object queueLock = new object();
		internal int approximateJournalSizeCache;

		public Journal(string apikey, IEnumerable<ApiBlob> blobs)
			: this(apikey)
		{
			lock (queueLock)
			{
				foreach (var item in blobs)
				{
					base.Enqueue(item);
				}
			}
		}

		public Journal(string apikey, string journalName, int timestamp, string uniqueKey, IEnumerable<ApiBlob> blobs)
			: this(apikey, journalName, timestamp, uniqueKey)
		{
			lock (queueLock)
			{
				foreach (var item in blobs)
				{
					base.Enqueue(item);
				}
			}
		}

		public Journal()
			: this("notvalidapikey")
		{

		}

		public Journal(string apikey)
			: this(apikey, Strings.JournalFilename, Utilities.GetUnixTimestamp(), GenerateRandomString())
		{
		}

		public Journal(string apikey, string journalName, int timestamp, string uniqueKey)
		{
			// journalName is a format string whose {0}, {1} and {2} take timestamp, API key and
			// unique key; e.g. 100, abc and u1 give XamarinInsightsJournalv2-100-abc-u1.json.gz.
			// When loading, the stored name itself is passed and stays unchanged as long as it
			// holds no brace placeholders.
			JournalName = string.Format(journalName, timestamp, apikey, uniqueKey);
			Timestamp = timestamp;
			lastJournalSaveTime = Utilities.GetUnixTimestamp();
			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		internal void SetJournalName(int timestamp, string apiKey, string uniqueKey = null)
		{
			if(uniqueKey == null) uniqueKey = GenerateRandomString();
			JournalName = string.Format(Strings.JournalFilename, timestamp, apiKey, uniqueKey);
		}

		internal static String GenerateRandomString()
		{
			// Yields 32 hex digits with the dashes removed, so the key fits the [A-Za-z0-9]+ group
			// that JournalFilenameMatch expects.
			return Guid.NewGuid().ToString().Replace("-", String.Empty);
		}

		public static Journal FromJournalFilenameMangler(JournalFilenameMangler mangler)
		{
			var blobs = IOWriter.ReadBlobImage(mangler.JournalName);

			return new Journal(mangler.ApiKey, mangler.JournalName, mangler.Timestamp, mangler.UniqueKey, blobs);
		}

		public static Journal FromFilename(string filename)
		{
			return FromJournalFilenameMangler(JournalFilenameMangler.MangleFilename(filename));
		}

		private bool changeSinceLastWrite;

		internal void WriteToDisk()
		{
			IOWriter.WriteDiskImage(JournalName, JsonRepresentation);
			lastJournalSaveTime = Utilities.GetUnixTimestamp();

			OnSavedJournal();
		}

		/// <summary>
		/// Hides Queue.Enqueue with new, so only calls made through a Journal-typed reference take
		/// the lock and set dirty; calls through a Queue&lt;ApiBlob&gt; reference bypass both.
		/// </summary>
		internal new void Enqueue(ApiBlob blob)
		{
			lock (queueLock)
			{
				base.Enqueue(blob);
				dirty = true;
			}

			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		internal new ApiBlob Dequeue()
		{
			ApiBlob ret;
			lock (queueLock)
			{
				ret = base.Dequeue();
				dirty = true;
			}

			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
			return ret;
		}

		public new void Clear()
		{
			lock (queueLock)
			{
				base.Clear();
				dirty = true;
			}

			lastUpdateTime = Utilities.GetUnixTimestamp();
			changeSinceLastWrite = true;
		}

		/// <summary>
		/// Holds queueLock across the write; JsonRepresentation locks it again, which the reentrant
		/// C# lock allows. Unlike WriteToDisk, this does not raise SavedJournal.
		/// </summary>
		public void Close()
		{
			lock (queueLock)
			{
				if (this.changeSinceLastWrite)
				{
					var journalNotEmpty = this.Any();
					if (journalNotEmpty)
					{
						Device.PlatformServices.LogDebug("journal not empty, writing to: " + JournalName);
						IOWriter.WriteDiskImage(JournalName, JsonRepresentation);
						lastJournalSaveTime = Utilities.GetUnixTimestamp();
					}
					else
					{
						Device.PlatformServices.DeleteFile(JournalName);
					}
				}
				else
				{
					Device.PlatformServices.LogDebug("No chance since last write, moving on.");
				}
			}
		}

		public delegate void SavedEventHandler(object sender);
	}
}
