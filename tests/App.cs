using System;
using System.Linq;
using System.Threading;

namespace Xamarin.Tests
{
	// A short app that the tests start as a process of its own, for the jobs that end the process
	// or meet no server: `key cache offline` tracks, saves, waits for the post to fail and
	// terminates; `key cache delay [uncaught]` tracks, saves, waits and ends with an unhandled
	// exception.
	static class App
	{
		static void Main(string[] args)
		{
			Insights.Initialize(args[0], "1.0", "tests", args[1]);
			Insights.DisableExceptionCatching = args.Contains("uncaught");
			Insights.Track("Before");
			Insights.Save().Wait();
			if (args[2] == "offline")
			{
				Thread.Sleep(6000);
				Insights.Terminate();
				return;
			}
			Thread.Sleep(int.Parse(args[2]));
			throw new InvalidOperationException("crashed on purpose");
		}
	}
}
