using System;
using System.Collections.Generic;
using System.Diagnostics;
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
			var port = FreePort();
			new Server(port, received).Start();
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", $"http://127.0.0.1:{port}/api");
		}

		public static int FreePort()
		{
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			var port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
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
		static AppDomain Run(CrossAppDomainDelegate job, string cache = null, string key = null)
		{
			StandIn.Received("");
			var domain = AppDomain.CreateDomain("job", null, AppDomain.CurrentDomain.SetupInformation);
			domain.SetData("cache", cache ?? NewCache());
			domain.SetData("key", key);
			domain.DoCallBack(job);
			return domain;
		}

		static string NewCache() => Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));

		static string Cache => (string)AppDomain.CurrentDomain.GetData("cache");

		static string Key => (string)AppDomain.CurrentDomain.GetData("key");

		// Runs tests/App.cs as a process of its own against the given server; returns its exit code.
		static int Start(string host, params string[] args)
		{
			var start = new ProcessStartInfo("mono", $"\"{new Uri(typeof(App).Assembly.CodeBase).LocalPath}\" {string.Join(" ", args)}")
				{ UseShellExecute = false, RedirectStandardError = true };
			start.EnvironmentVariables["INSIGHTS_API_HOST"] = host;
			using (var app = Process.Start(start))
			{
				app.StandardError.ReadToEnd();
				app.WaitForExit();
				return app.ExitCode;
			}
		}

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
			[Theory]
		[InlineData("startupcrashkey", 0, true)]
		[InlineData("latecrashkey", 5500, false)]
		public void AnUnhandledExceptionIsReportedOnTheNextStartOnly(string key, int delay, bool startup)
		{
			var cache = NewCache();
			Assert.NotEqual(0, Start(Environment.GetEnvironmentVariable("INSIGHTS_API_HOST"), key, cache, delay.ToString()));
			Assert.Single(Directory.GetFiles(cache, "*.note"));

			CrossAppDomainDelegate next = () =>
			{
				Insights.HasPendingCrashReport += (sender, isStartupCrash) => Show("pending", isStartupCrash);
				Insights.Initialize(Key, "1.0", "tests", Cache);
				Insights.PurgePendingCrashReports().Wait();
				Show("journals", Directory.GetFiles(Cache, "*.json.gz").Length);
			};
			var second = Run(next, cache, key);
			Assert.Equal(startup, second.GetData("pending"));
			Assert.Equal(0, second.GetData("journals"));
			Assert.Empty(Directory.GetFiles(cache, "*.note"));
			Assert.Null(Run(next, cache, key).GetData("pending"));

			var received = StandIn.Received(key);
			Assert.Single(received, line => line.EndsWith(" track r6: X-App-State {status=Crashed}"));
			Assert.Single(received, line => line.EndsWith(" crash r12: System.InvalidOperationException: crashed on purpose (error, X-Unhandled-Exception)"));
		}

		[Fact]
		public void JournalsKeptOfflineArePostedOnceEachOnTheNextStart()
		{
			var cache = NewCache();
			Assert.Equal(0, Start($"http://127.0.0.1:{StandIn.FreePort()}/api", "offlinekey", cache, "offline"));
			Assert.NotEmpty(Directory.GetFiles(cache, "*.json.gz"));

			Run(() =>
			{
				Insights.Initialize(Key, "1.0", "tests", Cache);
				Insights.PurgeAllPendingData().Wait();
			}, cache, "offlinekey");

			var received = StandIn.Received("offlinekey");
			Assert.Single(received, line => line.Contains(" track r6: Before "));
			Assert.Single(received, line => line.EndsWith(" track r6: X-App-State {status=Terminated}"));
			Assert.Empty(Directory.GetFiles(cache, "*.json.gz"));
		}

		[Fact]
		public void DisableExceptionCatchingLeavesNoCrashNote()
		{
			var cache = NewCache();
			Assert.NotEqual(0, Start(Environment.GetEnvironmentVariable("INSIGHTS_API_HOST"), "uncaughtkey", cache, "0", "uncaught"));
			Assert.NotEmpty(Directory.GetFiles(cache, "*.json.gz"));
			Assert.Empty(Directory.GetFiles(cache, "*.note"));
		}

		[Fact]
		public void CollectionSwitchesHoldBackWhatTheyName()
		{
			var domain = Run(() =>
			{
				Insights.DisableCollectionTypes = Insights.CollectionTypes.HardwareInfo | Insights.CollectionTypes.Locale;
				Insights.Initialize("switchkey", "1.0", "tests", Cache);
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

			domain.DoCallBack(() =>
			{
				Insights.DisableDataTransmission = false;
				Insights.PurgeAllPendingData().Wait();
			});
			var received = StandIn.Received("switchkey");
			Assert.Single(received, line => line.Contains(" track r6: Kept "));
			Assert.DoesNotContain(received, line => line.Contains("Uncollected"));
			Assert.Single(received, line => line.Contains(" device r9: ") && line.EndsWith(" Model=- CpuCount=- Locale=-"));
		}
	}
}
