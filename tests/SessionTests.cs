using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.InsightsCore;
using Xunit;
using static Xamarin.Tests.Jobs;

namespace Xamarin.Tests
{
	public class SessionTests
	{
		[Fact]
		public void InitializeStartsASessionThatIsPosted()
		{
			var domain = Run(() =>
			{
				Show("before", Insights.IsInitialized);
				Insights.Initialize("startkey", "1.0", "tests", Cache);
				Show("after", Insights.IsInitialized);
				Insights.PurgeAllPendingData().Wait();
			});

			Assert.False((bool)domain.GetData("before"));
			Assert.True((bool)domain.GetData("after"));
			Assert.Single(StandIn.Received("startkey"), line => line.EndsWith(" track r1: X-App-State {status=Started}"));
		}

		[Fact]
		public void InitializeWithAnEmptyKeyFails()
		{
			var domain = Run(() =>
			{
				// A key of only whitespace counts as empty and must throw InvalidInitialization.
				try { Insights.Initialize(" ", "1.0", "tests", Cache); }
				catch (Exception e) { Show("error", $"{e.GetType().Name}: {e.Message}"); }
			});

			Assert.Equal("InvalidInitialization: ApiKey is empty", domain.GetData("error"));
		}

		[Fact]
		public void SaveWritesTheTrackToAJournalInTheCacheDirectory()
		{
			var domain = Run(() =>
			{
				Insights.Initialize("savekey", "1.0", "tests", Cache);
				Insights.Track("Saved", "color", "blue");
				Insights.Save().Wait();
				// Journal names hold the key between a timestamp and a unique part, so only this
				// job's journal matches.
				var journals = Directory.GetFiles(Cache, "XamarinInsightsJournalv2-*-savekey-*.json.gz");
				Show("journals", journals.Length);
				// ReadBlobImage turns each record into the text "endpoint(revision): JSON", as the
				// expected "track(1): {...}" shows.
				Show("records", journals.SelectMany(IOWriter.ReadBlobImage).Select(blob => blob.ToString()).ToArray());
			});

			Assert.Equal(1, domain.GetData("journals"));
			Assert.Contains((string[])domain.GetData("records"),
				record => record.StartsWith("track(1): {\"Properties\": {\"color\": \"blue\"},\"TrackId\": \"Saved\""));
		}

		[Fact]
		public void TheCurrentJournalIsPostedOnceThoughSavedToDisk()
		{
			Run(() =>
			{
				Insights.Initialize("oncekey", "1.0", "tests", Cache);
				Insights.Track("Once");
				Insights.Save().Wait();
				// The record sits on disk after Save and is still queued, yet Purge must post it
				// only once.
				Insights.PurgeAllPendingData().Wait();
			});

			Assert.Single(StandIn.Received("oncekey"), line => line.Contains(" track r1: Once "));
		}

		[Fact]
		public void IsSuspendedTracksBackgroundAndResumed()
		{
			var domain = Run(() =>
			{
				Insights.Initialize("suspendkey", "1.0", "tests", Cache);
				Insights.IsSuspended = true;
				Show("suspended", Insights.IsSuspended);
				Insights.IsSuspended = false;
				Insights.PurgeAllPendingData().Wait();
			});

			Assert.True((bool)domain.GetData("suspended"));
			var states = StandIn.Received("suspendkey").Where(line => line.Contains(" X-App-State ")).ToArray();
			// Each state is the text after the last "=": "... X-App-State {status=Background}"
			// gives "Background}", then "Background".
			Assert.Equal(new[] { "Started", "Background", "Resumed" }, states.Select(line => line.Split('=').Last().TrimEnd('}')));
		}

		[Fact]
		public void TerminateTracksTerminatedAndNothingIsPostedAfter()
		{
			Run(() =>
			{
				Insights.Initialize("terminatekey", "1.0", "tests", Cache);
				Thread.Sleep(6000);
				Insights.Terminate();
				Insights.PurgeAllPendingData().Wait();
			});
			// A snapshot taken as soon as the job returns; after a further 6 s wait it must be
			// unchanged, so nothing was posted after Terminated.
			var received = StandIn.Received("terminatekey");
			Thread.Sleep(6000);

			Assert.EndsWith(" track r1: X-App-State {status=Terminated}", received.Last());
			Assert.Equal(received, StandIn.Received("terminatekey"));
		}
	}
}
