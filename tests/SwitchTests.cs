using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.InsightsCore;
using Xunit;
using static Xamarin.Tests.Jobs;

namespace Xamarin.Tests
{
	public class SwitchTests
	{
		[Fact]
		public void CollectionSwitchesHoldBackWhatTheyName()
		{
			var domain = Run(() =>
			{
				Insights.DisableCollectionTypes = Insights.CollectionTypes.HardwareInfo | Insights.CollectionTypes.Locale;
				Insights.Initialize("switchkey", "1.0", "tests", Cache);
				// While collection is off the track must be neither journaled nor posted.
				Insights.DisableCollection = true;
				Insights.Track("Uncollected");
				Insights.DisableCollection = false;
				Insights.DisableDataTransmission = true;
				Insights.Track("Kept");
				Thread.Sleep(6000);
				Insights.Save().Wait();
				Show("kept", Directory.GetFiles(Cache, "*.json.gz").SelectMany(IOWriter.ReadBlobImage)
					.Count(blob => blob.DataString.Contains("\"TrackId\": \"Kept\"")));
			});
			Assert.Equal(1, domain.GetData("kept"));
			Assert.Empty(StandIn.Received("switchkey"));

			// Same domain, so the library's state, including the kept journal, is still there;
			// re-enabling transmission and purging posts it.
			domain.DoCallBack(() =>
			{
				Insights.DisableDataTransmission = false;
				Insights.PurgeAllPendingData().Wait();
			});
			var received = StandIn.Received("switchkey");
			Assert.Single(received, line => line.Contains(" track r1: Kept "));
			Assert.DoesNotContain(received, line => line.Contains("Uncollected"));
			Assert.Single(received, line => line.Contains(" device r4: ") && line.EndsWith(" Model=- CpuCount=- Locale=-"));
		}

		[Fact]
		public void DebugModeCompletesEveryCallAndWritesAndSendsNothing()
		{
			var domain = Run(() =>
			{
				// The Wait calls must all return, which shows every task completes in debug mode.
				Insights.Initialize(Insights.DebugModeKey, "1.0", "tests", Cache);
				Insights.Identify("debug-user", "name", "Ada");
				Insights.Identify("debug-user", new Dictionary<string, string> { { "email", "ada@example.org" } });
				Insights.Track("Debugged", "key", "value");
				using (var handle = Insights.TrackTime("Timed"))
					handle.Start();
				Insights.Report(new InvalidOperationException("debug"), Insights.Severity.Error);
				Insights.Save().Wait();
				Insights.IsSuspended = !Insights.IsSuspended;
				Insights.DisableCollectionTypes = Insights.CollectionTypes.Locale;
				Insights.DisableCollection = Insights.DisableDataTransmission = Insights.DisableExceptionCatching = true;
				Insights.ForceDataTransmission = true;
				Insights.PurgePendingCrashReports().Wait();
				Insights.PurgeAllPendingData().Wait();
				Insights.Terminate();
				// A cache directory that was never created counts as zero entries.
				Show("files", Directory.Exists(Cache) ? Directory.GetFileSystemEntries(Cache).Length : 0);
			});

			Assert.Equal(0, domain.GetData("files"));
			Thread.Sleep(6000);
			Assert.Empty(StandIn.Received(Insights.DebugModeKey));
		}
	}
}
