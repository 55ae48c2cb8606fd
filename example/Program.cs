// Drives the library's public API the way an app does, against the stand-in server of stubs/.
// With the argument "crash" it ends by throwing an unhandled exception, which the next run reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xamarin;

static class Program
{
	static void Main(string[] args)
	{
		Environment.SetEnvironmentVariable("INSIGHTS_API_HOST",
			Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") ?? "http://127.0.0.1:5080/api");
		Insights.HasPendingCrashReport += (sender, isStartupCrash) =>
			Console.WriteLine($"example: the last run crashed (startup crash: {isStartupCrash})");
		Insights.Initialize("examplekey", "1.0", "Example", Path.Combine(Path.GetTempPath(), "insights-example"));

		Insights.Identify("user-1", new Dictionary<string, string> { { Insights.Traits.Email, "ada@example.org" } });
		Insights.Identify("user-1", Insights.Traits.Name, "Ada");
		Insights.Track("Opened", new Dictionary<string, string> { { "screen", "main" }, { "X-App-State", "not the app's" } });
		Insights.Track("Clicked", "button", "save");
		Insights.Track("", "dropped", "for its empty id");

		var loading = Insights.TrackTime("Loading", "file", "data.txt");
		loading.Start();
		Thread.Sleep(300);
		loading.Stop();
		using (Insights.TrackTime("Saving"))
			Thread.Sleep(200);

		Insights.Report(new InvalidOperationException("a handled fault"));
		Insights.Report(new ArgumentException("a bad argument"), new Dictionary<string, string> { { "field", "name" } }, Insights.Severity.Error);
		Insights.Report(new IOException("a full disk"), "path", "/tmp", Insights.Severity.Critical);
		Pause("the first post and the device info");

		Insights.IsSuspended = true;
		Insights.IsSuspended = false;
		Insights.Save().Wait();
		Pause("the post of Background and Resumed");

		if (args.Length > 0 && args[0] == "crash")
			throw new InvalidOperationException("an unhandled fault");

		Insights.Terminate();
		Pause("the post of Terminated");
	}

	// The library posts 5 s after the first record that it queues.
	static void Pause(string what)
	{
		Console.WriteLine($"example: waiting for {what}");
		Thread.Sleep(7000);
	}
}
