using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TelemetryServer;
using Xunit;

// Each job loads Windows Forms in a domain of its own, which Mono does not survive at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Xamarin.Tests
{
	// One stand-in server for the whole run, set through the host setting before any job starts;
	// each job keeps to an API key of its own. A class apart, as the jobs' domains must not start
	// one of their own.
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

		public static string Host => Environment.GetEnvironmentVariable("INSIGHTS_API_HOST");

		public static string[] Received(string key)
		{
			lock (received)
				return received.ToString().Split('\n').Where(line => line.StartsWith($"[{key}] ")).ToArray();
		}
	}

	// The library keeps its state in statics, which allow one Initialize a process: each job runs
	// in an application domain of its own, given its cache directory and key through the domain's
	// data. A job hands what it saw back the same way; asserts run outside it.
	static class Jobs
	{
		public static AppDomain Run(CrossAppDomainDelegate job, string cache = null, string key = null)
		{
			StandIn.Received("");
			var domain = AppDomain.CreateDomain("job", null, AppDomain.CurrentDomain.SetupInformation);
			domain.SetData("cache", cache ?? NewCache());
			domain.SetData("key", key);
			domain.DoCallBack(job);
			return domain;
		}

		public static string NewCache() => Path.Combine(Path.GetTempPath(), "insights-" + Guid.NewGuid().ToString("N"));

		public static string Cache => (string)AppDomain.CurrentDomain.GetData("cache");

		public static string Key => (string)AppDomain.CurrentDomain.GetData("key");

		public static void Show(string name, object value) => AppDomain.CurrentDomain.SetData(name, value);

		// Runs tests/App.cs as a process of its own against the given server; returns its exit code.
		public static int Start(string host, params string[] args)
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
	}
}
