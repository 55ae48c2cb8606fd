using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TelemetryServer;
using Xamarin.InsightsCore;
using Xunit;

namespace Xamarin.Tests
{
	// The library keeps its state in statics, which allow one Initialize a process: each job runs
	// in an application domain of its own, given its cache directory through the domain's data.
	// One stand-in server for the whole run, set through the host setting before any domain
	// starts; each job keeps to an API key of its own. A class apart, as the jobs' domains must
	// not start one of their own.
	static class StandIn
	{
		static readonly StringWriter received = new StringWriter();

		static StandIn()
		{
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			var port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			new Server(port, received).Start();
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", $"http://127.0.0.1:{port}/api");
		}

		public static string[] Received(string key)
		{
			lock (received)
				return received.ToString().Split('\n').Where(line => line.StartsWith($"[{key}] ")).ToArray();
		}
	}

	public class JobTests
	{
		// A job hands what it saw back through the domain's data; asserts run outside it.
		static AppDomain Run(CrossAppDomainDelegate job)
		{
			var cache = Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));
			StandIn.Received("");
			var domain = AppDomain.CreateDomain(cache, null, AppDomain.CurrentDomain.SetupInformation);
			domain.SetData("cache", cache);
			domain.DoCallBack(job);
			return domain;
		}

		static string Cache => (string)AppDomain.CurrentDomain.GetData("cache");

		static void Show(string name, object value) => AppDomain.CurrentDomain.SetData(name, value);

		[Fact]
		public void SaveWritesTheTrackToAJournalInTheCacheDirectory()
		{
			var domain = Run(() =>
			{
				Insights.Initialize("savekey", "1.0", "tests", Cache);
				Insights.Track("Saved", "color", "blue");
				Insights.Save().Wait();
				var journals = Directory.GetFiles(Cache, "XamarinInsightsJournalv2-*-savekey-*.json.gz");
				Show("journals", journals.Length);
				Show("records", journals.SelectMany(IOWriter.ReadBlobImage).Select(blob => blob.ToString()).ToArray());
			});

			Assert.Equal(1, domain.GetData("journals"));
			Assert.Contains((string[])domain.GetData("records"),
				record => record.StartsWith("track(6): {\"Properties\": {\"color\": \"blue\"},\"TrackId\": \"Saved\""));
		}
	
		[Fact]
		public void TheCurrentJournalIsPostedOnceThoughSavedToDisk()
		{
			Run(() =>
			{
				Insights.Initialize("oncekey", "1.0", "tests", Cache);
				Insights.Track("Once");
				Insights.Save().Wait();
				Insights.PurgeAllPendingData().Wait();
			});

			Assert.Single(StandIn.Received("oncekey"), line => line.Contains(" track r6: Once "));
		}
	
		[Fact]
		public void DebugModeCompletesEveryCallAndWritesAndSendsNothing()
		{
			var domain = Run(() =>
			{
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
				Show("files", Directory.Exists(Cache) ? Directory.GetFileSystemEntries(Cache).Length : 0);
			});

			Assert.Equal(0, domain.GetData("files"));
			Thread.Sleep(6000);
			Assert.Empty(StandIn.Received(Insights.DebugModeKey));
		}
	}
}
