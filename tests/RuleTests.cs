/*
 * Unit tests of library internals, run directly in the test runner's domain rather than in a job
 * domain. They cover TinyJson output, recovery after a failed queue or write, cached and rewritten
 * files, Delay, journal file names, track sanitizing and TrackHandle, the gzip stream, and how
 * pings and NetworkAvailability answer. The static constructor installs one PlatformServices
 * before any test runs. Any test that reads Device.PlatformServices shares it, so the one test
 * that gives it a cache directory must take that directory away again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.Resources;
using Xamarin.InsightsCore.States;
using Xunit;

namespace Xamarin.Tests
{
	// These run in the test runner's own domain, with the platform of the first commit's test
	// constructor, which hooks no handler.
	public class RuleTests
	{
		static RuleTests()
		{
			Device.PlatformServices = new PlatformServices(null);
		}

		[Fact]
		public void TinyJsonEscapesStringsNestsValuesAndWritesNulls()
		{
			var text = "say \"hi\"\\ \t\r\n";
			var json = new Dictionary<string, object> {
				{ "text", text },
				{ "none", null },
				{ "list", new object[] { 1, 2.5, true, null, new Drive { Name = "c" } } },
			}.Serialize();

			// Expected shape: ": " after each key, "," between items with no space, null written
			// as null, and an object written as its members plus a getType member holding the full
			// type name (Drive's Size shows its default 0).
			Assert.Equal("{\"text\": \"say \\\"hi\\\"\\\\ \\t\\r\\n\",\"none\": null,\"list\": [1,2.5,true,null," +
				"{\"Name\": \"c\",\"Size\": 0,\"getType\": \"Xamarin.InsightsCore.Json.Drive\"}]}", json);
			// The value starts at index 10, just past {"text": " (ten characters), and ends at the
			// quote before ,"none; unescaping it must give back the original text.
			Assert.Equal(text, TinyJson.Unescape(json.Substring(10, json.IndexOf("\",\"none") - 10)));
			// A null at the top level gives an empty string, unlike a nested null, which gives
			// null.
			Assert.Equal("", TinyJson.Serialize(null));
			// With depth 2 the outer and middle arrays are written, and the third level, the empty
			// int array, is replaced by the marker string.
			Assert.Equal("[[\"X-Xamarin-MaxRecursionLevelReached\"]]", new[] { new[] { new int[0] } }.Serialize(2));
		}

		[Fact]
		public void TinyJsonWritesValidJsonForOddKeysValuesAndMembers()
		{
			// The char key '"' is written as the quoted, escaped string "\"", so the output is
			// still valid JSON.
			Assert.Equal("{\"say \\\"hi\\\"\": 1,\"\\\"\": 2}", new Dictionary<object, int> { { "say \"hi\"", 1 }, { '"', 2 } }.Serialize());
			// A decimal keeps its scale (1.50), and the short, byte, sbyte and ushort values are
			// written as plain numbers.
			Assert.Equal("[1.50,-2,3,-4,5]", new object[] { 1.50m, (short)-2, (byte)3, (sbyte)-4, (ushort)5 }.Serialize());
			var odd = new Odd();
			// The property that throws and the indexer are left out; the null field is written as
			// null.
			Assert.Equal("{\"Before\": 1,\"Parent\": null,\"getType\": \"Xamarin.Tests.RuleTests+Odd\"}", odd.Serialize());
			odd.Parent = odd;
			// A self-reference must stop at the recursion limit with the marker rather than
			// recurse without end.
			Assert.Contains(TinyJson.MaxRecursionLevelReached, odd.Serialize());
		}

		public class Odd
		{
			public int Before => 1;
			public int Throws => throw new InvalidOperationException();
			public int this[int index] => index;
			public Odd Parent;
		}

		[Fact]
		public void AFailedQueueOrWriteLeavesSaveAndTheJournalFree()
		{
			var api = new WebApi("rules");
			Action queueNothing = () => api.CacheApi("track", 1, null);
			// The failure reaches the caller as an exception thrown by CacheApi itself.
			Assert.Throws<NullReferenceException>(queueNothing);
			// This platform has no cache directory, so its write fails with an ArgumentNullException.
			Assert.True(api.Save().ContinueWith(save => save.IsFaulted).Wait(5000));
			Assert.True(Task.Run(() => api.CacheApi("track", 1, new Track("", "After", null))).Wait(5000));
		}

		[Fact]
		public void ACachedStringIsWrittenAgainAfterAFailedWrite()
		{
			var platform = (PlatformServices)Device.PlatformServices;
			var cached = new CachedString("cached.txt", true);
			// This first write fails, as the shared platform has no cache directory yet; the
			// sleeps give each write time to finish.
			cached.Update("lost");
			Thread.Sleep(1500);
			platform.OverrideCacheDirectory = Jobs.NewCache();
			try
			{
				cached.Update("kept");
				Thread.Sleep(1500);
				// ReadDiskImage resolves the name against the shared platform, so it must run
				// before the cache directory is reset.
				Assert.Equal("kept", IOWriter.ReadDiskImage("cached.txt"));
			}
			finally
			{
				// Reset in finally, so later tests again see a platform with no cache directory,
				// which the failed-write test depends on.
				platform.OverrideCacheDirectory = null;
			}
		}

		[Fact]
		public void AFileRewrittenShorterKeepsNoOldBytes()
		{
			// A platform of its own, so the shared one keeps no cache directory.
			var platform = new PlatformServices(null) { OverrideCacheDirectory = Jobs.NewCache() };
			foreach (var text in new[] { "a longer text", "short" })
				using (var writer = new StreamWriter(platform.GetFileWriteStreamBlocking("file.txt")))
					writer.Write(text);
			// If the file were not truncated, writing "short" over "a longer text" would leave
			// "shortnger text".
			Assert.Equal("short", File.ReadAllText(Path.Combine(platform.OverrideCacheDirectory, "file.txt")));
		}

		[Fact]
		public void ACancellableDelayWaitsItsTimeThoughCollected()
		{
			var delay = Utilities.Delay(500, CancellationToken.None);
			// Forcing a collection and finalizers before waiting checks that the pending delay
			// still completes.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.False(delay.Wait(250));
			Assert.True(delay.Wait(5000));
		}

		[Fact]
		public void JournalFilesAreMatchedByKeyAndTakenOldestFirst()
		{
			var listing = new[] {
				"/cache/XamarinInsightsJournalv2-200-key-b.json.gz",
				"/cache/XamarinInsightsJournalv2-10-other-a.json.gz",
				"/cache/XamarinInsightsJournalv2-30-key-c.json.gz",
				"/cache/xamPendingCrashReport-key.note",
			};

			// Only names with the given key count, and the order is numeric: 30 comes before 200,
			// although as strings "200" sorts first; the other key's 10 and the .note file are
			// ignored.
			var oldest = JournalManager.GetOldestJournalFilename(listing, "key");
			Assert.Equal(("/cache/XamarinInsightsJournalv2-30-key-c.json.gz", 30, "key", "c"),
				(oldest.JournalName, oldest.Timestamp, oldest.ApiKey, oldest.UniqueKey));
			Assert.Null(JournalManager.GetOldestJournalFilename(listing, "none"));
			var journal = new Journal("key");
			// A new journal's own name must parse back to its timestamp.
			Assert.Equal(journal.Timestamp, JournalFilenameMangler.MangleFilename(journal.JournalName).Timestamp);
			Assert.Throws<JournalFilenameIsNotValid>(() => JournalFilenameMangler.MangleFilename("journal.json"));
		}

		[Fact]
		public void TrackDataLosesTheReservedKeysAndATrackHandleFiresOnce()
		{
			IDictionary<string, string> data = Strings.ReservedTrackKeywords.ToDictionary(key => key, key => "the app's");
			data["kept"] = "yes";
			// Every reserved keyword must be removed from the dictionary passed by ref; other keys
			// must stay.
			Device.Core.SanatizeTrackData(ref data);
			Assert.Equal(new[] { "kept" }, data.Keys);

			var fired = 0;
			var handle = new TrackHandle("Timed", data, (sender, args) => fired++);
			handle.Stop();
			// Dispose after Stop throws TrackAlreadyFired, and the callback must still have run
			// only once.
			Assert.Throws<TrackAlreadyFired>(() => handle.Dispose());
			Assert.Equal(1, fired);
		}

		[Fact]
		public void ThePlatformsCompressedStreamRoundTripsThroughGzip()
		{
			var platform = new PlatformServices(null);
			// The é makes the byte count differ from the character count, which is why the write
			// uses GetByteCount.
			var text = "[{\"Endpoint\": \"track\"}] é";
			var packed = new MemoryStream();
			using (var gzip = platform.GetCompressedStream(packed, CompressionMode.Compress))
				gzip.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));

			// 0x1f 0x8b is the standard gzip header, so the output must be real gzip.
			Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { packed.ToArray()[0], packed.ToArray()[1] });
			var unpacked = platform.GetCompressedStream(new MemoryStream(packed.ToArray()), CompressionMode.Decompress);
			Assert.Equal(text, new StreamReader(unpacked, Encoding.UTF8).ReadToEnd());
		}
	
		[Fact]
		public void APingToNoServerAnswersNothing()
		{
			// FreePort's port has no listener once its probe stops, so the ping has no answer to
			// return.
			Assert.Empty(new WebPoster40().TestPing($"http://127.0.0.1:{StandIn.FreePort()}/api"));
		}

		// The first commit's debug-mode poster answers pings as its flags say.
		[Fact]
		public void TheNetworkIsActiveAfterAPongOnAnAllowedOrForcedNetwork()
		{
			var poster = new DebugModeWebPoster();
			var network = new NetworkAvailability(poster);
			var asked = 0;
			MessageBus.AddListener(MessageBusEvent.SendDeviceInfo, (name, data) => asked++);

			// The debug poster's flags start false, so the ping fails and the reason must say so.
			Assert.False(network.TestCommunication("host"));
			Assert.Equal("Network state is disabled. Can not ping webapi", network.IsActiveReason);
			poster.ShouldReturnPingTrue = poster.ShouldReturnNewDeviceInfoRequest = true;
			Assert.True(network.TestCommunication("host"));
			// The pong with a device-info request must raise SendDeviceInfo once on the message
			// bus.
			Assert.Equal(1, asked);

			network.NetworkState = FuzzyNetworkState.Expensive;
			Assert.False(network.IsActive);
			network.ForceCommunication = true;
			Assert.True(network.IsActive);
			// IsActive set to false must win over ForceCommunication and give the manual reason.
			network.IsActive = false;
			Assert.False(network.IsActive);
			Assert.Equal("Network state is disabled manually", network.IsActiveReason);
		}
	}
}
