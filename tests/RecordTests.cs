using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Xamarin.InsightsCore;
using Xunit;
using static Xamarin.Tests.Jobs;

namespace Xamarin.Tests
{
	public class RecordTests
	{
		[Fact]
		public void IdentifyPostsTheIdentityInBothForms()
		{
			Run(() =>
			{
				Insights.Initialize("identifykey", "1.0", "tests", Cache);
				Insights.Identify("user-7", Insights.Traits.Email, "ada@example.org");
				Insights.Identify("user-7", new Dictionary<string, string> { { Insights.Traits.Name, "Ada" } });
				Insights.PurgeAllPendingData().Wait();
			});

			var identities = StandIn.Received("identifykey").Where(line => line.Contains(" identity r1: "));
			Assert.Equal(new[] { "user-7 {email=ada@example.org}", "user-7 {name=Ada}" }, identities.Select(line => line.Split(new[] { ": " }, 2, StringSplitOptions.None)[1]));
		}

		[Fact]
		public void TrackPostsTheAppsDataWithoutReservedKeysAndDropsAnEmptyId()
		{
			Run(() =>
			{
				Insights.Initialize("trackkey", "1.0", "tests", Cache);
				// X-App-State is one of the reserved keys, so only screen may survive.
				Insights.Track("Viewed", new Dictionary<string, string> { { "screen", "main" }, { "X-App-State", "the app's" } });
				Insights.Track("Clicked", "button", "ok");
				// An empty id must drop the whole record.
				Insights.Track("", "dropped", "yes");
				Insights.Track("Quoted", "say \"hi\"", "yes");
				Insights.PurgeAllPendingData().Wait();
			});

			var received = StandIn.Received("trackkey");
			Assert.Single(received, line => line.EndsWith(" track r1: Viewed {screen=main}"));
			Assert.Single(received, line => line.EndsWith(" track r1: Clicked {button=ok}"));
			Assert.Single(received, line => line.EndsWith(" track r1: Quoted {say \"hi\"=yes}"));
			Assert.DoesNotContain(received, line => line.Contains("dropped") || line.Contains("the app's"));
		}

		[Fact]
		public void TrackTimeRecordsTheDurationOfAStoppedOrDisposedHandle()
		{
			Run(() =>
			{
				Insights.Initialize("timekey", "1.0", "tests", Cache);
				// Start is never called on this handle, yet the duration must still cover the 300
				// ms slept after TrackTime.
				var loading = Insights.TrackTime("Loading", "file", "data.txt");
				Thread.Sleep(300);
				loading.Stop();
				using (Insights.TrackTime("Saving"))
					Thread.Sleep(200);
				Insights.PurgeAllPendingData().Wait();
			});

			var received = StandIn.Received("timekey");
			// Each lower bound is the time slept; the 2000 ms upper bound leaves slack for a slow
			// runner.
			Assert.InRange(Duration(received.Single(line => line.Contains(" track r1: Loading {file=data.txt, "))), 300, 2000);
			Assert.InRange(Duration(received.Single(line => line.Contains(" track r1: Saving {"))), 200, 2000);
		}

		/// <summary>
		/// Relies on the duration being the last property: "Saving {X-Xamarin-Duration=203}" splits
		/// to "203}", TrimEnd gives "203", and the result is 203.
		/// </summary>
		static int Duration(string line) => int.Parse(line.Split(new[] { "X-Xamarin-Duration=" }, StringSplitOptions.None)[1].TrimEnd('}'));

		[Fact]
		public void ReportPostsEachExceptionWithItsSeverity()
		{
			var domain = Run(() =>
			{
				Insights.Initialize("reportkey", "1.0", "tests", Cache);
				Insights.Report(new InvalidOperationException("first"));
				Insights.Report(new ArgumentException("second"), new Dictionary<string, string> { { "field", "name" } }, Insights.Severity.Error);
				Insights.Report(new IOException("third"), "path", "/tmp", Insights.Severity.Critical);
				// Report(null) must post nothing: the expected list holds only four reports.
				Insights.Report(null);
				// A frame of a compiled lambda has no method to look up.
				try { Expression.Lambda<Action>(Expression.Throw(Expression.Constant(new FormatException("fourth")))).Compile()(); }
				catch (FormatException e) { Insights.Report(e); }
				// Save first, so the journal is on disk and its raw records can be searched for
				// the stack-trace field of the lambda's exception.
				Insights.Save().Wait();
				Show("frames", Directory.GetFiles(Cache, "*.json.gz").SelectMany(IOWriter.ReadBlobImage)
					.Any(blob => blob.DataString.Contains("fourth") && blob.DataString.Contains("X-Xamarin-StackTrace")));
				Insights.PurgeAllPendingData().Wait();
			});

			var reports = StandIn.Received("reportkey").Where(line => line.Contains(" crash r7: ")).Select(line => line.Split(new[] { " crash r7: " }, StringSplitOptions.None)[1]);
			// Without a severity a report goes out as warning; every Report call carries the
			// source X-Handled-Exception.
			Assert.Equal(new[] {
				"System.InvalidOperationException: first (warning, X-Handled-Exception)",
				"System.ArgumentException: second (error, X-Handled-Exception)",
				"System.IO.IOException: third (critical, X-Handled-Exception)",
				"System.FormatException: fourth (warning, X-Handled-Exception)" }, reports);
			Assert.True((bool)domain.GetData("frames"));
		}
	}
}
