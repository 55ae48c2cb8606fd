// Stand-in for the telemetry server that the library posts to; the real service can't be had here.
// It listens on 127.0.0.1 and does the server's part of what the library calls: GET <base>/ping and
// POST <base>/collected?apikey=K, printing one line for each record that it is sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelemetryServer
{
	public class Server
	{
		readonly HttpListener listener = new HttpListener();
		readonly TextWriter output;
		readonly HashSet<string> devices = new HashSet<string>();
		readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };

		public Server(int port, TextWriter output)
		{
			listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
			this.output = output;
		}

		public static void Main(string[] args)
		{
			var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 5080, Console.Out);
			server.Start();
			Console.WriteLine("stand-in: listening on " + server.listener.Prefixes.First());
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try { Answer(listener.GetContext()); }
					catch (HttpListenerException) { }
					catch (ObjectDisposedException) { }
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			var key = request.QueryString["apikey"];
			var path = request.Url.AbsolutePath.TrimEnd('/');
			if (request.HttpMethod == "GET" && path.EndsWith("/ping"))
			{
				response.Headers["X-Pong"] = "pong";
				// Device records are held by key; a ping that names no key asks for none.
				bool known;
				lock (devices)
					known = key == null || devices.Contains(key);
				if (!known)
					response.Headers["X-Request-DeviceInfo"] = "true";
				Print($"ping{(known ? "" : " (device info requested)")}");
			}
			else if (request.HttpMethod == "POST" && path.EndsWith("/collected") && key != null)
			{
				response.StatusCode = Collect(key, request);
			}
			else
			{
				response.StatusCode = 404;
				Print($"404 {request.HttpMethod} {request.Url.PathAndQuery}");
			}
			response.Close();
		}

		int Collect(string key, HttpListenerRequest request)
		{
			var lines = new List<string>();
			try
			{
				string body;
				using (var stream = request.ContentType == "application/x-gzip"
					? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream)
				using (var reader = new StreamReader(stream, Encoding.UTF8))
					body = reader.ReadToEnd();

				foreach (IDictionary<string, object> blob in (object[])json.DeserializeObject(body))
				{
					var endpoint = (string)blob["Endpoint"];
					var record = (IDictionary<string, object>)json.DeserializeObject((string)blob["DataString"]);
					lines.Add($"[{key}] {endpoint} r{blob["ApiRevision"]}: {Describe(endpoint, record)}");
					if (endpoint == "device")
						lock (devices)
							devices.Add(key);
				}
			}
			catch (Exception e)
			{
				Print($"[{key}] 400 journal does not parse: {e.GetType().Name}: {e.Message}");
				return 400;
			}
			lines.ForEach(Print);
			return 200;
		}

		static string Describe(string endpoint, IDictionary<string, object> record)
		{
			switch (endpoint)
			{
				case "track":
					return $"{record["TrackId"]} {Flat(record["Properties"])}";
				case "identity":
					return $"{record["Identifier"]} {Flat(record["Traits"])}";
				case "crash":
					var trace = (IDictionary<string, object>)record["RawStackTrace"];
					var exception = (IDictionary<string, object>)trace["BaseException"];
					return $"{exception["getType"]}: {exception["Message"]} ({trace["WarningLevel"]}, {record["Source"]})";
				case "device":
					var data = (IDictionary<string, object>)record["DeviceInfoData"];
					return string.Join(" ", new[] { "ApplicationID", "PlatformID", "OS", "Model", "CpuCount", "Locale" }
						.Select(name => $"{name}={(data.TryGetValue(name, out var value) ? value : "-")}"));
				default:
					return Flat(record);
			}
		}

		static string Flat(object value)
		{
			var table = value as IDictionary<string, object>;
			if (table == null)
				return value is IEnumerable && !(value is string)
					? "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Flat)) + "]"
					: Convert.ToString(value);
			return "{" + string.Join(", ", table.Select(pair => $"{pair.Key}={Flat(pair.Value)}")) + "}";
		}

		void Print(string line)
		{
			lock (output)
			{
				output.WriteLine(line);
				output.Flush();
			}
		}
	}
}
