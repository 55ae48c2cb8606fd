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
	public class CrashTests
	{
		/// <summary>
		/// App throws after the given delay: after 0 ms the crash must be reported as a startup
		/// crash, and after 5500 ms it must not.
		/// </summary>
		[Theory]
		[InlineData("startupcrashkey", 0, true)]
		[InlineData("latecrashkey", 5500, false)]
		public void AnUnhandledExceptionIsReportedOnTheNextStartOnly(string key, int delay, bool startup)
		{
			var cache = NewCache();
			// The unhandled exception gives a non-zero exit code and must leave exactly one .note
			// file.
			Assert.NotEqual(0, Start(StandIn.Host, key, cache, delay.ToString()));
			Assert.Single(Directory.GetFiles(cache, "*.note"));

			// The same delegate runs twice, each time in a new domain; Key and Cache come from the
			// data that Run puts in that domain.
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
			// By the third start the note is gone, so no event fires, Show is never called in that
			// domain, and "pending" reads null.
			Assert.Null(Run(next, cache, key).GetData("pending"));

			var received = StandIn.Received(key);
			Assert.Single(received, line => line.EndsWith(" track r1: X-App-State {status=Crashed}"));
			Assert.Single(received, line => line.EndsWith(" crash r7: System.InvalidOperationException: crashed on purpose (error, X-Unhandled-Exception)"));
		}

		[Fact]
		public void BothCrashNotesAreReportedAndDeletedOnTheNextStart()
		{
			var cache = NewCache();
			Directory.CreateDirectory(cache);
			// One startup note and one plain note for the same key: the event must carry true, and
			// both notes must be deleted.
			File.WriteAllText(Path.Combine(cache, "xamPendingStartupCrashReport-crashnoteskey.note"), "");
			File.WriteAllText(Path.Combine(cache, "xamPendingCrashReport-crashnoteskey.note"), "");

			var domain = Run(() =>
			{
				Insights.HasPendingCrashReport += (sender, isStartupCrash) => Show("pending", isStartupCrash);
				Insights.Initialize(Key, "1.0", "tests", Cache);
			}, cache, "crashnoteskey");
			Assert.Equal(true, domain.GetData("pending"));
			Assert.Empty(Directory.GetFiles(cache, "*.note"));
		}

		[Fact]
		public void JournalsKeptOfflineArePostedOnceEachOnTheNextStart()
		{
			var cache = NewCache();
			// A free port with no listener makes every post fail; App still returns normally after
			// Terminate, so its exit code is 0 and the journals stay on disk.
			Assert.Equal(0, Start($"http://127.0.0.1:{StandIn.FreePort()}/api", "offlinekey", cache, "offline"));
			Assert.NotEmpty(Directory.GetFiles(cache, "*.json.gz"));

			Run(() =>
			{
				Insights.Initialize(Key, "1.0", "tests", Cache);
				Insights.PurgeAllPendingData().Wait();
			}, cache, "offlinekey");

			var received = StandIn.Received("offlinekey");
			Assert.Single(received, line => line.Contains(" track r1: Before "));
			Assert.Single(received, line => line.EndsWith(" track r1: X-App-State {status=Terminated}"));
			Assert.Empty(Directory.GetFiles(cache, "*.json.gz"));
		}

		[Fact]
		public void DisableExceptionCatchingLeavesNoCrashNote()
		{
			var cache = NewCache();
			// With "uncaught", App sets DisableExceptionCatching, so the process still dies but
			// writes no note; the journal written by Save remains.
			Assert.NotEqual(0, Start(StandIn.Host, "uncaughtkey", cache, "0", "uncaught"));
			Assert.NotEmpty(Directory.GetFiles(cache, "*.json.gz"));
			Assert.Empty(Directory.GetFiles(cache, "*.note"));
		}
	}
}
