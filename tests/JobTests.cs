using System;
using System.IO;
using System.Linq;
using Xamarin.InsightsCore;
using Xunit;

namespace Xamarin.Tests
{
	// The library keeps its state in statics, which allow one Initialize a process: each job runs
	// in an application domain of its own, given its cache directory through the domain's data.
	public class JobTests
	{
		// A job hands what it saw back through the domain's data; asserts run outside it.
		static AppDomain Run(CrossAppDomainDelegate job)
		{
			var cache = Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));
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
	}
}
